/*
 * Registers mappers, writers, map classes and options through static calls and checks which one
 * the reader and writer pick. Two maps for one type are ambiguous until explicit registrations
 * settle it, an explicit mapper outranks a later map, and a mapper that creates itself fails with
 * an error instead of recursing without end. Each test registers its own private types, so one
 * test's registrations meet none of the others' types.
 */
namespace CsvHelper.Tests;

/// <summary>
/// The registries of mappers, writers, maps and options, and their rules of precedence.
/// </summary>
public class RegistrationTests
{
	private sealed class Twice
	{
		public string Text = "";
	}

	private sealed class MapA;

	private sealed class MapB;

	/// <summary>
	/// Prefixes field 0 with the text given at creation, which shows which registration built it.
	/// </summary>
	private sealed class TwiceMapper(string text) : CsvRecordMapper<Twice>
	{
		public override Twice Read(CsvReader reader) => new() { Text = text + reader.GetString(0) };
	}

	private sealed class TwiceWriter(string text) : CsvRecordWriter<Twice>
	{
		/// <summary>
		/// One column, headed "t".
		/// </summary>
		public override int FieldCount => 1;

		public override void WriteHeader(CsvWriter writer) => WriteColumnName(writer, "t");

		public override void Write(CsvWriter writer, Twice record) => writer.WriteField(text + record.Text);
	}

	private class Explicit;

	private sealed class SelfNesting;

	[Fact]
	public void Two_maps_of_one_type_are_ambiguous_until_registered_explicitly()
	{
		// With one map registered, GetRecords uses it, giving "a" plus "x".
		CsvRecordMapper.RegisterMap<Twice>(typeof(MapA), (r, p) => new TwiceMapper("a"), p => new TwiceWriter("a"));
		Assert.Equal("ax", Csv.Reader("t\nx\n").GetRecords<Twice>().Single().Text);

		CsvRecordMapper.RegisterMap<Twice>(typeof(MapB), (r, p) => new TwiceMapper("b"), p => new TwiceWriter("b"),
			readerOptions: () => new CsvReaderOptions { Separator = ';' }, writerOptions: () => new CsvWriterOptions { Separator = ';' });
		// A second map for Twice makes the choice ambiguous, for the reader and for
		// CsvWriterOptions.For alike.
		var error = Assert.Throws<InvalidOperationException>(() => Csv.Reader("t\nx\n").GetRecords<Twice>());
		Assert.Contains("several [CsvRecordMap] classes", error.Message);
		Assert.Throws<InvalidOperationException>(() => CsvWriterOptions.For<Twice>());

		// Explicit mapper, writer and options registrations settle it; the headerless options let
		// "x" be read as data.
		CsvRecordMapper.Register<Twice>(r => new TwiceMapper("e"));
		CsvRecordWriter.Register<Twice>(p => new TwiceWriter("w"));
		CsvRecordMapper.RegisterOptions<Twice>(() => new CsvReaderOptions { HasHeader = false }, () => new CsvWriterOptions { HasHeader = false });
		Assert.Equal("ex", Csv.Reader("x\n", CsvReaderOptions.For<Twice>()).GetRecords<Twice>().Single().Text);
		Assert.Equal("wy\r\n", Csv.Write(w => w.WriteRecords([new Twice { Text = "y" }]), CsvWriterOptions.For<Twice>()));
	}

	[Fact]
	public void An_explicit_mapper_wins_over_a_later_map()
	{
		CsvRecordMapper.Register<Explicit>((r, p) => new ExplicitMapper("explicit"));
		// Registered after the explicit mapper, the map still loses to it.
		CsvRecordMapper.RegisterMap<Explicit>(typeof(MapA), (r, p) => new ExplicitMapper("map"), p => throw new NotSupportedException());

		Assert.Equal("explicit", Csv.Reader("t\nx\n").GetRecords<Explicit>().Single().ToString());
	}

	[Fact]
	public void A_mapper_that_creates_itself_fails_instead_of_overflowing()
	{
		// The factory asks for a mapper of its own type, which would otherwise recurse without
		// end.
		CsvRecordMapper.Register<SelfNesting>(reader => CsvRecordMapper.Create<SelfNesting>(reader));

		var error = Assert.Throws<InvalidOperationException>(() => Csv.Reader("t\n").GetRecords<SelfNesting>());
		Assert.Contains("nests itself", error.Message);
		// The stack is unwound, so the thread can create mappers again.
		Assert.Single(Csv.Reader("Name,Value\na,1\n").GetRecords<Pair>());
	}

	private sealed class ExplicitMapper(string text) : CsvRecordMapper<Explicit>
	{
		/// <summary>
		/// Returns a subclass whose ToString gives the mapper's text, so the test can tell which
		/// mapper ran.
		/// </summary>
		public override Explicit Read(CsvReader reader) => new ExplicitRecord(text);
	}

	private sealed class ExplicitRecord(string text) : Explicit
	{
		public override string ToString() => text;
	}
}
