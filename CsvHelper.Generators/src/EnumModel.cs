namespace CsvHelper.Generators;

// equatable
internal sealed record EnumModel(string Method, string Type, string? DisplayName, EquatableArray<EnumNameModel> Names);
