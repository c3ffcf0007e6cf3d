using System.Collections.Generic;
using System.Globalization;

namespace CsvHelper;

/// <summary>
/// Options for writing RFC4180 CSV.
/// </summary>
public sealed record CsvWriterOptions
{
	private readonly CsvMode mode;
	private readonly char separator = ',';
	private readonly bool hasHeader = true;

	private readonly CsvQuoting quoting;
	private readonly CsvShouldQuote? shouldQuote;
	private readonly char quote = '"';

	private readonly string? nullValue;
	private readonly string trueValue = "True";
	private readonly string falseValue = "False";

	private readonly string newLine = "\r\n";

	// Line and field control.
	private readonly char? commentPrefix;
	private readonly CsvInjection injection;

	private readonly string injectionCharacters = "=@+-\t\r";
	private readonly char injectionEscape = '\'';

	private readonly char escape = '\\';

	// Reader geometry.
	private readonly IReadOnlyList<int>? fieldWidths;
	private readonly bool validateFieldCount = true;

	// Framework.
	private readonly IFormatProvider? formatProvider = CultureInfo.InvariantCulture;
	private readonly bool writeByteOrderMark = false;
	private readonly int bufferSize = 64 * 1024;

	/// <summary>
	/// Options for writing RFC4180 CSV.
	/// </summary>
	public CsvWriterOptions()
	{
	}

	/// <summary>
	/// The default options.
	/// </summary>
	public static CsvWriterOptions Default { get; } = new();

	/// <summary>
	/// The <see cref="CsvWriterOptions"/> declared for a mapping target.
	/// </summary>
	public static CsvWriterOptions For<T>()
		=> CsvRecordMapper.WriterOptions<T>();

	/// <summary>
	/// The CSV dialect.
	/// </summary>
	public CsvMode Mode { get => mode; init => mode = value; }

	/// <summary>
	/// The field separator.
	/// </summary>
	public char Separator { get => separator; init => separator = value; }

	/// <summary>
	/// Whether a header row is written.
	/// </summary>
	public bool HasHeader { get => hasHeader; init => hasHeader = value; }

	/// <summary>
	/// When fields are quoted.
	/// </summary>
	public CsvQuoting Quoting { get => quoting; init => quoting = value; }

	/// <summary>
	/// Decides whether a field is quoted.
	/// </summary>
	public CsvShouldQuote? ShouldQuote { get => shouldQuote; init => shouldQuote = value; }

	/// <summary>
	/// The quote character.
	/// </summary>
	public char Quote { get => quote; init => quote = value; }

	/// <summary>
	/// The text written for null.
	/// </summary>
	public string? NullValue { get => nullValue; init => nullValue = value; }

	/// <summary>
	/// The text written for true.
	/// </summary>
	public string TrueValue { get => trueValue; init => trueValue = value; }

	/// <summary>
	/// The text written for false.
	/// </summary>
	public string FalseValue { get => falseValue; init => falseValue = value; }

	/// <summary>
	/// The row terminator.
	/// </summary>
	public string NewLine { get => newLine; init => newLine = value; }

	/// <summary>
	/// The character that starts a comment line.
	/// </summary>
	public char? CommentPrefix { get => commentPrefix; init => commentPrefix = value; }

	/// <summary>
	/// How fields that start with an injection character are handled.
	/// </summary>
	public CsvInjection Injection { get => injection; init => injection = value; }

	/// <summary>
	/// The characters that start a formula.
	/// </summary>
	public string InjectionCharacters { get => injectionCharacters; init => injectionCharacters = value; }

	/// <summary>
	/// The character put in front of an injection character.
	/// </summary>
	public char InjectionEscape { get => injectionEscape; init => injectionEscape = value; }

	/// <summary>
	/// The escape character.
	/// </summary>
	public char Escape { get => escape; init => escape = value; }

	/// <summary>
	/// The field widths for fixed width mode.
	/// </summary>
	public IReadOnlyList<int>? FieldWidths { get => fieldWidths; init => fieldWidths = value; }

	/// <summary>
	/// Whether every row must have the same number of fields.
	/// </summary>
	public bool ValidateFieldCount { get => validateFieldCount; init => validateFieldCount = value; }

	/// <summary>
	/// The format provider.
	/// </summary>
	public IFormatProvider? FormatProvider { get => formatProvider; init => formatProvider = value; }

	/// <summary>
	/// Whether a byte order mark is written.
	/// </summary>
	public bool WriteByteOrderMark { get => writeByteOrderMark; init => writeByteOrderMark = value; }

	/// <summary>
	/// The buffer size in bytes.
	/// </summary>
	public int BufferSize { get => bufferSize; init => bufferSize = value; }

