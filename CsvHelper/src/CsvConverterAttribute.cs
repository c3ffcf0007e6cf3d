namespace CsvHelper;

/// <summary>
/// Sets the converter of the member or type.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, Inherited = false, AllowMultiple = true)]
public sealed class CsvConverterAttribute : Attribute
{
	/// <summary>
	/// Creates a new instance using the given converter type.
	/// </summary>
	/// <param name="converterType">The converter type.</param>
	public CsvConverterAttribute(Type converterType)
	{
		// Not checked here; AllowMultiple means several converters may target the same member or
		// type.
		ConverterType = converterType;
	}

	/// <summary>
	/// The converter type.
	/// </summary>
	public Type ConverterType { get; }
}
