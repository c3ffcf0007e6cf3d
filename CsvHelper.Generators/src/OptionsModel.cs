/*
 * Holds two string arrays, Reader and Writer, in a record whose equality compares both.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.CSharp;

namespace CsvHelper.Generators
{
    internal sealed record OptionsModel(
        EquatableArray<string> Reader,
        EquatableArray<string> Writer);
}
