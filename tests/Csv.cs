using System.Text;

namespace CsvHelper.Tests;

/// <summary>
/// Readers over text and writers into text, for the tests.
/// </summary>
internal static class Csv
{
	public static CsvReader Reader(string text, CsvReaderOptions? options = null) =>
		new(new MemoryStream(Encoding.UTF8.GetBytes(text)), options);

	public static string Write(Action<CsvWriter> write, CsvWriterOptions? options = null)
	{
		var stream = new MemoryStream();
		using (var writer = new CsvWriter(stream, options))
		{
			write(writer);
		}

		return Encoding.UTF8.GetString(stream.ToArray());
	}

	/// <summary>Every data record as its fields.</summary>
	public static List<string[]> Rows(string text, CsvReaderOptions? options = null)
	{
		using var reader = Reader(text, options);
		var rows = new List<string[]>();
		while (reader.Read(out var row))
		{
			rows.Add(row.ToArray());
		}

		return rows;
	}

	public static string Join(List<string[]> rows) => string.Join("|", rows.Select(r => string.Join(",", r)));
}
