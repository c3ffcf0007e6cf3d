/*
 * Covers the modes other than the default quoting: Escape, where a backslash makes the next
 * character literal and quotes mean nothing; NoEscape, where quotes are plain text on both read
 * and write; and FixedWidth, where lines are cut by field widths. It also checks separator
 * detection, from the data or from a leading sep= line.
 */
using System.Text;

namespace CsvHelper.Tests;

public class ModeTests
{
	/// <summary>
	/// Shared by the escape tests; variants are made with with-expressions, which copy it and leave
	/// this instance unchanged.
	/// </summary>
	private static readonly CsvReaderOptions EscapeRead = new() { Mode = CsvMode.Escape, HasHeader = false };

	[Fact]
	public void Escape_mode_reads_escaped_bytes_as_text()
	{
		// An escaped comma, backslash, CRLF and LF each stay in the field, and the quotes around q
		// stay as text.
		const string text = "a\\,b,c\\\\d,e\\\r\nf,\"q\"\ng\\\nh,end\n";

		Assert.Equal(["a,b", "c\\d", "e\r\nf", "\"q\""], Csv.Rows(text, EscapeRead)[0]);
		Assert.Equal(["g\nh", "end"], Csv.Rows(text, EscapeRead)[1]);

		using var reader = Csv.Reader(text, EscapeRead);
		var records = reader.GetRecords<CsvDynamicRecord>().ToList();
		// Without a header, dynamic records name columns Field1 onward.
		Assert.Equal("a,b", records[0]["Field1"]);
		Assert.Equal("g\nh", records[1]["Field1"]);
	}

	[Fact]
	public void Escapes_are_carried_across_blocks()
	{
		// Shifting the pad one character at a time moves the backslash and its escaped character
		// across a block boundary.
		foreach (var pad in new[] { 61, 62, 63, 64 })
		{
			var field = new string('x', pad) + "\\,y";
			var rows = Csv.Rows(field + ",z\n", EscapeRead);
			Assert.Equal([new string('x', pad) + ",y", "z"], rows.Single());

			// An escaped CRLF whose LF starts the next block stays in the field.
			rows = Csv.Rows(new string('x', pad) + "\\\r\ny,z\n", EscapeRead);
			Assert.Equal([new string('x', pad) + "\r\ny", "z"], rows.Single());
		}
	}

	[Fact]
	public void An_escape_at_the_end_of_the_input_is_malformed()
	{
		var seen = new List<CsvMalformedReason>();
		// The lone trailing backslash is kept in the field and reported as TrailingEscape.
		Assert.Equal("a\\", Csv.Join(Csv.Rows("a\\", EscapeRead with { OnMalformedRecord = r => seen.Add(r.Reason) })));
		Assert.Equal([CsvMalformedReason.TrailingEscape], seen);
	}

	[Fact]
	public void Escape_mode_writes_an_escape_before_each_special_byte()
	{
		var options = new CsvWriterOptions { Mode = CsvMode.Escape, CommentPrefix = '#' };
		// Each separator, backslash, CR, LF and the leading comment prefix gets a backslash, while
		// the quote in y"z is written bare.
		var text = Csv.Write(w => { w.WriteField("#a,b\\c"); w.WriteField("x\r\ny\"z"); w.NextRecord(); }, options);

		Assert.Equal("\\#a\\,b\\\\c,x\\\r\\\ny\"z\r\n", text);
		// Reading with the same comment prefix restores both fields, the escaped # not being taken
		// as a comment.
		Assert.Equal(["#a,b\\c", "x\r\ny\"z"], Csv.Rows(text, EscapeRead with { CommentPrefix = '#' }).Single());
	}

	[Fact]
	public void NoEscape_mode_neither_quotes_nor_unquotes()
	{
		var options = new CsvReaderOptions { Mode = CsvMode.NoEscape, HasHeader = false };
		// Quotes stay as text, so the comma between them still separates.
		Assert.Equal(["\"a", "b\""], Csv.Rows("\"a,b\"\n", options).Single());

		var text = Csv.Write(w => { w.WriteField("\"a"); w.WriteField("b c"); w.NextRecord(); }, new CsvWriterOptions { Mode = CsvMode.NoEscape });
		// Writing neither quotes "a nor the field holding a space.
		Assert.Equal("\"a,b c\r\n", text);
	}

	[Fact]
	public void FixedWidth_mode_cuts_lines_by_width_and_trims_padding()
	{
		var options = new CsvReaderOptions { Mode = CsvMode.FixedWidth, FieldWidths = [3, 2, 4], HasHeader = false };
		// äöü fills a width of 3 as three characters, CRLF and LF both end a line, and a short
		// line gives empty trailing fields.
		var text = "abc12  x \r\näöü3\nshort\n";

		Assert.Equal("abc,12,x|äöü,3,|sho,rt,", Csv.Join(Csv.Rows(text, options)));
		// Without trimming, the third field keeps its padding.
		Assert.Equal("  x ", Csv.Rows(text, options with { TrimWhitespace = false })[0][2]);
	}

	[Fact]
	public void FixedWidth_records_round_trip_through_their_options()
	{
		var records = new[] { new Fixed { Code = "ab", Amount = 42 }, new Fixed { Code = "éé", Amount = 7 } };

		var text = Csv.Write(w => w.WriteRecords(records), CsvWriterOptions.For<Fixed>());
		// Values are left-aligned and space-padded to widths 5 and 4, and éé fills two of them.
		Assert.Equal("ab   42  \r\néé   7   \r\n", text);
		Assert.Equal([5, 4], CsvRecordMapper.GetFieldWidths<Fixed>());

		using var reader = Csv.Reader(text, CsvReaderOptions.For<Fixed>());
		Assert.Equal([("ab", 42), ("éé", 7)], reader.GetRecords<Fixed>().Select(f => (f.Code, f.Amount)));

		// A value longer than its width is refused rather than cut.
		Assert.Throws<CsvFormatException>(() => Csv.Write(w => w.WriteRecord(new Fixed { Code = "toolong" }), CsvWriterOptions.For<Fixed>()));
	}

	[Theory]
	[InlineData(',')]
	[InlineData(';')]
	[InlineData('\t')]
	[InlineData('|')]
	public void The_separator_is_detected(char separator)
	{
		// The quoted name holds every candidate, which must not count.
		var text = $"Name{separator}Value\n\"a,b;c|d\te\"{separator}1\nx{separator}2\n";
		// A null Separator makes the reader detect one.
		using var reader = Csv.Reader(text, new CsvReaderOptions { Separator = null });

		Assert.Equal([new Pair("a,b;c|d\te", 1), new Pair("x", 2)], reader.GetRecords<Pair>());
	}

	[Fact]
	public void A_sep_line_names_the_separator()
	{
		var lines = new List<long>();
		using var reader = Csv.Reader("sep=;\r\nName;Value\r\na,b;1\r\nx\"y;2\r\n", new CsvReaderOptions { Separator = null, OnMalformedRecord = r => lines.Add(r.LineNumber) });

		Assert.Equal([new Pair("a,b", 1), new Pair("x\"y", 2)], reader.GetRecords<Pair>());
		Assert.Equal([4L], lines);
	}
}
