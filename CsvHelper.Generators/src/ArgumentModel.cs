namespace CsvHelper.Generators;

// equatable
internal sealed record ArgumentModel(string? Value, string? Fallback, int Owner);
