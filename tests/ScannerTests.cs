/*
 * Feeds CSV text through Csv.Rows, arranged so that quotes, doubled quotes, line breaks and record
 * ends fall on the edges of blocks and buffers or at the very end of the input. Each test builds
 * the text from known fields and checks the parsed rows field by field. Small BufferSize values
 * push the same text across more buffer edges.
 */
namespace CsvHelper.Tests;

/// <summary>
/// The block scan's rules where blocks, buffers and the input end.
/// </summary>
public class ScannerTests
{
	[Theory]
	[InlineData(60)]
	[InlineData(63)]
	[InlineData(64)]
	public void A_quoted_field_crosses_a_block_boundary(int pad)
	{
		// The quoted value holds a separator, a doubled quote and a line break, and 70 more
		// characters keep it running past the pad. The expected value turns the doubled quote into
		// one, as the reader unescapes it.
		var quoted = "x,\"\"y\n" + new string('q', 70);
		var text = new string('p', pad) + ",\"" + quoted + "\",end\n1,2,3\n";

		var rows = Csv.Rows(text, new CsvReaderOptions { HasHeader = false });
		Assert.Equal([new string('p', pad), quoted.Replace("\"\"", "\""), "end"], rows[0]);
		Assert.Equal(["1", "2", "3"], rows[1]);
	}

	[Theory]
	[InlineData(62)]
	[InlineData(63)]
	[InlineData(255)]
	public void A_CRLF_split_across_blocks_or_buffers_ends_one_record(int length)
	{
		// With length 255 the CR is the 256th character, so under BufferSize 256 the CR and its LF
		// may land in different reads. The lone CR after b must also end a record on its own.
		var text = new string('a', length) + "\r\nb\rc\n";
		var rows = Csv.Rows(text, new CsvReaderOptions { HasHeader = false, BufferSize = 256 });

		// Single throws unless each row has exactly one field.
		Assert.Equal([new string('a', length), "b", "c"], rows.Select(r => r.Single()));
	}

	[Fact]
	public void A_record_longer_than_the_buffer_grows_it()
	{
		// Every seventh field (0, 7, 14 and so on) is quoted and holds a comma, such as "7,7".
		// This makes one record far longer than the 256 buffer, with quotes split across its
		// edges.
		var fields = Enumerable.Range(0, 300).Select(i => i % 7 == 0 ? $"\"{i},{i}\"" : i.ToString()).ToArray();
		var text = "h\n" + string.Join(",", fields) + "\nlast\n";

		// Allow is needed because the header has one field and the next record has 300.
		var rows = Csv.Rows(text, new CsvReaderOptions { BufferSize = 256, FieldCountMismatch = CsvFieldCountHandling.Allow });
		Assert.Equal(fields.Select(f => f.Trim('"')), rows[0]);
		Assert.Equal(["last"], rows[1]);
	}

	[Fact]
	public void An_empty_last_field_and_no_final_line_break_are_read()
	{
		// Each input ends in an empty field, and the input has no final line break. Each row must
		// keep that trailing empty field.
		Assert.Equal("a,|b,", Csv.Join(Csv.Rows("a,\nb,", new CsvReaderOptions { HasHeader = false })));
		// The outer quotes wrap two doubled quotes, so the field read is 2 with one quote on each
		// side.
		Assert.Equal("1,\"2\"", Csv.Join(Csv.Rows("1,\"\"\"2\"\"\"", new CsvReaderOptions { HasHeader = false })));
	}

	[Fact]
	public void Every_buffer_size_gives_the_same_records()
	{
		// Every second field is quoted and holds CRLF, a comma, a doubled quote and 0 to 89 x's,
		// so the special characters land at many offsets.
		var text = "h1,h2\n" + string.Concat(Enumerable.Range(0, 400).Select(i => $"{i},\"v{i}\r\n,\"\"{new string('x', i % 90)}\"\r\n"));
		// The default buffer's result is the reference; sizes such as 257 and 300 move every edge.
		var expected = Csv.Join(Csv.Rows(text));

		foreach (var size in new[] { 256, 257, 300, 1000, 4096 })
		{
			Assert.Equal(expected, Csv.Join(Csv.Rows(text, new CsvReaderOptions { BufferSize = size })));
		}
	}
}
