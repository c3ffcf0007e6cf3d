namespace CsvHelper;

/// <summary>
/// Has the source generator emit projections into this assembly, so running a
/// query that reads only some of a record's members does not parse the others,
/// in projects that do not reference CsvHelper.Linq.<para/>
/// Projections are already emitted in projects that reference the
/// CsvHelper.Linq package.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class CsvRecordProjectionsAttribute : Attribute
{
}
