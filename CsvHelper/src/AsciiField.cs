/*
 * Copies a UTF-16 field into a byte buffer as ASCII and reports whether it holds the separator,
 * quote, CR or LF. TryNarrow uses 128-bit vectors for fields of eight or more chars and a scalar
 * loop for shorter ones, returning -1 when its checks find a char at 0x80 or above, 1 when
 * HasSpecial or the loop finds a special byte, else 0.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;

namespace CsvHelper;

internal static class AsciiField
{
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static unsafe int TryNarrow(ReadOnlySpan<char> value, ref byte dst, byte separator, byte quote)
	{
		var length = value.Length;
		ref var source = ref Unsafe.As<char, ushort>(ref MemoryMarshal.GetReference(value));
		if (length >= 8)
		{
			// A char is 0x80 or above exactly when one of its bits under 0xFF80 is set, so a
			// nonzero AND flags non-ASCII.
			var eightBit = Vector128.Create((ushort)0xFF80);
			var head = Vector128.LoadUnsafe(in source);
			// For lengths under 16 head and tail overlap: at length 10, tail starts at char 2, so
			// chars 2 to 7 are loaded twice.
			var tail = Vector128.LoadUnsafe(in source, (uint)(length - 8));
			if (length <= 16)
			{
				if (((head | tail) & eightBit) != default)
				{
					return -1;
				}

				var narrow = Vector128.Narrow(head, tail);
				var together = narrow.AsUInt64();
				Unsafe.WriteUnaligned(ref dst, together.ToScalar());
				// This store rewrites the overlapped bytes with the same values, so dst needs room
				// for length bytes.
				Unsafe.WriteUnaligned(ref Unsafe.Add(ref dst, length - 8), together.GetElement(1));

				return HasSpecial(narrow, separator, quote) ? 1 : 0;
			}

			var mid = Vector128.LoadUnsafe(in source, 8);
			var beforeTail = Vector128.LoadUnsafe(in source, (uint)(length - 16));
			if (((head | mid | beforeTail | tail) & eightBit) != default)
			{
				return -1;
			}

			var narrowHead = Vector128.Narrow(head, mid);
			var narrowTail = Vector128.Narrow(beforeTail, tail);
			Vector128.StoreUnsafe(narrowHead, ref dst);
			Vector128.StoreUnsafe(narrowTail, ref Unsafe.Add(ref dst, length - 16));

			return HasSpecial(narrowHead, separator, quote) || HasSpecial(narrowTail, separator, quote) ? 1 : 0;
		}

		var result = 0;
		for (var i = 0; i < length; i++)
		{
			var ch = Unsafe.Add(ref source, i);
			if (ch >= 0x80)
			{
				return -1;
			}

			// The byte is written before the check, so dst is already partly filled when -1 comes
			// back.
			Unsafe.Add(ref dst, i) = (byte)ch;
			if (ch == separator || ch == quote || ch == '\r' || ch == '\n')
			{
				result = 1;
			}
		}

		return result;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static bool HasSpecial(Vector128<byte> v, byte separator, byte quote)
		=> (Vector128.Equals(v, Vector128.Create(separator))
			| Vector128.Equals(v, Vector128.Create(quote))
			| Vector128.Equals(v, Vector128.Create((byte)'\r'))
			| Vector128.Equals(v, Vector128.Create((byte)'\n'))) != default;
}
