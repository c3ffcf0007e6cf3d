namespace CsvHelper;

/// <summary>
/// Overrides the CSV name of an enum field.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class CsvEnumNameAttribute : Attribute
{
	/// <summary>
	/// Creates a new instance using the given name.
	/// </summary>
	/// <param name="name">The name used in the CSV field.</param>
	public CsvEnumNameAttribute(string name)
	{
		// A null name gives no names at all rather than a null entry.
		Names = name == null ? [] : [name];
	}

	/// <summary>
	/// Creates a new instance using the given names.
	/// </summary>
	/// <param name="names">The names used in the CSV field.</param>
	public CsvEnumNameAttribute(params string[] names)
	{
		// An explicit null array gives an empty list, so Names is never null.
		Names = names ?? Array.Empty<string>();
	}

	/// <summary>
	/// The names used in the CSV field.
	/// </summary>
	public IReadOnlyList<string> Names { get; }
}
