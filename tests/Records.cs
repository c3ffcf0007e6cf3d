/*
 * Shared record types for the reader, mode and option tests: Item covers the common value types,
 * Pair is a positional record matched by name, Indexed maps by column index, and Fixed carries
 * fixed-width options and widths of its own.
 */
namespace CsvHelper.Tests;

public enum Color
{
	Red,
	Green,
}

[CsvRecord]
public partial class Item
{
	public int Id { get; set; }

	public string Name { get; set; } = "";

	public string? Note { get; set; }

	public long Count { get; set; }

	public double Ratio { get; set; }

	public decimal Price { get; set; }

	public bool Active { get; set; }

	public DateTime When { get; set; }

	public Guid Key { get; set; }

	public Color Color { get; set; }

	public int? Maybe { get; set; }
}

[CsvRecord]
public partial record Pair(string Name, int Value);

[CsvRecord]
public partial class Indexed
{
	[CsvColumn(Index = 1)]
	public int Value { get; set; }

	[CsvColumn(Index = 0)]
	public string Name { get; set; } = "";
}

[CsvRecord]
[CsvOptions(Mode = CsvMode.FixedWidth, HasHeader = false)]
public partial class Fixed
{
	[CsvColumn(Index = 0, Width = 5)]
	public string Code { get; set; } = "";

	[CsvColumn(Index = 1, Width = 4)]
	public int Amount { get; set; }
}
