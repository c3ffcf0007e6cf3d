/*
 * Compacts a 64-byte block in eight 8-byte groups. Bytes flagged in replace become the replacement
 * byte through the Expand mask, then a byte shuffle with the Shuffle table entry for the group's
 * keep bits moves the kept bytes to the front.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using static System.Runtime.InteropServices.MemoryMarshal;

namespace CsvHelper;

internal struct ShuffleCompactor : ICompactor<ShuffleCompactor>
{
	private ulong replacement;

	public readonly ShuffleCompactor Create(byte replacement) =>
		new() { replacement = 0x0101_0101_0101_0101UL * replacement };

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public readonly int Compact(
		ref byte source,
		ref byte destination,
		ulong replace,
		ulong keep)
	{
		ref var c = ref GetArrayDataReference(SeparatorTables.Expand);
		ref var shuffle = ref GetArrayDataReference(SeparatorTables.Shuffle);

		var written = 0;

		for (var i = 0; i < 64; i += 8)
		{
			var chunk = Unsafe.ReadUnaligned<ulong>(in Unsafe.Add(ref source, i));

			var mr = Unsafe.Add(ref c, (nint)(replace >> i & 0xFFUL));

			chunk = (chunk & ~mr) | (replacement & mr);

			var k = (int)(keep >> i & 0xFFUL);

			var v = Vector128.ShuffleNative(
				Vector128.AsByte(Vector128.CreateScalarUnsafe(chunk)),
				Vector128.AsByte(Vector128.CreateScalarUnsafe(Unsafe.Add(ref shuffle, k))));

			// Writes a full 8 bytes at the running offset, leaving the bytes past the kept count
			// for later groups to overwrite, so the destination needs 64 writable bytes.
			Unsafe.WriteUnaligned(
				ref Unsafe.Add(ref destination, written),
				Vector128.ToScalar(Vector128.AsUInt64(v)));

			written += BitOperations.PopCount((uint)k);
		}

		return written;
	}
}
