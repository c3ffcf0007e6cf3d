using System.Globalization;
using System.Text;

namespace CsvHelper
{
    /// <summary>
    /// The options of a <see cref="CsvReader"/>.
    /// </summary>
    public sealed record CsvReaderOptions
    {
        /// <summary>
        /// The default options.
        /// </summary>
        public static CsvReaderOptions Default { get; } = new CsvReaderOptions();

        /// <summary>
        /// Creates the options for the CSV record type <typeparamref name="T"/>.
        /// </summary>
        public static CsvReaderOptions For<T>() =>
            CsvRecordMapper.ReaderOptions<T>();

        /// <summary>
        /// The character that separates fields, or <see langword="null"/> to detect it.
        /// </summary>
        public char? Separator { get; init; }

        /// <summary>
        /// The characters the separator can be detected from.
        /// </summary>
        public string SeparatorCandidates { get; init; } = ",;\t|";

        /// <summary>
        /// <see langword="true"/> if the first record is the header.
        /// </summary>
        public bool HasHeader { get; init; } = true;

        /// <summary>
        /// The field format of the input.
        /// </summary>
        public CsvMode Mode { get; init; }

        /// <summary>
        /// The character that quotes a field.
        /// </summary>
        public char Quote { get; init; } = '"';

        /// <summary>
        /// The escape character of the <seealso cref="CsvMode.Escape"/> mode.
        /// </summary>
        public char Escape { get; init; } = '\\';

        /// <summary>
        /// The width of each field, counted in characters, for the
        /// <seealso cref="CsvMode.FixedWidth"/> mode.
        /// </summary>
        public IReadOnlyList<int>? FieldWidths { get; init; }

        /// <summary>
        /// <see langword="true"/> if a quoted field can contain a line break.
        /// </summary>
        public bool AllowLineBreaksInQuotes { get; init; } = true;

        /// <summary>
        /// <see langword="true"/> if empty lines are skipped.
        /// </summary>
        public bool SkipEmptyLines { get; init; } = true;

        /// <summary>
        /// The character that begins a comment. <see langword="null"/> for no comments.
        /// </summary>
        public char? CommentPrefix { get; init; }

        /// <summary>
        /// The number of lines to skip at the start of the input.
        /// </summary>
        public int SkipLines { get; init; }

        /// <summary>
        /// <see langword="true"/> to trim the whitespace around unquoted fields.
        /// </summary>
        public bool? TrimWhitespace { get; init; }

        /// <summary>
        /// <see langword="true"/> to also trim the whitespace inside quoted fields.
        /// </summary>
        public bool TrimInsideQuotes { get; init; }

        /// <summary>
        /// The characters that trimming removes. <see langword="null"/> throws.
        /// </summary>
        public string WhitespaceCharacters { get; init; } = " \t";

        /// <summary>
        /// The longest record the reader will accept, in characters. <see langword="null"/>
        /// for no limit.
        /// </summary>
        public int? MaxRecordSize { get; init; }

        /// <summary>
        /// <see langword="true"/> to track line numbers.
        /// </summary>
        public bool TrackLineNumbers { get; init; } = true;

        /// <summary>
        /// <see langword="true"/> to put the raw value of a field into the exceptions the
        /// reader throws.
        /// </summary>
        public bool IncludeValuesInExceptions { get; init; } = true;

        /// <summary>
        /// Normalizes a header name before it is matched against a member's name.
        /// </summary>
        public Func<string, string>? NormalizeHeaderName { get; init; }

        /// <summary>
        /// Decides whether a record is skipped.
        /// </summary>
        public CsvShouldSkipRecord? ShouldSkipRecord { get; init; }

        /// <summary>
        /// Handles a field that cannot be converted into its member.
        /// </summary>
        public Func<CsvRecordError, bool>? OnRecordError { get; init; }

        /// <summary>
        /// The values that are read as <see langword="null"/>.
        /// </summary>
        public IReadOnlyList<string>? NullValues { get; init; }

        /// <summary>
        /// The values a <see cref="bool"/> member is set to <see langword="true"/>. They
        /// must not contain <see langword="null"/>, and must not overlap with
        /// <see cref="FalseValues"/>.
        /// </summary>
        public IReadOnlyList<string>? TrueValues { get; init; }

        /// <summary>
        /// The values a <see cref="bool"/> member is set to <see langword="false"/>.
        /// </summary>
        public IReadOnlyList<string>? FalseValues { get; init; }

