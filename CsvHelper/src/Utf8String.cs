using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Text;

namespace CsvHelper;

internal static class Utf8String
{
	/// <summary>
	/// The top bit of each of the 8 bytes. Any byte with it set is not ASCII, and that sends the
	/// value to the full decoder.
	/// </summary>
	private const ulong HighBits = 0x8080_8080_8080_8080UL;

	/// <summary>
	/// The first argument is ignored. The string is allocated zero-filled and then written through
	/// its span, which is only valid because the new string is not shared yet.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static unsafe string FastAllocateString(string _, int length) => new('\0', length);

	public static unsafe string Create(ReadOnlySpan<byte> utf8)
	{
		int length = utf8.Length;

		if (length == 0)
		{
			return string.Empty;
		}

		ref byte start = ref MemoryMarshal.GetReference(utf8);
		if (length >= 8)
		{
			if (length <= 16)
			{
				// The two loads overlap in the middle instead of reading a full 16 byte block and throwing the
				// unused half away, so lengths of 9 and up only read what they need.
				ulong low = Unsafe.ReadUnaligned<ulong>(ref start);
				// A 9 byte value loads bytes 0 to 7 and 1 to 8. The overlapping bytes are widened
				// twice to the same characters, so the second store is harmless.
				ulong high = Unsafe.ReadUnaligned<ulong>(ref Unsafe.Add(ref start, length - 8));
				if (((low | high) & HighBits) != 0)
				{
					return Encoding.UTF8.GetString(utf8);
				}
				// The check above covered every byte, so each byte widens directly to its UTF-16
				// character.
				string result = FastAllocateString(null!, length);
				ref byte resultRef = ref Unsafe.As<char, byte>(ref MemoryMarshal.GetReference(result.AsSpan()));
				Vector128.StoreUnsafe(Vector128.WidenLower(Vector128.CreateScalarUnsafe(low).AsByte()), ref Unsafe.As<byte, ushort>(ref resultRef));
				Vector128.StoreUnsafe(Vector128.WidenLower(Vector128.CreateScalarUnsafe(high).AsByte()), ref Unsafe.As<byte, ushort>(ref Unsafe.Add(ref resultRef, (length - 8) * sizeof(ushort))));
				return result;
			}

			if (length <= 32)
			{
				// A length of 17 to 32 still only reads one full block, plus the overlapping 16 bytes at the end.
				Vector128<byte> first = Vector128.LoadUnsafe(ref start);
				// A 20 byte value loads bytes 0 to 15 and 4 to 19. Together the two loads cover
				// every byte once or twice.
				Vector128<byte> last = Vector128.LoadUnsafe(ref start, (uint)(length - 16));
				// OR-ing the blocks leaves a lane's top bit set if either block had a non-ASCII
				// byte there.
				if ((first | last).ExtractMostSignificantBits() != 0)
				{
					return Encoding.UTF8.GetString(utf8);
				}

				string result = FastAllocateString(null!, length);
				ref ushort resultRef = ref Unsafe.As<char, ushort>(ref MemoryMarshal.GetReference(result.AsSpan()));
				(Vector128<ushort> lowFirst, Vector128<ushort> highFirst) = Vector128.Widen(first);
				(Vector128<ushort> lowLast, Vector128<ushort> highLast) = Vector128.Widen(last);
				Vector128.StoreUnsafe(lowFirst, ref resultRef);
				Vector128.StoreUnsafe(highFirst, ref resultRef, 8);
				Vector128.StoreUnsafe(lowLast, ref resultRef, (uint)length - 16);
				Vector128.StoreUnsafe(highLast, ref resultRef, (uint)length - 8);
				return result;
			}

			// Above 32 bytes the work is looped, so it lives in its own method and Create stays
			// small.
			return CreateLong(utf8);
		}

		if (length >= 4)
		{
			// Lengths of 4 to 7 are two overlapping 4 byte loads, lengths of 1 to 3 three overlapping single bytes.
			uint low = Unsafe.ReadUnaligned<uint>(ref start);
			// A 5 byte value reads bytes 0 to 3 and 1 to 4.
			uint high = Unsafe.ReadUnaligned<uint>(ref Unsafe.Add(ref start, length - 4));
			if (((low | high) & 0x8080_8080u) != 0)
			{
				return Encoding.UTF8.GetString(utf8);
			}

			string result = FastAllocateString(null!, length);
			ref byte resultRef = ref Unsafe.As<char, byte>(ref MemoryMarshal.GetReference(result.AsSpan()));
			Unsafe.WriteUnaligned(ref resultRef, Widen4(low));
			Unsafe.WriteUnaligned(ref Unsafe.Add(ref resultRef, (length - 4) * sizeof(ushort)), Widen4(high));
			return result;
		}
		else
		{
			// For lengths 1 to 3, first, middle and last together cover every index. Length 2 uses
			// indices 0, 1, 1 and length 1 uses 0, 0, 0.
			int first = start;
			int middle = Unsafe.Add(ref start, length >> 1);
			int last = Unsafe.Add(ref start, length - 1);
			if (((first | middle | last) & 0x80) != 0)
			{
				return Encoding.UTF8.GetString(utf8);
			}
			string result = FastAllocateString(null!, length);
			ref char resultRef = ref MemoryMarshal.GetReference(result.AsSpan());
			resultRef = (char)first;
			Unsafe.Add(ref resultRef, length >> 1) = (char)middle;
			Unsafe.Add(ref resultRef, length - 1) = (char)last;
			return result;
		}
	}

