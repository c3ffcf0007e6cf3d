namespace CsvHelper;

/// <summary>
/// Sets the constant value used when writing the member.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public sealed class CsvConstantAttribute : Attribute
{
	/// <summary>
	/// Creates a new instance using the given constant value.
	/// </summary>
	/// <param name="value">The constant value.</param>
	public CsvConstantAttribute(object value)
	{
		// Stored as given, which may be null; used only when writing.
		Value = value;
	}

	/// <summary>
	/// The constant value.
	/// </summary>
	public object Value { get; }
}
