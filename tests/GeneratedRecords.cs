/*
 * Declares the record types that the generated mappers and writers are tested against, each
 * showing one or more mapping attributes: column names and prefixes, converters at assembly,
 * member and type level, formats, null and boolean words, enum names, defaults, cultures,
 * validation, constructors, constants, ignored bases and map classes. The assembly-level converter
 * applies to every Point member, so Customer.Spot reads "1:2" without an attribute of its own.
 * GeneratedTests reads and writes these types through Csv.Reader and Csv.Write.
 */
using System.Globalization;

[assembly: CsvHelper.CsvRecordProjections]
[assembly: CsvHelper.CsvConverter(typeof(CsvHelper.Tests.PointConverter))]

namespace CsvHelper.Tests;

public readonly record struct Point(int X, int Y);

/// <summary>Reads and writes a point as "x:y"; registered for the whole assembly.</summary>
public sealed class PointConverter : ICsvConverter<Point>
{
	public Point Read(CsvReader reader, int index)
	{
		// A field such as "1:2" splits into ["1", "2"], which become X and Y under the invariant
		// culture; a field without a colon fails on parts[1], and parts after the second are
		// ignored.
		var parts = reader.GetString(index).Split(':');
		return new Point(int.Parse(parts[0], CultureInfo.InvariantCulture), int.Parse(parts[1], CultureInfo.InvariantCulture));
	}

	/// <summary>
	/// Writes the same x:y form that Read accepts, so Point(1, 2) becomes "1:2".
	/// </summary>
	public void Write(CsvWriter writer, Point value) => writer.WriteField($"{value.X}:{value.Y}");
}

/// <summary>Upper-cases on read and lower-cases on write; set on one member.</summary>
public sealed class UpperConverter : ICsvConverter<string>
{
	/// <summary>
	/// Reading "ab" gives "AB", but Write lower-cases it again, which is why the Customer round
	/// trip writes "ab" back.
	/// </summary>
	public string Read(CsvReader reader, int index) => reader.GetString(index).ToUpperInvariant();

	public void Write(CsvWriter writer, string value) => writer.WriteField(value.ToLowerInvariant());
}

public enum Size
{
	/// <summary>
	/// Any listed name reads as this member; the test reads "small" as Small yet writes "S", so the
	/// first name is the one written.
	/// </summary>
	[CsvEnumName("S", "small")]
	Small,
	[CsvEnumName("L")]
	Large,
}

[CsvRecord]
public partial class Address
{
	public string City { get; set; } = "";

	public int Zip { get; set; }
}

[CsvRecord]
public partial class Customer
{
	/// <summary>
	/// The first name is written as the header; the validation test's header "Name" also matches,
	/// so either name is accepted when reading.
	/// </summary>
	[CsvColumn("Customer Name", "Name")]
	public string Name { get; set; } = "";

	/// <summary>
	/// Address's columns are looked up and written with the prefix, as Home.City and Home.Zip.
	/// </summary>
	[CsvColumn(Prefix = "Home.")]
	public Address Home { get; set; } = new();

	public Point Spot { get; set; }

	[CsvConverter(typeof(UpperConverter))]
	public string Code { get; set; } = "";

	[CsvFormat("dd/MM/yyyy")]
	public DateTime Since { get; set; }

	[CsvNullValues("n/a")]
	public string? Remark { get; set; }

	[CsvBooleanValues("Y", "N")]
	public bool Vip { get; set; }

	public Size Size { get; set; }

	/// <summary>
	/// Optional lets the header lack Level; an absent column or an empty field takes the default 5,
	/// which is then written back.
	/// </summary>
	[CsvColumn(Optional = true)]
	[CsvDefault(5)]
	public int Level { get; set; }

	/// <summary>
	/// Reads and writes "1,5" as 1.5 with the German decimal comma; the writer quotes it because it
	/// contains the separator.
	/// </summary>
	[CsvCulture("de-DE")]
	public decimal Amount { get; set; }

	/// <summary>
	/// Neither read nor written, so the initializer's "keep" survives reading.
	/// </summary>
	[CsvIgnore]
	public string Ignored { get; set; } = "keep";

	/// <summary>
	/// Score is checked with Positive after conversion; a failing value surfaces as a
	/// CsvValidationException carrying this message.
	/// </summary>
	[CsvValidate(nameof(Positive), Message = "Zip must be positive")]
	public int Score { get; set; }

	public static bool Positive(int value) => value > 0;
}

[CsvRecord]
public partial class Repeated
{
	[CsvColumn("V", NameIndex = 1)]
	public int Second { get; set; }

	[CsvColumn("Tag")]
	public List<string> Tags { get; set; } = [];

	[CsvColumn(Index = 3, EndIndex = 4)]
	public Dictionary<string, string> Rest { get; set; } = [];
}

[CsvRecord]
public partial class Constructed
{
	/// <summary>
	/// Picked over the int overload; its parameter "name" matches the header Name on reading and is
	/// written as "name".
	/// </summary>
	[CsvConstructor]
	public Constructed(string name)
	{
		Name = name;
	}

	public Constructed(int ignored)
	{
		Name = "wrong";
	}

	public string Name { get; }

	/// <summary>
	/// A required init member has to be set when the object is created, so Age is filled from its
	/// column alongside the constructor call.
	/// </summary>
	public required int Age { get; init; }

	/// <summary>
	/// Written as "v1" whatever the property holds; the read value "x" does not appear in the
	/// output.
	/// </summary>
	[CsvConstant("v1")]
	public string Version { get; set; } = "";
}

public class Animal
{
	public string Kind { get; set; } = "";
}

[CsvRecord]
[CsvIgnoreBase]
public partial class Dog : Animal
{
	/// <summary>
	/// Only Bark is a column because [CsvIgnoreBase] leaves out Animal's Kind.
	/// </summary>
	public string Bark { get; set; } = "";
}

public class Foreign
{
	public int Code { get; set; }

	public string Label { get; set; } = "";
}

[CsvRecordMap(typeof(Foreign))]
public partial class ForeignMap
{
	/// <summary>
	/// Maps Foreign.Code to the column "code"; Label, with no counterpart here, keeps its own name.
	/// </summary>
	[CsvColumn("code")]
	public int Code { get; set; }
}

/// <summary>A hand-written mapper, named by [CsvConverter] on its type.</summary>
[CsvConverter(typeof(TokenMapper))]
public sealed class Token
{
	public string Text { get; set; } = "";
}

/// <summary>
/// Named by Token's [CsvConverter], so GetRecords&lt;Token&gt; reads through it; the constructor
/// receives the reader.
/// </summary>
public sealed class TokenMapper(CsvReader reader) : CsvRecordMapper<Token>
{
	public CsvReader Reader { get; } = reader;

	/// <summary>
	/// Wraps field 0 in angle brackets, ignoring header names, so "hi" reads as "&lt;hi&gt;".
	/// </summary>
	public override Token Read(CsvReader reader) => new() { Text = "<" + reader.GetString(0) + ">" };
}