	/// <summary>
	/// Spreads 4 bytes over four 16 bit lanes, least significant byte first, so a 4 byte read becomes the
	/// same four UTF-16 characters in an 8 byte write.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static ulong Widen4(uint v) => (((v | ((ulong)v << 16)) & 0x0000_FFFF_0000_FFFFUL) | (((v | ((ulong)v << 16)) & 0x0000_FFFF_0000_FFFFUL) << 8)) & 0x00FF_00FF_00FF_00FFUL;

	private static unsafe string CreateLong(ReadOnlySpan<byte> utf8)
	{
		int length = utf8.Length;

		ref byte start = ref MemoryMarshal.GetReference(utf8);

		// Values of up to 32 bytes take Create's direct paths. The first block is checked up front so most
		// non-ASCII values fall back before allocating; the rest is checked once through an OR accumulator.
		if (Vector128.LoadUnsafe(ref start).ExtractMostSignificantBits() != 0)
		{
			return Encoding.UTF8.GetString(utf8);
		}
		string result = FastAllocateString(null!, length);
		ref ushort resultRef = ref Unsafe.As<char, ushort>(ref MemoryMarshal.GetReference(result.AsSpan()));
		Vector128<byte> highBits = Vector128<byte>.Zero;
		int i = 0;
		// The loop stops while a full 16 byte block still fits. A 40 byte value copies bytes 0 to
		// 31 here and leaves 8 bytes for the tail.
		for (; i <= length - 16; i += 16)
		{
			Vector128<byte> v = Vector128.LoadUnsafe(ref start, (uint)i);
			highBits |= v;
			(Vector128<ushort> low, Vector128<ushort> high) = Vector128.Widen(v);
			Vector128.StoreUnsafe(low, ref resultRef, (uint)i);
			Vector128.StoreUnsafe(high, ref resultRef, (uint)i + 8);
		}

		if (i < length)
		{
			// The tail block ends exactly at the last byte. For 40 bytes it starts at 24, which is
			// safe because the length here is always above 32.
			Vector128<byte> v = Vector128.LoadUnsafe(ref start, (uint)(length - 16));
			highBits |= v;
			(Vector128<ushort> low, Vector128<ushort> high) = Vector128.Widen(v);
			Vector128.StoreUnsafe(low, ref resultRef, (uint)length - 16);
			Vector128.StoreUnsafe(high, ref resultRef, (uint)length - 8);
		}

		// The tail rewrites the final 16 bytes, but every byte still passes through the accumulator, so all of
		// them are validated.
		if (highBits.ExtractMostSignificantBits() != 0)
		{
			// The ASCII copy in result is discarded and the value is decoded again from the start.
			return Encoding.UTF8.GetString(utf8);
		}

		return result;
	}

