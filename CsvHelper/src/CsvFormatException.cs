using System;

namespace CsvHelper;

/// <summary>
/// The exception that is thrown when a CSV format error occurs.
/// </summary>
/// <remarks>
/// Creates a new instance.
/// </remarks>
/// <param name="message">The exception message.</param>
/// <param name="recordNumber">The record number where the error occurred.</param>
/// <param name="byteOffset">The byte offset in the input stream.</param>
/// <param name="innerException">The inner exception.</param>
public sealed class CsvFormatException(string message, long recordNumber, long byteOffset, Exception? innerException)
    : FormatException(message, innerException)
{
    /// <summary>
    /// Gets the field index within the record where the error occurred.
    /// </summary>
    public int FieldIndex { get; init; } = -1;

    /// <summary>
    /// Creates a new instance.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public CsvFormatException(string message) : this(message, 0, 0, null)
    {
    }

    /// <summary>
    /// Creates a new instance.
    /// </summary>
    /// <param name="message">The exception message.</param>
    /// <param name="recordNumber">The record number where the error occurred.</param>
    /// <param name="byteOffset">The byte offset in the input stream.</param>
    public CsvFormatException(string message, long recordNumber, long byteOffset) : this(message, recordNumber, byteOffset, null)
    {
    }

    /// <summary>
    /// The record number where the error occurred.
    /// </summary>
    public long RecordNumber { get; } = recordNumber;

    /// <summary>
    /// The byte offset in the input stream.
    /// </summary>
    public long ByteOffset { get; } = byteOffset;

    /// <summary>
    /// Gets the line number (based on invalid line endings).
    /// </summary>
    public long LineNumber { get; init; }

    /// <summary>
    /// The name of the field or property.
    /// </summary>
    public string? Member { get; init; }
}
