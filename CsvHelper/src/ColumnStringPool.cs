using System.Runtime.CompilerServices;

namespace CsvHelper;

/// <summary>
/// The intern table of one column behind <see cref="CsvStringPool"/>: equal bytes give the same
/// string instance while they stay in the table.
/// </summary>
/// <remarks>
/// The table is a fixed number of sets of a few entries each, so it never grows; a miss replaces
/// the entry of its set that was seen the longest ago. Entries are immutable objects swapped in
/// whole, so pools that share the table may read it while another writes.
/// </remarks>
internal sealed class ColumnStringPool
{
	private const int Sets = 64;
	private const int Ways = 4;

	private readonly Entry?[] entries = new Entry?[Sets * Ways];

	/// <summary>
	/// The string of the bytes at <paramref name="p"/>; <paramref name="hint"/> is the slot that
	/// matched last in this column, which a column of repeated values hits first time.
	/// </summary>
	public string Get(ref byte p, int length, long record, ref int hint)
	{
		var bytes = MemoryMarshal.CreateReadOnlySpan(ref p, length);

		if (entries[hint & (entries.Length - 1)] is { } last && bytes.SequenceEqual(last.Bytes))
		{
			last.Seen = record;
			return last.Value;
		}

		var hash = new HashCode();
		hash.AddBytes(bytes);
		var set = (hash.ToHashCode() & (Sets - 1)) * Ways;
		var victim = set;

		for (var i = set; i < set + Ways; i++)
		{
			var entry = entries[i];

			if (entry is null)
			{
				victim = i;
				break;
			}

			if (bytes.SequenceEqual(entry.Bytes))
			{
				entry.Seen = record;
				hint = i;
				return entry.Value;
			}

			// The entry seen the longest ago is replaced, so values that recur stay in.
			if (entry.Seen < entries[victim]!.Seen)
			{
				victim = i;
			}
		}

		var value = Utf8String.Create(bytes);
		entries[victim] = new Entry(bytes.ToArray(), value) { Seen = record };
		hint = victim;
		return value;
	}

	private sealed class Entry(byte[] bytes, string value)
	{
		public readonly byte[] Bytes = bytes;
		public readonly string Value = value;

		// Written without a lock by every pool sharing the table; a lost update only makes an
		// entry look older than it is.
		public long Seen;
	}
}
