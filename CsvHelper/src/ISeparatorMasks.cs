/*
 * Contract for struct types created from a separator byte array, special and comment values and a
 * replacement byte, whose Compute fills seven 64-bit masks given the separator length and five
 * boolean switches.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;

namespace CsvHelper
{
    internal interface ISeparatorMasks<TSelf>
        where TSelf : struct, ISeparatorMasks<TSelf>
    {
        TSelf Create(byte[] separator, int special, int comment, byte replacement);
        void Compute(ref byte p, int separatorLength, bool firsts, bool specials, bool lineBreaks, bool comments, bool blanks,
            out ulong firstM, out ulong sepM, out ulong spM, out ulong nlM, out ulong cmM, out ulong rpM, out ulong wsM);
    }
}
