/*
 * Computes the same per-byte class masks without SIMD, treating the 64-byte window as eight 8-byte
 * words compared byte-wise against broadcast constants. Each word yields eight mask bits, which
 * are shifted to bit j for byte j of the window. Classes whose flag is false stay zero.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using static System.Runtime.InteropServices.MemoryMarshal;

namespace CsvHelper;

internal struct SeparatorMasks64 : ISeparatorMasks<SeparatorMasks64>
{
	private const ulong Lf = 0x0A0A_0A0A_0A0A_0A0AUL; // '\n'
	private const ulong Cr = 0x0D0D_0D0D_0D0D_0D0DUL; // '\r'
	private const ulong Space = 0x2020_2020_2020_2020UL; // ' '
	private const ulong Tab = 0x0909_0909_0909_0909UL; // '\t'

	private byte[] separator;
	private ulong first;
	private ulong special;
	private ulong comment;
	private ulong replacement;

	public readonly SeparatorMasks64 Create(byte[] separator, int special, int comment, byte replacement) =>
		new()
		{
			separator = separator,
			first = Portable.Repeat(separator[0]),
			special = Portable.Repeat((byte)special),
			comment = Portable.Repeat((byte)comment),
			replacement = Portable.Repeat(replacement),
		};

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public readonly void Compute(
		ref byte p,
		int separatorLength,
		bool firsts,
		bool specials,
		bool lineBreaks,
		bool comments,
		bool blanks,
		out ulong firstM,
		out ulong sepM,
		out ulong spM,
		out ulong nlM,
		out ulong cmM,
		out ulong rpM,
		out ulong wsM)
	{
		ulong firstBits = 0, sepBits = 0, specialBits = 0, lineBits = 0, commentBits = 0, replaceBits = 0, blankBits = 0;

		// Separator bytes are read through an unchecked reference, so separatorLength must not
		// exceed the stored array's length.
		ref byte sep = ref GetArrayDataReference(separator);

		for (var j = 0; j < 64; j += 8)
		{
			var chunk = Portable.LoadLittleEndian(ref Unsafe.Add(ref p, j));

			// firstBits is taken from this unnarrowed match, so it flags every first separator
			// byte.
			var match = Portable.MatchBytes(chunk, first);

			if (firsts)
			{
				firstBits |= Portable.MoveMask(match) << j;
			}

			// Narrows the first-byte matches by comparing the word starting q bytes later with
			// separator[q]. The loop ends early once no position in this word can still match, and
			// it reads up to separatorLength - 1 bytes past the window.
			for (var q = 1; q < separatorLength && match != 0UL; q++)
			{
				match &= Portable.MatchBytes(Portable.LoadLittleEndian(ref Unsafe.Add(ref p, j + q)), Portable.Repeat(Unsafe.Add(ref sep, q)));
			}

			sepBits |= Portable.MoveMask(match) << j;

			if (specials)
			{
				specialBits |= Portable.MoveMask(Portable.MatchBytes(chunk, special)) << j;
			}

			if (lineBreaks)
			{
				lineBits |= Portable.MoveMask(Portable.MatchBytes(chunk, Lf) | Portable.MatchBytes(chunk, Cr)) << j;
			}

			if (comments)
			{
				commentBits |= Portable.MoveMask(Portable.MatchBytes(chunk, comment)) << j;
			}

			// Replacement hits are gathered unconditionally.
			replaceBits |= Portable.MoveMask(Portable.MatchBytes(chunk, replacement)) << j;

			if (blanks)
			{
				blankBits |= Portable.MoveMask(Portable.MatchBytes(chunk, Space) | Portable.MatchBytes(chunk, Tab)) << j;
			}
		}

		firstM = firstBits;
		sepM = sepBits;
		spM = specialBits;
		nlM = lineBits;
		cmM = commentBits;
		rpM = replaceBits;
		wsM = blankBits;
	}
}
