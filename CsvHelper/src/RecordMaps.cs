namespace CsvHelper;

/// <summary>
/// Process-wide list of the map classes registered for a record type.
/// The array is copied on write, never mutated, so readers need no lock.
/// </summary>
internal static class RecordMaps<T>
{
	/// <summary>
	/// <c>true</c> if more than one map class is registered for the type.
	/// </summary>
	public static bool Several => Volatile.Read(ref maps).Length > 1;

	/// <summary>
	/// <c>true</c> if at least one map class is registered for the type.
	/// </summary>
	public static bool Any => Volatile.Read(ref maps).Length != 0;

	/// <summary>
	/// Registers <paramref name="map"/> unless it is already in the list.
	/// </summary>
	/// <returns><c>true</c> if exactly one map class is registered.</returns>
	public static bool Add(Type map)
	{
		Type[] current = maps;
		if (Array.IndexOf(current, map) < 0)
		{
			// The array is replaced with a new one rather than extended in place, so a reader
			// holding the old array never sees it change. Callers can serialize concurrent writers
			// through Gate.
			Volatile.Write(ref maps, [.. current, map]);
		}
		// This reads the field again rather than current, so the result reflects the list after
		// this call's own write. A duplicate registration still reports whether exactly one map is
		// held.
		return maps.Length == 1;
	}

	/// <summary>
	/// Builds the error thrown when a default is asked for but several map classes are registered.
	/// </summary>
	public static InvalidOperationException Ambiguous(string what, string register)
	{
		string names = string.Join(", ", Volatile.Read(ref maps).Select(m => m.ToString()));
		return new InvalidOperationException($"{typeof(T)} is mapped by several [CsvRecordMap] classes ({names}), so it has no default {what}. " + $"Keep one map class for the type, or register the {what} with {register}.");
	}

	/// <summary>
	/// Starts empty, so Any is false and Several is false until the first Add.
	/// </summary>
	private static Type[] maps = [];

	public static readonly object Gate = new();
}
