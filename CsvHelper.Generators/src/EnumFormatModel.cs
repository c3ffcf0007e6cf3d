namespace CsvHelper.Generators;

// equatable
internal sealed record EnumFormatModel(string Method, string Type, EquatableArray<EnumNameModel> Cases);
