/*
 * Checks how broken input is reported and handled. The theory runs each malformed record under
 * Recover, Skip and Throw and expects OnMalformedRecord to receive exactly one report with its
 * position and reason in every mode. The facts cover line breaks in quotes, field counts held to
 * the header or first record, missing fields, conversion failures routed through OnRecordError,
 * and a header lacking required columns.
 */
namespace CsvHelper.Tests;

public class MalformedTests
{
	[Theory]
	[InlineData("a\"b,c\n", CsvMalformedReason.StrayQuote)]
	[InlineData("\"a\"b,c\n", CsvMalformedReason.TextAfterClosingQuote)]
	[InlineData("x,\"never closed", CsvMalformedReason.UnterminatedQuote)]
	public void Each_malformed_record_is_reported_and_handled(string record, CsvMalformedReason reason)
	{
		// Records ending in a newline get a good record "ok,1" after them so Skip can be told
		// apart from Recover; the unterminated record runs to the end of the input and gets
		// nothing after it.
		var text = "h1,h2\n" + record + (record.EndsWith('\n') ? "ok,1\n" : "");
		foreach (var handling in new[] { CsvMalformedDataHandling.Recover, CsvMalformedDataHandling.Skip, CsvMalformedDataHandling.Throw })
		{
			var seen = new List<CsvMalformedRecord>();
			var options = new CsvReaderOptions { MalformedData = handling, OnMalformedRecord = seen.Add };

			if (handling == CsvMalformedDataHandling.Throw)
			{
				var error = Assert.Throws<CsvFormatException>(() => Csv.Rows(text, options));
				Assert.Equal((2L, 6L, 2L), (error.RecordNumber, error.ByteOffset, error.LineNumber));
			}
			else
			{
				var rows = Csv.Rows(text, options);
				// Under Recover the first row is the malformed record as read; under Skip it is
				// dropped, leaving "ok" first, or no rows at all for the unterminated case, which
				// Count > 0 turns into false.
				Assert.Equal(handling == CsvMalformedDataHandling.Recover, rows.Count > 0 && rows[0][0] != "ok");
			}

			// The report arrives even under Throw, and Skipped is true only under Skip.
			var report = Assert.Single(seen);
			Assert.Equal((2L, reason, handling == CsvMalformedDataHandling.Skip, 6L, record.TrimEnd('\n'), 2L),
				(report.RecordNumber, report.Reason, report.Skipped, report.ByteOffset, report.RawRecord, report.LineNumber));
		}
	}

	[Fact]
	public void Recover_keeps_the_record_as_read()
	{
		// With default options each bad record is kept: the stray quote stays in a"b, "a"b loses
		// its quotes to become ab, and the unterminated field keeps its text without the opening
		// quote.
		Assert.Equal("a\"b,c|ab,c|x,never", Csv.Join(Csv.Rows("h,i\na\"b,c\n\"a\"b,c\nx,\"never", new CsvReaderOptions())));
	}

	[Fact]
	public void A_line_break_in_quotes_ends_the_record_when_not_allowed()
	{
		var seen = new List<CsvMalformedReason>();
		var options = new CsvReaderOptions { AllowLineBreaksInQuotes = false, OnMalformedRecord = r => seen.Add(r.Reason), FieldCountMismatch = CsvFieldCountHandling.Allow };

		// The newline after "a ends the record 1,a; the next line, b",2, then holds a stray quote,
		// which is kept as text and reported after the line-break report.
		Assert.Equal("1,a|b\",2", Csv.Join(Csv.Rows("h,i\n1,\"a\nb\",2\n", options)));
		Assert.Equal([CsvMalformedReason.LineBreakInQuotes, CsvMalformedReason.StrayQuote], seen);
	}

