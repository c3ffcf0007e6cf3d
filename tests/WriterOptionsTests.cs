/*
 * Checks how each CsvWriterOptions setting changes what CsvWriter writes. Most tests compare the
 * whole output text, and some read it back with the reader. Fields writes one record of plain
 * string fields, and the later tests set a single option at a time.
 */
using System.Globalization;

namespace CsvHelper.Tests;

public class WriterOptionsTests
{
	/// <summary>
	/// Writes the given fields as a single record and returns the text produced.
	/// </summary>
	private static string Fields(CsvWriterOptions options, params string?[] fields) => Csv.Write(w =>
	{
		foreach (var field in fields)
		{
			w.WriteField(field);
		}

		w.NextRecord();
	}, options);

	[Fact]
	public void Separator_quote_header_and_new_line_come_from_the_options()
	{
		var pairs = new[] { new Pair("a;b", 1) };

		// With ';' as separator, a;b must be quoted, here with the ' quote, and no header line is
		// written.
		Assert.Equal("'a;b';1\n", Csv.Write(w => w.WriteRecords(pairs), new CsvWriterOptions { Separator = ';', Quote = '\'', HasHeader = false, NewLine = "\n" }));
		// Under the default comma separator a;b needs no quotes; the header is written and every
		// line ends with the given CR.
		Assert.Equal("Name,Value\ra;b,1\r", Csv.Write(w => w.WriteRecords(pairs), new CsvWriterOptions { NewLine = "\r" }));
	}

	[Fact]
	public void Quoting_decides_which_fields_are_quoted()
	{
		// By default only the field holding the separator is quoted, and the leading space stays
		// bare.
		Assert.Equal("a,\"b,c\", d\r\n", Fields(new CsvWriterOptions(), "a", "b,c", " d"));
		Assert.Equal("\"a\",\"b,c\",\" d\"\r\n", Fields(new CsvWriterOptions { Quoting = CsvQuoting.Always }, "a", "b,c", " d"));
		Assert.Equal("a,\"b,c\",\" d\"\r\n", Fields(new CsvWriterOptions { Quoting = CsvQuoting.WhenNeededOrWhitespace }, "a", "b,c", " d"));

		var calls = new List<string>();
		var options = new CsvWriterOptions
		{
			ShouldQuote = (field, type, index, record) =>
			{
				calls.Add($"{field}:{type?.Name}:{index}:{record}");
				return field.SequenceEqual("b");
			},
		};
		Assert.Equal("Name,Value\r\n\"b\",2\r\n", Csv.Write(w => w.WriteRecords([new Pair("b", 2)]), options));
		// ShouldQuote is also asked about header names, with record 0 for the header and 1 for the
		// first data record. Only b is quoted.
		Assert.Equal(["Name:String:0:0", "Value:String:1:0", "b:String:0:1", "2:Int32:1:1"], calls);
	}

	[Fact]
	public void Null_true_false_culture_and_dates_follow_the_options()
	{
		// The de-DE culture writes 1.5m as 1,5, which holds the separator and so is quoted.
		var options = new CsvWriterOptions { NullValue = "NULL", TrueValue = "yes", FalseValue = "no", FormatProvider = CultureInfo.GetCultureInfo("de-DE") };
		var text = Csv.Write(w =>
		{
			w.WriteField((string?)null);
			w.WriteField(true);
			w.WriteField(false);
			w.WriteField(1.5m);
			w.WriteField(new DateTime(2024, 2, 3, 4, 5, 6, DateTimeKind.Utc));
			w.WriteField(new DateTime(2024, 2, 3), "d");
			w.NextRecord();
		}, options);

		// The unformatted UTC DateTime is written in round-trip form ending in Z. The "d" format
		// uses the culture's short date.
		Assert.Equal("NULL,yes,no,\"1,5\",2024-02-03T04:05:06.0000000Z,03.02.2024\r\n", text);
	}

	[Fact]
	public void A_first_field_that_starts_with_the_comment_prefix_is_quoted()
	{
		var text = Fields(new CsvWriterOptions { CommentPrefix = '#' }, "#x", "#y");

		// Only the first field is quoted, so the line is not taken for a comment. Reading it back
		// with the same prefix gives the original fields.
		Assert.Equal("\"#x\",#y\r\n", text);
		Assert.Equal(["#x", "#y"], Csv.Rows(text, new CsvReaderOptions { HasHeader = false, CommentPrefix = '#' }).Single());
	}

