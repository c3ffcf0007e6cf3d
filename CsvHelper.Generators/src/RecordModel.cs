/*
 * Holds everything gathered about one record type as an immutable record, so two instances are
 * equal only when every positional value and Skip match; HasErrors combines Skip with the
 * error-severity diagnostics into a single flag.
 */
using System.Linq;
using Microsoft.CodeAnalysis;

namespace CsvHelper.Generators;

internal sealed record RecordModel(
    string Namespace,
    EquatableArray<string> Containers,
    string Declaration,
    string Name,
    string FullName,
    string HostFullName,
    string HintName,
    EquatableArray<ColumnModel> Columns,
    EquatableArray<MemberModel> Members,
    EquatableArray<ArgumentModel> Arguments,
    EquatableArray<AssignmentModel> Initializers,
    EquatableArray<AssignmentModel> Assignments,
    EquatableArray<StepModel> Steps,
    EquatableArray<EnumModel> Enums,
    EquatableArray<NullMatcherModel> NullMatchers,
    EquatableArray<BooleanModel> Booleans,
    EquatableArray<ConverterModel> Converters,
    EquatableArray<CultureModel> Cultures,
    EquatableArray<NestedModel> Nested,
    EquatableArray<FormatArrayModel> FormatArrays,
    EquatableArray<ValidatorModel> Validators,
    EquatableArray<CollectionModel> Collections,
    EquatableArray<int> FieldWidths,
    bool NeedsProvider,
    bool Refillable,
    OptionsModel Options,
    WriterModel Writer,
    EquatableArray<DiagnosticInfo> Diagnostics) {
    public bool Skip { get; init; }

    /// <summary>
    /// True when Skip is set or any diagnostic's descriptor defaults to Error severity; warnings
    /// alone leave it false, as does an empty Diagnostics while Skip is false.
    /// </summary>
    public bool HasErrors => Skip || Diagnostics.Any(d => d.Descriptor.DefaultSeverity == DiagnosticSeverity.Error);
}
