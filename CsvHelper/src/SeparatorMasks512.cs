/*
 * Builds the per-byte class masks for a 64-byte window from a single 512-bit load, so the most
 * significant bits of each comparison already form the 64-bit result, with bit n for byte n. Flags
 * that are false leave their mask zero.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using static System.Runtime.InteropServices.MemoryMarshal;

namespace CsvHelper;

internal struct SeparatorMasks512 : ISeparatorMasks<SeparatorMasks512>
{
	private byte[] separator;
	private Vector512<byte> first;
	private Vector512<byte> second;
	private Vector512<byte> special;
	private Vector512<byte> comment;
	private Vector512<byte> replacement;

	public readonly SeparatorMasks512 Create(byte[] separator, int special, int comment, byte replacement) =>
		new()
		{
			separator = separator,
			first = Vector512.Create(separator[0]),
			second = Vector512.Create(separator.Length > 1 ? separator[1] : (byte)0),
			special = Vector512.Create((byte)special),
			comment = Vector512.Create((byte)comment),
			replacement = Vector512.Create(replacement),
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
		var v = Vector512.LoadUnsafe(in p);

		var b = Vector512.ExtractMostSignificantBits(Vector512.Equals(v, first));

		// Copied before narrowing, so firstM keeps every first-byte hit.
		firstM = firsts ? b : 0;

		// Narrows b one separator byte at a time on scalar masks: a position stays set only if
		// byte n + i equals separator[i] for every i below separatorLength. This needs
		// separatorLength - 1 readable bytes past the window.
		if (separatorLength > 1)
		{
			b &= Vector512.ExtractMostSignificantBits(Vector512.Equals(
				Vector512.LoadUnsafe(in p, 1), second));

			ref var s = ref GetArrayDataReference(separator);

			for (var i = 2; i < separatorLength; i++)
			{
				b &= Vector512.ExtractMostSignificantBits(Vector512.Equals(
					Vector512.LoadUnsafe(in p, (nuint)i), Vector512.Create(Unsafe.Add(ref s, i))));
			}
		}

		sepM = b;
		spM = specials ? Vector512.ExtractMostSignificantBits(Vector512.Equals(v, special)) : 0;
		nlM = lineBreaks ? Vector512.ExtractMostSignificantBits(Vector512.Equals(v, Vector512.Create((byte)'\n')) | Vector512.Equals(v, Vector512.Create((byte)'\r'))) : 0;
		cmM = comments ? Vector512.ExtractMostSignificantBits(Vector512.Equals(v, comment)) : 0;
		// The replacement mask is produced regardless of the flags.
		rpM = Vector512.ExtractMostSignificantBits(Vector512.Equals(v, replacement));
		wsM = blanks ? Vector512.ExtractMostSignificantBits(Vector512.Equals(v, Vector512.Create((byte)' ')) | Vector512.Equals(v, Vector512.Create((byte)'\t'))) : 0;
	}
}
