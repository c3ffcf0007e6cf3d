/*
 * Groups five strings in a sealed record; two instances are equal when all five match.
 */
using System;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.CSharp;

namespace CsvHelper.Generators
{
    internal sealed record ValidatorModel(
        string Method,
        string Type,
        string Check,
        string Message,
        string Member);
}
