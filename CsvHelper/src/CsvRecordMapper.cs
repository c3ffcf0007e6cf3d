using System.Runtime.CompilerServices;

namespace CsvHelper;

/// <summary>
/// A base class for mappers of records.
/// </summary>
/// <typeparam name="T">The type of record.</typeparam>
public abstract class CsvRecordMapper<T>
{
	// The members whose columns are missing, so that every missing column is
	// reported at once. Created on the first miss only.
	private List<string>? missing;

	/// <summary>
	/// Creates a new instance.
	/// </summary>
	protected CsvRecordMapper()
		: this(string.Empty)
	{
	}

	/// <summary>
	/// Creates a new instance that looks up its columns with the given prefix.<para/>
	/// The generated mappers of records with nested records use this.
	/// </summary>
	/// <param name="columnPrefix">The prefix added to every column name.</param>
	protected CsvRecordMapper(string columnPrefix)
	{
		// Prefixes are concatenated into every lookup, so null is rejected up front; empty means
		// no prefix.
		ArgumentNullException.ThrowIfNull(columnPrefix);

		ColumnPrefix = columnPrefix;
	}

	/// <summary>
	/// The prefix added to every column name of this mapper.
	/// </summary>
	protected string ColumnPrefix { get; }

	/// <summary>
	/// Reads a record from the current row of the reader.
	/// </summary>
	/// <param name="reader">The reader.</param>
	public abstract T Read(CsvReader reader);

	/// <summary>
	/// Reads the record's members into an existing record, overwriting its
	/// current values, without creating one.<para/>
	/// Mappers of records with init-only members do not support it: they throw.
	/// </summary>
	/// <param name="reader">The reader.</param>
	/// <param name="record">The record to fill.</param>
	/// <exception cref="NotSupportedException">The record's members are set by its constructor, or by init accessors.</exception>
	public virtual void Read(CsvReader reader, T record)
	{
		throw new NotSupportedException($"{typeof(T)} cannot be read into an existing instance: " +
			"its members are set by its constructor or by init accessors, " +
			"or its mapper is hand-written and does not override Read(CsvReader, T).");
	}

	/// <summary>
	/// Determines which member would fail to read.
	/// </summary>
	/// <param name="reader">The reader, positioned on the record.</param>
	/// <param name="fieldIndex">The header index of the member's first column, or -1 if none.</param>
	/// <returns>The path of the member, or null if none could be found.</returns>
	public virtual string? FindFailingMember(CsvReader reader, out int fieldIndex)
	{
		fieldIndex = -1;
		return null;
	}

	/// <summary>
	/// Resolves the column index of a member from its name, its index or the
	/// prefix of its mapper.<para/>
	/// An index wins over the name.
	/// </summary>
	/// <param name="reader">The reader.</param>
	/// <param name="name">The name of the column.</param>
	/// <param name="index">The index of the column, or -1 to look it up by the name.</param>
	/// <param name="optional">True if a member without a column is allowed: the mapper leaves it alone.</param>
	/// <param name="member">The name of the member, for the error message.</param>
	/// <returns>The column index, or -1 if there is no column. A required member without a column is recorded as missing.</returns>
	protected int Column(CsvReader reader, string name, int index, bool optional, string member)
	{
		// An explicit index bypasses the header entirely, so it works with or without a header and
		// is never recorded as missing.
		if (index >= 0)
		{
			return index;
		}

		var columnName = Prefixed(name);

		if (reader.TryGetFieldIndex(columnName, out var columnIndex))
		{
			return columnIndex;
		}

		// Optional members return -1 silently; required ones are collected so
		// ThrowIfColumnsMissing reports them together.
		if (!optional)
		{
			// Without a header the names are invented, so only the member's
			// name can be reported.
			(missing ??= new()).Add(reader.Options.HasHeader ? member + " ('" + columnName + "')" : member);
		}

		return -1;
	}

