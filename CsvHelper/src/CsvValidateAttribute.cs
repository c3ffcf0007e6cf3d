namespace CsvHelper;

/// <summary>
/// Sets the name of a method used to validate the value of the member.<para/>
/// The method must be a static method on the record's type.<para/>
/// It must accept one parameter of the member's type and must return a bool.<para/>
/// A true return value indicates the value is valid.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public sealed class CsvValidateAttribute : Attribute
{
	/// <summary>
	/// Creates a new instance using the given method name.
	/// </summary>
	/// <param name="methodName">The name of the validation method.</param>
	public CsvValidateAttribute(string methodName)
	{
		// Only the name is stored; whether a matching static bool method exists is not checked
		// here.
		MethodName = methodName;
	}

	/// <summary>
	/// The name of the validation method.
	/// </summary>
	public string MethodName { get; }

	/// <summary>
	/// The message used when validation fails.
	/// </summary>
	public string? Message { get; set; }
}
