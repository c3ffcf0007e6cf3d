namespace CsvHelper;

/// <summary>
/// Sets the culture used for the member.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public sealed class CsvCultureAttribute : Attribute
{
	/// <summary>
	/// Creates a new instance using the given culture name.
	/// </summary>
	/// <param name="name">The name of the culture.</param>
	public CsvCultureAttribute(string name)
	{
		// Stored unvalidated; an unknown culture name is not detected at this point.
		Name = name;
	}

	/// <summary>
	/// The name of the culture.
	/// </summary>
	public string Name { get; }
}
