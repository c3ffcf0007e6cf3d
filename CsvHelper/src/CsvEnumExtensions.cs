using System;
using System.Diagnostics.CodeAnalysis;

namespace CsvHelper;

/// <summary>
/// Extension methods for enum parsing on reader, row, and field types.
/// </summary>
public static class CsvEnumExtensions
{
    /// <summary>
    /// Enum parsing by name reads the enum's public fields, so every generic parameter carries this
    /// annotation to keep those fields from being trimmed.
    /// </summary>
    internal const DynamicallyAccessedMemberTypes EnumMembers = DynamicallyAccessedMemberTypes.PublicFields;

    /// <summary>
    /// Parses an enum from the field at the given index in the current row.
    /// </summary>
    public static TEnum Parse<[DynamicallyAccessedMembers(EnumMembers)] TEnum>(this CsvReader reader, int index)
        where TEnum : struct, Enum
    {
        ArgumentNullException.ThrowIfNull(reader);
        return CsvEnum<TEnum>.Parse(reader.GetSpan(index), reader.HideValues);
    }

    /// <summary>
    /// Parses an enum from the named field in the current row.
    /// </summary>
    public static TEnum Parse<[DynamicallyAccessedMembers(EnumMembers)] TEnum>(this CsvReader reader, string name)
        where TEnum : struct, Enum
    {
        ArgumentNullException.ThrowIfNull(reader);
        // The name is resolved to a column index first, so the parse shares the same span lookup
        // and error behaviour as the positional overload.
        return reader.Parse<TEnum>(reader.GetFieldIndex(name));
    }

    /// <summary>
    /// Tries to parse an enum from the field at the given index.
    /// </summary>
    public static bool TryParse<[DynamicallyAccessedMembers(EnumMembers)] TEnum>(this CsvReader reader, int index, out TEnum value)
        where TEnum : struct, Enum
    {
        ArgumentNullException.ThrowIfNull(reader);
        return CsvEnum<TEnum>.TryParse(reader.GetSpan(index), out value);
    }

    /// <summary>
    /// Parses an enum from the field at the given index in the specified row.
    /// </summary>
    public static TEnum Parse<[DynamicallyAccessedMembers(EnumMembers)] TEnum>(this CsvRow row, int index)
        where TEnum : struct, Enum
    {
        // Delegates to the reader, so the row's index addresses the reader's current record.
        return row.Reader.Parse<TEnum>(index);
    }

    /// <summary>
    /// Parses an enum from the specified span value.
    /// </summary>
    public static TEnum Parse<[DynamicallyAccessedMembers(EnumMembers)] TEnum>(this CsvField field)
        where TEnum : struct, Enum
    {
        // HideValues is passed so a failed parse can leave the raw field text out of the error it
        // raises; the TryParse forms take no such flag because they report failure by return
        // value.
        return CsvEnum<TEnum>.Parse(field.Span, field.Reader.HideValues);
    }

    /// <summary>
    /// Tries to parse an enum from the specified span value.
    /// </summary>
    public static bool TryParse<[DynamicallyAccessedMembers(EnumMembers)] TEnum>(this CsvField field, out TEnum value)
        where TEnum : struct, Enum
    {
        return CsvEnum<TEnum>.TryParse(field.Span, out value);
    }

    /// <summary>
    /// Parses an enum from the span, or returns null if the field is null/empty.
    /// </summary>
    public static TEnum? ParseOrNull<[DynamicallyAccessedMembers(EnumMembers)] TEnum>(this CsvField field)
        where TEnum : struct, Enum
    {
        // A field the reader treats as null yields null before parsing is tried, and text that
        // fails to parse also yields null instead of throwing, so this form never reports
        // malformed enum text.
        return field.Reader.IsNullSpan(field.Span) || !CsvEnum<TEnum>.TryParse(field.Span, out var value)
            ? null
            : value;
    }

    /// <summary>
    /// Parses an enum from the specified span value.
    /// </summary>
    public static TEnum Parse<[DynamicallyAccessedMembers(EnumMembers)] TEnum>(this CsvDynamicRecord record, string name)
        where TEnum : struct, Enum
    {
        ArgumentNullException.ThrowIfNull(record);
        return CsvEnum<TEnum>.Parse(record.FieldSpan(name), record.HideValues);
    }
}
