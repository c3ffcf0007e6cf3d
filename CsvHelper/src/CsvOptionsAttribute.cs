namespace CsvHelper;

/// <summary>
/// Sets the CSV options a record's map reads and writes with.<para/>
/// Each option is set only if given; otherwise the default applies.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
public sealed class CsvOptionsAttribute : Attribute
{
	/// <summary>
	/// The mode used for parsing and writing.
	/// </summary>
	public CsvMode Mode { get; set; }

	/// <summary>
	/// The character used to separate members.
	/// </summary>
	public char Separator { get; set; } = ',';

	/// <summary>
	/// The character used to escape a quote.
	/// </summary>
	public char Escape { get; set; } = '\\';

	/// <summary>
	/// The character used for comments.
	/// </summary>
	public char CommentPrefix { get; set; }

	/// <summary>
	/// If true, whitespace around values is trimmed.
	/// </summary>
	public bool TrimWhitespace { get; set; }

	/// <summary>
	/// If true, the CSV has a header record.
	/// </summary>
	public bool HasHeader { get; set; } = true;

	/// <summary>
	/// The string written at the end of the record.
	/// </summary>
	public string? NewLine { get; set; }

	/// <summary>
	/// The name of the culture the record is read and written with.
	/// </summary>
	public string? Culture { get; set; }

	/// <summary>
	/// The values that all parse as null.
	/// </summary>
	public string[]? NullValues { get; set; }

	/// <summary>
	/// The values that all parse as true.
	/// </summary>
	public string[]? TrueValues { get; set; }

	/// <summary>
	/// The values that all parse as false.
	/// </summary>
	public string[]? FalseValues { get; set; }
}
