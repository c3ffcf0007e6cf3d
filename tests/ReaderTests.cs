/*
 * Reads the shared Items text and smaller inputs through each reading surface: typed, positional
 * and dynamic records, CsvDynamicRecord, and rows accessed by index and by name. Field parsing is
 * checked with custom parsers, exact formats and format providers, along with skipping a UTF-8
 * byte order mark and leaving the stream open on disposal.
 */
using System.Globalization;
using System.Text;

namespace CsvHelper.Tests;

public class ReaderTests
{
	/// <summary>
	/// A header and two rows with doubled quotes, an embedded newline, a value beyond int range,
	/// exponent notation, mixed-case booleans, a UTC and a date-only timestamp, enum names and an
	/// empty nullable field.
	/// </summary>
	private const string Items =
		"Id,Name,Note,Count,Ratio,Price,Active,When,Key,Color,Maybe\r\n" +
		"1,\"Ada, \"\"the\"\" first\",\"two\nlines\",9000000000,0.5,12.75,true,2024-01-02T03:04:05.0000000Z,0f8fad5b-d9cb-469f-a165-70867728950e,Green,\r\n" +
		"2,Bob,,0,-1e3,-0.01,False,2023-12-31,00000000-0000-0000-0000-000000000001,Red,7\r\n";