	/// <summary>
	/// Throws on the first rule broken, so the order of the checks decides which error a caller
	/// sees. The enum checks come first because later rules compare against Mode and Injection.
	/// </summary>
	internal void Validate()
	{
		if (Mode is not (CsvMode.Rfc4180 or CsvMode.NoEscape or CsvMode.Escape or CsvMode.FixedWidth))
		{
			throw new ArgumentOutOfRangeException(nameof(Mode), Mode, "Unknown mode.");
		}

		// Anything under 256 bytes is rejected, so the default of 64 KiB and any larger value
		// pass.
		if (BufferSize < 256)
		{
			throw new ArgumentOutOfRangeException(nameof(BufferSize), $"{nameof(BufferSize)} must be at least 256 bytes.");
		}

		if (Quoting is not (CsvQuoting.WhenNeeded or CsvQuoting.Always or CsvQuoting.WhenNeededOrWhitespace))
		{
			throw new ArgumentOutOfRangeException(nameof(Quoting), Quoting, "Unknown quoting.");
		}

		if (TrueValue is null)
		{
			throw new ArgumentNullException(nameof(TrueValue));
		}

		if (FalseValue is null)
		{
			throw new ArgumentNullException(nameof(FalseValue));
		}

		// Only these three terminators are accepted, so NewLine can never be empty or hold
		// characters other than CR and LF.
		if (NewLine is not ("\r\n" or "\n" or "\r"))
		{
			throw new ArgumentException(@"NewLine must be ""\r\n"", ""\n"" or ""\r"".", nameof(NewLine));
		}

		// Injection is checked in every mode, fixed width included, so its rules hold even where
		// the separator is never checked.
		ValidateInjection();

		// Fixed width has no separator, quote or escape, so it only needs the widths and an ASCII
		// comment prefix and returns before the separator rules.
		if (Mode == CsvMode.FixedWidth)
		{
			FixedWidth.Validate(FieldWidths, nameof(FieldWidths));
			if (CommentPrefix is { } prefix)
			{
				CsvReaderOptions.ValidateAscii(prefix, nameof(CommentPrefix));
			}

			return;
		}

		var separator = Separator;
		// The separator must be ASCII, not NUL and not a line break, so a row terminator can never
		// be read as a field boundary.
		if (separator is '\0' or > '\x7f' || separator is '\r' or '\n')
		{
			throw new ArgumentException("Separator must be an ASCII character other than CR and LF.", nameof(Separator));
		}

		// The quote is only checked in RFC4180 mode; the other modes never quote with it.
		if (Mode == CsvMode.Rfc4180)
		{
			CsvReaderOptions.ValidateAscii(Quote, nameof(Quote));
			if (Quote == separator)
			{
				throw new ArgumentException($"{nameof(Separator)} and {nameof(Quote)} must differ.", nameof(Separator));
			}
		}

		if (Mode == CsvMode.Escape)
		{
			CsvReaderOptions.ValidateAscii(Escape, nameof(Escape));
			// Space and tab are rejected as the escape as well as the separator, because an
			// escaped field must stay apart from its padding.
			if (Escape is ' ' or '\t')
			{
				throw new ArgumentException($"{nameof(Escape)} cannot be a space or a tab.", nameof(Escape));
			}

			if (Escape == separator)
			{
				throw new ArgumentException($"{nameof(Separator)} and {nameof(Escape)} must differ.", nameof(Escape));
			}
		}

		// A comment prefix equal to the separator, quote or escape would make a row's first field
		// look like a comment line.
		if (CommentPrefix is { } comment)
		{
			CsvReaderOptions.ValidateAscii(comment, nameof(CommentPrefix));
			if (comment == separator)
			{
				throw new ArgumentException($"{nameof(Separator)} and {nameof(CommentPrefix)} must differ.", nameof(CommentPrefix));
			}

			if (Mode == CsvMode.Rfc4180 && comment == Quote)
			{
				throw new ArgumentException($"{nameof(Quote)} and {nameof(CommentPrefix)} must differ.", nameof(CommentPrefix));
			}

			if (Mode == CsvMode.Escape && comment == Escape)
			{
				throw new ArgumentException($"{nameof(Escape)} and {nameof(CommentPrefix)} must differ.", nameof(CommentPrefix));
			}
		}

		// An escape character equal to the separator would split the escaped field in two.
		if (Injection == CsvInjection.Escape && InjectionEscape == separator)
		{
			throw new ArgumentException($"{nameof(InjectionEscape)} cannot be the separator.", nameof(InjectionEscape));
		}
	}

	private void ValidateInjection()
	{
		if (Injection is not (CsvInjection.None or CsvInjection.Escape or CsvInjection.Strip or CsvInjection.Throw))
		{
			throw new ArgumentOutOfRangeException(nameof(Injection), Injection, "Unknown injection handling.");
		}

		if (InjectionCharacters is null)
		{
			throw new ArgumentNullException(nameof(InjectionCharacters));
		}

		foreach (var character in InjectionCharacters)
		{
			if (character is '\0' or > '\x7f')
			{
				throw new ArgumentException($"{nameof(InjectionCharacters)} must be ASCII characters.", nameof(InjectionCharacters));
			}
		}

		// The escape character only matters when injection is handled by escaping, so the other
		// modes stop here.
		if (Injection != CsvInjection.Escape)
		{
			return;
		}

		// The escape cannot itself be an injection character, or an escaped field would still
		// start with one.
		if (InjectionEscape is '\0' or > '\x7f'
			|| InjectionEscape is '\r' or '\n'
			|| InjectionCharacters.IndexOf(InjectionEscape) >= 0)
		{
			throw new ArgumentException($"{nameof(InjectionEscape)} must be an ASCII character other than CR, LF and the {nameof(InjectionCharacters)}.", nameof(InjectionEscape));
		}
	}
}
