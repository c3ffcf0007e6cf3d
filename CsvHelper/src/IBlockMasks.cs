/*
 * Contract for struct types created from separator, quote and comment bytes whose Compute reads
 * from a byte reference and fills five 64-bit masks: sepM, lfM, crM, qM and cmM.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;

namespace CsvHelper
{
    internal interface IBlockMasks<TSelf>
        where TSelf : struct, IBlockMasks<TSelf>
    {
        TSelf Create(byte separator, byte quote, byte comment);
        void Compute(ref byte p, bool quotes, bool comments,
            out ulong sepM, out ulong lfM, out ulong crM, out ulong qM, out ulong cmM);
    }
}
