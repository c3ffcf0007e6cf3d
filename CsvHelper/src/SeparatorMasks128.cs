/*
 * Scans a 64-byte window with four 128-bit vectors and returns one ulong per byte class, where bit
 * n describes byte n of the window: separator starts, first separator byte, the special byte, CR
 * or LF, the comment byte, the replacement byte, and space or tab. Each optional mask is zero when
 * its flag is false, and the separator and replacement masks are always computed.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using static System.Runtime.InteropServices.MemoryMarshal;

namespace CsvHelper;

internal struct SeparatorMasks128 : ISeparatorMasks<SeparatorMasks128>
{
	private byte[] separator;
	private Vector128<byte> first;
	private Vector128<byte> second;
	private Vector128<byte> special;
	private Vector128<byte> comment;
	private Vector128<byte> replacement;

	/// <summary>
	/// Create reads none of this instance's fields and returns a new value; separator must be
	/// non-empty, and special and comment are cast to byte.
	/// </summary>
	public readonly SeparatorMasks128 Create(byte[] separator, int special, int comment, byte replacement) =>
		new()
		{
			separator = separator,
			first = Vector128.Create(separator[0]),
			second = Vector128.Create(separator.Length > 1 ? separator[1] : (byte)0),
			special = Vector128.Create((byte)special),
			comment = Vector128.Create((byte)comment),
			replacement = Vector128.Create(replacement),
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
		var v = Vector128.LoadUnsafe(in p);
		var w = Vector128.LoadUnsafe(in p, 16);
		var x = Vector128.LoadUnsafe(in p, 32);
		var y = Vector128.LoadUnsafe(in p, 48);

		var b = Vector128.Equals(v, first);
		var c = Vector128.Equals(w, first);
		var d = Vector128.Equals(x, first);
		var z = Vector128.Equals(y, first);

		// This is captured before the multi-byte narrowing below, so firstM marks every occurrence
		// of the first separator byte even when the rest of the separator does not follow.
		firstM = firsts ? Bits(b, c, d, z) : 0;

		// Each further separator byte i is compared against the window shifted by i, so a bit
		// survives only where the whole separator starts. This reads separatorLength - 1 bytes
		// past the 64-byte window, and separatorLength must not exceed the stored array's length.
		if (separatorLength > 1)
		{
			ref var s = ref GetArrayDataReference(separator);

			for (var i = 1; i < separatorLength; i++)
			{
				var e = i == 1 ? second : Vector128.Create(Unsafe.Add(ref s, i));

				b &= Vector128.Equals(Vector128.LoadUnsafe(in p, (nuint)i), e);
				c &= Vector128.Equals(Vector128.LoadUnsafe(in p, (nuint)(16 + i)), e);
				d &= Vector128.Equals(Vector128.LoadUnsafe(in p, (nuint)(32 + i)), e);
				z &= Vector128.Equals(Vector128.LoadUnsafe(in p, (nuint)(48 + i)), e);
			}
		}

		sepM = Bits(b, c, d, z);
		spM = specials ? Bits(Vector128.Equals(v, special), Vector128.Equals(w, special), Vector128.Equals(x, special), Vector128.Equals(y, special)) : 0;
		nlM = lineBreaks ? Either(v, w, x, y, Vector128.Create((byte)'\n'), Vector128.Create((byte)'\r')) : 0;
		cmM = comments ? Bits(Vector128.Equals(v, comment), Vector128.Equals(w, comment), Vector128.Equals(x, comment), Vector128.Equals(y, comment)) : 0;
		rpM = Bits(Vector128.Equals(v, replacement), Vector128.Equals(w, replacement), Vector128.Equals(x, replacement), Vector128.Equals(y, replacement));
		wsM = blanks ? Either(v, w, x, y, Vector128.Create((byte)' '), Vector128.Create((byte)'\t')) : 0;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static ulong Either(
		Vector128<byte> a,
		Vector128<byte> b,
		Vector128<byte> c,
		Vector128<byte> d,
		Vector128<byte> x,
		Vector128<byte> y) =>
		Bits(
			Vector128.Equals(a, x) | Vector128.Equals(a, y),
			Vector128.Equals(b, x) | Vector128.Equals(b, y),
			Vector128.Equals(c, x) | Vector128.Equals(c, y),
			Vector128.Equals(d, x) | Vector128.Equals(d, y));

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static ulong Bits(
		Vector128<byte> a,
		Vector128<byte> b,
		Vector128<byte> c,
		Vector128<byte> d) =>
		Vector128.ExtractMostSignificantBits(a) |
		(ulong)Vector128.ExtractMostSignificantBits(b) << 16 |
		(ulong)Vector128.ExtractMostSignificantBits(c) << 32 |
		(ulong)Vector128.ExtractMostSignificantBits(d) << 48;
}