        /// <summary>
        /// What to do when a quote is broken.
        /// </summary>
        public CsvMalformedDataHandling MalformedData { get; init; }

        /// <summary>
        /// What to do when the number of fields of a record does not match.
        /// </summary>
        public CsvFieldCountHandling FieldCountMismatch { get; init; }

        /// <summary>
        /// What to do when a record has fewer fields than the header.
        /// </summary>
        public CsvMissingFieldHandling MissingField { get; init; }

        /// <summary>
        /// Receives a malformed record.
        /// </summary>
        public Action<CsvMalformedRecord>? OnMalformedRecord { get; init; }

        /// <summary>
        /// <see langword="true"/> to use hints when the separator is detected.
        /// </summary>
        public bool DetectSeparatorHint { get; init; } = true;

        /// <summary>
        /// The encoding of the input.
        /// </summary>
        public Encoding? Encoding { get; init; }

        /// <summary>
        /// The culture of the parsing.
        /// </summary>
        public IFormatProvider FormatProvider { get; init; } = CultureInfo.InvariantCulture;

        /// <summary>
        /// <see langword="true"/> to pool converted <see cref="string"/> values.
        /// </summary>
        public bool PoolStrings { get; init; }

        /// <summary>
        /// The number of characters of the input the reader keeps in memory. It must be at
        /// least 256.
        /// </summary>
        public int BufferSize { get; init; } = 65536;

        /// <summary>
        /// Checks that the options fit together and throws an ArgumentException, or a subclass of
        /// it, on the first conflict it finds. Single-character checks come first, then the value
        /// lists, then the rules that depend on the mode. In FixedWidth mode the rules about the
        /// separator, the quote and the escape character are skipped.
        /// </summary>
        internal void Validate()
        {
            // The range check relies on Rfc4180 and FixedWidth being the lowest and highest members
            // of CsvMode. A value cast from an integer outside that range is rejected here, before
            // any mode-specific rule runs.
            if (Mode is < CsvMode.Rfc4180 or > CsvMode.FixedWidth)
            {
                throw new ArgumentOutOfRangeException(nameof(Mode), Mode, "Unknown mode.");
            }

            // A null separator means the separator is detected later. In that case the candidates
            // are checked instead, in ValidateSeparatorCandidates.
            if (Separator is char separator)
            {
                ValidateAscii(separator, "Separator");
            }

            // The quote and the escape character are always checked, even in a mode that does not
            // use them.
            ValidateAscii(Quote, nameof(Quote));
            ValidateAscii(Escape, nameof(Escape));

            if (CommentPrefix is char comment)
            {
                ValidateAscii(comment, nameof(CommentPrefix));
            }

            // The limit is compared against a count of characters, even though the message speaks
            // of bytes. 256 itself passes; 255 throws.
            if (BufferSize < 256)
            {
                throw new ArgumentOutOfRangeException(nameof(BufferSize), "BufferSize must be at least 256 bytes.");
            }

            // Zero or a negative limit throws. Null means no limit and skips the check.
            if (MaxRecordSize is int maxSize && maxSize <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(MaxRecordSize), MaxRecordSize, "MaxRecordSize must be positive.");
            }

            if (SkipLines < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(SkipLines), SkipLines, "SkipLines cannot be negative.");
            }

            ValidateWhitespace();
            ValidateSeparatorCandidates();
            ValidateValues(NullValues, nameof(NullValues));
            ValidateValues(TrueValues, nameof(TrueValues));
            ValidateValues(FalseValues, nameof(FalseValues));

            // Both lists are compared after trimming spaces and tabs, and case is ignored. For
            // example, " Yes" and "yes\t" count as the same value and throw. The fixed trim set is
            // used here, not WhitespaceCharacters. The nested loop costs one comparison for each
            // pair of true and false values.
            if (TrueValues is not null && FalseValues is not null)
            {
                foreach (var trueValue in TrueValues)
                {
                    foreach (var falseValue in FalseValues)
                    {
                        if (string.Equals(trueValue.Trim([' ', '\t']), falseValue.Trim([' ', '\t']), StringComparison.OrdinalIgnoreCase))
                        {
                            throw new ArgumentException($"'{trueValue}' is both a true and a false value.", nameof(FalseValues));
                        }
                    }
                }
            }

