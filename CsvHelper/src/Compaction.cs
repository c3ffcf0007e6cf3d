/*
 * Declares self-typed struct interfaces whose methods take 64-bit masks to compact or write bytes,
 * plus VectorMask, which expands a 64-bit mask into a 64-byte vector mask.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace CsvHelper
{
    internal interface ICompactor<TSelf>
        where TSelf : struct, ICompactor<TSelf>
    {
        TSelf Create(byte replacement);
        int Compact(ref byte source, ref byte destination, ulong replace, ulong keep);
    }

    internal interface IFlattener<TSelf>
        where TSelf : struct, IFlattener<TSelf>
    {
        TSelf Create();
        void Write(ref int dst, ulong termM, ulong decodeM, int count, int start, int flagAll);
    }
}

namespace CsvHelper
{
    internal static class VectorMask
    {
        /// <summary>
        /// Byte i holds i/8, the mask byte that contains bit i.
        /// </summary>
        public static readonly Vector512<byte> SpreadIndex = Vector512.Create(
            Bytes(i => (byte)(i / 8)));

        /// <summary>
        /// Byte i holds the single bit i%8 within that mask byte.
        /// </summary>
        public static readonly Vector512<byte> BitOfByte = Vector512.Create(
            Bytes(i => (byte)(1 << (i % 8))));

        /// <summary>
        /// Broadcasts bits, makes byte i copy mask byte i/8, keeps only bit i%8 and compares, so
        /// byte i is 0xFF exactly when bit i is set; bits 0b101 gives 0xFF in bytes 0 and 2. Needs
        /// AVX-512 VBMI hardware.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector512<byte> FromBits(
            ulong bits,
            Vector512<byte> spreadIndex,
            Vector512<byte> bitOfByte) =>
            Vector512.Equals(Avx512Vbmi.PermuteVar64x8(Vector512.Create(bits).AsByte(), spreadIndex) & bitOfByte, bitOfByte);

        static byte[] Bytes(Func<int, byte> value)
        {
            var result = new byte[64];
            for (var i = 0; i < result.Length; i++)
                result[i] = value(i);
            return result;
        }
    }
}
