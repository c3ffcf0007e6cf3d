using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace CsvHelper;

/// <summary>
/// <see cref="IFlattener{T}"/> that gathers a block's term positions with one
/// <c>VPCOMPRESSB</c> and widens them to int entries.
/// </summary>
internal struct CompressFlattener : IFlattener<CompressFlattener>
{
	private Vector512<byte> positions;
	private Vector512<byte> flagged;
	private Vector512<byte> spreadIndex;
	private Vector512<byte> bitOfByte;
	private Vector512<int> keep;

	public readonly CompressFlattener Create() => new()
	{
		positions = Vector512<byte>.Indices,
		flagged = Vector512<byte>.Indices | Vector512.Create((byte)0x80),
		spreadIndex = VectorMask.SpreadIndex,
		bitOfByte = VectorMask.BitOfByte,
		keep = Vector512.Create(unchecked((int)0x8000007F)),
	};

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public readonly void Write(ref int dst, ulong termM, ulong decodeM, int count,
		int start, int flagAll)
	{
		var lanes = positions;

		// flagAll flags every lane at once; otherwise only lanes in decodeM take the flagged byte.
		if (flagAll != 0)
			lanes = flagged;
		else if (decodeM != 0)
			lanes = Vector512.ConditionalSelect(
				VectorMask.FromBits(decodeM, spreadIndex, bitOfByte), flagged, positions);

		// Compress packs the lanes selected by termM to the front, in byte order, zero filling the
		// rest.
		var compressed = Avx512Vbmi2.Compress(
			Vector512<byte>.Zero,
			VectorMask.FromBits(termM, spreadIndex, bitOfByte),
			lanes);

		var offsets = Vector512.Create(start);
		// Sixteen entries are always stored; each further group of sixteen is stored only when
		// count needs it, so dst must hold at least sixteen.
		Vector512.StoreUnsafe(Entries(compressed.GetLower().GetLower()) + offsets, ref dst);

		if (count > 16)
		{
			Vector512.StoreUnsafe(
				Entries(Avx512F.ExtractVector128(compressed, 1)) + offsets, ref dst, 16);

			if (count > 32)
			{
				Vector512.StoreUnsafe(
					Entries(Avx512F.ExtractVector128(compressed, 2)) + offsets, ref dst, 32);

				if (count > 48)
					Vector512.StoreUnsafe(
						Entries(Avx512F.ExtractVector128(compressed, 3)) + offsets, ref dst, 48);
			}
		}
	}

	// Sign-extends each byte, then keeps the low seven bits and the sign bit, so a flagged
	// lane becomes a negative entry that still carries its position.
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private readonly Vector512<int> Entries(Vector128<byte> packed) =>
		Avx512F.ConvertToVector512Int32(packed.AsSByte()) & keep;
}
