using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace CsvHelper;

/// <summary>
/// SWAR on 8-byte words, for the scan paths that have no vector unit.
/// </summary>
internal static class Portable
{
	private const ulong Low7 = 0x7F7F_7F7F_7F7F_7F7FUL;

	/// <summary>
	/// The byte in every lane of a word.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static ulong Repeat(byte value) => 0x0101_0101_0101_0101UL * value;

	/// <summary>
	/// Eight bytes, the first in the lowest lane whatever the machine's byte order.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static ulong LoadLittleEndian(ref byte p) =>
		BinaryPrimitives.ReadUInt64LittleEndian(MemoryMarshal.CreateReadOnlySpan(ref p, 8));

	/// <summary>
	/// The top bit of each lane where the two words hold the same byte, and no other bit.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static ulong MatchBytes(ulong word, ulong pattern)
	{
		var x = word ^ pattern;

		// Adding 0x7F to the low seven bits of a lane never carries into the next lane, so unlike
		// the subtract-one trick no borrow can mark a zero byte's neighbour; or-ing x back in
		// catches lanes whose only difference is the top bit.
		var nonZero = ((x & Low7) + Low7) | x;
		return ~nonZero & ~Low7;
	}

	/// <summary>
	/// Gathers the top bit of each lane into bits 0 to 7, lane 0 into bit 0.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static ulong MoveMask(ulong word) =>
		// Each top bit shifted down to bit 0 of its lane; the multiply sums lane k's bit into bit
		// 56 + k, where no two lanes collide.
		(((word >> 7) & 0x0101_0101_0101_0101UL) * 0x0102_0408_1020_4080UL) >> 56;
}
