/*
 * Converts UTF-8 CSV fields to numbers, booleans, dates, offsets and GUIDs. Each conversion tries
 * a byte-level fast path first and hands whatever that path rejects to the runtime's parsers with
 * the given format provider. Each value type has a throwing form, which takes a hide flag, and a
 * Try form. With hide set, Hide and Hidden replace a format or overflow exception with one whose
 * message leaves out the field's text. The integer and decimal fast paths read only an optional
 * '-', ASCII digits and, for decimals, one point, so padded, '+'-signed, separated or longer
 * fields take the slower route.
 */
using System;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace CsvHelper;

/// <summary>Converts fields that first-party converters know in their entirety, directly from UTF-8 bytes.</summary>
internal static partial class CsvParse
{
    /// <summary>
    /// Leading and trailing white space and a leading sign are allowed, so fields such as " 42" or
    /// "+7", which the fast path rejects, can still parse on the slow route.
    /// </summary>
    private const NumberStyles IntegerStyle = NumberStyles.Integer;

    /// <summary>
    /// Floats accept thousands separators and exponents, but neither a trailing sign nor a currency
    /// symbol.
    /// </summary>
    private const NumberStyles FloatStyle =
        NumberStyles.AllowLeadingWhite |
        NumberStyles.AllowTrailingWhite |
        NumberStyles.AllowLeadingSign |
        NumberStyles.AllowDecimalPoint |
        NumberStyles.AllowThousands |
        NumberStyles.AllowExponent;

    /// <summary>
    /// Unlike FloatStyle, a trailing sign is also allowed, so a decimal field such as "5-" can be
    /// read by the slow parse.
    /// </summary>
    private const NumberStyles DecimalStyle =
        NumberStyles.AllowLeadingWhite |
        NumberStyles.AllowTrailingWhite |
        NumberStyles.AllowLeadingSign |
        NumberStyles.AllowTrailingSign |
        NumberStyles.AllowDecimalPoint |
        NumberStyles.AllowThousands |
        NumberStyles.AllowExponent;

    /// <summary>
    /// Gates the float fast paths. The invariant culture passes by reference without a lookup; any
    /// other provider passes only when its number decimal separator is '.'.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsInvariantDecimal(IFormatProvider provider) =>
        ReferenceEquals(provider, CultureInfo.InvariantCulture) ||
        NumberFormatInfo.GetInstance(provider).NumberDecimalSeparator == ".";

    /// <summary>The decimal point TryDecimalFast may read for this provider, or 0 where the fast path must not be used.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static byte DecimalPoint(IFormatProvider provider)
    {
        // 0x2e is '.', so the invariant culture skips the NumberFormatInfo lookup.
        if (ReferenceEquals(provider, CultureInfo.InvariantCulture)) return 0x2e;

        // A provider with separator "," and negative sign "-" gets 0x2c, so "-1,5" takes the fast
        // path and reads as -1.5.
        var info = NumberFormatInfo.GetInstance(provider);
        var point = info.NumberDecimalSeparator;
        var sign = info.PositiveSign;

        // '.' or ',' as the point, '-' as the negative sign, and no positive sign that starts with the point.
        return point is "." or ","
            && info.NegativeSign == "-"
            && (sign.Length == 0 || sign[0] != point[0])
                ? (byte)point[0]
                : (byte)0;
    }

    /// <summary>The exception a conversion throws when the field can't be read and its value isn't shown, keeping whether it overflowed.</summary>
    internal static Exception Hidden(Exception e, string type) => e is OverflowException
        ? new OverflowException($"The field is outside the range of {type} (IncludeValuesInExceptions is off, so its value is not shown).")
        : new FormatException($"The field is not a valid {type} (IncludeValuesInExceptions is off, so its value is not shown).");

    /// <summary>Runs a conversion and replaces its exception with one that does not show the value.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static T Hide<T>(ReadOnlySpan<byte> s, IFormatProvider provider, SpanParser<T> parse, string type)
    {
        // The filter catches only format and overflow errors; any other exception passes through
        // unchanged. The replacement keeps just the type name and whether the field overflowed.
        try { return parse(s, provider); }
        catch (Exception e) when (e is FormatException or OverflowException) { throw Hidden(e, type); }
    }

    /// <summary>
    /// Fields the fast path rejects, such as padded ones, those signed with '+' or those of ten or
    /// more digits, go to Int32Slow with the provider and hide flag.
    /// </summary>
    public static int Int32(ReadOnlySpan<byte> s, IFormatProvider provider, bool hide) =>
        TryInt32Fast(s, out var value) ? value : Int32Slow(s, provider, hide);

