namespace CsvHelper
{
    /// <summary>
    /// Matches the shape of the standard TryParse methods, so a method group such as int.TryParse
    /// can be passed directly.
    /// </summary>
    public delegate bool CsvTryParser<T>(string value, IFormatProvider? provider, out T result);
    /// <summary>
    /// Handling for malformed CSV data.
    /// </summary>
    public enum CsvMalformedDataHandling
    {
        /// <summary>
        /// Try to save and recover from malformed data in the CSV.
        /// </summary>
        Recover,
        /// <summary>
        /// Throws an exception when malformed data is encountered.
        /// </summary>
        Throw,
        /// <summary>
        /// Skips past any malformed data in the CSV, dropping records that contain it.
        /// </summary>
        Skip
    }

    /// <summary>
    /// Provides the kind of malformed data when
    /// <see cref="CsvMalformedDataHandling.Throw"/> is used and
    /// malformed data is encountered.
    /// </summary>
    public enum CsvMalformedReason
    {
        /// <summary>
        /// A quote appears in the middle of an unquoted field.
        /// </summary>
        StrayQuote,

        /// <summary>
        /// Text follows a closing quote, for example "abc"def.
        /// </summary>
        TextAfterClosingQuote,

        /// <summary>
        /// A quoted field is never terminated with a closing quote.
        /// </summary>
        UnterminatedQuote,

        /// <summary>
        /// A quoted field contains a line break.
        /// </summary>
        LineBreakInQuotes,

        /// <summary>
        /// The number of fields in a record differs from the header.
        /// </summary>
        FieldCountMismatch,

        /// <summary>
        /// The escape character appears as the last character of the input,
        /// with no character to escape.
        /// </summary>
        TrailingEscape
    }

    /// <summary>
    /// Quoting mode used when writing values.
    /// </summary>
    public enum CsvQuoting
    {
        /// <summary>
        /// Quote a value only when it needs to be quoted.
        /// </summary>
        WhenNeeded,

        /// <summary>
        /// Always quote values.
        /// </summary>
        Always,

        /// <summary>
        /// Quote a value when it needs to be quoted or when the value has
        /// leading or trailing whitespace.
        /// </summary>
        WhenNeededOrWhitespace
    }

    /// <summary>
    /// Controls how special-character sequences in the input are interpreted.
    /// </summary>
    public enum CsvMode
    {
        /// <summary>
        /// Requires RFC 4180 compliant CSV data.
        /// </summary>
        Rfc4180,

        /// <summary>
        /// Uses the character defined as the escape character to escape
        /// CSV control characters inside a field.
        /// </summary>
        /// <remarks>Not RFC 4180 compliant.</remarks>
        Escape,

        /// <summary>
        /// No special/control characters are processed.
        /// </summary>
        NoEscape,

        /// <summary>
        /// Parses fixed-width data, where each field occupies a fixed
        /// number of characters.
        /// </summary>
        FixedWidth
    }

    /// <summary>
    /// Action to take when the number of fields in a record
    /// is different than what is expected from the header.
    /// </summary>
    public enum CsvFieldCountHandling
    {
        /// <summary>
        /// Records can have more or less fields than the header.
        /// </summary>
        Allow,
        /// <summary>
        /// Throws an exception when a record has more or less fields than the header.
        /// </summary>
        Throw,
        /// <summary>
        /// Skips records that have a different field count than the header.
        /// </summary>
        Skip
    }

    /// <summary>
    /// Action to take when the reader encounters a missing field.
    /// </summary>
    public enum CsvMissingFieldHandling
    {
        /// <summary>
        /// Returns an empty value for a missing field.
        /// </summary>
        ReturnEmpty,
        /// <summary>
        /// Throws an exception for a missing field.
        /// </summary>
        Throw
    }

    /// <summary>
    /// Provides the kind of member in a record.
    /// </summary>
    public enum CsvRecordMemberKind
    {
        /// <summary>
        /// A single column field.
        /// </summary>
        Column,

        /// <summary>
        /// A collection of columns.
        /// </summary>
        Collection,

        /// <summary>
        /// A nested record object.
        /// </summary>
        Nested,

        /// <summary>
        /// A constant value.
        /// </summary>
        Constant
    }

    /// <summary>
    /// Handling for CSV injection / formula injection.
    /// </summary>
    public enum CsvInjection
    {
        /// <summary>
        /// No injection protection. Values are written as-is.
        /// </summary>
        None,

        /// <summary>
        /// Escape values that start with a potential injection character.
        /// </summary>
        Escape,

        /// <summary>
        /// Strip any potential injection characters from the start of the value.
        /// </summary>
        Strip,

        /// <summary>
        /// Throw an exception.
        /// </summary>
        Throw,
    }

    /// <summary>
    /// Decides whether a record should be skipped when reading.
    /// </summary>
    /// <param name="record">The record that was just parsed.</param>
    /// <returns><see langword="true"/> if the record should be skipped.</returns>
    public delegate bool CsvShouldSkipRecord(CsvRow record);

    /// <summary>
    /// Decides whether a field should be quoted when writing.
    /// </summary>
    /// <param name="field">The unquoted value being written.</param>
    /// <param name="fieldIndex">Index of the cell within the record.</param>
    /// <param name="recordIndex">Index of the record.</param>
    /// <returns><see langword="true"/> if the value should be quoted.</returns>
    public delegate bool CsvShouldQuote(ReadOnlySpan<char> field, Type? fieldType, int fieldIndex, long recordIndex);
}
