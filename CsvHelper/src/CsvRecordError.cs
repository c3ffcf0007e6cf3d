using System;

namespace CsvHelper;

/// <summary>
/// A record that could not be mapped onto the target type.
/// </summary>
/// <param name="RowNumber">The number of the record that failed to map.</param>
/// <param name="ByteOffset">The byte offset of the start of the record.</param>
/// <param name="Exception">The exception thrown while mapping the record.</param>
/// <param name="RawRecord">The failed record's raw text.</param>
public readonly record struct CsvRecordError(
	long RowNumber,
	long ByteOffset,
	Exception Exception,
	string RawRecord
);