    /// <summary>
    /// The fast path runs before the provider is consulted, so plain digit fields parse the same
    /// under every culture.
    /// </summary>
    public static bool TryInt32(ReadOnlySpan<byte> s, IFormatProvider provider, out int value) =>
        TryInt32Fast(s, out value) || int.TryParse(s, IntegerStyle, provider, out value);

    public static long Int64(ReadOnlySpan<byte> s, IFormatProvider provider, bool hide) =>
        TryInt64Fast(s, out var value) ? value : Int64Slow(s, provider, hide);

    public static bool TryInt64(ReadOnlySpan<byte> s, IFormatProvider provider, out long value) =>
        TryInt64Fast(s, out value) || long.TryParse(s, IntegerStyle, provider, out value);

    /// <summary>
    /// The float fast path runs only for providers whose decimal separator is '.'. Other cultures,
    /// and fields the fast path refuses, go to the runtime parser with FloatStyle.
    /// </summary>
    public static double Double(ReadOnlySpan<byte> s, IFormatProvider provider, bool hide)
    {
        if (IsInvariantDecimal(provider) && FastFloat.TryParseDouble(s, out var value))
            return value;

        // The lambda is static, so hiding values allocates no closure per call.
        return hide
            ? Hide(s, provider, static (x, p) => double.Parse(x, FloatStyle, p), "Double")
            : Bcl<double>(s, FloatStyle, provider);
    }

    /// <summary>
    /// A field the fast path refuses is parsed again from its start by double.TryParse, so this Try
    /// form accepts whatever FloatStyle and the provider accept.
    /// </summary>
    public static bool TryDouble(ReadOnlySpan<byte> s, IFormatProvider provider, out double value) =>
        (IsInvariantDecimal(provider) && FastFloat.TryParseDouble(s, out value)) ||
        double.TryParse(s, FloatStyle, provider, out value);

    public static float Single(ReadOnlySpan<byte> s, IFormatProvider provider, bool hide)
    {
        if (IsInvariantDecimal(provider) && FastFloat.TryParseSingle(s, out var value))
            return value;

        return hide
            ? Hide(s, provider, static (x, p) => float.Parse(x, FloatStyle, p), "Single")
            : Bcl<float>(s, FloatStyle, provider);
    }

    public static bool TrySingle(ReadOnlySpan<byte> s, IFormatProvider provider, out float value) =>
        (IsInvariantDecimal(provider) && FastFloat.TryParseSingle(s, out value)) ||
        float.TryParse(s, FloatStyle, provider, out value);

    /// <summary>
    /// DecimalPoint yields 0 for providers the fast path can't serve. That makes TryDecimalFast
    /// fail at once, and the field goes to DecimalSlow.
    /// </summary>
    public static decimal Decimal(ReadOnlySpan<byte> s, IFormatProvider provider, bool hide) =>
        TryDecimalFast(s, DecimalPoint(provider), out var value) ? value : DecimalSlow(s, provider, hide);

    public static bool TryDecimal(ReadOnlySpan<byte> s, IFormatProvider provider, out decimal value) =>
        TryDecimalFast(s, DecimalPoint(provider), out value) ||
        decimal.TryParse(s, DecimalStyle, provider, out value);

    public static bool Boolean(ReadOnlySpan<byte> s, bool hide)
    {
        if (!TryBoolean(s, out var value)) throw NotBoolean(s, hide);

        return value;
    }

    /// <summary>Builds the exception out of line, so the fast paths stay small.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static FormatException NotBoolean(ReadOnlySpan<byte> s, bool hide) => hide
        ? new FormatException("The field is not a valid boolean (IncludeValuesInExceptions is off, so its value is not shown).")
        : new FormatException($"'{Encoding.UTF8.GetString(s)}' is not a valid boolean.");

    /// <summary>Accepts true/false, yes/no, 1/0 and their first letters, ignoring case and surrounding spaces and tabs.</summary>
    public static bool TryBoolean(ReadOnlySpan<byte> s, out bool value)
    {
        // Unpadded "true" and "false" in any case, read as whole words.
        switch (s.Length)
        {
            // Each byte is ORed with 0x20, which folds ASCII upper case to lower. Every expected
            // byte is a lower-case letter, so only its two cases match, and "TRUE" or "tRuE" reads
            // as true without trimming.
            case 4 when (BinaryPrimitives.ReadUInt32LittleEndian(s) | 0x2020_2020u) == 0x6575_7274u:
                value = true;
                return true;
            // The first four bytes are compared as one little-endian word, and the fifth byte on
            // its own.
            case 5 when (BinaryPrimitives.ReadUInt32LittleEndian(s) | 0x2020_2020u) == 0x736c_6166u
                     && (s[4] | 0x20) == 'e':
                value = false;
                return true;
        }

        // Only spaces and tabs are trimmed. An empty or all-blank field ends with length 0 and
        // falls through to the failure below.
        s = s.Trim(" \t"u8);

        // Case-insensitive but otherwise exact: no padding beyond spaces and tabs and no other spelling.
        var length = s.Length;
        switch (length)
        {
            case 1 when (s[0] | 0x20) is '1' or 't' or 'y':
                value = true;
                return true;
            case 1 when (s[0] | 0x20) is '0' or 'f' or 'n':
                value = false;
                return true;
            case 2 when Ascii.EqualsIgnoreCase(s, "no"u8):
                value = false;
                return true;
            case 3 when Ascii.EqualsIgnoreCase(s, "yes"u8):
                value = true;
                return true;
            case 4 when Ascii.EqualsIgnoreCase(s, "true"u8):
                value = true;
                return true;
            case 5 when Ascii.EqualsIgnoreCase(s, "false"u8):
                value = false;
                return true;
        }

        // The out parameter must be assigned on every path; this false carries no meaning beyond
        // the false return.
        value = false;
        return false;
    }

