namespace CsvHelper;

/// <summary>
/// Sets the CSV field value(s) that represent `true` and `false` for the member.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public sealed class CsvBooleanValuesAttribute : Attribute
{
	/// <summary>
	/// Creates a new instance using the given true and false strings.
	/// </summary>
	/// <param name="trueValue">The CSV field value that represents `true`.</param>
	/// <param name="falseValue">The CSV field value that represents `false`.</param>
	public CsvBooleanValuesAttribute(string trueValue, string falseValue)
	{
		// Each single value becomes a one-element list; a null string is kept as an entry here,
		// unlike the array constructor's null handling.
		TrueValues = [trueValue];
		FalseValues = [falseValue];
	}

	/// <summary>
	/// Creates a new instance using the given true and false strings.
	/// </summary>
	/// <param name="trueValues">The CSV field values that represent `true`.</param>
	/// <param name="falseValues">The CSV field values that represent `false`.</param>
	public CsvBooleanValuesAttribute(string[] trueValues, string[] falseValues)
	{
		// A null array gives an empty list for that side only, so one side can be empty while the
		// other still has values.
		TrueValues = trueValues ?? Array.Empty<string>();
		FalseValues = falseValues ?? Array.Empty<string>();
	}

	/// <summary>
	/// The CSV field values that represent `true`.
	/// </summary>
	public IReadOnlyList<string> TrueValues { get; }

	/// <summary>
	/// The CSV field values that represent `false`.
	/// </summary>
	public IReadOnlyList<string> FalseValues { get; }
}
