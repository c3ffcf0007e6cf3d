/*
 * Gathers a Problem string that may be null with arrays of column, enum and culture models in one
 * value-compared record.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.CSharp;

namespace CsvHelper.Generators
{
    internal sealed record WriterModel(
        string? Problem,
        EquatableArray<WriteColumnModel> Columns,
        EquatableArray<EnumFormatModel> Enums,
        EquatableArray<CultureModel> Cultures)
    {
        /// <summary>
        /// Initialized once with a null Problem and three empty arrays, and shared by every caller.
        /// </summary>
        public static WriterModel Empty { get; }
            = new WriterModel(null, EquatableArray<WriteColumnModel>.Empty, EquatableArray<EnumFormatModel>.Empty, EquatableArray<CultureModel>.Empty);
    }
}
