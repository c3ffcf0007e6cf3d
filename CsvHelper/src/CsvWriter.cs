using System.Buffers;
using System.Text;

namespace CsvHelper;

/// <summary>
/// Writes CSV records as UTF-8 to a stream, field by field or through the generated
/// <see cref="CsvRecordWriter{T}"/>s.
/// </summary>
/// <remarks>
/// The output is buffered; <see cref="Flush"/> or <see cref="Dispose"/> writes it out. The stream
/// stays the caller's: disposing the writer does not close it.
/// </remarks>
public sealed class CsvWriter : IDisposable
{
	private readonly Stream stream;
	private readonly byte[] buffer;
	private readonly byte separator;
	private readonly byte quote;
	private readonly byte escape;
	private readonly byte[] newLine;

	private int length;
	private int fieldIndex;
	private long recordIndex;
	private int firstCount = -1;
	private object? recordWriter;

	/// <summary>
	/// Creates a writer to the stream.
	/// </summary>
	/// <param name="stream">The output.</param>
	/// <param name="options">The options, or null for <see cref="CsvWriterOptions.Default"/>.</param>
	/// <exception cref="ArgumentException">The options do not fit together.</exception>
	public CsvWriter(Stream stream, CsvWriterOptions? options = null)
	{
		ArgumentNullException.ThrowIfNull(stream);

		options ??= CsvWriterOptions.Default;
		options.Validate();
		Options = options;

		this.stream = stream;
		buffer = new byte[options.BufferSize];
		separator = (byte)options.Separator;
		quote = (byte)options.Quote;
		escape = (byte)options.Escape;
		newLine = Encoding.ASCII.GetBytes(options.NewLine);

		if (options.WriteByteOrderMark)
		{
			Write((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF]);
		}
	}

	/// <summary>
	/// The options the writer writes with.
	/// </summary>
	public CsvWriterOptions Options { get; }

	/// <summary>
	/// Writes a field of text.
	/// </summary>
	public void WriteField(ReadOnlySpan<char> field) => WriteField(field, null);

	/// <summary>
	/// Writes a field of text; null is written as <see cref="CsvWriterOptions.NullValue"/>.
	/// </summary>
	public void WriteField(string? field) => WriteField((field ?? Options.NullValue).AsSpan(), typeof(string));

	/// <summary>
	/// Writes <see cref="CsvWriterOptions.TrueValue"/> or <see cref="CsvWriterOptions.FalseValue"/>.
	/// </summary>
	public void WriteField(bool field) => WriteField((field ? Options.TrueValue : Options.FalseValue).AsSpan(), typeof(bool));

	/// <summary>
	/// Writes a date in the round-trip "O" form.
	/// </summary>
	public void WriteField(DateTime field) => WriteField(field, "O");

	/// <summary>
	/// Writes a date in the given format.
	/// </summary>
	public void WriteField(DateTime field, ReadOnlySpan<char> format) => WriteField<DateTime>(field, format, Options.FormatProvider);

	/// <summary>
	/// Writes a date in the given format and culture.
	/// </summary>
	public void WriteField(DateTime field, ReadOnlySpan<char> format, IFormatProvider? provider) => WriteField<DateTime>(field, format, provider);

	/// <summary>
	/// Writes a date and offset in the round-trip "O" form.
	/// </summary>
	public void WriteField(DateTimeOffset field) => WriteField(field, "O");

	/// <summary>
	/// Writes a date and offset in the given format.
	/// </summary>
	public void WriteField(DateTimeOffset field, ReadOnlySpan<char> format) => WriteField<DateTimeOffset>(field, format, Options.FormatProvider);

	/// <summary>
	/// Writes a date and offset in the given format and culture.
	/// </summary>
	public void WriteField(DateTimeOffset field, ReadOnlySpan<char> format, IFormatProvider? provider) => WriteField<DateTimeOffset>(field, format, provider);

	/// <summary>
	/// Writes a value in its default format, with the options' format provider.
	/// </summary>
	public void WriteField<T>(T field)
		where T : ISpanFormattable => WriteField(field, default, Options.FormatProvider);

	/// <summary>
	/// Writes a value in the given format, with the options' format provider.
	/// </summary>
	public void WriteField<T>(T field, ReadOnlySpan<char> format)
		where T : ISpanFormattable => WriteField(field, format, Options.FormatProvider);

