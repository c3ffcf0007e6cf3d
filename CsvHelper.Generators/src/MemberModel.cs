namespace CsvHelper.Generators;

// equatable
internal sealed record MemberModel(string Name, string Type, string Kind, EquatableArray<string> ColumnNames, int Index, bool Optional, bool Parameter);
