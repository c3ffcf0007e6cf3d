/*
 * Pairs a Field string with a Formats array in a record compared by value.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.CSharp;

namespace CsvHelper.Generators
{
    internal sealed record FormatArrayModel(
        string Field,
        EquatableArray<string> Formats);
}