	/// <summary>
	/// Writes a value in the given format and culture.
	/// </summary>
	public void WriteField<T>(T field, ReadOnlySpan<char> format, IFormatProvider? provider)
		where T : ISpanFormattable
	{
		Span<char> chars = stackalloc char[128];
		char[]? rented = null;

		// A value longer than the stack buffer is formatted again into a larger one.
		int written;
		while (!field.TryFormat(chars, out written, format, provider))
		{
			var size = chars.Length * 2;
			if (rented is not null)
			{
				ArrayPool<char>.Shared.Return(rented);
			}

			chars = rented = ArrayPool<char>.Shared.Rent(size);
		}

		WriteField(chars[..written], typeof(T));

		if (rented is not null)
		{
			ArrayPool<char>.Shared.Return(rented);
		}
	}

	/// <summary>
	/// Ends the current record.
	/// </summary>
	/// <exception cref="CsvFormatException">The record has another number of fields than the first, and <see cref="CsvWriterOptions.ValidateFieldCount"/> is on.</exception>
	public void NextRecord()
	{
		if (Options.ValidateFieldCount)
		{
			if (firstCount < 0)
			{
				firstCount = fieldIndex;
			}
			else if (fieldIndex != firstCount)
			{
				throw new CsvFormatException($"Record {recordIndex + 1} has {fieldIndex} fields, but the first record has {firstCount}.", recordIndex + 1, 0);
			}
		}

		Write(newLine);
		fieldIndex = 0;
		recordIndex++;
	}

	/// <summary>
	/// Writes the header record of <typeparamref name="T"/>.
	/// </summary>
	public void WriteHeader<T>()
	{
		RecordWriter<T>().WriteHeader(this);
		NextRecord();
	}

	/// <summary>
	/// Writes one record.
	/// </summary>
	public void WriteRecord<T>(T record)
	{
		RecordWriter<T>().Write(this, record);
		NextRecord();
	}

	/// <summary>
	/// Writes the records, after the header record when <see cref="CsvWriterOptions.HasHeader"/>
	/// is on and nothing has been written yet.
	/// </summary>
	public void WriteRecords<T>(IEnumerable<T> records)
	{
		ArgumentNullException.ThrowIfNull(records);

		var writer = RecordWriter<T>();
		if (Options.HasHeader && recordIndex == 0 && fieldIndex == 0)
		{
			WriteHeader<T>();
		}

		foreach (var record in records)
		{
			writer.Write(this, record);
			NextRecord();
		}
	}

	/// <summary>
	/// Writes the buffered output to the stream and flushes it.
	/// </summary>
	public void Flush()
	{
		FlushBuffer();
		stream.Flush();
	}

	/// <summary>
	/// Flushes; the stream stays open.
	/// </summary>
	public void Dispose() => Flush();

	private CsvRecordWriter<T> RecordWriter<T>()
	{
		// One writer is kept, as a writer mostly writes one type of record.
		if (recordWriter is not CsvRecordWriter<T> writer)
		{
			recordWriter = writer = CsvRecordWriter.Create<T>();
		}

		return writer;
	}

	private void WriteField(ReadOnlySpan<char> field, Type? type)
	{
		var options = Options;
		var fixedWidth = options.Mode == CsvMode.FixedWidth;

		if (fieldIndex > 0 && !fixedWidth)
		{
			Write(separator);
		}

		var prefix = false;
		if (options.Injection != CsvInjection.None && field.Length > 0 && options.InjectionCharacters.Contains(field[0]))
		{
			switch (options.Injection)
			{
				case CsvInjection.Escape:
					prefix = true;
					break;
				case CsvInjection.Strip:
					field = field.TrimStart(options.InjectionCharacters);
					break;
				default:
					throw new CsvFormatException($"Field {fieldIndex} of record {recordIndex + 1} starts with a formula character.", recordIndex + 1, 0) { FieldIndex = fieldIndex };
			}
		}

		var index = fieldIndex++;

		// An ASCII field that needs no quote or escape is copied straight into the buffer; the
		// narrowing also tells whether it holds a byte that does.
		if (!prefix && !fixedWidth && field.Length <= 32 && Plain(field, index))
		{
			// One byte more than the field: buffer[length] must lie inside the buffer even for
			// an empty field after a separator or line end that filled it.
			Reserve(field.Length + 1);
			var special = AsciiField.TryNarrow(field, ref buffer[length], separator, options.Mode == CsvMode.Escape ? escape : quote);
			if (special == 0 || special == 1 && options.Mode == CsvMode.NoEscape)
			{
				length += field.Length;
				return;
			}
		}

		var max = Encoding.UTF8.GetMaxByteCount(field.Length) + 1;
		byte[]? rented = null;
		var utf8 = max <= 256 ? stackalloc byte[256] : rented = ArrayPool<byte>.Shared.Rent(max);
		var count = 0;
		if (prefix)
		{
			utf8[count++] = (byte)options.InjectionEscape;
		}

		count += Encoding.UTF8.GetBytes(field, utf8[count..]);
		var bytes = utf8[..count];

		switch (options.Mode)
		{
			case CsvMode.FixedWidth:
				WriteFixed(bytes, index);
				break;
			case CsvMode.NoEscape:
				Write(bytes);
				break;
			case CsvMode.Escape:
				WriteEscaped(bytes, index);
				break;
			default:
				if (NeedsQuotes(bytes, field, type, index))
				{
					WriteQuoted(bytes);
				}
				else
				{
					Write(bytes);
				}

				break;
		}

		if (rented is not null)
		{
			ArrayPool<byte>.Shared.Return(rented);
		}
	}