	[Fact]
	public void Injection_characters_are_escaped_stripped_or_refused()
	{
		// Escape puts ' before fields starting with = or -.
		Assert.Equal("'=1,'-2,x\r\n", Fields(new CsvWriterOptions { Injection = CsvInjection.Escape }, "=1", "-2", "x"));
		// Strip removes every leading injection character, so =+1 becomes 1.
		Assert.Equal("1,2,x\r\n", Fields(new CsvWriterOptions { Injection = CsvInjection.Strip }, "=+1", "@2", "x"));
		Assert.Equal("=1\r\n", Fields(new CsvWriterOptions(), "=1"));
		// Throw fails even when the injection character is in a later field.
		Assert.Throws<CsvFormatException>(() => Fields(new CsvWriterOptions { Injection = CsvInjection.Throw }, "ok", "+1"));
	}

	[Fact]
	public void ValidateFieldCount_refuses_a_record_of_another_length()
	{
		var write = (CsvWriterOptions options) => Csv.Write(w =>
		{
			w.WriteField("a");
			w.WriteField("b");
			w.NextRecord();
			w.WriteField("c");
			w.NextRecord();
		}, options);

		// The default ValidateFieldCount refuses a second record with 1 field after a first with
		// 2.
		Assert.Throws<CsvFormatException>(() => write(new CsvWriterOptions()));
		Assert.Equal("a,b\r\nc\r\n", write(new CsvWriterOptions { ValidateFieldCount = false }));
	}

	[Fact]
	public void Byte_order_mark_buffer_size_and_non_ASCII_text()
	{
		// ä and ß take two UTF-8 bytes each, and names grow to about 300 characters, so output
		// crosses the buffer edges at many points.
		var records = Enumerable.Range(0, 300).Select(i => new Pair($"näme {i} " + new string('ß', i), i)).ToList();
		var expected = Csv.Write(w => w.WriteRecords(records));

		foreach (var size in new[] { 256, 300, 1024 })
		{
			Assert.Equal(expected, Csv.Write(w => w.WriteRecords(records), new CsvWriterOptions { BufferSize = size }));
		}

		var stream = new MemoryStream();
		using (var writer = new CsvWriter(stream, new CsvWriterOptions { WriteByteOrderMark = true }))
		{
			writer.WriteField("é");
			writer.NextRecord();
		}

		// Compares the raw stream bytes, so the mark written before the first field is checked as
		// well.
		Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF, 0xC3, 0xA9, 0x0D, 0x0A }, stream.ToArray());
		using var reader = Csv.Reader(expected);
		Assert.Equal(records, reader.GetRecords<Pair>());
	}

	[Fact]
	public void An_empty_field_after_a_separator_or_line_end_that_fills_the_buffer_is_written()
	{
		// Under BufferSize 256, 254 characters plus the two-character line end fill the buffer
		// exactly. In the second case, 255 characters plus the separator fill it too. Each
		// following empty field must still be written.
		var options = new CsvWriterOptions { BufferSize = 256, ValidateFieldCount = false };
		var afterLineEnd = Csv.Write(w =>
		{
			w.WriteField(new string('a', 254));
			w.NextRecord();
			w.WriteField("");
			w.WriteField("b");
			w.NextRecord();
		}, options);
		var afterSeparator = Csv.Write(w =>
		{
			w.WriteField(new string('x', 255));
			w.WriteField((string?)null);
			w.NextRecord();
			w.WriteField("y");
			w.WriteField("z");
			w.NextRecord();
		}, options);

		Assert.Equal(new string('a', 254) + "\r\n,b\r\n", afterLineEnd);
		Assert.Equal(new string('x', 255) + ",\r\ny,z\r\n", afterSeparator);
	}

	[Fact]
	public void Invalid_options_are_rejected()
	{
		// Each invalid option is refused in the constructor: a two-character new line, an
		// out-of-range Quoting value, and '=' as the escape, which Escape itself handles.
		Assert.Throws<ArgumentException>(() => new CsvWriter(new MemoryStream(), new CsvWriterOptions { NewLine = "\n\n" }));
		Assert.Throws<ArgumentOutOfRangeException>(() => new CsvWriter(new MemoryStream(), new CsvWriterOptions { Quoting = (CsvQuoting)3 }));
		Assert.Throws<ArgumentException>(() => new CsvWriter(new MemoryStream(), new CsvWriterOptions { Injection = CsvInjection.Escape, InjectionEscape = '=' }));
		new CsvWriter(new MemoryStream(), new CsvWriterOptions { Injection = CsvInjection.Throw, Quoting = CsvQuoting.WhenNeededOrWhitespace }).Dispose();
	}
}
