/*
 * Turns the set bits of termM into int entries written to dst in ascending bit order, each holding
 * start combined with flagAll plus the bit's index within the 64-bit block. The first eight
 * entries are written straight out, the next eight only when count exceeds 8, and any beyond
 * sixteen in a loop. A second pass then sets the sign bit on each entry whose position is also set
 * in decodeM.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace CsvHelper;

/// <summary>
/// Scalar TZCNT/BLSR walk.
/// </summary>
internal struct BitFlattener : IFlattener<BitFlattener>
{
	public readonly BitFlattener Create() => new();

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public readonly unsafe void Write(ref int dst, ulong termM, ulong decodeM,
		int count, int start, int flagAll)
	{
		// Computed once and added to each bit index written below.
		var baseEntry = start | flagAll;

		var m = termM;

		// The first eight slots are written whatever count is, so dst must have room for at least
		// eight entries.
		Unsafe.Add(ref dst, 0) = baseEntry + BitOperations.TrailingZeroCount(m);
		// Clears the lowest set bit, so the next TrailingZeroCount finds the following position:
		// 0b1100 becomes 0b1000.
		m &= m - 1;

		Unsafe.Add(ref dst, 1) = baseEntry + BitOperations.TrailingZeroCount(m);
		m &= m - 1;

		Unsafe.Add(ref dst, 2) = baseEntry + BitOperations.TrailingZeroCount(m);
		m &= m - 1;

		Unsafe.Add(ref dst, 3) = baseEntry + BitOperations.TrailingZeroCount(m);
		m &= m - 1;

		Unsafe.Add(ref dst, 4) = baseEntry + BitOperations.TrailingZeroCount(m);
		m &= m - 1;

		Unsafe.Add(ref dst, 5) = baseEntry + BitOperations.TrailingZeroCount(m);
		m &= m - 1;

		Unsafe.Add(ref dst, 6) = baseEntry + BitOperations.TrailingZeroCount(m);
		m &= m - 1;

		Unsafe.Add(ref dst, 7) = baseEntry + BitOperations.TrailingZeroCount(m);
		m &= m - 1;

		if (count > 8)
		{
			Unsafe.Add(ref dst, 8) = baseEntry + BitOperations.TrailingZeroCount(m);
			m &= m - 1;

			Unsafe.Add(ref dst, 9) = baseEntry + BitOperations.TrailingZeroCount(m);
			m &= m - 1;

			Unsafe.Add(ref dst, 10) = baseEntry + BitOperations.TrailingZeroCount(m);
			m &= m - 1;

			Unsafe.Add(ref dst, 11) = baseEntry + BitOperations.TrailingZeroCount(m);
			m &= m - 1;

			Unsafe.Add(ref dst, 12) = baseEntry + BitOperations.TrailingZeroCount(m);
			m &= m - 1;

			Unsafe.Add(ref dst, 13) = baseEntry + BitOperations.TrailingZeroCount(m);
			m &= m - 1;

			Unsafe.Add(ref dst, 14) = baseEntry + BitOperations.TrailingZeroCount(m);
			m &= m - 1;

			Unsafe.Add(ref dst, 15) = baseEntry + BitOperations.TrailingZeroCount(m);
			m &= m - 1;

			// From slot 16 on, the loop runs until m has no bits left rather than up to count.
			if (count > 16)
			{
				nint i = 16;

				do
				{
					Unsafe.Add(ref dst, i) = baseEntry + BitOperations.TrailingZeroCount(m);
					m &= m - 1;
					i++;
				}
				while (m != 0);
			}
		}

		// Set the sign bit on each entry that sits at a decode position.
		while (decodeM != 0)
		{
			// Isolates the lowest set bit of decodeM through two's complement: 0b1100 gives
			// 0b0100.
			var a = decodeM & (0UL - decodeM);

			// The entry's index is the number of term bits below that position: with termM 0b1011
			// and a 0b1000, termM & 0b0111 has two bits, so dst[2] is flagged.
			ref var e = ref Unsafe.Add(ref dst, BitOperations.PopCount(termM & (a - 1)));
			e = e | int.MinValue;

			decodeM ^= a;
		}
	}
}
