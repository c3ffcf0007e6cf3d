/*
 * Holds the configured true and false tokens as trimmed UTF-8 bytes and matches trimmed field
 * bytes against them ignoring ASCII case, using CsvParse.TryBoolean for any side with no tokens;
 * Parse throws CsvParse.NotBoolean when TryParse fails.
 */
using System.Collections.Generic;
using System.Text;

namespace CsvHelper;

/// <summary>
/// The tokens that turn raw text into a boolean, encoded once when a reader is built.
/// </summary>
internal sealed class CsvBooleanText
{
	private readonly byte[][]? trueValues;
	private readonly byte[][]? falseValues;

	public CsvBooleanText(IReadOnlyList<string>? trueValues, IReadOnlyList<string>? falseValues)
	{
		this.trueValues = Encode(trueValues);
		this.falseValues = Encode(falseValues);
	}

	public bool Parse(ReadOnlySpan<byte> s, bool hide)
	{
		if (!TryParse(s, out var value))
		{
			throw CsvParse.NotBoolean(s, hide);
		}

		return value;
	}

	public bool TryParse(ReadOnlySpan<byte> s, out bool value)
	{
		var field = s.Trim(" \t"u8);
		// True is tested first, so a token listed on both sides parses as true; without true
		// tokens only a TryBoolean result of true counts.
		if (trueValues is null ? CsvParse.TryBoolean(field, out value) && value : Matches(field, trueValues))
		{
			value = true;
			return true;
		}

		if (falseValues is null ? CsvParse.TryBoolean(field, out value) && value is false : Matches(field, falseValues))
		{
			value = false;
			return true;
		}

		value = false;
		return false;
	}

	private static bool Matches(ReadOnlySpan<byte> s, byte[][] values)
	{
		foreach (var value in values)
		{
			if (Ascii.EqualsIgnoreCase(s, value))
			{
				return true;
			}
		}

		return false;
	}

	private static byte[][]? Encode(IReadOnlyList<string>? values)
	{
		if (values is null)
		{
			return null;
		}

		var utf8 = new byte[values.Count][];
		for (var i = 0; i < utf8.Length; i++)
		{
			// Trimming spaces and tabs here, like the field in TryParse, lets padded tokens still
			// match.
			utf8[i] = Encoding.UTF8.GetBytes(values[i].Trim(' ', '\t'));
		}

		return utf8;
	}
}