	/// <summary>
	/// True when only a separator, quote or line break inside could make the field need quotes.
	/// </summary>
	private bool Plain(ReadOnlySpan<char> field, int index)
	{
		var options = Options;
		if (options.Quoting != CsvQuoting.WhenNeeded || options.ShouldQuote is not null)
		{
			return false;
		}

		return index != 0 || options.CommentPrefix is not { } comment || field.Length == 0 || field[0] != comment;
	}

	private bool NeedsQuotes(ReadOnlySpan<byte> bytes, ReadOnlySpan<char> field, Type? type, int index)
	{
		var options = Options;
		if (bytes.IndexOfAny(separator, quote) >= 0 || bytes.IndexOfAny((byte)'\r', (byte)'\n') >= 0)
		{
			return true;
		}

		// A first field that starts with the comment prefix would make a reader skip the record.
		if (index == 0 && options.CommentPrefix is { } comment && bytes.Length > 0 && bytes[0] == comment)
		{
			return true;
		}

		if (options.ShouldQuote is { } shouldQuote)
		{
			return shouldQuote(field, type, index, recordIndex);
		}

		return options.Quoting switch
		{
			CsvQuoting.Always => true,
			CsvQuoting.WhenNeededOrWhitespace => field.Length > 0 && (char.IsWhiteSpace(field[0]) || char.IsWhiteSpace(field[^1])),
			_ => false,
		};
	}

	private void WriteQuoted(ReadOnlySpan<byte> bytes)
	{
		Write(quote);
		for (var at = bytes.IndexOf(quote); at >= 0; at = bytes.IndexOf(quote))
		{
			// The quote is written twice: once with the text before it, once on its own.
			Write(bytes[..(at + 1)]);
			Write(quote);
			bytes = bytes[(at + 1)..];
		}

		Write(bytes);
		Write(quote);
	}

	private void WriteEscaped(ReadOnlySpan<byte> bytes, int index)
	{
		for (var i = 0; i < bytes.Length; i++)
		{
			var b = bytes[i];
			if (b == separator || b == escape || b == '\r' || b == '\n' || i == 0 && index == 0 && b == Options.CommentPrefix)
			{
				Write(escape);
			}

			Write(b);
		}
	}

	private void WriteFixed(ReadOnlySpan<byte> bytes, int index)
	{
		var widths = Options.FieldWidths!;
		if (index >= widths.Count)
		{
			throw new CsvFormatException($"Record {recordIndex + 1} has more fields than the {widths.Count} widths.", recordIndex + 1, 0) { FieldIndex = index };
		}

		var width = widths[index];
		var chars = FixedWidth.Utf16Length(bytes);
		if (chars > width)
		{
			throw new CsvFormatException($"Field {index} of record {recordIndex + 1} is {chars} characters long, wider than its width of {width}.", recordIndex + 1, 0) { FieldIndex = index };
		}

		Write(bytes);
		for (var i = chars; i < width; i++)
		{
			Write((byte)' ');
		}
	}

	private void Write(byte value)
	{
		Reserve(1);
		buffer[length++] = value;
	}

	private void Write(ReadOnlySpan<byte> bytes)
	{
		if (bytes.Length > buffer.Length)
		{
			// Longer than the whole buffer: it goes straight to the stream, after what is buffered.
			FlushBuffer();
			stream.Write(bytes);
			return;
		}

		Reserve(bytes.Length);
		bytes.CopyTo(buffer.AsSpan(length));
		length += bytes.Length;
	}

	private void Reserve(int count)
	{
		if (length + count > buffer.Length)
		{
			FlushBuffer();
		}
	}

	private void FlushBuffer()
	{
		stream.Write(buffer, 0, length);
		length = 0;
	}
}
