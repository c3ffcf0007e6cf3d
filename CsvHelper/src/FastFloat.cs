using System.Globalization;
using csFastFloat;

namespace CsvHelper;

/// <summary>
/// The fast float parse of <see cref="CsvParse"/>, handed on to the csFastFloat package.
/// </summary>
internal static class FastFloat
{
	/// <summary>
	/// True only when the whole span is a number; a number followed by other bytes goes on to the
	/// runtime's parser, which then rejects it or reads it with its own rules.
	/// </summary>
	public static bool TryParseDouble(ReadOnlySpan<byte> s, out double value) =>
		FastDoubleParser.TryParseDouble(s, out var consumed, out value, NumberStyles.Float, (byte)'.', (byte)'.') && consumed == s.Length;

	/// <summary>
	/// The single precision form of <see cref="TryParseDouble"/>.
	/// </summary>
	public static bool TryParseSingle(ReadOnlySpan<byte> s, out float value) =>
		FastFloatParser.TryParseFloat(s, out var consumed, out value, NumberStyles.Float, (byte)'.', (byte)'.') && consumed == s.Length;
}
