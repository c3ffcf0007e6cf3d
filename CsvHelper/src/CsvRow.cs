using System.Text;

namespace CsvHelper;

/// <summary>A view of one record produced by <see cref="CsvReader.Read"/>, addressable by index or name.</summary>
public readonly ref struct CsvRow
{
    private readonly CsvReader reader;

    /// <summary>
    /// The row holds only the reader, so every member reflects the reader's current record rather
    /// than a copy.
    /// </summary>
    internal CsvRow(CsvReader reader)
    {
        this.reader = reader;
    }

    internal CsvReader Reader => reader;

    /// <summary>The number of fields in this record.</summary>
    public int FieldCount => reader.FieldCount;

    /// <summary>The row number of this record.</summary>
    public long RowNumber => reader.RowNumber;

    /// <summary>Gets the field at <paramref name="index"/>.</summary>
    public CsvField this[int index] => new(reader, reader.GetSpan(index), index);

    public CsvField this[string name] => reader[name];

    /// <summary>The raw bytes of this record exactly as they appeared in the input, before any escape processing.</summary>
    public ReadOnlySpan<byte> RawRecord => reader.RawRecord;

    /// <summary>The span of field <paramref name="index"/> over the internal buffer.</summary>
    public ReadOnlySpan<byte> GetSpan(int index) => reader.GetSpan(index);

    /// <summary>Materializes field <paramref name="index"/> as a string.</summary>
    public string GetString(int index) => reader.GetString(index);

    public T Parse<T>(int index)
        where T : ISpanParsable<T> => reader.Parse<T>(index);

    /// <summary>Parses field <paramref name="index"/> with a caller-supplied parser.</summary>
    public T Parse<T>(int index, Func<string, IFormatProvider?, T> parser) => reader.Parse(index, parser);

    /// <summary>Materializes every field as a string.</summary>
    public string[] ToArray()
    {
        // Sized by the current record's field count, so a ragged record yields an array of its own
        // length.
        var fields = new string[reader.FieldCount];
        for (var i = 0; i < fields.Length; i++)
        {
            fields[i] = reader.GetString(i);
        }
        return fields;
    }

    /// <summary>The record as a dictionary from column name to field value. With headers, columns by header name; without, columns 1..N as <c>Field1</c>.., <c>Field2</c>.. If the header record repeats a name the first occurrence wins.</summary>
    public Dictionary<string, string?> ToDictionary()
    {
        var headers = reader.Headers;
        // With headers the count follows the header, not the record; the indices passed to
        // GetStringOrNull then range over the header's length even if this record has fewer
        // fields.
        var count = headers.Count > 0 ? headers.Count : reader.FieldCount;
        var data = new Dictionary<string, string?>(count);
        for (var i = 0; i < count; i++)
        {
            var key = headers.Count > 0
                ? headers[i]
                : "Field" + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Checking before Add keeps the first occurrence of a repeated header name and avoids
            // the duplicate-key exception Add would throw.
            if (!data.ContainsKey(key))
            {
                // Values may be null, as GetStringOrNull decides, so null-like fields stay
                // distinguishable from empty strings.
                data.Add(key, reader.GetStringOrNull(i));
            }
        }
        return data;
    }

    /// <summary>The raw record text as UTF-8, before unescaping.</summary>
    public override string ToString() => Encoding.UTF8.GetString(reader.RawRecord);
}

/// <summary>A view of one CSV field; convert it or copy it to a string.</summary>
public readonly ref struct CsvField
{
    private readonly CsvReader reader;
    private readonly int index;

    internal CsvField(CsvReader reader, ReadOnlySpan<byte> span, int index)
    {
        this.reader = reader;
        this.index = index;
        // The span is stored beside the index so conversions work on these exact bytes while the
        // index lets the reader apply per-field settings.
        Span = span;
    }

    /// <summary>The raw UTF-8 bytes of this field.</summary>
    public ReadOnlySpan<byte> Span { get; }

    internal CsvReader Reader => reader;

    /// <summary>The number of bytes in this field.</summary>
    public int Length => Span.Length;

    /// <summary>Whether this field's bytes are empty.</summary>
    public bool IsEmpty => Span.IsEmpty;

    /// <summary>Materializes the field as a string.</summary>
    public override string ToString() => reader.MakeString(Span, index);

    public T Parse<T>()
        where T : ISpanParsable<T> => reader.ParseSpan<T>(Span, index);

    public bool TryParse<T>(out T value)
        where T : ISpanParsable<T> => reader.TryParseSpan(Span, index, out value);

    /// <summary>Converts this field, returning null if it is null-like or does not parse.</summary>
    public T? ParseOrNull<T>()
        where T : struct, ISpanParsable<T>
        => reader.IsNullSpan(Span) || !reader.TryParseSpan<T>(Span, index, out var value) ? null : value;

    /// <summary>Converts this field with a caller-supplied parser.</summary>
    public T Parse<T>(Func<string, IFormatProvider?, T> parser) => reader.ParseWith(Span, index, parser);

    /// <summary>Converts this field with a caller-supplied parser, returning <c>false</c> when the parser does.</summary>
    public bool TryParse<T>(CsvTryParser<T> parser, out T value) => reader.TryParseWith(Span, index, parser, out value);

    /// <summary>Converts this field with a caller-supplied parser, returning null if it is null-like or does not parse.</summary>
    public T? ParseOrNull<T>(CsvTryParser<T> parser)
        where T : struct
        => reader.IsNullSpan(Span) || !reader.TryParseWith(Span, index, parser, out var value) ? null : value;
}