            // FixedWidth splits fields by FieldWidths, so separator, quote, escape and comment
            // conflicts do not apply. The method returns here, and those rules are skipped.
            if (Mode == CsvMode.FixedWidth)
            {
                FixedWidth.Validate(FieldWidths, nameof(FieldWidths));
                return;
            }

            // Space and tab are in the default WhitespaceCharacters, so an escape character of
            // either would meet trimming.
            if (Mode == CsvMode.Escape && (Escape == ' ' || Escape == '\t'))
            {
                throw new ArgumentException("Escape cannot be a space or a tab.", nameof(Escape));
            }

            if (Separator is char sep)
            {
                // The quote only has a meaning in Rfc4180 mode, so a separator equal to the quote
                // is allowed in Escape mode. The same holds for the escape character in Rfc4180
                // mode.
                if (Mode == CsvMode.Rfc4180 && sep == Quote)
                {
                    throw new ArgumentException("Separator and Quote must differ.", nameof(Separator));
                }

                if (Mode == CsvMode.Escape && sep == Escape)
                {
                    throw new ArgumentException("Separator and Escape must differ.", nameof(Separator));
                }

                // This is a nullable comparison, so it is false when CommentPrefix is null.
                if (CommentPrefix == sep)
                {
                    throw new ArgumentException("Separator and CommentPrefix must differ.", nameof(CommentPrefix));
                }
            }

            if (CommentPrefix is char c)
            {
                if (Mode == CsvMode.Rfc4180 && c == Quote)
                {
                    throw new ArgumentException("Quote and CommentPrefix must differ.", nameof(CommentPrefix));
                }

                if (Mode == CsvMode.Escape && c == Escape)
                {
                    throw new ArgumentException("Escape and CommentPrefix must differ.", nameof(CommentPrefix));
                }
            }
        }

        internal static void ValidateAscii(char c, string name)
        {
            // This rejects NUL, non-ASCII and line-break characters, so a tab passes. Other
            // control characters below 32 also pass, even though the message speaks of printable
            // characters.
            if (c == '\0' || c > 127 || c == '\r' || c == '\n')
            {
                throw new ArgumentException($"{name} must be a printable ASCII character (or tab).", name);
            }
        }

        private void ValidateWhitespace()
        {
            if (WhitespaceCharacters is null)
            {
                throw new ArgumentNullException(nameof(WhitespaceCharacters));
            }

            foreach (var c in WhitespaceCharacters)
            {
                ValidateAscii(c, nameof(WhitespaceCharacters));

                // By precedence, && binds tighter than ||, so this reads as (Rfc4180 and c is the
                // quote) or (Escape and c is the escape character).
                if (Mode == CsvMode.Rfc4180 && c == Quote || Mode == CsvMode.Escape && c == Escape)
                {
                    throw new ArgumentException($"{nameof(WhitespaceCharacters)} cannot contain the quote or the escape character.", nameof(WhitespaceCharacters));
                }
            }
        }

        private void ValidateSeparatorCandidates()
        {
            if (SeparatorCandidates is null)
            {
                throw new ArgumentNullException(nameof(SeparatorCandidates));
            }

            // It is enough that one candidate is usable. The others may still clash with the
            // quote, the escape character or the comment prefix. An empty string leaves hasAny
            // false and throws.
            var hasAny = false;

            foreach (var c in SeparatorCandidates)
            {
                ValidateAscii(c, nameof(SeparatorCandidates));

                // The test c != CommentPrefix compares a char with a char?, so any character
                // passes it when there is no comment prefix. For example, with ",;\t|" in Rfc4180
                // mode, a quote of '"' and no comment prefix, ',' already sets hasAny.
                hasAny |=
                    !(Mode == CsvMode.Rfc4180 && c == Quote) &&
                    !(Mode == CsvMode.Escape && c == Escape) &&
                    c != CommentPrefix;
            }

            if (!hasAny)
            {
                throw new ArgumentException(
                    $"{nameof(SeparatorCandidates)} must contain a character other than the quote, the escape character and the comment prefix.",
                    nameof(SeparatorCandidates));
            }
        }

        private static void ValidateValues(IReadOnlyList<string>? values, string name)
        {
            if (values is null)
            {
                return;
            }

            // The only check is that no entry is null. Empty strings and duplicates are accepted.
            foreach (var value in values)
            {
                if (value is null)
                {
                    throw new ArgumentException($"{name} cannot contain null.", name);
                }
            }
        }
    }
}