	/// <summary>
	/// Resolves the column index of a member from its possible names, its index
	/// or the prefix of its mapper.<para/>
	/// Tried in order, so the first name in the header wins.<para/>
	/// An index wins over the names.
	/// </summary>
	/// <param name="reader">The reader.</param>
	/// <param name="names">The possible names of the column.</param>
	/// <param name="index">The index of the column, or -1 to look it up by the names.</param>
	/// <param name="optional">True if a member without a column is allowed: the mapper leaves it alone.</param>
	/// <param name="member">The name of the member, for the error message.</param>
	/// <returns>The column index, or -1 if there is no column. A required member without a column is recorded as missing.</returns>
	protected int Column(CsvReader reader, string[] names, int index, bool optional, string member)
	{
		ArgumentNullException.ThrowIfNull(names);

		if (index >= 0)
		{
			return index;
		}

		foreach (var name in names)
		{
			if (reader.TryGetFieldIndex(Prefixed(name), out var columnIndex))
			{
				return columnIndex;
			}
		}

		if (!optional)
		{
			// Without a header the names are invented, so only the member's
			// name can be reported.
			if (!reader.Options.HasHeader)
			{
				(missing ??= new()).Add(member);
			}
			else
			{
				var builder = new System.Text.StringBuilder(member).Append(" (");

				// With names "a" and "b" under prefix "p.", the entry reads: Member ('p.a' or
				// 'p.b').
				for (var i = 0; i < names.Length; i++)
				{
					builder.Append(i == 0 ? "'" : " or '").Append(Prefixed(names[i])).Append('\'');
				}

				(missing ??= new()).Add(builder.Append(')').ToString());
			}
		}

		return -1;
	}

	/// <summary>
	/// Resolves the column index of a member from its possible names at the
	/// given occurrence, its index or the prefix of its mapper.<para/>
	/// An index wins over the names.
	/// </summary>
	/// <param name="reader">The reader.</param>
	/// <param name="names">The possible names of the column.</param>
	/// <param name="nameIndex">Which occurrence of a name the column is looked up at.</param>
	/// <param name="index">The index of the column, or -1 to look it up by the names.</param>
	/// <param name="optional">True if a member without a column is allowed: the mapper leaves it alone.</param>
	/// <param name="member">The name of the member, for the error message.</param>
	/// <returns>The column index, or -1 if there is no column. A required member without a column is recorded as missing.</returns>
	/// <exception cref="ArgumentOutOfRangeException"><paramref name="nameIndex"/> is negative.</exception>
	protected int Column(CsvReader reader, string[] names, int nameIndex, int index, bool optional, string member)
	{
		ArgumentNullException.ThrowIfNull(names);

		// Checked before the index shortcut, so a negative occurrence throws even when an index is
		// given.
		if (nameIndex < 0)
		{
			throw new ArgumentOutOfRangeException(nameof(nameIndex), nameIndex, "The name index must not be negative.");
		}

		if (index >= 0)
		{
			return index;
		}

		foreach (var name in names)
		{
			if (reader.TryGetFieldIndex(Prefixed(name), nameIndex, out var columnIndex))
			{
				return columnIndex;
			}
		}

		if (!optional)
		{
			// Without a header the names are invented, so only the member's
			// name can be reported.
			if (!reader.Options.HasHeader)
			{
				(missing ??= new()).Add(member);
			}
			else
			{
				var builder = new System.Text.StringBuilder(member).Append(" (");

				for (var i = 0; i < names.Length; i++)
				{
					builder.Append(i == 0 ? "'" : " or '").Append(Prefixed(names[i])).Append('\'');
				}

				// The occurrence is shown 1-based: nameIndex 1 reads "number 2"; the first
				// occurrence adds nothing.
				if (nameIndex > 0)
				{
					builder.Append(" number ").Append(nameIndex + 1);
				}

				(missing ??= new()).Add(builder.Append(')').ToString());
			}
		}

		return -1;
	}

	/// <summary>
	/// Resolves the column indexes of every column a collection member may
	/// use, from its possible names and the prefix of its mapper.<para/>
	/// Tried in order, so the first name in the header wins.
	/// </summary>
	/// <param name="reader">The reader.</param>
	/// <param name="names">The possible names of the columns.</param>
	/// <param name="optional">True if a member without a column is allowed.</param>
	/// <param name="member">The name of the member, for the error message.</param>
	/// <returns>The column indexes, or an empty array if there is no column. A required member without a column is recorded as missing.</returns>
	protected int[] Columns(CsvReader reader, string[] names, bool optional, string member)
	{
		ArgumentNullException.ThrowIfNull(names);

		foreach (var name in names)
		{
			// A fresh list per name, so columns from different names are never mixed; the first
			// name with any column wins.
			var indexes = new List<int>();

			// indexes.Count is the next occurrence to ask for: 0, 1, 2 and so on until the header
			// has no more.
			while (reader.TryGetFieldIndex(Prefixed(name), indexes.Count, out var index))
			{
				indexes.Add(index);
			}

			if (indexes.Count > 0)
			{
				return indexes.ToArray();
			}
		}

		if (!optional)
		{
			// Reuses the single-column path only to record the missing entry in the same format;
			// its -1 result is discarded.
			Column(reader, names, -1, false, member);
		}

		return Array.Empty<int>();
	}

