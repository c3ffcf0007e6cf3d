using System.Globalization;
using System.Text;

namespace CsvHelper;

/// <summary>
/// Reads CSV records from a UTF-8 stream, as rows of fields or as records mapped by the
/// generated <see cref="CsvRecordMapper{T}"/>s.
/// </summary>
/// <remarks>
/// Fields are spans over the reader's buffer, valid until the next read. The stream stays the
/// caller's: disposing the reader does not close it.
/// </remarks>
public sealed partial class CsvReader : IDisposable
{
	private static readonly string[] NoNames = [];

	private readonly byte[][]? nullValues;
	private readonly CsvBooleanText booleans;
	private readonly CsvStringPool? pool;
	private readonly IFormatProvider provider;

	private bool started;
	private string[] headers = NoNames;
	private string[] keys = NoNames;
	private CsvDynamicSchema? schema;
	private int expectedCount = -1;
	private long rowNumber;

	/// <summary>
	/// Creates a reader of the stream; a UTF-8 byte order mark at its start is skipped.
	/// </summary>
	/// <param name="stream">The input, UTF-8 unless <see cref="CsvReaderOptions.Encoding"/> says otherwise.</param>
	/// <param name="options">The options, or null for <see cref="CsvReaderOptions.Default"/>.</param>
	/// <exception cref="ArgumentException">The options do not fit together.</exception>
	public CsvReader(Stream stream, CsvReaderOptions? options = null)
	{
		ArgumentNullException.ThrowIfNull(stream);

		options ??= CsvReaderOptions.Default;
		options.Validate();
		Options = options;

		// Another encoding is transcoded to UTF-8 as it is read, so the scan only ever sees UTF-8.
		if (options.Encoding is { } encoding && encoding.CodePage != Encoding.UTF8.CodePage)
		{
			transcoder = Encoding.CreateTranscodingStream(stream, encoding, Encoding.UTF8, leaveOpen: true);
		}

		this.stream = transcoder ?? stream;
		provider = options.FormatProvider ?? CultureInfo.InvariantCulture;
		nullValues = options.NullValues?.Select(Encoding.UTF8.GetBytes).ToArray();
		booleans = new CsvBooleanText(options.TrueValues, options.FalseValues);
		pool = options.PoolStrings ? new CsvStringPool() : null;

		InitializeScan();
	}

	/// <summary>
	/// The options the reader reads with.
	/// </summary>
	public CsvReaderOptions Options { get; }

	/// <summary>
	/// The number of fields of the current record.
	/// </summary>
	public int FieldCount => fieldCount;

	/// <summary>
	/// The number of the current record in the input, counting from 1; the header record, when
	/// there is one, is record 1. Skipped lines, comments and empty lines are not records.
	/// </summary>
	public long RowNumber => rowNumber;

	/// <summary>
	/// The names of the header record, or none when the input has no header.
	/// </summary>
	public IReadOnlyList<string> Headers
	{
		get
		{
			Start();
			return headers;
		}
	}

	/// <summary>
	/// The bytes of the current record as they stand in the input, without its line break.
	/// </summary>
	public ReadOnlySpan<byte> RawRecord => buffer.AsSpan(rawStart, rawEnd - rawStart);

	/// <summary>
	/// The field of the current record in the column of the given name.
	/// </summary>
	/// <exception cref="KeyNotFoundException">No column has the name.</exception>
	public CsvField this[string name]
	{
		get
		{
			var index = GetFieldIndex(name);
			return new CsvField(this, GetSpan(index), index);
		}
	}

	internal bool HideValues => !Options.IncludeValuesInExceptions;

	/// <summary>
	/// Advances to the next data record.
	/// </summary>
	/// <param name="row">The record, valid until the next read.</param>
	/// <returns>False at the end of the input.</returns>
	/// <exception cref="CsvFormatException">The record is malformed, or has another field count, and the options say to throw.</exception>
	public bool Read(out CsvRow row)
	{
		row = new CsvRow(this);
		return ReadNext();
	}

