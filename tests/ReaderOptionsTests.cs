/*
 * Exercises reader options one at a time, mostly through Csv.Rows and Csv.Join, which print rows
 * split by | and fields by commas, and through GetRecords. It covers headerless naming, skipped
 * lines, whitespace trimming, the record size limit, header normalization and record filtering,
 * null and boolean words, encodings and cultures, string pooling, line tracking and values in
 * exceptions, and rejection of invalid options.
 */
using System.Globalization;
using System.Text;

namespace CsvHelper.Tests;

public class ReaderOptionsTests
{
	[Fact]
	public void Without_a_header_columns_are_Field1_to_FieldN_or_by_index()
	{
		var options = new CsvReaderOptions { HasHeader = false };
		using var reader = Csv.Reader("a,1\nb,2\n", options);

		// Indexed's column indexes place the fields without a header, and Headers stays empty.
		Assert.Equal([("a", 1), ("b", 2)], reader.GetRecords<Indexed>().Select(r => (r.Name, r.Value)));
		Assert.Empty(reader.Headers);

		using var dynamicReader = Csv.Reader("a,1\n", options);
		// Dynamic records and rows name headerless columns Field1, Field2 and so on.
		Assert.Equal("1", (string)dynamicReader.GetRecords<dynamic>().Single().Field2);

		using var rows = Csv.Reader("a,1\n", options);
		rows.Read(out var row);
		Assert.Equal("a", row["Field1"].ToString());
		Assert.Equal(new Dictionary<string, string?> { ["Field1"] = "a", ["Field2"] = "1" }, row.ToDictionary());
	}

	[Fact]
	public void Lines_are_skipped_by_count_comment_and_emptiness()
	{
		// A junk line, the header h, a comment, empty lines in LF and CRLF form, and two data
		// rows.
		const string text = "junk\nh\n#note\n\na\r\n\r\nb\n";

		// SkipLines drops "junk" before the header is read, so h is the header; #note is skipped
		// as a comment and empty lines are skipped by default.
		Assert.Equal("a|b", Csv.Join(Csv.Rows(text, new CsvReaderOptions { SkipLines = 1, CommentPrefix = '#' })));
		// Keeping empty lines yields an empty row for each, one before a and one before b.
		Assert.Equal("|a||b", Csv.Join(Csv.Rows(text, new CsvReaderOptions { SkipLines = 1, CommentPrefix = '#', SkipEmptyLines = false })));
		// Without a CommentPrefix, #note is an ordinary row.
		Assert.Equal("#note|a|b", Csv.Join(Csv.Rows(text, new CsvReaderOptions { SkipLines = 1 })));
	}

	[Fact]
	public void Whitespace_is_trimmed_outside_and_inside_quotes()
	{
		const string text = "h,i\n  a\t, \" b \" \n";

		// Untrimmed, the field with spaces around its quotes is kept exactly as read.
		Assert.Equal("  a\t, \" b \" ", Csv.Join(Csv.Rows(text, new CsvReaderOptions { MalformedData = CsvMalformedDataHandling.Recover })));
		// TrimWhitespace removes whitespace outside the quotes, the tab included, but keeps the
		// spaces inside them.
		Assert.Equal("a, b ", Csv.Join(Csv.Rows(text, new CsvReaderOptions { TrimWhitespace = true })));
		// TrimInsideQuotes adds trimming within the quotes.
		Assert.Equal("a,b", Csv.Join(Csv.Rows(text, new CsvReaderOptions { TrimWhitespace = true, TrimInsideQuotes = true })));
		// TrimInsideQuotes alone trims only inside quotes, leaving the unquoted field's padding.
		Assert.Equal("  a\t,b", Csv.Join(Csv.Rows("h,i\n  a\t,\" b \"\n", new CsvReaderOptions { TrimInsideQuotes = true })));
		// With WhitespaceCharacters set to a space, the tab is no longer trimmed.
		Assert.Equal("a\t, b ", Csv.Join(Csv.Rows("h,i\n  a\t,  \" b \"\n", new CsvReaderOptions { TrimWhitespace = true, WhitespaceCharacters = " " })));
	}

	[Fact]
	public void MaxRecordSize_rejects_a_longer_record()
	{
		var options = new CsvReaderOptions { MaxRecordSize = 10, BufferSize = 256 };

		// A record of exactly 10 bytes is accepted.
		Assert.Single(Csv.Rows("h\n0123456789\n", options));
		// The 2000-byte record, far larger than the 256-byte buffer, is rejected as record 3.
		var error = Assert.Throws<CsvFormatException>(() => Csv.Rows("h\nok\n" + new string('x', 2000) + "\n", options));
		Assert.Equal(3, error.RecordNumber);
	}

