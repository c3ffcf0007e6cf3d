namespace CsvHelper;

/// <summary>
/// Sets the default value of the member.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public sealed class CsvDefaultAttribute : Attribute
{
	/// <summary>
	/// Creates a new instance using the given default value.
	/// </summary>
	/// <param name="value">The default value.</param>
	public CsvDefaultAttribute(object value)
	{
		// Stored as given, which may be null; no conversion to the member's type happens here.
		Value = value;
	}

	/// <summary>
	/// The default value.
	/// </summary>
	public object Value { get; }
}