	/// <summary>
	/// Reads every remaining record into a <typeparamref name="T"/>, through its registered
	/// mapper; <c>object</c> (<c>dynamic</c>) and <see cref="CsvDynamicRecord"/> read dynamic records.
	/// </summary>
	/// <exception cref="KeyNotFoundException">The header has no column for a required member.</exception>
	public IEnumerable<T> GetRecords<T>()
	{
		// The header is read before the mapper is created, because the mapper resolves its
		// columns against it.
		Start();
		return Records(CsvRecordMapper.Create<T>(this));
	}

	/// <summary>
	/// Finds the column of a name, as the header has it.
	/// </summary>
	public bool TryGetFieldIndex(string name, out int index)
	{
		ArgumentNullException.ThrowIfNull(name);

		index = DynamicSchema().IndexOf(name);
		return index >= 0;
	}

	/// <summary>
	/// Finds the <paramref name="nameIndex"/>-th column of a name, counting from 0, for a header
	/// that repeats it.
	/// </summary>
	public bool TryGetFieldIndex(string name, int nameIndex, out int index)
	{
		ArgumentNullException.ThrowIfNull(name);
		Start();

		if (nameIndex == 0 || !Options.HasHeader)
		{
			return TryGetFieldIndex(name, out index) && nameIndex == 0;
		}

		// The same rules as the first match: the normalized name exactly, then trimmed and
		// ignoring case.
		var normalized = Options.NormalizeHeaderName is { } normalize ? normalize(name) ?? "" : name;
		index = Nth(normalized, nameIndex, StringComparison.Ordinal, false);
		if (index < 0 && !keys.Contains(normalized, StringComparer.Ordinal))
		{
			index = Nth(normalized, nameIndex, StringComparison.OrdinalIgnoreCase, true);
		}

		return index >= 0;
	}

	/// <summary>
	/// The column of a name.
	/// </summary>
	/// <exception cref="KeyNotFoundException">No column has the name.</exception>
	public int GetFieldIndex(string name) => TryGetFieldIndex(name, out var index)
		? index
		: throw new KeyNotFoundException($"The CSV has no column named '{name}'.");

	/// <summary>
	/// The UTF-8 bytes of field <paramref name="index"/> of the current record, quotes removed.
	/// </summary>
	/// <exception cref="IndexOutOfRangeException">The record is shorter and <see cref="CsvReaderOptions.MissingField"/> is Throw.</exception>
	public ReadOnlySpan<byte> GetSpan(int index)
	{
		if ((uint)index >= (uint)fieldCount)
		{
			return Missing(index);
		}

		// The same layout CsvDynamicRecord reads: each entry is one past the end of a field and
		// the start of the next, its top bit set while the field still holds its quotes.
		var start = table[first + index] & int.MaxValue;
		var end = table[first + index + 1];
		var raw = new ReadOnlySpan<byte>(data, start, (end & int.MaxValue) - start - 1);

		return end < 0 ? CsvDynamicRecord.Value(raw, quote) : raw;
	}

	/// <summary>
	/// Field <paramref name="index"/> as a string.
	/// </summary>
	public string GetString(int index) => MakeString(GetSpan(index), index);

	/// <summary>
	/// Field <paramref name="index"/> as a string, or null when it is one of the null values.
	/// </summary>
	public string? GetStringOrNull(int index)
	{
		var span = GetSpan(index);
		return IsNullSpan(span) ? null : MakeString(span, index);
	}

	/// <summary>
	/// True when field <paramref name="index"/> is one of <see cref="CsvReaderOptions.NullValues"/>,
	/// or empty while they are not set.
	/// </summary>
	public bool IsNull(int index) => IsNullSpan(GetSpan(index));

