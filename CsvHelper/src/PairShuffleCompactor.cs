/*
 * Compacts a 64-byte block in eight 8-byte groups with a byte shuffle driven by the PairShuffle
 * table. Each group's 9-bit index is its own eight keep bits plus the next byte's keep bit, and a
 * kept byte whose following byte is not kept comes out as the replacement byte instead of itself.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using static System.Runtime.InteropServices.MemoryMarshal;

namespace CsvHelper;

internal struct PairShuffleCompactor : ICompactor<PairShuffleCompactor>
{
	private Vector128<byte> replacement;

	public readonly PairShuffleCompactor Create(byte replacement) =>
		new() { replacement = Vector128.AsByte(Vector128.Create(0UL, 0x0101_0101_0101_0101UL * replacement)) };

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public readonly int Compact(
		ref byte source,
		ref byte destination,
		ulong replace,
		ulong keep)
	{
		ref var shuffle = ref GetArrayDataReference(SeparatorTables.PairShuffle);

		var written = 0;

		for (var g = 0; g < 56; g += 8)
		{
			written = Group(ref source, ref destination, ref shuffle, g, keep >> g & 0x1FFUL, written);
		}

		// The last group has no next byte, so bit 8 is set unless byte 63 is flagged in replace.
		return Group(ref source, ref destination, ref shuffle, 56, keep >> 56 | ((~replace >> 63) << 8), written);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private readonly int Group(ref byte source, ref byte destination, ref ulong shuffle, int g, ulong index, int written)
	{
		var chunk = Unsafe.ReadUnaligned<ulong>(in Unsafe.Add(ref source, g));

		var v = Vector128.ShuffleNative(
			Vector128.AsByte(Vector128.CreateScalar(chunk)) | replacement,
			Vector128.AsByte(Vector128.CreateScalarUnsafe(Unsafe.Add(ref shuffle, (nint)index))));

		Unsafe.WriteUnaligned(
			ref Unsafe.Add(ref destination, written),
			Vector128.ToScalar(Vector128.AsUInt64(v)));

		return written + BitOperations.PopCount((uint)index & 0xFFU);
	}
}
