using System.Globalization;
using System.Numerics;

namespace CsvHelper;

/// <summary>
/// The runtime's parsers, for the fields the fast paths of <see cref="CsvParse"/> turn down.
/// </summary>
internal static partial class CsvParse
{
    private static int Int32Slow(ReadOnlySpan<byte> s, IFormatProvider provider, bool hide) => hide
        ? Hide(s, provider, static (x, p) => int.Parse(x, IntegerStyle, p), "Int32")
        : Bcl<int>(s, IntegerStyle, provider);

    private static long Int64Slow(ReadOnlySpan<byte> s, IFormatProvider provider, bool hide) => hide
        ? Hide(s, provider, static (x, p) => long.Parse(x, IntegerStyle, p), "Int64")
        : Bcl<long>(s, IntegerStyle, provider);

    private static decimal DecimalSlow(ReadOnlySpan<byte> s, IFormatProvider provider, bool hide) => hide
        ? Hide(s, provider, static (x, p) => decimal.Parse(x, DecimalStyle, p), "Decimal")
        : Bcl<decimal>(s, DecimalStyle, provider);

    /// <summary>The runtime's own parse of the UTF-8 field, whose exception shows the value.</summary>
    internal static T Bcl<T>(ReadOnlySpan<byte> s, NumberStyles styles, IFormatProvider provider)
        where T : INumberBase<T> => T.Parse(s, styles, provider);
}
