/*
 * Lookup tables for the compactors, built once at type initialization. Expand turns an 8-bit mask
 * into 0xFF bytes, Shuffle lists the byte indices of the set bits, and PairShuffle does the same
 * for 9-bit masks.
 */
namespace CsvHelper;

internal static class SeparatorTables
{
	public static readonly ulong[] Expand = BuildExpand();
	public static readonly ulong[] Shuffle = BuildShuffle();
	public static readonly ulong[] PairShuffle = BuildPairShuffle();

	private static ulong[] BuildPairShuffle()
	{
		var t = new ulong[512];

		for (var m = 0; m < 512; m++)
		{
			var sh = 0x8080808080808080UL;
			var d = 0;

			for (var i = 0; i < 8; i++)
			{
				if ((m & 1 << i) == 0)
				{
					continue;
				}

				// Bit i + 1 decides the source: if the next byte is kept, source byte i is copied;
				// otherwise lane 8 is chosen.
				var src = (m & 2 << i) == 0 ? 8 : i;

				sh = (sh & ~(0xFFUL << 8 * d)) | ((ulong)src << 8 * d);

				d++;
			}

			t[m] = sh;
		}

		return t;
	}

	private static ulong[] BuildExpand()
	{
		var t = new ulong[256];

		for (var i = 0; i < 256; i++)
		{
			for (var j = 0; j < 8; j++)
			{
				if ((i & 1 << j) != 0)
				{
					t[i] |= 0xFFUL << (8 * j);
				}
			}
		}

		return t;
	}

	private static ulong[] BuildShuffle()
	{
		var t = new ulong[256];

		for (var i = 0; i < 256; i++)
		{
			var sh = 0x8080808080808080UL;
			var d = 0;

			for (var j = 0; j < 8; j++)
			{
				if ((i & 1 << j) == 0)
				{
					continue;
				}

				// E.g. i = 0b00101001 gives 0x8080808080050300: indices 0, 3 and 5 are packed low,
				// with 0x80 in the unused bytes.
				sh = (sh & ~(0xFFUL << 8 * d)) | ((ulong)j << 8 * d);

				d++;
			}

			t[i] = sh;
		}

		return t;
	}
}
