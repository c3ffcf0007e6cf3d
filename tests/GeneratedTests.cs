/*
 * Each test feeds a CSV string to Csv.Reader, reads records with GetRecords or with a mapper from
 * CsvRecordMapper, and asserts member values; where writing is covered, the record goes through
 * Csv.Write and the exact output, CRLF endings included, is compared. The types come from
 * GeneratedRecords.cs and Records.cs, so a change to an attribute there shows up in these
 * expectations.
 */
namespace CsvHelper.Tests;

/// <summary>
/// The generated mappers and writers, end to end through the reader and the writer.
/// </summary>
public class GeneratedTests
{
	[Fact]
	public void Member_attributes_converters_and_nested_records_read_and_write()
	{
		// One row touches every Customer attribute: the alternate name, the prefixed nested
		// columns, both converters, a dd/MM/yyyy date, the n/a null word, Y for true, the enum
		// name "small", an empty Level that falls back to 5 and a quoted German decimal.
		const string text =
			"Customer Name,Home.City,Home.Zip,Spot,Code,Since,Remark,Vip,Size,Level,Amount,Score\r\n" +
			"Ann,Oslo,123,1:2,ab,31/12/2020,n/a,Y,small,,\"1,5\",3\r\n";

		using var reader = Csv.Reader(text);
		var c = reader.GetRecords<Customer>().Single();

		Assert.Equal(("Ann", "Oslo", 123, new Point(1, 2), "AB"), (c.Name, c.Home.City, c.Home.Zip, c.Spot, c.Code));
		Assert.Equal((new DateTime(2020, 12, 31), (string?)null, true, Size.Small, 5, 1.5m, "keep"), (c.Since, c.Remark, c.Vip, c.Size, c.Level, c.Amount, c.Ignored));

		// Writing reverses what the attributes did: Code goes back to lower case, Size to its
		// first name S, Level to its default 5 and Remark's null to n/a.
		var written = Csv.Write(w => w.WriteRecords([c]));
		Assert.Equal(
			"Customer Name,Home.City,Home.Zip,Spot,Code,Since,Remark,Vip,Size,Level,Amount,Score\r\n" +
			"Ann,Oslo,123,1:2,ab,31/12/2020,n/a,Y,S,5,\"1,5\",3\r\n", written);
	}

	[Fact]
	public void A_failed_validation_is_reported_with_its_member()
	{
		// The header uses the alternate name Name and omits the optional Level; Score is 0, which
		// fails Positive.
		const string text = "Name,Home.City,Home.Zip,Spot,Code,Since,Remark,Vip,Size,Amount,Score\nA,B,1,1:1,c,01/01/2020,,N,L,1,0\n";

		// The validation error reaches the caller wrapped in CsvFormatException, the attribute's
		// message on the inner exception.
		var error = Assert.Throws<CsvFormatException>(() => Csv.Reader(text).GetRecords<Customer>().ToList());
		Assert.IsType<CsvValidationException>(error.InnerException);
		Assert.Contains("Zip must be positive", error.InnerException!.Message);
	}

	[Fact]
	public void Collections_repeated_names_and_index_ranges_are_read()
	{
		// V appears twice and NameIndex 1 picks the second, so Second is 2; both Tag columns fill
		// Tags in order; columns 3 and 4 fill Rest keyed by their headers k1 and k2.
		using var reader = Csv.Reader("V,Tag,V,k1,k2,Tag\n1,a,2,x,y,b\n");
		var r = reader.GetRecords<Repeated>().Single();

		Assert.Equal(2, r.Second);
		Assert.Equal(["a", "b"], r.Tags);
		Assert.Equal(new Dictionary<string, string> { ["k1"] = "x", ["k2"] = "y" }, r.Rest);
	}

