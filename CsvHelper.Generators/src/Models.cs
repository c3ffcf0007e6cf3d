/*
 * Declares immutable positional records that carry mapping data as plain strings, ints and arrays;
 * records compare by member values, so two models built from identical inputs are equal.
 */
namespace CsvHelper.Generators;

internal sealed record EnumNameModel(string Text, string Member);

internal sealed record NullMatcherModel(string Method, EquatableArray<string> Values);

internal sealed record BooleanModel(string Method, EquatableArray<string> TrueValues, EquatableArray<string> FalseValues);

internal sealed record ConverterModel(string Field, string Type);

internal sealed record CultureModel(string Field, string Name);

internal sealed record NestedModel(string Field, string Type, string Prefix, EquatableArray<int> Owners);

/// <summary>
/// OptionsHost, ProjectionHost and MapHost are optional and stay null unless a caller passes them.
/// </summary>
internal sealed record RegistrationModel(string FullName, string Factory, EquatableArray<int> FieldWidths, string WriterFactory, string? OptionsHost = null, string? ProjectionHost = null, string? MapHost = null);

/// <summary>
/// Pairs a registration with the diagnostics collected alongside it.
/// </summary>
internal sealed record MapperModel(RegistrationModel Registration, EquatableArray<DiagnosticInfo> Diagnostics);
