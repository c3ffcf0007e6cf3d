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
    /// <summary>
    /// The candidate whose count per line, outside quotes, is the same and non-zero in the most
    /// lines; the earlier candidate wins a tie, and the first when none occurs at all.
    /// </summary>
    /// <param name="data">The first buffered bytes; a last line without a line break is left out unless <paramref name="complete"/>.</param>
    /// <param name="candidates">The characters the separator is chosen from.</param>
    /// <param name="quote">The quote byte, or -1 when quotes have no meaning.</param>
    /// <param name="complete">True when <paramref name="data"/> is the whole input.</param>
    public static char Detect(ReadOnlySpan<byte> data, string candidates, int quote, bool complete)
    {
        var n = candidates.Length;
        // counts[c, line] as one run per candidate; the counts of a line are compared across lines.
        Span<int> counts = n <= StackCandidates ? stackalloc int[StackCandidates * MaxLines] : new int[n * MaxLines];
        counts.Clear();

        var lines = 0;
        var inQuote = false;
        var lineStart = 0;
        for (var i = 0; i < data.Length && lines < MaxLines; i++)
        {
            var b = data[i];
            if (b == quote)
            {
                inQuote = !inQuote;
            }
            else if (!inQuote && (b == (byte)'\n' || b == (byte)'\r'))
            {
                // CRLF ends one line, not two, and an empty line is no sample.
                if (i > lineStart) lines++;
                lineStart = i + 1;
            }
            else if (!inQuote && b < 128)
            {
                var c = candidates.IndexOf((char)b);
                if (c >= 0) counts[c * MaxLines + lines]++;
            }
        }

        if (complete && lines < MaxLines && lineStart < data.Length) lines++;

        var best = 0;
        var bestScore = 0;
        for (var c = 0; c < n; c++)
        {
            var row = counts.Slice(c * MaxLines, lines);
            var score = 0;
            foreach (var count in row)
            {
                if (count == 0) continue;
                // The lines that share this line's count; the most shared count is the score.
                var same = 0;
                foreach (var other in row) if (other == count) same++;
                score = Math.Max(score, same);
            }

            if (score > bestScore)
            {
                best = c;
                bestScore = score;
            }
        }

        return candidates[best];
    }
}
