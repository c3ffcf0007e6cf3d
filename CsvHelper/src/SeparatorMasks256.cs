/*
 * Computes the same per-byte class masks over a 64-byte window as two 256-bit halves. Bit n of
 * every result stands for byte n; disabled classes yield zero, while the separator and replacement
 * masks are always filled.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using static System.Runtime.InteropServices.MemoryMarshal;

namespace CsvHelper;

internal struct SeparatorMasks256 : ISeparatorMasks<SeparatorMasks256>
{
	private byte[] separator;
	private Vector256<byte> first;
	private Vector256<byte> second;
	private Vector256<byte> special;
	private Vector256<byte> comment;
	private Vector256<byte> replacement;

	/// <summary>
	/// Returns a fresh value without reading this instance; an empty separator throws on
	/// separator[0].
	/// </summary>
	public readonly SeparatorMasks256 Create(byte[] separator, int special, int comment, byte replacement) =>
		new()
		{
			separator = separator,
			first = Vector256.Create(separator[0]),
			second = Vector256.Create(separator.Length > 1 ? separator[1] : (byte)0),
			special = Vector256.Create((byte)special),
			comment = Vector256.Create((byte)comment),
			replacement = Vector256.Create(replacement),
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
		var v = Vector256.LoadUnsafe(in p);
		var w = Vector256.LoadUnsafe(in p, 32);

		var b = Vector256.Equals(v, first);
		var c = Vector256.Equals(w, first);

		// Taken before the separator loop, so it marks lone first-byte matches as well.
		firstM = firsts ? Bits(b, c) : 0;

		// The second byte uses the cached broadcast and later bytes are broadcast per iteration.
		// Loads at offset 32 + separatorLength - 1 need separatorLength - 1 readable bytes beyond
		// the window.
		if (separatorLength > 1)
		{
			b &= Vector256.Equals(Vector256.LoadUnsafe(in p, 1), second);
			c &= Vector256.Equals(Vector256.LoadUnsafe(in p, 33), second);

			ref var s = ref GetArrayDataReference(separator);

			for (var i = 2; i < separatorLength; i++)
			{
				var x = Vector256.Create(Unsafe.Add(ref s, i));

				b &= Vector256.Equals(Vector256.LoadUnsafe(in p, (nuint)i), x);
				c &= Vector256.Equals(Vector256.LoadUnsafe(in p, (nuint)(32 + i)), x);
			}
		}

		sepM = Bits(b, c);
		spM = specials ? Bits(Vector256.Equals(v, special), Vector256.Equals(w, special)) : 0;

		if (lineBreaks)
		{
			var x = Vector256.Create((byte)'\n');
			var y = Vector256.Create((byte)'\r');

			nlM = Bits(Vector256.Equals(v, x) | Vector256.Equals(v, y), Vector256.Equals(w, x) | Vector256.Equals(w, y));
		}
		else
		{
			nlM = 0;
		}

		cmM = comments ? Bits(Vector256.Equals(v, comment), Vector256.Equals(w, comment)) : 0;
		rpM = Bits(Vector256.Equals(v, replacement), Vector256.Equals(w, replacement));

		if (blanks)
		{
			var x = Vector256.Create((byte)' ');
			var y = Vector256.Create((byte)'\t');

			wsM = Bits(Vector256.Equals(v, x) | Vector256.Equals(v, y), Vector256.Equals(w, x) | Vector256.Equals(w, y));
		}
		else
		{
			wsM = 0;
		}
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static ulong Bits(Vector256<byte> lo, Vector256<byte> hi) =>
		Vector256.ExtractMostSignificantBits(lo) | (ulong)Vector256.ExtractMostSignificantBits(hi) << 32;
}
