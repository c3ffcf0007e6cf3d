using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace CsvHelper;

/// <summary>
/// Reads enumeration fields straight from their bytes: the declared names (and any
/// <see cref="CsvEnumNameAttribute"/> aliases) are compared as UTF-8, so a field
/// that matches one converts to its value without building a string.
/// </summary>
/// <typeparam name="T">The enumeration type.</typeparam>
internal static class CsvEnum<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicFields)] T>
    where T : struct, Enum
{
    private static readonly byte[][] names;
    private static readonly T[] values;

    /// <summary>
    /// True when two different members have names that differ only in case; names
    /// are then compared exactly, otherwise ignoring ASCII case.
    /// </summary>
    private static readonly bool exact;

    static CsvEnum()
    {
        var byteNames = new List<byte[]>();
        var byteValues = new List<T>();
        var declared = new List<string>();

        foreach (var field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            // Enum.Parse by the field's own name yields the member's value even when several
            // members share one value, so each name maps to its own declaration.
            var value = Enum.Parse<T>(field.Name);

            byteNames.Add(Encoding.UTF8.GetBytes(field.Name));
            byteValues.Add(value);

            // The declaring field's name, so that a member's aliases are not taken for a clash with it.
            declared.Add(field.Name);

            var name = field.GetCustomAttribute<CsvEnumNameAttribute>();
            if (name == null) continue;

            foreach (var alias in name.Names)
            {
                var bytes = Encoding.UTF8.GetBytes(alias);
                // An alias already present as a name or earlier alias is skipped, so the first
                // entry keeps it and duplicates never reach the clash check.
                if (byteNames.Exists(t => t.AsSpan().SequenceEqual(bytes))) continue;

                byteNames.Add(bytes);
                byteValues.Add(value);
                declared.Add(field.Name);
            }
        }

        names = byteNames.ToArray();
        values = byteValues.ToArray();

        // Only names from different declarations count as a clash; once one is found, comparison
        // is exact for every name, so "Red" and "RED" as two members stay apart.
        for (var i = 0; i < names.Length && !exact; i++)
            for (var j = i + 1; j < names.Length; j++)
            {
                // Aliases of one member may differ only in case without forcing exact matching,
                // because either match gives the same value.
                if (declared[i] == declared[j] || !Same(names[i], names[j], false)) continue;

                exact = true;
                break;
            }
    }

    /// <summary>
    /// Parses the field as a member of <typeparamref name="T"/> when it matches a
    /// declared name or alias, otherwise as the runtime's parser would, ignoring case.
    /// Bytes that are not valid UTF-8 become the replacement character before that
    /// fallback compares them.
    /// </summary>
    public static T Parse(ReadOnlySpan<byte> s, bool hide)
    {
        if (!TryParse(s, out var value)) throw NotValue(s, hide);

        return value;
    }

    /// <summary>
    /// Tries the declared names and aliases first, then the runtime's parser.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> s, out T value)
    {
        // Declared order, so the first name that matches decides.
        for (var i = 0; i < names.Length; i++)
        {
            // With exact off, a field in any ASCII case matches, and the first matching entry in
            // declared order wins.
            if (!Same(s, names[i], exact)) continue;

            value = values[i];
            return true;
        }

        // Falls back to the runtime parser, which also accepts numeric text and comma-separated
        // flag names.
        return TryParseText(s, out value);
    }

    private static bool Same(ReadOnlySpan<byte> s, byte[] name, bool exact)
    {
        // Differing byte lengths can never match, since only ASCII letters are folded and folding
        // keeps the length.
        if (s.Length != name.Length) return false;

        if (exact) return s.SequenceEqual(name);

        for (var i = 0; i < s.Length; i++)
        {
            var a = s[i];
            var b = name[i];
            if (a == b) continue;

            // Bytes that differ still match when they are the two cases of one ASCII letter.
            if ((a | 0x20) != (b | 0x20) || (uint)((a | 0x20) - 'a') > 'z' - 'a') return false;
        }

        return true;
    }

    /// <summary>
    /// Kept out of line, so that <c>TryParse</c> stays small.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryParseText(ReadOnlySpan<byte> s, out T value)
    {
        // Short fields are decoded on the stack; bytes that are not valid UTF-8 become U+FFFD.
        if (s.Length <= 128)
        {
            // UTF-8 never yields more chars than bytes, so 128 bytes always fit in 128 chars.
            Span<char> chars = stackalloc char[128];
            var length = Encoding.UTF8.GetChars(s, chars);
            return Enum.TryParse(chars[..length], true, out value);
        }

        return Enum.TryParse(Encoding.UTF8.GetString(s), true, out value);
    }

    /// <summary>
    /// Builds the exception out of line, so the fast paths stay small.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static FormatException NotValue(ReadOnlySpan<byte> s, bool hide)
    {
        // Nested types are shown with dots, e.g. "Outer.Color" rather than "Outer+Color".
        var type = typeof(T).FullName!.Replace('+', '.');

        return hide
            ? new FormatException($"The field is not a value of {type} (IncludeValuesInExceptions is off, so its value is not shown).")
            : new FormatException($"'{Encoding.UTF8.GetString(s)}' is not a value of {type}.");
    }
}
