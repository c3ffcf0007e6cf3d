namespace CsvHelper;

/// <summary>
/// A record that could not be scanned as valid CSV.
/// </summary>
/// <param name="RecordNumber">The number of the malformed record.</param>
/// <param name="Reason">Why the record could not be scanned.</param>
/// <param name="Skipped">Whether the record was skipped instead of being
/// decoded as data.</param>
/// <param name="ByteOffset">The byte offset of the start of the malformed
/// record.</param>
/// <param name="RawRecord">The malformed record's raw text.</param>
/// <param name="LineNumber">The line number on which the malformed record
/// began; <c>0</c> when not given.</param>
public readonly record struct CsvMalformedRecord(
	long RecordNumber,
	CsvMalformedReason Reason,
	bool Skipped,
	long ByteOffset,
	string RawRecord,
	long LineNumber = 0
);