	/// <summary>
	/// Resolves the names of a dictionary member's columns, which are all of
	/// them from a column on.
	/// </summary>
	/// <param name="reader">The reader.</param>
	/// <param name="start">The index of the first of the member's columns.</param>
	/// <param name="end">
	/// The index of its last column, or -1 for all of the remaining columns.
	/// An end past the last column of the header means the same as -1.
	/// </param>
	/// <param name="member">The name of the member, for the error message.</param>
	/// <returns>The names, in column order.</returns>
	/// <exception cref="ArgumentOutOfRangeException"><paramref name="start"/> is negative.</exception>
	/// <exception cref="InvalidOperationException">The CSV has no header.</exception>
	protected string[] ColumnNames(CsvReader reader, int start, int end, string member)
	{
		ArgumentNullException.ThrowIfNull(reader);

		if (start < 0)
		{
			throw new ArgumentOutOfRangeException(nameof(start), start, "The first column must not be negative.");
		}

		var headers = reader.Headers;

		// Headers is read first, but without a header its names are invented, so keys cannot come
		// from it.
		if (!reader.Options.HasHeader)
		{
			throw new InvalidOperationException($"{member} is a dictionary whose keys are header names, but the CSV has no header.");
		}

		// Clamped to the header: with 5 headers, start 2 and end 10, last is 4 and three names are
		// returned.
		var last = end < 0 ? headers.Count - 1 : Math.Min(end, headers.Count - 1);
		// A start past the last column gives an empty array rather than a negative length.
		var names = new string[Math.Max(last - start + 1, 0)];

		for (var i = 0; i < names.Length; i++)
		{
			names[i] = headers[start + i];
		}

		return names;
	}

	/// <summary>
	/// Resolves the mapper of a nested record from its own prefix appended to
	/// the prefix of this one.
	/// </summary>
	/// <typeparam name="TNested">The type of the nested record.</typeparam>
	/// <param name="reader">The reader.</param>
	/// <param name="prefix">The prefix added to the prefix of this mapper.</param>
	/// <returns>The mapper, or null if it has a required member with no column: its missing columns are then recorded with this mapper's.</returns>
	protected CsvRecordMapper<TNested>? NestedMapper<TNested>(CsvReader reader, string prefix)
	{
		ArgumentNullException.ThrowIfNull(prefix);

		try
		{
			// The nested prefix is appended to this one, so "a." then "b." looks up "a.b.Name".
			return CsvRecordMapper.Create<TNested>(reader, ColumnPrefix + prefix);
		}
		catch (KeyNotFoundException ex) when (ex.Data[CsvRecordMapper.MissingColumnsKey] is string[] nested)
		{
			// The columns that are missing with this prefix are missing columns
			// of the whole record: report them all, not just the first one found.
			(missing ??= new()).AddRange(nested);
			// Null tells the caller the nested record has no mapper; the caller must still call
			// ThrowIfColumnsMissing to report.
			return null;
		}
	}

	/// <summary>
	/// Throws, listing the members with no column, if any were recorded as
	/// missing.
	/// </summary>
	/// <param name="reader">The reader.</param>
	/// <exception cref="KeyNotFoundException">The header has no columns for some of this mapper's members.</exception>
	protected void ThrowIfColumnsMissing(CsvReader reader)
	{
		if (missing is null)
		{
			return;
		}

		// Cleared before throwing so a reused mapper does not report the same columns twice.
		var names = missing.ToArray();
		missing = null;

		var list = string.Join(", ", names);
		var message = reader.Options.HasHeader
			? $"The CSV header has no column for {list}."
			: $"The CSV has no header, so these members need a column index ([CsvColumn(Index = n)]): {list}.";

		// The names travel in Data so an enclosing NestedMapper can merge them into its own
		// report.
		throw new KeyNotFoundException(message) { Data = { [CsvRecordMapper.MissingColumnsKey] = names } };
	}

	private string Prefixed(string name) => ColumnPrefix.Length == 0 ? name : ColumnPrefix + name;
}

/// <summary>
/// A collection of methods used with <see cref="CsvRecordMapper{T}" /> s.<para/>
/// The CsvHelper source generator registers a generated mapper for each record.
/// </summary>
public static class CsvRecordMapper
{
	internal const string MissingColumnsKey = "CsvHelper.MissingColumns";

