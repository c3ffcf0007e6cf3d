using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CsvHelper;

/// <summary>
/// Interns field strings per column across records.
/// </summary>
sealed class CsvStringPool
{
    internal const int MaxPooledLength = 128;

    private readonly ColumnTables tables;

    public CsvStringPool() : this(new ColumnTables())
    {
    }

    /// <summary>Per-column lookup hints, private to this instance.</summary>
    private int[] hints = new int[32];

    private CsvStringPool(ColumnTables tables)
    {
        this.tables = tables;
    }

    /// <summary>A pool that shares this one's tables, with hints of its own.</summary>
    public CsvStringPool CreateShared()
    {
        return new CsvStringPool(tables);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public string Get(int column, ref byte p, int length, long record)
    {
        ColumnStringPool[] columns = tables.Columns;
        int[] hints = this.hints;

        // Both bounds are checked because the shared table and this instance's hints grow
        // separately.
        if ((uint)column < (uint)columns.Length && (uint)column < (uint)hints.Length)
        {
            ColumnStringPool pool = columns[column];

            if (pool is not null)
                return pool.Get(ref p, length, record, ref hints[column]);
        }

        return GetSlow(column, ref p, length, record);
    }

    /// <summary>
    /// The span form of <see cref="Get(int, ref byte, int, long)"/>, copying the field into a padded stack buffer; over-long fields are not pooled.
    /// </summary>
    [SkipLocalsInit]
    public string Get(int column, ReadOnlySpan<byte> utf8, long record)
    {
        // Negative columns and fields over 128 bytes are never pooled.
        if (column < 0 || utf8.Length > MaxPooledLength) return Utf8String.Create(utf8);

        // The 16 extra bytes let the column pool read past the field's end within the buffer.
        Span<byte> pad = stackalloc byte[MaxPooledLength + 16];
        utf8.CopyTo(pad);

        return Get(column, ref MemoryMarshal.GetReference(pad), utf8.Length, record);
    }

    /// <summary>
    /// Grows the hints and creates the column's table on first use.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private string GetSlow(int column, ref byte p, int length, long record)
    {
        // A negative column has no table, so the string is built directly.
        if (column < 0) return Utf8String.Create(MemoryMarshal.CreateReadOnlySpan(ref p, length));

        if (column >= hints.Length)
            Array.Resize(ref hints, Math.Max(hints.Length * 2, column + 1));

        return tables.GetOrCreate(column).Get(ref p, length, record, ref hints[column]);
    }

    /// <summary>
    /// One set of columns, shared by a reader and every copy made from it.
    /// </summary>
    /// <remarks>
    /// Grown under a lock and read without one through the volatile array.
    /// </remarks>
    private sealed class ColumnTables
    {
        private volatile ColumnStringPool[] columns = new ColumnStringPool[32];

        public ColumnStringPool[] Columns => columns;

        public ColumnStringPool GetOrCreate(int column)
        {
            ColumnStringPool[] table;

            // Lock-free readers may still see the old array; that only sends them to this slow
            // path.
            lock (this)
            {
                table = columns;

                if (column >= table.Length)
                {
                    var larger = new ColumnStringPool[Math.Max(table.Length * 2, column + 1)];
                    table.CopyTo(larger, 0);
                    table = larger;
                }

                ref ColumnStringPool entry = ref table[column];

                if (entry is null)
                    entry = new ColumnStringPool();

                // The array is published only after the entry is set, so readers of the new array
                // see the created pool.
                columns = table;

                return entry;
            }
        }
    }
}