	[Fact]
	public void GetRecords_reads_typed_records()
	{
		using var reader = Csv.Reader(Items);
		var items = reader.GetRecords<Item>().ToList();

		Assert.Equal(2, items.Count);
		var a = items[0];
		Assert.Equal((1, "Ada, \"the\" first", "two\nlines", 9000000000L, 0.5, 12.75m, true), (a.Id, a.Name, a.Note, a.Count, a.Ratio, a.Price, a.Active));
		// The trailing Z yields a UTC DateTime.
		Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc), a.When);
		Assert.Equal(Guid.Parse("0f8fad5b-d9cb-469f-a165-70867728950e"), a.Key);
		// An empty field reads as null for int?.
		Assert.Equal((Color.Green, (int?)null), (a.Color, a.Maybe));
		var b = items[1];
		// Note's empty field reads as null for string?, and -1e3 parses as -1000.
		Assert.Equal((2, "Bob", (string?)null, -1000.0, -0.01m, false, Color.Red, (int?)7), (b.Id, b.Name, b.Note, b.Ratio, b.Price, b.Active, b.Color, b.Maybe));
	}

	[Fact]
	public void GetRecords_reads_positional_records()
	{
		using var reader = Csv.Reader("Value,Name\n1,a\n2,b\n");
		// Columns match by name, so the swapped header still fills Pair's constructor correctly.
		Assert.Equal([new Pair("a", 1), new Pair("b", 2)], reader.GetRecords<Pair>());
	}

	[Fact]
	public void GetRecords_reads_dynamic_records_that_stay_valid()
	{
		// A buffer of 256 bytes is refilled many times while the records are kept.
		var text = "Id,Name\n" + string.Concat(Enumerable.Range(0, 200).Select(i => $"{i},\"n{i}\"\n"));
		using var reader = Csv.Reader(text, new CsvReaderOptions { BufferSize = 256 });
		// Each record has to stay readable after the 256-byte buffer has moved far past its row.
		var records = reader.GetRecords<dynamic>().ToList();

		Assert.Equal(200, records.Count);
		Assert.Equal("150", (string)records[150].Id);
		Assert.Equal("n199", (string)records[199].Name);
	}

	[Fact]
	public void CsvDynamicRecord_reads_by_name_and_parses()
	{
		using var reader = Csv.Reader("A,B\n\"x\"\"y\",3\n");
		var record = reader.GetRecords<CsvDynamicRecord>().Single();

		Assert.Equal("x\"y", record["A"]);
		Assert.Equal(3, record.Parse<int>("B"));
		// ToString lists each header with its value.
		Assert.Equal("A: x\"y, B: 3", record.ToString());
	}

	[Fact]
	public void Read_gives_rows_by_index_and_by_name()
	{
		using var reader = Csv.Reader("a,b,c\r\n1,,x y\r\n");
		Assert.True(reader.Read(out var row));

		Assert.Equal(["a", "b", "c"], reader.Headers);
		Assert.Equal(3, row.FieldCount);
		Assert.Equal(1, row.Parse<int>(0));
		Assert.Equal("x y", row["c"].ToString());
		Assert.True(row["b"].IsEmpty);
		// Under default options an empty field counts as null, so GetStringOrNull returns null and
		// ToDictionary maps b to null.
		Assert.True(reader.IsNull(1));
		Assert.Null(reader.GetStringOrNull(1));
		Assert.Equal("1,,x y", row.ToString());
		Assert.Equal(new Dictionary<string, string?> { ["a"] = "1", ["b"] = null, ["c"] = "x y" }, row.ToDictionary());
		// Row numbers count the header, so the first data row is 2.
		Assert.Equal(2, row.RowNumber);
		Assert.False(reader.Read(out _));
	}

	[Fact]
	public void Field_conversions_follow_the_field()
	{
		using var reader = Csv.Reader("n,d\n12,bad\n");
		reader.Read(out var row);

		Assert.Equal(12, row["n"].ParseOrNull<int>());
		Assert.Null(row["d"].ParseOrNull<int>());
		Assert.False(row["d"].TryParse<int>(out _));
		// A custom parser receives the field and the format provider; this one doubles 12 to 24.
		Assert.Equal(24, row["n"].Parse(static (s, p) => int.Parse(s, p) * 2));
		Assert.True(row["n"].TryParse<int>(int.TryParse, out var parsed) && parsed == 12);
		Assert.Throws<FormatException>(() => reader.Parse<int>(1));
	}

	[Fact]
	public void ParseExact_reads_the_date_and_time_types()
	{
		using var reader = Csv.Reader("d\n13.05.2024 07:08\n", new CsvReaderOptions { HasHeader = true });
		reader.Read(out _);

		Assert.Equal(new DateTime(2024, 5, 13, 7, 8, 0), reader.ParseExact<DateTime>(0, "dd.MM.yyyy HH:mm"));
		// Formats are tried in turn: "yyyy" cannot match the whole field, and the full pattern
		// gives the date part.
		Assert.Equal(new DateOnly(2024, 5, 13), reader.ParseExact<DateOnly>(0, ["yyyy", "dd.MM.yyyy HH:mm"]));
		// The date prefix is quoted as a literal so the TimeSpan pattern matches the time alone.
		Assert.Equal(new TimeSpan(7, 8, 0), reader.ParseExact<TimeSpan>(0, "'13.05.2024 'hh\\:mm", CultureInfo.InvariantCulture));
		// HH:mm cannot match the whole field, which also holds the date.
		Assert.Throws<FormatException>(() => reader.ParseExact<TimeOnly>(0, "HH:mm"));
	}

	[Fact]
	public void Parse_takes_a_format_provider()
	{
		using var reader = Csv.Reader("v\n\"1,5\"\n");
		reader.Read(out _);

		// The provider given to Parse reads the comma as the decimal separator for this call.
		Assert.Equal(1.5m, reader.Parse<decimal>(0, CultureInfo.GetCultureInfo("de-DE")));
		Assert.Equal(1.5, reader.Parse<double>(0, CultureInfo.GetCultureInfo("de-DE")));
	}

	[Fact]
	public void A_UTF8_byte_order_mark_is_skipped()
	{
		var bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes("Name\nä\n")).ToArray();
		// The byte order mark is dropped before the header, so the first header is exactly "Name".
		using var reader = new CsvReader(new MemoryStream(bytes));

		Assert.Equal(["Name"], reader.Headers);
		reader.Read(out var row);
		Assert.Equal("ä", row.GetString(0));
	}

	[Fact]
	public void Disposing_leaves_the_stream_open()
	{
		var stream = new MemoryStream(Encoding.UTF8.GetBytes("a\n1\n"));
		new CsvReader(stream).Dispose();

		// The reader leaves the stream open when disposed.
		Assert.True(stream.CanRead);
	}
}