	/// <summary>
	/// Registers a factory that creates a mapper for the type.<para/>
	/// Calling this multiple times will replace the existing registration.
	/// </summary>
	/// <typeparam name="T">The type of the mapper.</typeparam>
	/// <param name="factory">The factory.</param>
	public static void Register<T>(Func<CsvReader, CsvRecordMapper<T>> factory)
	{
		ArgumentNullException.ThrowIfNull(factory);

		// A prefix-less factory can only serve top-level records; a nested use fails with a clear
		// message instead.
		SetDefault(new Registration<T>(
			(reader, prefix) => prefix.Length == 0 ? factory(reader) : throw new InvalidOperationException($"The mapper of {typeof(T)} does not support column prefixes, so it cannot read a nested record with the prefix '{prefix}'."), null, null, null));
	}

	/// <summary>
	/// Registers a factory that creates a mapper for the type that reads its
	/// columns with a prefix.
	/// </summary>
	/// <typeparam name="T">The type of the mapper.</typeparam>
	/// <param name="factory">The factory, called with the reader to create against and the prefix.</param>
	/// <param name="fieldWidths">The width of every field of the record, or null if it is not a fixed-width record.</param>
	public static void Register<T>(Func<CsvReader, string, CsvRecordMapper<T>> factory, IReadOnlyList<int>? fieldWidths = null)
	{
		ArgumentNullException.ThrowIfNull(factory);

		SetDefault(new Registration<T>(factory, Widths(fieldWidths), null, null));
	}

	/// <summary>
	/// Registers a factory that creates a column-prefixed mapper for the type,
	/// the description of its members, and how to create one over chosen ones.
	/// </summary>
	/// <typeparam name="T">The type of the mapper.</typeparam>
	/// <param name="factory">The factory, called with the reader to create against and the prefix.</param>
	/// <param name="fieldWidths">The width of every field of the record, or null if it is not a fixed-width record.</param>
	/// <param name="members">The description of the members, in ordinal order. Only called when it is asked for.</param>
	/// <param name="projection">Creates a mapper over the flagged members with the given prefix.</param>
	public static void Register<T>(Func<CsvReader, string, CsvRecordMapper<T>> factory, IReadOnlyList<int>? fieldWidths, Func<IReadOnlyList<CsvRecordMember>> members, Func<CsvReader, string, bool[], CsvRecordMapper<T>>? projection)
	{
		ArgumentNullException.ThrowIfNull(factory);
		ArgumentNullException.ThrowIfNull(members);
		ArgumentNullException.ThrowIfNull(projection);

		SetDefault(new Registration<T>(factory, Widths(fieldWidths), members, projection));
	}

	/// <summary>
	/// Registers a record map: its mapper and its writer, for a type.<para/>
	/// A mapper or options registered explicitly win over those of a map.<para/>
	/// A map that does not apply, because of another map of the same type,
	/// clears the map's registration instead.
	/// </summary>
	/// <typeparam name="T">The type of the record.</typeparam>
	/// <param name="map">The map.</param>
	/// <param name="factory">The mapper's constructor, called with the reader to create against and the column prefix.</param>
	/// <param name="writerFactory">The writer's constructor, called with the column prefix.</param>
	/// <param name="fieldWidths">The width of every field of the record, or null if it is not a fixed-width record.</param>
	/// <param name="members">The description of the members, in ordinal order. Only called when it is asked for.</param>
	/// <param name="projection">Creates a mapper over the flagged members with the given prefix, or null if the mapper is not projectable.</param>
	/// <param name="readerOptions">The options the map needs to read the record with, or null if it needs none.</param>
	/// <param name="writerOptions">The options the map needs to write the record with, or null if it needs none.</param>
	public static void RegisterMap<T>(
		Type map,
		Func<CsvReader, string, CsvRecordMapper<T>> factory,
		Func<string, CsvRecordWriter<T>> writerFactory,
		IReadOnlyList<int>? fieldWidths = null,
		Func<IReadOnlyList<CsvRecordMember>>? members = null,
		Func<CsvReader, string, bool[], CsvRecordMapper<T>>? projection = null,
		Func<CsvReaderOptions>? readerOptions = null,
		Func<CsvWriterOptions>? writerOptions = null)
	{
		ArgumentNullException.ThrowIfNull(map);
		ArgumentNullException.ThrowIfNull(factory);
		ArgumentNullException.ThrowIfNull(writerFactory);

		// Projection needs the member list to map names to flags, so the two must come together.
		if ((members is null) != (projection is null))
		{
			throw new ArgumentException("The members and the projection factory are given together, or not at all.", members is null ? nameof(members) : nameof(projection));
		}

		if ((readerOptions is null) != (writerOptions is null))
		{
			throw new ArgumentException("The reader and writer options are given together, or not at all.", readerOptions is null ? nameof(readerOptions) : nameof(writerOptions));
		}

		var registration = new Registration<T>(factory, Widths(fieldWidths), members, projection);
		var options = readerOptions is null ? OptionsRegistration.None : new OptionsRegistration(readerOptions, writerOptions!);

		lock (RecordMaps<T>.Gate)
		{
			// Add decides whether this map applies; a second map for the same type can turn the
			// registration off.
			var applies = RecordMaps<T>.Add(map);

			// An explicitly registered mapper wins over a map.
			if (!Factory<T>.Explicit)
			{
				// A map that does not apply clears the registration to null, so lookup later
				// reports ambiguity rather than picking one.
				Factory<T>.Current = applies ? registration : null;
			}

			// Likewise for explicitly registered options.
			if (!Options<T>.Explicit)
			{
				Options<T>.Current = applies ? options : null;
			}

			// The writer follows the same rule, so mapper and writer of a map apply or clear
			// together.
			CsvRecordWriter.SetMapDefault(applies ? writerFactory : null);
		}
	}

