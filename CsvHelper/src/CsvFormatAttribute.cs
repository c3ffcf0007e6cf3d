namespace CsvHelper;

/// <summary>
/// Sets the format(s) used by an IParsable&lt;T&gt; or ISpanParsable&lt;T&gt; value.<para/>
/// The format is also used when writing if the value implements IFormattable.<para/>
/// The first format is used for writing.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public sealed class CsvFormatAttribute : Attribute
{
	/// <summary>
	/// Creates a new instance using the given format.
	/// </summary>
	/// <param name="format">The format used.</param>
	public CsvFormatAttribute(string format)
	{
		// Formats always holds the writing format first, so index 0 and Format agree.
		Format = format;
		Formats = [format];
	}

	/// <summary>
	/// Creates a new instance using the given formats.
	/// </summary>
	/// <param name="format">The format used for writing.</param>
	/// <param name="alternateFormats">The alternate formats also used for parsing.</param>
	public CsvFormatAttribute(string format, params string[] alternateFormats)
	{
		Format = format;
		// A null alternate array, passed explicitly, leaves just the writing format rather than
		// throwing; the writing format stays first.
		Formats = [format, .. alternateFormats ?? []];
	}

	/// <summary>
	/// The format used for writing.
	/// </summary>
	public string Format { get; }

	/// <summary>
	/// The formats used for parsing.<para/>
	/// The first format is used for writing.
	/// </summary>
	public IReadOnlyList<string> Formats { get; }
}
