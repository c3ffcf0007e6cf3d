/*
 * Builds the per-byte match masks for a 64-byte block with one 64-byte load, so each compare
 * yields the whole 64-bit mask and bit j marks byte j.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;

namespace CsvHelper;

/// <summary>
/// 512-bit <see cref="IBlockMasks{T}"/>: one vector load per 64-byte block.
/// </summary>
internal struct Masks512 : IBlockMasks<Masks512>
{
	private Vector512<byte> sep;
	private Vector512<byte> quote;
	private Vector512<byte> comment;

	public readonly Masks512 Create(byte separator, byte quote, byte comment) => new()
	{
		sep = Vector512.Create(separator),
		quote = Vector512.Create(quote),
		comment = Vector512.Create(comment),
	};

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public readonly void Compute(ref byte p, bool quotes, bool comments,
		out ulong sepM, out ulong lfM, out ulong crM, out ulong qM, out ulong cmM)
	{
		// All 64 bytes from p are read in a single load.
		var x = Vector512.LoadUnsafe(in p);

		// Since the vector has exactly 64 lanes, the most significant bits of the compare already
		// form the full mask with no shifting or merging.
		sepM = Vector512.ExtractMostSignificantBits(Vector512.Equals(x, sep));
		lfM = Vector512.ExtractMostSignificantBits(Vector512.Equals(x, Vector512.Create((byte)0x0A)));
		crM = Vector512.ExtractMostSignificantBits(Vector512.Equals(x, Vector512.Create((byte)0x0D)));
		// When quotes or comments are off, the compare is skipped and that mask is zero.
		qM = quotes ? Vector512.ExtractMostSignificantBits(Vector512.Equals(x, quote)) : 0UL;
		cmM = comments ? Vector512.ExtractMostSignificantBits(Vector512.Equals(x, comment)) : 0UL;
	}
}
