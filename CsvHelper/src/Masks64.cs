/*
 * Builds the per-byte match masks for a 64-byte block using only scalar 64-bit words, with no
 * vector types. The block is read as eight 8-byte words, and each word's match results are shifted
 * to that word's byte offset and ORed into the 64-bit accumulators.
 */
using System.Runtime.CompilerServices;

namespace CsvHelper;

/// <summary>
/// Portable <see cref="IBlockMasks{T}"/>: one 8-byte SWAR compare per eighth of the
/// 64-byte block. Byte match built from portable bit ops.
/// </summary>
internal struct Masks64 : IBlockMasks<Masks64>
{
	private ulong sepPattern;
	private ulong quotePattern;
	private ulong commentPattern;

	public readonly Masks64 Create(byte separator, byte quote, byte comment) => new()
	{
		sepPattern = Portable.Repeat(separator),
		quotePattern = Portable.Repeat(quote),
		commentPattern = Portable.Repeat(comment),
	};

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public readonly void Compute(ref byte p, bool quotes, bool comments,
		out ulong sepM, out ulong lfM, out ulong crM, out ulong qM, out ulong cmM)
	{
		// The accumulators start at zero, so a disabled quote or comment mask comes out as zero.
		var a = 0UL;
		var b = 0UL;
		var c = 0UL;
		var d = 0UL;
		var e = 0UL;

		for (var j = 0; j < 64; j += 8)
		{
			// The little-endian load places the byte at offset j in the low end of the word,
			// whatever the machine's byte order.
			var w = Portable.LoadLittleEndian(ref Unsafe.Add(ref p, j));

			// Shifting by j puts each word's results at its byte offset, so the word at offset 8
			// fills bits 8 to 15.
			a |= Portable.MoveMask(Portable.MatchBytes(w, sepPattern)) << j;
			b |= Portable.MoveMask(Portable.MatchBytes(w, 0x0A0A0A0A0A0A0A0A)) << j;
			c |= Portable.MoveMask(Portable.MatchBytes(w, 0x0D0D0D0D0D0D0D0D)) << j;

			if (quotes) d |= Portable.MoveMask(Portable.MatchBytes(w, quotePattern)) << j;
			if (comments) e |= Portable.MoveMask(Portable.MatchBytes(w, commentPattern)) << j;
		}

		sepM = a;
		lfM = b;
		crM = c;
		qM = d;
		cmM = e;
	}
}