	/// <summary>
	/// True when field <paramref name="index"/> has no bytes.
	/// </summary>
	public bool IsEmpty(int index) => GetSpan(index).IsEmpty;

	/// <summary>
	/// Converts field <paramref name="index"/> with the options' format provider.
	/// </summary>
	public T Parse<T>(int index)
		where T : ISpanParsable<T> => ParseSpan<T>(GetSpan(index), index);

	/// <summary>
	/// Converts field <paramref name="index"/> with the given format provider.
	/// </summary>
	public T Parse<T>(int index, IFormatProvider provider)
		where T : ISpanParsable<T> => ParseSpan<T>(GetSpan(index), provider);

	/// <summary>
	/// Converts field <paramref name="index"/> with a caller-supplied parser.
	/// </summary>
	public T Parse<T>(int index, Func<string, IFormatProvider?, T> parser) => ParseWith(GetSpan(index), index, parser);

	/// <summary>
	/// Converts field <paramref name="index"/> with an exact format: <see cref="DateTime"/>,
	/// <see cref="DateTimeOffset"/>, <see cref="TimeSpan"/>, <see cref="DateOnly"/> or <see cref="TimeOnly"/>.
	/// </summary>
	public T ParseExact<T>(int index, string format) => ParseExact<T>(index, format, provider);

	/// <summary>
	/// Converts field <paramref name="index"/> with an exact format and a format provider.
	/// </summary>
	public T ParseExact<T>(int index, string format, IFormatProvider provider) =>
		Exact(index, format, provider, ExactParsers<T>.One);

	/// <summary>
	/// Converts field <paramref name="index"/> with the first of the formats that fits.
	/// </summary>
	public T ParseExact<T>(int index, string[] formats) => ParseExact<T>(index, formats, provider);

	/// <summary>
	/// Converts field <paramref name="index"/> with the first of the formats that fits, and a
	/// format provider.
	/// </summary>
	public T ParseExact<T>(int index, string[] formats, IFormatProvider provider) =>
		Exact(index, formats, provider, ExactParsers<T>.Many);

	/// <summary>
	/// Leaves the stream open; only a transcoding wrapper of the reader's own is disposed.
	/// </summary>
	public void Dispose() => transcoder?.Dispose();

	internal string MakeString(ReadOnlySpan<byte> span, int index) =>
		pool is null ? Utf8String.Create(span) : pool.Get(index, span, rowNumber);

	internal T ParseSpan<T>(ReadOnlySpan<byte> span, int index)
		where T : ISpanParsable<T> => ParseSpan<T>(span, provider);

	internal bool TryParseSpan<T>(ReadOnlySpan<byte> span, int index, out T value)
		where T : ISpanParsable<T> => CsvValue.IsBuiltIn<T>()
			? CsvValue.TryParse(span, provider, booleans, out value)
			: CsvValue.TryParseDecoded(span, provider, out value);

	internal bool IsNullSpan(ReadOnlySpan<byte> span)
	{
		if (nullValues is null)
		{
			return span.IsEmpty;
		}

		foreach (var value in nullValues)
		{
			if (span.SequenceEqual(value))
			{
				return true;
			}
		}

		return false;
	}

	internal T ParseWith<T>(ReadOnlySpan<byte> span, int index, Func<string, IFormatProvider?, T> parser) =>
		parser(MakeString(span, index), provider);

	internal bool TryParseWith<T>(ReadOnlySpan<byte> span, int index, CsvTryParser<T> parser, out T value) =>
		parser(MakeString(span, index), provider, out value);

	internal CsvDynamicSchema DynamicSchema()
	{
		Start();
		return schema ??= CsvDynamicSchema.Get(headers, keys, Options, nullValues, booleans);
	}

	internal CsvDynamicRecord ReadDynamicRecord(CsvDynamicSchema schema)
	{
		// From now on no array a record was handed is written again, so every dynamic record
		// stays valid after later reads.
		KeepArrays();
		return new CsvDynamicRecord(schema, data, table, first, fieldCount);
	}