	[Fact]
	public void Field_counts_are_held_to_the_header_or_the_first_record()
	{
		const string text = "a,b\n1,2\n3\n4,5,6\n7,8\n";
		var seen = new List<CsvMalformedRecord>();

		// By default records of the wrong count are kept; with Skip, "3" and "4,5,6" are dropped
		// against the two-field header, each reported as FieldCountMismatch.
		Assert.Equal("1,2|3|4,5,6|7,8", Csv.Join(Csv.Rows(text)));
		Assert.Equal("1,2|7,8", Csv.Join(Csv.Rows(text, new CsvReaderOptions { FieldCountMismatch = CsvFieldCountHandling.Skip, OnMalformedRecord = seen.Add })));
		Assert.Equal([CsvMalformedReason.FieldCountMismatch, CsvMalformedReason.FieldCountMismatch], seen.Select(r => r.Reason));
		var error = Assert.Throws<CsvFormatException>(() => Csv.Rows(text, new CsvReaderOptions { FieldCountMismatch = CsvFieldCountHandling.Throw }));
		// Throw stops at "3", which is record 3 because the header counts as record 1.
		Assert.Equal(3, error.RecordNumber);
		// Without a header the first record's three fields set the count, so "4" and "7,8" are
		// skipped.
		Assert.Equal("1,2,3|9,9,9", Csv.Join(Csv.Rows("1,2,3\n4\n7,8\n9,9,9\n", new CsvReaderOptions { HasHeader = false, FieldCountMismatch = CsvFieldCountHandling.Skip })));
	}

	[Fact]
	public void A_missing_field_is_empty_or_throws()
	{
		using var reader = Csv.Reader("a,b\n1\n");
		reader.Read(out var row);
		// A row shorter than the header reads its missing field as empty under default options.
		Assert.True(row.GetSpan(1).IsEmpty);

		using var strict = Csv.Reader("a,b\n1\n", new CsvReaderOptions { MissingField = CsvMissingFieldHandling.Throw });
		strict.Read(out row);
		// With MissingField set to Throw the absent field throws IndexOutOfRangeException, while a
		// negative index throws ArgumentOutOfRangeException.
		Assert.Throws<IndexOutOfRangeException>(() => strict.GetString(1));
		Assert.Throws<ArgumentOutOfRangeException>(() => strict.GetString(-1));
	}

	[Fact]
	public void A_field_that_does_not_convert_names_its_member_and_can_be_skipped()
	{
		const string text = "Name,Value\na,1\nb,oops\nc,3\n";

		var error = Assert.Throws<CsvFormatException>(() => Csv.Reader(text).GetRecords<Pair>().ToList());
		// Record 3 is "b,oops"; the error names field 1 and the member as Pair.Value, with the
		// parse's FormatException inside.
		Assert.Equal((3L, 1, "Pair.Value"), (error.RecordNumber, error.FieldIndex, error.Member));
		Assert.IsType<FormatException>(error.InnerException);

		var errors = new List<CsvRecordError>();
		// Returning true from OnRecordError skips the failing record and goes on; the error
		// carries the record's raw text.
		using var reader = Csv.Reader(text, new CsvReaderOptions { OnRecordError = e => { errors.Add(e); return true; } });
		Assert.Equal(["a", "c"], reader.GetRecords<Pair>().Select(p => p.Name));
		Assert.Equal("b,oops", Assert.Single(errors).RawRecord);

		// Returning false lets the error propagate as a CsvFormatException.
		using var refusing = Csv.Reader(text, new CsvReaderOptions { OnRecordError = e => false });
		Assert.Throws<CsvFormatException>(() => refusing.GetRecords<Pair>().ToList());
	}

	[Fact]
	public void A_header_without_required_columns_lists_them_all()
	{
		// The header is checked as soon as GetRecords is called, before any enumeration, and every
		// missing name appears in one message.
		var error = Assert.Throws<KeyNotFoundException>(() => Csv.Reader("Other\n1\n").GetRecords<Pair>());

		Assert.Contains("Name", error.Message);
		Assert.Contains("Value", error.Message);
	}
}
