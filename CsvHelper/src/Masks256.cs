/*
 * Builds the same five per-byte match masks for a 64-byte block as the other mask types, using two
 * 32-byte compares per byte value. A match at byte j sets bit j, and the quote and comment masks
 * stay zero when their flags are off.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;

namespace CsvHelper;

/// <summary>
/// 256-bit <see cref="IBlockMasks{T}"/>: two half vectors per term per 64-byte block.
/// </summary>
internal struct Masks256 : IBlockMasks<Masks256>
{
	/// <summary>
	/// Each of these fields repeats its byte across all 32 lanes, so one compare tests a whole half
	/// block.
	/// </summary>
	private Vector256<byte> sep;
	private Vector256<byte> quote;
	private Vector256<byte> comment;

	public readonly Masks256 Create(byte separator, byte quote, byte comment) => new()
	{
		sep = Vector256.Create(separator),
		quote = Vector256.Create(quote),
		comment = Vector256.Create(comment),
	};

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public readonly void Compute(ref byte p, bool quotes, bool comments,
		out ulong sepM, out ulong lfM, out ulong crM, out ulong qM, out ulong cmM)
	{
		// The two loads read bytes 0 to 31 and 32 to 63, so 64 bytes from p must be readable.
		var x = Vector256.LoadUnsafe(in p);
		var y = Vector256.LoadUnsafe(in p, 32);

		sepM = Bits(Vector256.Equals(x, sep), Vector256.Equals(y, sep));
		lfM = Bits(Vector256.Equals(x, Vector256.Create((byte)0x0A)), Vector256.Equals(y, Vector256.Create((byte)0x0A)));
		crM = Bits(Vector256.Equals(x, Vector256.Create((byte)0x0D)), Vector256.Equals(y, Vector256.Create((byte)0x0D)));
		qM = quotes ? Bits(Vector256.Equals(x, quote), Vector256.Equals(y, quote)) : 0UL;
		cmM = comments ? Bits(Vector256.Equals(x, comment), Vector256.Equals(y, comment)) : 0UL;
	}

	/// <summary>
	/// The low half's 32 bits fill bits 0 to 31 and the high half's bits are shifted to 32 to 63: a
	/// match at byte 40 is bit 8 of hi and ends up as bit 40.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static ulong Bits(Vector256<byte> lo, Vector256<byte> hi) =>
		Vector256.ExtractMostSignificantBits(lo) | (ulong)Vector256.ExtractMostSignificantBits(hi) << 32;
}
