using CsvHelper;

namespace Example;

/// <summary>
/// One row of people.csv; the generator writes its mapper and its writer.
/// </summary>
[CsvRecord]
public partial class Person
{
	public int Id { get; set; }

	public string Name { get; set; } = "";

	public string? Note { get; set; }

	public decimal Balance { get; set; }

	public DateTime Joined { get; set; }
}
