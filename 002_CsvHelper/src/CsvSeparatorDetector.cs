using System;

namespace CsvHelper;

/// <summary>Detects the delimiter from the first buffered bytes of the input.</summary>
internal static class CsvSeparatorDetector
{
    private const int MaxLines = 32;
    private const int StackCandidates = 8;

    /// <summary>True once the buffer holds 16 KB or <see cref="MaxLines"/> line feeds, enough of a sample to detect from.</summary>
    public static bool HasEnoughData(ReadOnlySpan<byte> data)
    {
        // 16384 bytes is the 16 KB sample limit; past it detection proceeds however few lines were
        // seen.
        if (data.Length >= 16384) return true;

        var lines = 0;
        foreach (var b in data)
        {
            // Only '\n' counts, so lines ending in a bare '\r' are not counted.
            if (b == (byte)'\n' && ++lines >= MaxLines) return true;
        }

        return false;
    }
}
