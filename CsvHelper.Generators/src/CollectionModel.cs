/*
 * Carries twelve positional values (strings, ints, a flag and a name array) in an immutable sealed
 * record whose generated equality compares every property.
 */
using System;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.CSharp;

namespace CsvHelper.Generators
{
    internal sealed record CollectionModel(
        string Method,
        string Type,
        string Element,
        string Kind,
        string Field,
        EquatableArray<string> Names,
        bool Optional,
        int Start,
        int End,
        string Value,
        string Member,
        int Owner);
}
