using System.Collections.Generic;
using System.Globalization;

namespace CsvHelper;

/// <summary>
/// The header and missing field options shared by dynamic records, interned per distinct <see cref="CsvReaderOptions"/> and header. The dictionaries it owns are read only, so concurrent lookups are safe without a lock.
/// </summary>
internal sealed class CsvDynamicSchema
{
	private const int MaxInterned = 256;
	/// <summary>
	/// The key joins the names with NUL, so ["a","b"] and ["a,b"] stay distinct. Access is
	/// serialised by locking this dictionary.
	/// </summary>
	private static readonly Dictionary<(string Header, CsvReaderOptions Options), CsvDynamicSchema> Interned = [];
	private readonly Dictionary<string, int> exact;
	private readonly Dictionary<string, int> loose;
	private readonly Func<string, string>? normalize;
	private readonly byte[][]? nullValues;
	private readonly CsvBooleanText booleans;

	private CsvDynamicSchema(string[] names, string[] keys, CsvReaderOptions options, byte[][]? nullValues, CsvBooleanText booleans)
	{
		Names = names;
		HasHeader = options.HasHeader;
		normalize = options.NormalizeHeaderName;
		Provider = options.FormatProvider ?? CultureInfo.InvariantCulture;
		HideValues = !options.IncludeValuesInExceptions;
		ThrowOnMissing = options.MissingField == CsvMissingFieldHandling.Throw;
		Quote = (byte)options.Quote;
		this.nullValues = nullValues;
		this.booleans = booleans;

		// The first field of a key wins, even after trimming since IndexOf falls back to the trimmed form.
		exact = new Dictionary<string, int>(keys.Length, StringComparer.Ordinal);
		loose = new Dictionary<string, int>(keys.Length, StringComparer.OrdinalIgnoreCase);
		for (var i = 0; i < keys.Length; i++)
		{
			// TryAdd keeps the first index, so with duplicate headers "Id","Id" a lookup of "Id"
			// gives 0.
			exact.TryAdd(keys[i], i);
			loose.TryAdd(keys[i].Trim(), i);
		}

		// The first field of each distinct name.
		var seen = new HashSet<string>(StringComparer.Ordinal);
		var keyIndexes = new List<int>(names.Length);
		for (var i = 0; i < names.Length; i++)
		{
			if (seen.Add(names[i]))
			{
				keyIndexes.Add(i);
			}
		}

		KeyIndexes = keyIndexes.ToArray();
	}

	public string[] Names { get; }

	/// <summary>
	/// The field index of each distinct name, in order.
	/// </summary>
	public int[] KeyIndexes { get; }

	public bool HasHeader { get; }

	public IFormatProvider Provider { get; }

	public bool HideValues { get; }

	public CsvBooleanText Booleans => booleans;

	public bool ThrowOnMissing { get; }

	public byte Quote { get; }

	public static CsvDynamicSchema Get(
		string[] names,
		string[] keys,
		CsvReaderOptions options,
		byte[][]? nullValues,
		CsvBooleanText booleans)
	{
		var key = (string.Join("\0", names), options);
		lock (Interned)
		{
			if (Interned.TryGetValue(key, out var schema))
			{
				return schema;
			}

			// Without a bound the cache grows once per distinct key, in a long running service without limit.
			if (Interned.Count >= MaxInterned)
			{
				Interned.Clear();
			}

			schema = new CsvDynamicSchema(names, keys, options, nullValues, booleans);
			Interned.Add(key, schema);
			return schema;
		}
	}

	public int IndexOf(string name)
	{
		if (!HasHeader)
		{
			// Field1, Field2 ... CSV fields start at 1, so Field0 is not a field at all.
			if (name.Length > 5
				&& name.StartsWith("Field", StringComparison.Ordinal)
				&& int.TryParse(name.AsSpan(5), NumberStyles.None, CultureInfo.InvariantCulture, out var number)
				&& number > 0)
			{
				return number - 1;
			}

			return -1;
		}

		// A null from the normaliser counts as an empty name.
		var normalized = normalize is null ? name : normalize(name) ?? "";

		// Exact hit first, then the trimmed comparison for padded headers.
		if (exact.TryGetValue(normalized, out var index))
		{
			return index;
		}

		return loose.TryGetValue(normalized.Trim(), out index) ? index : -1;
	}

	public string? NameOf(int index)
	{
		if (!HasHeader)
		{
			// This is the reverse of IndexOf without a header: index 0 gives "Field1".
			return "Field" + (index + 1).ToString(CultureInfo.InvariantCulture);
		}

		// Indexes past the header, as in rows longer than it, have no name.
		return index < Names.Length ? Names[index] : null;
	}

	/// <summary>
	/// Turns the raw UTF8 text of a field back into the value that was parsed, so null values match what the strongly typed options produce.
	/// </summary>
	public string? Value(ReadOnlySpan<byte> utf8)
	{
		if (nullValues is not null && IsNullValue(utf8))
		{
			return null;
		}

		return utf8.Length is 0 ? string.Empty : CsvReader.Utf8ToString(utf8);
	}

	private bool IsNullValue(ReadOnlySpan<byte> utf8)
	{
		foreach (var value in nullValues!)
		{
			// Null tokens match byte for byte, without trimming or ignoring case, unlike the
			// boolean tokens.
			if (utf8.SequenceEqual(value))
			{
				return true;
			}
		}

		return false;
	}
}