	/// <summary>
	/// Creates a new mapper using the registered factory.
	/// </summary>
	/// <typeparam name="T">The type of the mapper.</typeparam>
	/// <param name="reader">The reader.</param>
	public static CsvRecordMapper<T> Create<T>(CsvReader reader)
	{
		return Create<T>(reader, string.Empty);
	}

	/// <summary>
	/// Creates a new mapper, with every column it reads looked up with a prefix, using the registered factory.
	/// </summary>
	/// <typeparam name="T">The type of the mapper.</typeparam>
	/// <param name="reader">The reader.</param>
	/// <param name="columnPrefix">The prefix added to every column name.</param>
	public static CsvRecordMapper<T> Create<T>(CsvReader reader, string columnPrefix)
	{
		ArgumentNullException.ThrowIfNull(reader);
		ArgumentNullException.ThrowIfNull(columnPrefix);

		// The fast path reads the static field without the lock; Load only runs the first time or
		// after a clear.
		var registration = Factory<T>.Current ?? Load<T>();

		// Enter and Exit bracket creation so nested mappers that recurse into the same type can be
		// detected.
		RecordNesting.Enter(typeof(T), "mapper");
		try
		{
			return registration.Create(reader, columnPrefix);
		}
		finally
		{
			RecordNesting.Exit();
		}
	}

	/// <summary>
	/// Tries to get the description of the members the registered mapper reads.
	/// </summary>
	/// <typeparam name="T">The type of the records.</typeparam>
	/// <param name="members">Set to the members, in ordinal order, if the mapper is projectable.</param>
	/// <returns>true if <paramref name="members"/> is the members of the registered mapper.</returns>
	public static bool TryGetMembers<T>(out IReadOnlyList<CsvRecordMember> members)
	{
		var registration = Find<T>();

		if (registration is { Projection: not null })
		{
			members = registration.Members;
			return true;
		}

		members = Array.Empty<CsvRecordMember>();
		return false;
	}

	/// <summary>
	/// Creates a new mapper that reads only the given members, or the full
	/// mapper instead if that covers them all.
	/// </summary>
	/// <typeparam name="T">The type of the record.</typeparam>
	/// <param name="reader">The reader.</param>
	/// <param name="members">The members to read, by <see cref="CsvRecordMember.Name"/>.</param>
	/// <returns>The mapper, or the full mapper if the members cover the record.</returns>
	/// <exception cref="NotSupportedException">The record's mapper is not generated for projection.</exception>
	/// <exception cref="ArgumentException">A member is not one of the record's.</exception>
	public static CsvRecordMapper<T> CreateProjection<T>(CsvReader reader, IEnumerable<string> members)
	{
		ArgumentNullException.ThrowIfNull(reader);
		ArgumentNullException.ThrowIfNull(members);

		var registration = Factory<T>.Current ?? Load<T>();
		var projection = registration.Projection ?? throw new NotSupportedException(
			$"{typeof(T)} has no projections: its mapper is not generated, or its assembly neither references CsvHelper.Linq nor has " +
			"[assembly: CsvRecordProjections].");

		var flags = new bool[registration.Members.Count];
		var count = 0;

		foreach (var name in members)
		{
			// A null name is reported like an unknown one; the ordinal is the first member with
			// that name.
			if (name is null || !registration.TryGetOrdinal(name, out var ordinal))
			{
				throw new ArgumentException($"{typeof(T)} has no member '{name}' that its mapper reads.", nameof(members));
			}

			// Duplicate names count once, so repeating a member does not make the count reach the
			// full set falsely.
			if (!flags[ordinal])
			{
				flags[ordinal] = true;
				count++;
			}
		}

		RecordNesting.Enter(typeof(T), "mapper");
		try
		{
			// When every member is requested, the full mapper is used instead of a projection.
			return count == flags.Length ? registration.Create(reader, string.Empty) : projection(reader, string.Empty, flags);
		}
		finally
		{
			RecordNesting.Exit();
		}
	}

