/*
 * Packs one 64-byte block with AVX-512 VBMI2. Bytes flagged in replace are first overwritten with
 * the replacement byte, then the bytes flagged in keep are compressed to the front of the
 * destination.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace CsvHelper;

internal struct CompressCompactor : ICompactor<CompressCompactor>
{
	private Vector512<byte> replacement;
	private Vector512<byte> spreadIndex;
	private Vector512<byte> bitOfByte;

	public readonly CompressCompactor Create(byte replacement) =>
		new()
		{
			replacement = Vector512.Create(replacement),
			spreadIndex = VectorMask.SpreadIndex,
			bitOfByte = VectorMask.BitOfByte,
		};

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public readonly int Compact(
		ref byte source,
		ref byte destination,
		ulong replace,
		ulong keep)
	{
		var v = Vector512.ConditionalSelect(
			VectorMask.FromBits(replace, spreadIndex, bitOfByte),
			replacement,
			Vector512.LoadUnsafe(in source));

		// All 64 lanes are stored, with zeros after the kept bytes, so destination needs 64
		// writable bytes; the return value counts only the kept ones.
		Vector512.StoreUnsafe(
			Avx512Vbmi2.Compress(default, VectorMask.FromBits(keep, spreadIndex, bitOfByte), v),
			ref destination);

		return BitOperations.PopCount(keep);
	}
}
