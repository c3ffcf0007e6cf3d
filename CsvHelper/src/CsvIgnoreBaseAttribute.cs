namespace CsvHelper;

/// <summary>
/// Excludes the members of the class's base classes from the record's mapping.<para/>
/// Only the record's own members are mapped.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class CsvIgnoreBaseAttribute : Attribute
{
}
