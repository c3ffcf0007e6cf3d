namespace CsvHelper;

/// <summary>
/// The state a scan carries from one 64-byte block into the next.
/// </summary>
internal struct ScanCarry
{
	/// <summary>
	/// The carry a scan starts with: the input begins as if a delimiter and a row start
	/// came right before it.
	/// </summary>
	public static ScanCarry Initial => new() { PrevDelim = 1, PrevRowStart = 1 };

	public ulong InQuote;
	public ulong PrevDelim;
	public ulong PrevCloseQ;
	public ulong PrevCr;
	public ulong PrevRowStart;
	public ulong FieldQuoted;
	public ulong PrevEscape;
	public ulong PrevEscapedCr;
}
