/*
 * Writes records and fields through CsvWriter and checks the exact text produced. It covers
 * headers taken from WriteRecords, formatted field overloads, fields longer than the buffer, and
 * what Dispose does to the stream. The first test reads its output back with the reader to compare
 * the records.
 */
namespace CsvHelper.Tests;

public class WriterTests
{
	[Fact]
	public void WriteRecords_writes_the_header_then_each_record_and_reads_back()
	{
		// The first item needs quoting for the separator and quotes in Name and the CRLF in Note.
		// The second leaves most members at their defaults and Note null.
		var items = new[]
		{
			new Item { Id = 1, Name = "a,\"b\"", Note = "x\r\ny", Count = 5, Ratio = 0.25, Price = 1.5m, Active = true, When = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc), Key = Guid.NewGuid(), Color = Color.Green, Maybe = 3 },
			new Item { Id = 2, Name = "ü", Note = null },
		};

		var text = Csv.Write(w => w.WriteRecords(items));
		// Only the prefix is checked, because Key is a new random Guid.
		Assert.StartsWith("Id,Name,Note,Count,Ratio,Price,Active,When,Key,Color,Maybe\r\n1,\"a,\"\"b\"\"\",\"x\r\ny\",5,0.25,1.5,True,2024-01-02T03:04:05.0000000Z,", text);

		using var reader = Csv.Reader(text);
		var back = reader.GetRecords<Item>().ToList();
		// Comparing member tuples requires the null Note to read back as null.
		Assert.Equal(items.Select(i => (i.Id, i.Name, i.Note, i.Count, i.Ratio, i.Price, i.Active, i.When, i.Key, i.Color, i.Maybe)),
			back.Select(i => (i.Id, i.Name, i.Note, i.Count, i.Ratio, i.Price, i.Active, i.When, i.Key, i.Color, i.Maybe)));
	}

	[Fact]
	public void WriteField_overloads_and_NextRecord_build_records()
	{
		var text = Csv.Write(w =>
		{
			// ValidateFieldCount is off because these records have 2 and 3 fields.
			w.WriteHeader<Pair>();
			w.WriteField("x");
			w.WriteField(12.5);
			w.WriteField(true);
			w.NextRecord();
			w.WriteRecord(new Pair("y", 3));
			w.WriteField(new DateTime(2020, 1, 2), "yyyy/MM/dd");
			w.WriteField(new DateTimeOffset(2020, 1, 2, 0, 0, 0, TimeSpan.FromHours(1)));
			w.WriteField(7, "D3");
			w.NextRecord();
		}, new CsvWriterOptions { ValidateFieldCount = false });

		Assert.Equal("Name,Value\r\nx,12.5,True\r\ny,3\r\n2020/01/02,2020-01-02T00:00:00.0000000+01:00,007\r\n", text);
	}

	[Fact]
	public void Fields_longer_than_the_buffer_are_written_whole()
	{
		// A thousand two-byte characters far exceed the 256 buffer, and the trailing comma forces
		// quoting.
		var value = new string('é', 1000) + ",";
		var text = Csv.Write(w => { w.WriteField(value); w.WriteField("z"); w.NextRecord(); }, new CsvWriterOptions { BufferSize = 256 });

		Assert.Equal("\"" + value + "\",z\r\n", text);
	}

	[Fact]
	public void Disposing_flushes_and_leaves_the_stream_open()
	{
		var stream = new MemoryStream();
		using (var writer = new CsvWriter(stream))
		{
			writer.WriteField("a");
			writer.NextRecord();
			// Nothing reaches the stream before Dispose flushes the buffer.
			Assert.Equal(0, stream.Length);
		}

		Assert.Equal("a\r\n"u8.ToArray(), stream.ToArray());
		// The stream is still writable after Dispose, so the writer left it open.
		Assert.True(stream.CanWrite);
	}
}
