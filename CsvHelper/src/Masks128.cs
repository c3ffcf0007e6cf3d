/*
 * Builds five 64-bit masks for one 64-byte block, where bit j is set when byte j equals the
 * separator, line feed, carriage return, quote or comment byte. The quote and comment masks are
 * left at zero when their flags are false, which skips those compares.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;

namespace CsvHelper;

/// <summary>
/// <see cref="IBlockMasks{T}"/> on 128-bit vectors: four loads per 64-byte block.
/// </summary>
internal struct Masks128 : IBlockMasks<Masks128>
{
	/// <summary>
	/// Each field holds one byte repeated across all 16 lanes, ready for a lane-wise compare.
	/// </summary>
	private Vector128<byte> sep;
	private Vector128<byte> quote;
	private Vector128<byte> comment;

	public readonly Masks128 Create(byte separator, byte quote, byte comment) => new()
	{
		sep = Vector128.Create(separator),
		quote = Vector128.Create(quote),
		comment = Vector128.Create(comment),
	};

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public readonly void Compute(ref byte p, bool quotes, bool comments,
		out ulong sepM, out ulong lfM, out ulong crM, out ulong qM, out ulong cmM)
	{
		// Four 16-byte loads cover the block, so at least 64 bytes from p must be readable.
		var a = Vector128.LoadUnsafe(in p);
		var b = Vector128.LoadUnsafe(in p, 16);
		var c = Vector128.LoadUnsafe(in p, 32);
		var d = Vector128.LoadUnsafe(in p, 48);

		sepM = Bits(a, b, c, d, sep);
		lfM = Bits(a, b, c, d, Vector128.Create((byte)0x0A));
		crM = Bits(a, b, c, d, Vector128.Create((byte)0x0D));
		qM = quotes ? Bits(a, b, c, d, quote) : 0UL;
		cmM = comments ? Bits(a, b, c, d, comment) : 0UL;
	}

	/// <summary>
	/// Each compare yields a 16-bit mask, and each is shifted left by 16 times its slot: a match at
	/// byte 20 is bit 4 of b's mask, which the shift by 16 moves to bit 20.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static ulong Bits(Vector128<byte> a, Vector128<byte> b, Vector128<byte> c, Vector128<byte> d, Vector128<byte> v) =>
		Vector128.ExtractMostSignificantBits(Vector128.Equals(a, v))
		| (ulong)Vector128.ExtractMostSignificantBits(Vector128.Equals(b, v)) << 16
		| (ulong)Vector128.ExtractMostSignificantBits(Vector128.Equals(c, v)) << 32
		| (ulong)Vector128.ExtractMostSignificantBits(Vector128.Equals(d, v)) << 48;
}
