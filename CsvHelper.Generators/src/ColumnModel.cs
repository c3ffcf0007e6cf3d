namespace CsvHelper.Generators;

// equatable
internal sealed record ColumnModel(string Name, EquatableArray<string> AlternateNames, int Index, bool Optional, string Member, int NameIndex, int Owner);
