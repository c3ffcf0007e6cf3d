namespace CsvHelper;

/// <summary>A source-generated writer for <typeparamref name="T"/>.</summary>
public abstract class CsvRecordWriter<T>
{
    /// <summary>The number of fields each record writes.</summary>
    public abstract int FieldCount { get; }

    /// <summary>Writes the header record.</summary>
    public abstract void WriteHeader(CsvWriter writer);

    /// <summary>Writes one record.</summary>
    public abstract void Write(CsvWriter writer, T record);

    /// <summary>Creates a writer with no column prefix.</summary>
    protected CsvRecordWriter()
        : this("") { }

    /// <summary>Creates a writer that prepends <paramref name="columnPrefix"/> to its column names.</summary>
    protected CsvRecordWriter(string columnPrefix)
    {
        // A null prefix is rejected here, so WriteColumnName and NestedWriter can concatenate
        // without checks.
        ArgumentNullException.ThrowIfNull(columnPrefix);
        ColumnPrefix = columnPrefix;
    }

    /// <summary>The column-name prefix of this writer.</summary>
    protected string ColumnPrefix { get; }

    /// <summary>Writes one record of empty fields.</summary>
    public virtual void WriteEmpty(CsvWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // Emits exactly FieldCount empty fields so a missing nested record keeps the columns of
        // later fields aligned with the header.
        for (var i = 0; i < FieldCount; i++)
        {
            writer.WriteField(ReadOnlySpan<char>.Empty);
        }
    }

    /// <summary>Writes a header cell for column <paramref name="name"/>, prefixed by <see cref="ColumnPrefix"/>.</summary>
    protected void WriteColumnName(CsvWriter writer, string name)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(name);
        // Skips concatenation when there is no prefix, so the unprefixed case allocates no new
        // string.
        writer.WriteField(ColumnPrefix.Length == 0 ? name : ColumnPrefix + name);
    }

    /// <summary>Gets a writer for a nested record type, with columns prefixed by <paramref name="prefix"/>.</summary>
    protected CsvRecordWriter<TNested> NestedWriter<TNested>(string prefix)
    {
        ArgumentNullException.ThrowIfNull(prefix);
        // Prefixes accumulate through nesting: outer prefix "a_" and nested prefix "b_" give
        // columns like "a_b_x".
        return CsvRecordWriter.Create<TNested>(ColumnPrefix + prefix);
    }
}

/// <summary>Registry of source-generated writers, one per record type.</summary>
public static class CsvRecordWriter
{
    /// <summary>Registers an explicit writer for <typeparamref name="T"/>.</summary>
    public static void Register<T>(Func<string, CsvRecordWriter<T>> factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        // Registration takes the same lock as the map registry, so an explicit factory cannot
        // interleave with map bookkeeping for the same type.
        lock (RecordMaps<T>.Gate)
        {
            Factory<T>.Current = factory;
            // Marks the factory as explicit so later map defaults from SetMapDefault never replace
            // it.
            Factory<T>.Explicit = true;
        }
    }

    /// <summary>Gets the writer for <typeparamref name="T"/>.</summary>
    public static CsvRecordWriter<T> Create<T>() => Create<T>("");

    /// <summary>Gets the writer for <typeparamref name="T"/> with its every column name prefixed by <paramref name="columnPrefix"/> — used to write nested records side by side.</summary>
    public static CsvRecordWriter<T> Create<T>(string columnPrefix)
    {
        ArgumentNullException.ThrowIfNull(columnPrefix);
        // The factory is resolved before entering nesting tracking, so a missing writer throws
        // without leaving an entry to unwind.
        var factory = Factory<T>.Current ?? Load<T>();
        // Tracks nesting while the factory runs, since a factory may call NestedWriter and so
        // Create again; Exit in finally keeps the tracking balanced when it throws.
        RecordNesting.Enter(typeof(T), "record writer");
        try
        {
            return factory(columnPrefix);
        }
        finally
        {
            RecordNesting.Exit();
        }
    }

    /// <summary>Whether <typeparamref name="T"/> has a writer — from registration, or a map of its own to generate one from.</summary>
    public static bool IsRegistered<T>()
    {
        if (Factory<T>.Current != null)
        {
            return true;
        }
        // Running the module constructor lets generated map defaults register before the second
        // check.
        System.Runtime.CompilerServices.RuntimeHelpers.RunModuleConstructor(typeof(T).Module.ModuleHandle);
        return Factory<T>.Current != null || RecordMaps<T>.Any;
    }

    internal static void SetMapDefault<T>(Func<string, CsvRecordWriter<T>> factory)
    {
        // A map default only fills the slot when no explicit registration exists; Register always
        // wins regardless of order.
        if (!Factory<T>.Explicit)
        {
            Factory<T>.Current = factory;
        }
    }

    private static class Factory<T>
    {
        public static Func<string, CsvRecordWriter<T>>? Current;
        public static bool Explicit;
    }

    // The module constructor runs first so map defaults are in place before we read.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static Func<string, CsvRecordWriter<T>> Load<T>()
    {
        // Forces the type's module constructor to run so its map defaults reach Factory<T> before
        // Current is read.
        System.Runtime.CompilerServices.RuntimeHelpers.RunModuleConstructor(typeof(T).Module.ModuleHandle);

        return Factory<T>.Current
            ?? throw (RecordMaps<T>.Several
                ? RecordMaps<T>.Ambiguous("record writer", "CsvRecordWriter.Register")
                : new InvalidOperationException(
                    $"{typeof(T)} has no CSV record writer. Mark it [CsvRecord] and partial, and reference the CsvHelper source generator, " +
                    "or register one with CsvRecordWriter.Register."));
    }
}