	[Fact]
	public void Header_names_are_normalized_and_records_skipped_on_request()
	{
		// Underscores are removed from header names before they are matched to Pair's members, and
		// any row whose first field is "skip" is dropped.
		var options = new CsvReaderOptions
		{
			NormalizeHeaderName = name => name.Replace("_", "", StringComparison.Ordinal),
			ShouldSkipRecord = row => row.GetString(0) == "skip",
		};
		using var reader = Csv.Reader("Na_me,Val_ue\nskip,1\na,2\n", options);

		Assert.Equal([new Pair("a", 2)], reader.GetRecords<Pair>());
	}

	[Fact]
	public void Null_true_and_false_values_come_from_the_options()
	{
		var options = new CsvReaderOptions { NullValues = ["NULL"], TrueValues = ["on"], FalseValues = ["off"] };
		using var reader = Csv.Reader("a,b,c\nNULL,,on\nnull,x,off\n", options);

		reader.Read(out var row);
		// NULL is null but lowercase null is not, an empty field is not null once NullValues is
		// set, and "on" parses as true.
		Assert.Equal((true, false, true), (reader.IsNull(0), reader.IsNull(1), row.Parse<bool>(2)));
		Assert.Equal("", reader.GetStringOrNull(1));
		reader.Read(out row);
		Assert.Equal((false, false), (reader.IsNull(0), row.Parse<bool>(2)));
		// "x" is neither a true nor a false word, so parsing it as bool throws.
		Assert.Throws<FormatException>(() => reader.Parse<bool>(1));
	}

	[Fact]
	public void Other_encodings_and_cultures_read_the_same_values()
	{
		const string text = "Name,Value\nÄrger,5\n";
		// Latin-1 and UTF-16 bytes give the same record when Encoding names them.
		foreach (var encoding in new[] { Encoding.Latin1, Encoding.Unicode })
		{
			using var reader = new CsvReader(new MemoryStream(encoding.GetBytes(text)), new CsvReaderOptions { Encoding = encoding });
			Assert.Equal([new Pair("Ärger", 5)], reader.GetRecords<Pair>());
		}

		// The reader's FormatProvider applies to Parse, so the German grouping dot and decimal
		// comma give 1234.5.
		using var german = Csv.Reader("v\n\"1.234,5\"\n", new CsvReaderOptions { FormatProvider = CultureInfo.GetCultureInfo("de-DE") });
		german.Read(out var row);
		Assert.Equal(1234.5m, row.Parse<decimal>(0));
	}

	[Fact]
	public void PoolStrings_gives_one_instance_per_value_of_a_column()
	{
		// Compares the first row's column 0 string with the second row's strings in columns 0 and
		// 1 by reference.
		static (bool Same, bool Other) Instances(bool pool)
		{
			using var reader = Csv.Reader("a,b\nred,red\nred,red\n", new CsvReaderOptions { PoolStrings = pool });
			reader.Read(out var row);
			var first = row.GetString(0);
			reader.Read(out row);
			return (ReferenceEquals(first, row.GetString(0)), ReferenceEquals(first, row.GetString(1)));
		}

		// Pooling shares one instance per column only: column 1's "red" stays a separate instance.
		Assert.Equal((true, false), Instances(true));
		Assert.Equal((false, false), Instances(false));
	}

	[Fact]
	public void Line_numbers_are_tracked_and_values_kept_out_of_exceptions()
	{
		const string text = "Name,Value\n\"two\nlines\",1\nx,secret\n";

		var error = Assert.Throws<CsvFormatException>(() => Csv.Reader(text).GetRecords<Pair>().ToList());
		Assert.Equal((3L, 4L), (error.RecordNumber, error.LineNumber));
		// By default the failing value appears in the exception text.
		Assert.Contains("secret", error.ToString());

		var hidden = Assert.Throws<CsvFormatException>(() => Csv.Reader(text, new CsvReaderOptions { IncludeValuesInExceptions = false, TrackLineNumbers = false }).GetRecords<Pair>().ToList());
		// With tracking off LineNumber stays 0, and with values excluded "secret" is absent from
		// the text.
		Assert.Equal(0, hidden.LineNumber);
		Assert.DoesNotContain("secret", hidden.ToString());
	}

	[Fact]
	public void Invalid_options_are_rejected()
	{
		// A buffer under 256 bytes, an out-of-range mode value and a quote as separator are
		// rejected when the reader is created, while NoEscape with default options is accepted.
		Assert.Throws<ArgumentOutOfRangeException>(() => Csv.Reader("", new CsvReaderOptions { BufferSize = 255 }));
		Assert.Throws<ArgumentOutOfRangeException>(() => Csv.Reader("", new CsvReaderOptions { Mode = (CsvMode)4 }));
		Assert.Throws<ArgumentException>(() => Csv.Reader("", new CsvReaderOptions { Separator = '"' }));
		Csv.Reader("", new CsvReaderOptions { Mode = CsvMode.NoEscape }).Dispose();
	}
}
