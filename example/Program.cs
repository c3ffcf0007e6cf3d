using CsvHelper;
using Example;

// Reads a CSV of people, prints each one, and writes them to a second file.
if (args.Length != 2)
{
	Console.Error.WriteLine("usage: dotnet run --project example -- <input.csv> <output.csv>");
	return 1;
}

List<Person> people;
using (var input = File.OpenRead(args[0]))
using (var reader = new CsvReader(input))
{
	people = reader.GetRecords<Person>().ToList();
}

foreach (var person in people)
{
	Console.WriteLine($"{person.Id}: {person.Name} | {person.Note} | {person.Balance} | {person.Joined:yyyy-MM-dd}");
}

using (var output = File.Create(args[1]))
using (var writer = new CsvWriter(output))
{
	writer.WriteRecords(people);
}

Console.WriteLine($"{people.Count} records written to {args[1]}");
return 0;