	public static unsafe int GetChars(ReadOnlySpan<byte> utf8, Span<char> destination)
	{
		// ASCII values of 4 to 32 bytes are widened inline when the destination is large enough; everything
		// else goes through the library.
		int length = utf8.Length;
		// The unsigned subtraction wraps lengths below 4 to large values, so this one test accepts
		// only 4 to 32. A short destination also skips the inline path, since the stores would
		// write past its end.
		if ((uint)(length - 4) <= 28 && destination.Length >= length)
		{
			ref byte start = ref MemoryMarshal.GetReference(utf8);
			ref ushort resultRef = ref Unsafe.As<char, ushort>(ref MemoryMarshal.GetReference(destination));

			if (length >= 16)
			{
				// The last 16 bytes overlap the first 16, so the values the first load ignores are validated here.
				Vector128<byte> first = Vector128.LoadUnsafe(ref start);
				// At length 16 both loads read the same block.
				Vector128<byte> last = Vector128.LoadUnsafe(ref start, (uint)(length - 16));
				if ((first | last).ExtractMostSignificantBits() == 0)
				{
					(Vector128<ushort> low, Vector128<ushort> high) = Vector128.Widen(first);
					(Vector128<ushort> lowLast, Vector128<ushort> highLast) = Vector128.Widen(last);

					Vector128.StoreUnsafe(low, ref resultRef);
					Vector128.StoreUnsafe(high, ref resultRef, 8);

					Vector128.StoreUnsafe(lowLast, ref resultRef, (uint)length - 16);
					Vector128.StoreUnsafe(highLast, ref resultRef, (uint)length - 8);

					return length;
				}
			}
			else if (length >= 8)
			{
				// Lengths 8 to 15 read two overlapping 8 byte blocks.
				ulong firstHalf = Unsafe.ReadUnaligned<ulong>(ref start);
				ulong lastHalf = Unsafe.ReadUnaligned<ulong>(ref Unsafe.Add(ref start, length - 8));

				if (((firstHalf | lastHalf) & HighBits) == 0)
				{
					Vector128.StoreUnsafe(Vector128.WidenLower(Vector128.CreateScalarUnsafe(firstHalf).AsByte()), ref resultRef);
					Vector128.StoreUnsafe(Vector128.WidenLower(Vector128.CreateScalarUnsafe(lastHalf).AsByte()), ref resultRef, (uint)length - 8);
					return length;

				}
			}
			else
			{
				uint first = Unsafe.ReadUnaligned<uint>(ref start);
				uint last = Unsafe.ReadUnaligned<uint>(ref Unsafe.Add(ref start, length - 4));
				if (((first | last) & 0x8080_8080u) == 0)
				{
					Unsafe.WriteUnaligned(ref Unsafe.As<ushort, byte>(ref resultRef), Widen4(first));
					// The second store starts at character length - 4. For a 6 byte value that is
					// character 2, so the two 8 byte writes overlap.
					Unsafe.WriteUnaligned(ref Unsafe.As<ushort, byte>(ref Unsafe.Add(ref resultRef, (uint)length - 4)), Widen4(last));
					return length;
				}
			}
		}

		// Anything but Done means a high bit byte, which needs UTF-8 decoding, or a too small destination, which
		// GetChars rejects with the expected argument exception.
		if (Ascii.ToUtf16(utf8, destination, out var written) != OperationStatus.Done)
		{
			// The ASCII attempt may already have written part of destination. This call overwrites
			// it from the start.
			return Encoding.UTF8.GetChars(utf8, destination);
		}

		return written;
	}
}