	/// <summary>
	/// Gets the fixed-width layout of the registered mapper, which is the
	/// width of every field of its record.
	/// </summary>
	/// <typeparam name="T">The type of the mapper.</typeparam>
	/// <exception cref="InvalidOperationException">The record has no fixed-width layout.</exception>
	public static IReadOnlyList<int> GetFieldWidths<T>()
	{
		var registration = Factory<T>.Current ?? Load<T>(layout: true);

		return registration.FieldWidths
			?? throw new InvalidOperationException($"{typeof(T)} has no fixed-width layout. Give its members a width and an index: [CsvColumn(Index = n, Width = w)].");
	}

	/// <summary>
	/// Registers a factory that creates the options the mapper of the type
	/// reads and writes with, for every record of that type.<para/>
	/// Calling this multiple times will replace the existing registration.
	/// </summary>
	/// <typeparam name="T">The type of the records.</typeparam>
	/// <param name="readerOptions">The factory of the options records of this type are read with.</param>
	/// <param name="writerOptions">The factory of the options records of this type are written with.</param>
	public static void RegisterOptions<T>(Func<CsvReaderOptions> readerOptions, Func<CsvWriterOptions> writerOptions)
	{
		ArgumentNullException.ThrowIfNull(readerOptions);
		ArgumentNullException.ThrowIfNull(writerOptions);

		lock (RecordMaps<T>.Gate)
		{
			Options<T>.Current = new OptionsRegistration(readerOptions, writerOptions);
			// Explicit stops later maps from replacing these options; done under the maps' lock so
			// the order is consistent.
			Options<T>.Explicit = true;
		}
	}

	/// <summary>
	/// The options the mapper of the type reads with.
	/// </summary>
	internal static CsvReaderOptions ReaderOptions<T>() => (Options<T>.Current ?? LoadOptions<T>()).Reader;

	/// <summary>
	/// The options the mapper of the type writes with.
	/// </summary>
	internal static CsvWriterOptions WriterOptions<T>() => (Options<T>.Current ?? LoadOptions<T>()).Writer;