	internal static bool ContainsByte(ReadOnlySpan<byte> span, byte value) => span.IndexOf(value) >= 0;

	internal static string Utf8ToString(ReadOnlySpan<byte> span) => Utf8String.Create(span);

	private T ParseSpan<T>(ReadOnlySpan<byte> span, IFormatProvider provider)
		where T : ISpanParsable<T> => CsvValue.IsBuiltIn<T>()
			? CsvValue.Parse<T>(span, provider, HideValues, booleans)
			: CsvValue.ParseDecoded<T>(span, provider, HideValues);

	private T Exact<T, TFormat>(int index, TFormat format, IFormatProvider provider, CsvParse.ExactParser<T, TFormat>? parse)
	{
		if (parse is null)
		{
			throw new NotSupportedException($"ParseExact does not convert {typeof(T)}.");
		}

		var span = GetSpan(index);
		Span<char> chars = span.Length <= 128 ? stackalloc char[span.Length] : new char[span.Length];
		chars = chars[..Encoding.UTF8.GetChars(span, chars)];

		try
		{
			return parse(chars, format, provider);
		}
		catch (FormatException e) when (HideValues)
		{
			throw CsvParse.Hidden(e, typeof(T).Name);
		}
	}

	private int Nth(string name, int nth, StringComparison comparison, bool trim)
	{
		var wanted = trim ? name.Trim() : name;
		for (var i = 0; i < keys.Length; i++)
		{
			if (string.Equals(trim ? keys[i].Trim() : keys[i], wanted, comparison) && nth-- == 0)
			{
				return i;
			}
		}

		return -1;
	}

	private ReadOnlySpan<byte> Missing(int index)
	{
		if (index < 0)
		{
			throw new ArgumentOutOfRangeException(nameof(index), index, "Field index cannot be negative.");
		}

		return Options.MissingField == CsvMissingFieldHandling.Throw
			? throw new IndexOutOfRangeException($"The record has {fieldCount} fields; field {index} does not exist.")
			: default;
	}

	private void Start()
	{
		if (started)
		{
			return;
		}

		started = true;
		BeginInput();

		if (Options.HasHeader && NextRecord())
		{
			rowNumber++;
			headers = new string[fieldCount];
			for (var i = 0; i < headers.Length; i++)
			{
				headers[i] = Utf8ToString(GetSpan(i));
			}

			keys = Options.NormalizeHeaderName is { } normalize ? headers.Select(h => normalize(h) ?? "").ToArray() : headers;
			expectedCount = fieldCount;
		}
	}

	private bool ReadNext()
	{
		Start();

		while (NextRecord())
		{
			rowNumber++;

			if (malformed is { } reason && !Malformed(reason, Options.MalformedData))
			{
				continue;
			}

			// Without a header the first record sets the count the others are held to.
			if (expectedCount < 0)
			{
				expectedCount = fieldCount;
			}
			else if (fieldCount != expectedCount && Options.FieldCountMismatch != CsvFieldCountHandling.Allow
				&& !Malformed(CsvMalformedReason.FieldCountMismatch, Options.FieldCountMismatch == CsvFieldCountHandling.Skip
					? CsvMalformedDataHandling.Skip
					: CsvMalformedDataHandling.Throw))
			{
				continue;
			}

			if (Options.ShouldSkipRecord is { } skip && skip(new CsvRow(this)))
			{
				continue;
			}

			return true;
		}

		return false;
	}