	[Fact]
	public void Constructors_required_members_constants_and_ignored_bases()
	{
		using var reader = Csv.Reader("Name,Age,Version\nzed,40,x\n");
		var c = reader.GetRecords<Constructed>().Single();
		Assert.Equal(("zed", 40), (c.Name, c.Age));
		// The column is the constructor parameter's, so it is written under the parameter's name.
		Assert.Equal("name,Age,Version\r\nzed,40,v1\r\n", Csv.Write(w => w.WriteRecords([c])));

		// Kind is set on the Dog yet absent from the output because the base class is ignored.
		Assert.Equal("Bark\r\nwoof\r\n", Csv.Write(w => w.WriteRecords([new Dog { Bark = "woof", Kind = "k" }])));
	}

	[Fact]
	public void Read_fills_an_existing_record()
	{
		using var reader = Csv.Reader("City,Zip\nRome,7\n");
		// The mapper is bound to this reader's header; a row has to be read before mapper.Read
		// fills the existing Address in place.
		var mapper = CsvRecordMapper.Create<Address>(reader);
		reader.Read(out _);
		var address = new Address();

		mapper.Read(reader, address);
		Assert.Equal(("Rome", 7), (address.City, address.Zip));
		// For Pair, a positional record, filling an existing instance throws
		// NotSupportedException.
		Assert.Throws<NotSupportedException>(() => CsvRecordMapper.Create<Pair>(Csv.Reader("Name,Value\n")).Read(reader, new Pair("", 0)));
	}

	[Fact]
	public void A_map_class_maps_a_type_without_CsvRecord()
	{
		using var reader = Csv.Reader("code,Label\n5,five\n");
		// Foreign carries no [CsvRecord]; ForeignMap supplies its mapping, renaming Code to code,
		// and the write keeps that name.
		var f = reader.GetRecords<Foreign>().Single();

		Assert.Equal((5, "five"), (f.Code, f.Label));
		Assert.Equal("code,Label\r\n5,five\r\n", Csv.Write(w => w.WriteRecords([f])));
	}

	[Fact]
	public void A_type_converter_is_the_type_mapper()
	{
		using var reader = Csv.Reader("t\nhi\n");
		Assert.Equal("<hi>", reader.GetRecords<Token>().Single().Text);
	}

	[Fact]
	public void Projections_read_only_the_chosen_members()
	{
		// The members come back in declaration order, Name then Value.
		Assert.True(CsvRecordMapper.TryGetMembers<Pair>(out var members));
		Assert.Equal(["Name", "Value"], members.Select(m => m.Name));

		using var reader = Csv.Reader("Name,Value\na,notanumber\n");
		// A projection over Name alone never parses Value, so "notanumber" causes no error and
		// Value stays at its default 0.
		var mapper = CsvRecordMapper.CreateProjection<Pair>(reader, ["Name"]);
		reader.Read(out _);
		Assert.Equal(new Pair("a", 0), mapper.Read(reader));
		// An unknown member name is rejected as soon as the projection is created.
		Assert.Throws<ArgumentException>(() => CsvRecordMapper.CreateProjection<Pair>(reader, ["Nope"]));
	}

	[Fact]
	public void Enum_extensions_parse_from_reader_row_field_and_dynamic_record()
	{
		using var reader = Csv.Reader("c\nGreen\n");
		reader.Read(out var row);

		// The same enum parse is reached by index, by header name, from the row, through TryParse,
		// from a single field and from a dynamic record.
		Assert.Equal(Color.Green, reader.Parse<Color>(0));
		Assert.Equal(Color.Green, reader.Parse<Color>("c"));
		Assert.Equal(Color.Green, row.Parse<Color>(0));
		Assert.True(reader.TryParse<Color>(0, out var color) && color == Color.Green);
		Assert.Equal(Color.Green, row[0].Parse<Color>());
		Assert.Equal(Color.Green, Csv.Reader("c\nGreen\n").GetRecords<CsvDynamicRecord>().Single().Parse<Color>("c"));
	}
}
