namespace CsvHelper.Generators;

// equatable
internal sealed record AssignmentModel(string Member, string Value, int Column, int Owner, bool MustInitialize);