    /// <summary>The ISO-8601 round-trip form goes through Utf8Parser; anything else through the system's own parser.</summary>
    private static DateTime DateTimeCore(ReadOnlySpan<byte> s, IFormatProvider provider)
    {
        // 28 bytes is the length of the round-trip 'O' form in UTC: ten date characters, 'T',
        // eight time characters, '.', seven fraction digits and 'Z'. Requiring consumed to equal
        // the length rejects fields where Utf8Parser stopped early.
        if (s.Length == 28
            && Utf8Parser.TryParse(s, out System.DateTime value, out var consumed, standardFormat: 'O')
            && consumed == s.Length)
            return value;

        // UTF-8 never decodes to more chars than it has bytes, so a field of at most 128 bytes
        // fits here. For longer fields the buffer goes unused, and Math.Min keeps it from growing
        // with the field.
        Span<char> chars = stackalloc char[Math.Min(s.Length, 128)];

        if (s.Length <= 128)
        {
            var length = Encoding.UTF8.GetChars(s, chars);
            // RoundtripKind keeps the Kind implied by a trailing 'Z' or offset instead of
            // converting to local time.
            return System.DateTime.Parse(chars[..length], provider, DateTimeStyles.RoundtripKind);
        }

        return System.DateTime.Parse(Encoding.UTF8.GetString(s), provider, DateTimeStyles.RoundtripKind);
    }

    private static DateTimeOffset DateTimeOffsetCore(ReadOnlySpan<byte> s, IFormatProvider provider)
    {
        // Short fields are decoded on the stack before the system's parser reads them.
        if (s.Length <= 128)
        {
            Span<char> chars = stackalloc char[128];
            var length = Encoding.UTF8.GetChars(s, chars);
            // Unlike DateTimeCore there is no Utf8Parser shortcut, so every field is parsed as
            // text.
            return System.DateTimeOffset.Parse(chars[..length], provider, DateTimeStyles.RoundtripKind);
        }

        return System.DateTimeOffset.Parse(Encoding.UTF8.GetString(s), provider, DateTimeStyles.RoundtripKind);
    }

    /// <summary>
    /// Utf8Parser reads the hyphenated 36-character form by default. Any other form, or trailing
    /// bytes, falls back to Guid.Parse on a decoded string, which throws FormatException when
    /// nothing fits.
    /// </summary>
    private static Guid GuidCore(ReadOnlySpan<byte> s) =>
        Utf8Parser.TryParse(s, out System.Guid value, out var consumed) && consumed == s.Length
            ? value
            : System.Guid.Parse(Encoding.UTF8.GetString(s));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static DateTime DateTime(ReadOnlySpan<byte> s, IFormatProvider provider, bool hide) =>
        hide ? Hide(s, provider, static (x, p) => DateTimeCore(x, p), "DateTime") : DateTimeCore(s, provider);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static DateTimeOffset DateTimeOffset(ReadOnlySpan<byte> s, IFormatProvider provider, bool hide) =>
        hide ? Hide(s, provider, static (x, p) => DateTimeOffsetCore(x, p), "DateTimeOffset") : DateTimeOffsetCore(s, provider);

