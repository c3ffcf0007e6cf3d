namespace CsvHelper;

/// <summary>
/// Marks a mapper of a record whose mapping is not in that record's assembly.<para/>
/// The source generator emits a <see cref="CsvRecordMapper{T}"/> and a
/// <see cref="CsvRecordWriter{T}"/> for each referenced assembly that declares
/// a map, in every project that references it.<para/>
/// They all register for the record, so when more than one applies, which
/// one applies depends on the initialization order of the assemblies, and
/// is not guaranteed. To be sure, call
/// <see cref="CsvRecordMapper.RegisterMap{T}(Type, Func{CsvReader, string, CsvRecordMapper{T}}, Func{string, CsvRecordWriter{T}}, IReadOnlyList{int}, Func{IReadOnlyList{CsvRecordMember}}, Func{CsvReader, string, bool[], CsvRecordMapper{T}}, Func{CsvReaderOptions}, Func{CsvWriterOptions})"/>,
/// or declare that map in your own assembly to shadow it.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class CsvRecordMapAttribute : Attribute
{
	/// <summary>
	/// Creates a new instance for the given record type.
	/// </summary>
	/// <param name="recordType">The record the map is for.</param>
	public CsvRecordMapAttribute(Type recordType)
	{
		// Stored unchecked; a null record type is not rejected here.
		RecordType = recordType;
	}

	/// <summary>
	/// The record the map is for.
	/// </summary>
	public Type RecordType { get; }
}
