namespace CsvHelper;

/// <summary>
/// Sets the CSV field value(s) that represent `null` for the member.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public sealed class CsvNullValuesAttribute : Attribute
{
	/// <summary>
	/// Creates a new instance using the given null value string.
	/// </summary>
	/// <param name="value">The CSV field value that represents `null`.</param>
	public CsvNullValuesAttribute(string value)
	{
		// A null single value gives an empty list, so no field value maps to null rather than a
		// null entry.
		Values = value == null ? [] : [value];
	}

	/// <summary>
	/// Creates a new instance using the given null value strings.
	/// </summary>
	/// <param name="values">The CSV field values that represent `null`.</param>
	public CsvNullValuesAttribute(params string[] values)
	{
		// An explicit null array gives an empty list, so Values is never null.
		Values = values ?? Array.Empty<string>();
	}

	/// <summary>
	/// The CSV field values that represent `null`.
	/// </summary>
	public IReadOnlyList<string> Values { get; }
}