    /// <summary>
    /// GuidCore ignores the provider; the invariant culture only fills Hide's parameter.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Guid Guid(ReadOnlySpan<byte> s, bool hide) =>
        hide ? Hide(s, CultureInfo.InvariantCulture, static (x, p) => GuidCore(x), "Guid") : GuidCore(s);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool TryInt32Fast(ReadOnlySpan<byte> s, out int value)
    {
        var length = s.Length;
        ref var p = ref MemoryMarshal.GetReference(s);

        int index = 0;
        bool negative = false;

        // Only '-' is consumed; a '+' leaves the fast path. In the unsigned test below, zero
        // digits (an empty field or a lone "-") wraps to a huge value and fails.
        if (length != 0 && p == '-')
        {
            negative = true;
            index = 1;
        }

        // 1..9 digits: MaxValue is "2147483647", so any such value is within Int32.
        if ((uint)(length - index - 1) < 9)
        {
            uint acc = 0;

            for (; index < length; ++index)
            {
                // Subtracting as uint makes bytes below '0' wrap to large values, so one compare
                // rejects every non-digit.
                var digit = Unsafe.Add(ref p, index) - (uint)'0';
                if (digit > 9) goto notFast;

                acc = acc * 10 + digit;
            }

            if (negative)
            {
                // Negation is done in unsigned arithmetic: for "-123", acc is 123, 0u - 123 is
                // 4294967173, and the unchecked cast gives -123.
                value = unchecked((int)(0u - acc));
                return true;
            }

            value = (int)acc;
            return true;
        }

    // Reached on a non-digit; value is zeroed and the caller's slower parser decides.
    notFast:
        value = 0;
        return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool TryInt64Fast(ReadOnlySpan<byte> s, out long value)
    {
        var length = s.Length;
        ref var p = ref MemoryMarshal.GetReference(s);

        int index = 0;
        bool negative = false;

        if (length != 0 && p == '-')
        {
            negative = true;
            index = 1;
        }
        // 1..18 digits: MaxValue is "9223372036854775807".
        // At 18 digits any value is within Int64 (see TryInt32Fast).
        if ((uint)(length - index - 1) < 18)
        {
            ulong acc = 0;

            for (; index < length; ++index)
            {
                var digit = Unsafe.Add(ref p, index) - (uint)'0';
                if (digit > 9) goto notFast;

                acc = acc * 10 + digit;
            }

            if (negative)
            {
                // A 19-digit magnitude, such as that of Int64.MinValue, never reaches this path
                // and is left to the runtime parser.
                value = unchecked((long)(0UL - acc));
                return true;
            }

            value = (long)acc;
            return true;
        }

    notFast:
        value = 0;
        return false;
    }

    /// <summary>Reads an optional leading '-', digits and at most one decimal point, up to 19 digits in all.</summary>
    /// <remarks>A point of 0 turns the fast path off.</remarks>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static bool TryDecimalFast(ReadOnlySpan<byte> s, byte point, out decimal value)
    {
        var length = s.Length;
        ref var p = ref MemoryMarshal.GetReference(s);

        int index = 0;
        bool negative = false;

        if (length != 0 && p == '-')
        {
            negative = true;
            index = 1;
        }

        // Up to 19 digits, which the 64-bit accumulator always holds.
        if (point != 0 && (uint)(length - index - 1) < 20)
        {
            // digits counts every byte after the sign, the point included until it is found below.
            // That is why the gate allows 20 bytes: a 19-digit number with a point still gets in.
            var digits = length - index;
            var exponent = 0;
            ulong acc = 0;

            for (; index < length; ++index)
            {
                var digit = Unsafe.Add(ref p, index) - (uint)'0';
                // The integer part ends at the first non-digit, which must be the point.
                if (digit > 9) break;

                acc = acc * 10 + digit;
            }

            if (index < length)
            {
                // Any other byte, a thousands separator included, leaves the fast path.
                if (Unsafe.Add(ref p, index) != point) goto notFast;

                digits--;
                // The scale is the count of bytes after the point. For "-12.345", digits starts at
                // 6, finding the point drops it to 5, and exponent is 7 - 3 - 1 = 3.
                exponent = length - index - 1;

                for (index++; index < length; ++index)
                {
                    var digit = Unsafe.Add(ref p, index) - (uint)'0';
                    // A second point or any other non-digit here fails the whole field.
                    if (digit > 9) goto notFast;

                    acc = acc * 10 + digit;
                }
            }

            // 19 digits stay below 10^19, which is under 2^64, so acc cannot overflow. A lone
            // point leaves 0 digits and fails, while "5." and ".5" pass as 5 and 0.5.
            if ((uint)(digits - 1) < 19)
            {
                // acc is split into the low and middle 32-bit words with a zero high word. The
                // trace above gives 12345 at scale 3 with the sign set, which is -12.345.
                value = new decimal((int)acc, (int)(acc >> 32), 0, negative, (byte)exponent);
                return true;
            }
        }

    notFast:
        value = default;
        return false;
    }

    internal delegate T ExactParser<T, TFormat>(ReadOnlySpan<char> s, TFormat format, IFormatProvider provider);
    /// <summary>
    /// The form Hide runs; static lambdas adapt each Core method to it.
    /// </summary>
    internal delegate T SpanParser<T>(ReadOnlySpan<byte> s, IFormatProvider provider);
}
