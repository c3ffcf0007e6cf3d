/*
 * Immutable record for one step, compared by value across its six fields.
 */
namespace CsvHelper.Generators;

internal sealed record StepModel(
    string Member,
    string Value,
    int Column,
    string Nested,
    string Finder,
    int Owner);
