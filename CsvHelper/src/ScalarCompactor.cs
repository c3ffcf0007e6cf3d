/*
 * Compacts a 64-byte block without SIMD. For each 8-byte group it overwrites the bytes flagged in
 * replace with the replacement byte through the Expand table, then removes every byte not flagged
 * in keep by shifting the higher bytes down.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using static System.Runtime.InteropServices.MemoryMarshal;

namespace CsvHelper;

internal struct ScalarCompactor : ICompactor<ScalarCompactor>
{
	private ulong replacement;

	public readonly ScalarCompactor Create(byte replacement) =>
		new() { replacement = Portable.Repeat(replacement) };

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public readonly int Compact(
		ref byte source,
		ref byte destination,
		ulong replace,
		ulong keep)
	{
		ref var c = ref GetArrayDataReference(SeparatorTables.Expand);

		var written = 0;

		for (var i = 0; i < 64; i += 8)
		{
			var chunk = Portable.LoadLittleEndian(ref Unsafe.Add(ref source, i));

			var mr = Unsafe.Add(ref c, (nint)(replace >> i & 0xFFUL));

			chunk = (chunk & ~mr) | (replacement & mr);

			var k = (uint)(keep >> i) & 0xFFU;

			var skip = ~k & 0xFFU;

			// Bytes are dropped from the highest down so lower positions stay valid; e.g.
			// k=0b10110101 removes bytes 6, 3 and 1, leaving bytes 0, 2, 4, 5 and 7 in the low
			// five slots.
			while (skip != 0U)
			{
				var j = 31 - BitOperations.LeadingZeroCount(skip);

				var mask = (1UL << (8 * j)) - 1UL;

				chunk = (chunk & mask) | ((chunk >> 8) & ~mask);

				skip ^= 1U << j;
			}

			Unsafe.WriteUnaligned(ref Unsafe.Add(ref destination, written),
				BitConverter.IsLittleEndian ? chunk : BinaryPrimitives.ReverseEndianness(chunk));

			written += BitOperations.PopCount(k);
		}

		return written;
	}
}