	/// <summary>
	/// Reports a malformed record and says whether it is kept.
	/// </summary>
	private bool Malformed(CsvMalformedReason reason, CsvMalformedDataHandling handling)
	{
		var raw = Encoding.UTF8.GetString(RawRecord);
		Options.OnMalformedRecord?.Invoke(new CsvMalformedRecord(rowNumber, reason, handling == CsvMalformedDataHandling.Skip, recordOffset, raw, lineNumber));

		if (handling == CsvMalformedDataHandling.Throw)
		{
			var detail = reason == CsvMalformedReason.FieldCountMismatch ? $" ({fieldCount} fields, {expectedCount} expected)" : "";
			var value = HideValues ? "" : $": {raw}";
			throw new CsvFormatException($"Record {rowNumber} is malformed: {reason}{detail}{value}", rowNumber, recordOffset) { LineNumber = lineNumber };
		}

		return handling == CsvMalformedDataHandling.Recover;
	}

	private IEnumerable<T> Records<T>(CsvRecordMapper<T> mapper)
	{
		while (ReadNext())
		{
			T record;

			try
			{
				record = mapper.Read(this);
			}
			catch (Exception e)
			{
				var member = mapper.FindFailingMember(this, out var fieldIndex);
				var at = member is null ? "" : $" at {member}";
				var message = $"Record {rowNumber} could not be read into {typeof(T).Name}{at}" + (HideValues ? "." : $": {e.Message}");
				var error = new CsvFormatException(message, rowNumber, recordOffset, e)
				{
					LineNumber = lineNumber,
					FieldIndex = fieldIndex,
					Member = member,
				};

				if (Options.OnRecordError is { } handler && handler(new CsvRecordError(rowNumber, recordOffset, error, Encoding.UTF8.GetString(RawRecord))))
				{
					continue;
				}

				throw error;
			}

			yield return record;
		}
	}

	/// <summary>
	/// The exact parsers of the types ParseExact converts, null for any other.
	/// </summary>
	private static class ExactParsers<T>
	{
		public static readonly CsvParse.ExactParser<T, string>? One = (CsvParse.ExactParser<T, string>?)(
			typeof(T) == typeof(DateTime) ? new CsvParse.ExactParser<DateTime, string>((s, f, p) => DateTime.ParseExact(s, f, p, DateTimeStyles.RoundtripKind)) :
			typeof(T) == typeof(DateTimeOffset) ? new CsvParse.ExactParser<DateTimeOffset, string>((s, f, p) => DateTimeOffset.ParseExact(s, f, p, DateTimeStyles.None)) :
			typeof(T) == typeof(TimeSpan) ? new CsvParse.ExactParser<TimeSpan, string>((s, f, p) => TimeSpan.ParseExact(s, f, p)) :
			typeof(T) == typeof(DateOnly) ? new CsvParse.ExactParser<DateOnly, string>((s, f, p) => DateOnly.ParseExact(s, f, p)) :
			typeof(T) == typeof(TimeOnly) ? new CsvParse.ExactParser<TimeOnly, string>((s, f, p) => TimeOnly.ParseExact(s, f, p)) :
			(Delegate?)null);

		public static readonly CsvParse.ExactParser<T, string[]>? Many = (CsvParse.ExactParser<T, string[]>?)(
			typeof(T) == typeof(DateTime) ? new CsvParse.ExactParser<DateTime, string[]>((s, f, p) => DateTime.ParseExact(s, f, p, DateTimeStyles.RoundtripKind)) :
			typeof(T) == typeof(DateTimeOffset) ? new CsvParse.ExactParser<DateTimeOffset, string[]>((s, f, p) => DateTimeOffset.ParseExact(s, f, p, DateTimeStyles.None)) :
			typeof(T) == typeof(TimeSpan) ? new CsvParse.ExactParser<TimeSpan, string[]>((s, f, p) => TimeSpan.ParseExact(s, f, p)) :
			typeof(T) == typeof(DateOnly) ? new CsvParse.ExactParser<DateOnly, string[]>((s, f, p) => DateOnly.ParseExact(s, f, p)) :
			typeof(T) == typeof(TimeOnly) ? new CsvParse.ExactParser<TimeOnly, string[]>((s, f, p) => TimeOnly.ParseExact(s, f, p)) :
			(Delegate?)null);
	}
}
