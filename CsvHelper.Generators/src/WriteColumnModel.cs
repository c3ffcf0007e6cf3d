/*
 * Holds a Name, a Nested string that may be null and a Lines array in a value-compared record.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.CSharp;

namespace CsvHelper.Generators
{
    internal sealed record WriteColumnModel(
        string Name,
        string? Nested,
        EquatableArray<string> Lines);
}