	/// <summary>
	/// Kept out of line so the fast path in ReaderOptions and WriterOptions stays small.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private static OptionsRegistration LoadOptions<T>()
	{
		// The registrations of this type's module run when it is initialized.
		RuntimeHelpers.RunModuleConstructor(typeof(T).Module.ModuleHandle);

		lock (RecordMaps<T>.Gate)
		{
			// Checked again under the lock, since a module initializer or another thread may have
			// set it.
			if (Options<T>.Current is { } options)
			{
				return options;
			}

			// Several maps with none applying leave no options to choose.
			if (RecordMaps<T>.Several)
			{
				throw RecordMaps<T>.Ambiguous("options", $"{nameof(CsvRecordMapper)}.{nameof(RegisterOptions)}");
			}

			// Cached so later calls skip the module constructor and the lock.
			return Options<T>.Current = OptionsRegistration.None;
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static Registration<T> Load<T>(bool layout = false)
	{
		return Find<T>() ?? throw NoMapper<T>(layout);
	}

	// Reports several maps for the same record rather than none, when that is
	// the case.
	private static InvalidOperationException NoMapper<T>(bool layout)
	{
		if (RecordMaps<T>.Several)
		{
			return RecordMaps<T>.Ambiguous(layout ? "fixed-width layout" : "mapper", $"{nameof(CsvRecordMapper)}.{nameof(Register)}");
		}

		return new($"{typeof(T)} has no CSV mapper. Mark it [CsvRecord] and partial, and reference the CsvHelper source generator.");
	}

	// Set under the same lock as the maps, and marked explicit, so that a
	// map registered later does not replace it.
	private static void SetDefault<T>(Registration<T> registration)
	{
		lock (RecordMaps<T>.Gate)
		{
			Factory<T>.Current = registration;
			Factory<T>.Explicit = true;
		}
	}

	private static Registration<T>? Find<T>()
	{
		if (Factory<T>.Current is { } registration)
		{
			return registration;
		}

		// Dynamic records need no generated mapper; a registration is created on demand.
		if (typeof(T) == typeof(object) || typeof(T) == typeof(CsvDynamicRecord))
		{
			return Factory<T>.Current = new(DynamicMapper<T>, null, null, null);
		}

		// Registration happens in module initializers, so running the module
		// initializer of the type's module lets its mapper register.
		RuntimeHelpers.RunModuleConstructor(typeof(T).Module.ModuleHandle);

		return Factory<T>.Current;
	}

	private static IReadOnlyList<int>? Widths(IReadOnlyList<int>? fieldWidths)
	{
		if (fieldWidths is null)
		{
			return null;
		}

		// Copied so later changes to the caller's list cannot alter the registered layout.
		var copy = new int[fieldWidths.Count];

		for (var i = 0; i < copy.Length; i++)
		{
			copy[i] = fieldWidths[i];
		}

		return new System.Collections.ObjectModel.ReadOnlyCollection<int>(copy);
	}

	private static CsvRecordMapper<T> DynamicMapper<T>(CsvReader reader, string columnPrefix)
	{
		// Dynamic records take their columns from the whole header, so a prefix cannot apply.
		if (columnPrefix.Length > 0)
		{
			throw new InvalidOperationException("Dynamic records cannot be nested records with a column prefix.");
		}

		if (typeof(T) == typeof(object))
		{
			// The casts through object convert the generic mapper to CsvRecordMapper<T> when T is
			// object.
			return (CsvRecordMapper<T>)(object)new DynamicRecordMapper<object>(reader);
		}

		return (CsvRecordMapper<T>)(object)new DynamicRecordMapper<CsvDynamicRecord>(reader);
	}

	private static class Factory<T>
	{
		public static Registration<T>? Current;
		public static bool Explicit;
	}

	private static class Options<T>
	{
		public static OptionsRegistration? Current;
		public static bool Explicit;
	}

	private sealed class OptionsRegistration
	{
		private readonly Func<CsvReaderOptions> createReader;
		private readonly Func<CsvWriterOptions> createWriter;

		private CsvReaderOptions? reader;
		private CsvWriterOptions? writer;

		public OptionsRegistration(Func<CsvReaderOptions> createReader, Func<CsvWriterOptions> createWriter)
		{
			this.createReader = createReader;
			this.createWriter = createWriter;
		}

		public CsvReaderOptions Reader
		{
			get
			{
				if (Volatile.Read(in reader) is { } current)
				{
					return current;
				}

				var created = createReader();
				// Two threads may both create options; the first stored wins and both return it,
				// so one instance is ever seen.
				return Interlocked.CompareExchange(ref reader, created, null) ?? created;
			}
		}

		public CsvWriterOptions Writer
		{
			get
			{
				if (Volatile.Read(in writer) is { } current)
				{
					return current;
				}

				var created = createWriter();
				return Interlocked.CompareExchange(ref writer, created, null) ?? created;
			}
		}

		public static OptionsRegistration None { get; } = new(() => CsvReaderOptions.Default, () => CsvWriterOptions.Default);
	}

	private sealed class DynamicRecordMapper<T> : CsvRecordMapper<T>
		where T : class
	{
		private readonly CsvDynamicSchema schema;

		public DynamicRecordMapper(CsvReader reader)
		{
			schema = reader.DynamicSchema();
		}

		public override T Read(CsvReader reader)
		{
			// T is only ever object or CsvDynamicRecord here, so the unchecked cast holds.
			return Unsafe.As<T>(reader.ReadDynamicRecord(schema));
		}
	}

	private sealed class Registration<T>
	{
		private readonly Func<IReadOnlyList<CsvRecordMember>>? describe;
		private Described? described;

		public Registration(Func<CsvReader, string, CsvRecordMapper<T>> create, IReadOnlyList<int>? fieldWidths, Func<IReadOnlyList<CsvRecordMember>>? describe, Func<CsvReader, string, bool[], CsvRecordMapper<T>>? projection)
		{
			Create = create;
			FieldWidths = fieldWidths;
			this.describe = describe;
			Projection = projection;
		}

		public Func<CsvReader, string, CsvRecordMapper<T>> Create { get; }

		public IReadOnlyList<int>? FieldWidths { get; }

		public Func<CsvReader, string, bool[], CsvRecordMapper<T>>? Projection { get; }

		// Described lazily, the first time the members are needed.
		public IReadOnlyList<CsvRecordMember> Members => Describe().Members;

		public bool TryGetOrdinal(string name, out int ordinal)
		{
			if (Describe().Ordinals.TryGetValue(name, out ordinal))
			{
				return true;
			}

			ordinal = -1;
			return false;
		}

		private Described Describe()
		{
			if (Volatile.Read(in described) is { } result)
			{
				return result;
			}

			var created = new Described(describe?.Invoke() ?? Array.Empty<CsvRecordMember>());

			// Racing threads may each build a Described; only the first stored is used.
			return Interlocked.CompareExchange(ref described, created, null) ?? created;
		}

		// The validated form of the members: no null member, and a name lookup
		// table of the first ordinal of a duplicated name. Built once, the
		// first time the members are needed.
		private sealed class Described
		{
			public Described(IReadOnlyList<CsvRecordMember> members)
			{
				var list = new CsvRecordMember[members.Count];
				var ordinals = new Dictionary<string, int>(list.Length, StringComparer.Ordinal);

				for (var i = 0; i < list.Length; i++)
				{
					list[i] = members[i] ?? throw new InvalidOperationException($"The description of the members of {typeof(T)} has a null member.");

					// Only the first ordinal of a duplicated name is kept, so lookups by name
					// resolve to the earliest member.
					if (!ordinals.ContainsKey(list[i].Name))
					{
						ordinals.Add(list[i].Name, i);
					}
				}

				Members = new System.Collections.ObjectModel.ReadOnlyCollection<CsvRecordMember>(list);
				Ordinals = ordinals;
			}

			public IReadOnlyList<CsvRecordMember> Members { get; }

			public Dictionary<string, int> Ordinals { get; }
		}
	}
}

/// <summary>
/// The description of a member of a record, by name and type and by the
/// columns it is read from.
/// </summary>
/// <param name="name">The name of the member, as it appears in the expressions of a query.</param>
/// <param name="type">The type of the member.</param>
/// <param name="kind">What the member is.</param>
/// <param name="columnNames">The name of every column of the member's first occurrence, in index order, as written in the CSV and including any prefix of the record's mapper.</param>
/// <param name="columnIndex">The index of the column of the member's first occurrence.</param>
/// <param name="optional">True if the member may have no column.</param>
/// <param name="isConstructorParameter">If the member is a constructor parameter rather than a property or a field.</param>
public sealed class CsvRecordMember(string name, Type type, CsvRecordMemberKind kind, IReadOnlyList<string> columnNames, int columnIndex, bool optional, bool isConstructorParameter)
{
	/// <summary>
	/// The name of the member, as it appears in the CSV header and in the
	/// expressions of a query.
	/// </summary>
	public string Name { get; } = name ?? throw new ArgumentNullException(nameof(name));

	/// <summary>
	/// The type of the member.
	/// </summary>
	public Type Type { get; } = type ?? throw new ArgumentNullException(nameof(type));

	/// <summary>
	/// What the member is.
	/// </summary>
	public CsvRecordMemberKind Kind { get; } = kind;

	/// <summary>
	/// The name of every column of the member's first occurrence, in index
	/// order, as written in the CSV and including any prefix of the record's
	/// mapper, so a record named "home address" under the prefix "my " has
	/// the single name "my home address".
	/// </summary>
	public IReadOnlyList<string> ColumnNames { get; } = CopyNames(columnNames ?? throw new ArgumentNullException(nameof(columnNames)));

	/// <summary>
	/// The index of the column of the member's first occurrence.
	/// </summary>
	public int ColumnIndex { get; } = columnIndex;

	/// <summary>
	/// True if the member may have no column.
	/// </summary>
	public bool Optional { get; } = optional;

	/// <summary>
	/// True if the member is a constructor parameter rather than a property
	/// or a field.
	/// </summary>
	public bool IsConstructorParameter { get; } = isConstructorParameter;

	/// <inheritdoc />
	public override string ToString()
	{
		// Two names give: Name (Kind 'a' or 'b' #3); no names and a negative index add nothing.
		var columns = ColumnNames.Count > 0 ? " '" + string.Join("' or '", ColumnNames) + "'" : "";
		var index = ColumnIndex >= 0 ? $" #{ColumnIndex}" : "";

		return $"{Name} ({Kind}{columns}{index})";
	}

	private static IReadOnlyList<string> CopyNames(IReadOnlyList<string> columnNames)
	{
		// Copied so the caller cannot change the names after construction.
		var copy = new string[columnNames.Count];

		for (var i = 0; i < copy.Length; i++)
		{
			copy[i] = columnNames[i];
		}

		return new System.Collections.ObjectModel.ReadOnlyCollection<string>(copy);
	}
}
