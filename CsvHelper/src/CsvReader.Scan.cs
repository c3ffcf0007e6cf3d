using System.Numerics;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace CsvHelper;

/// <summary>
/// The buffer and the block scan of <see cref="CsvReader"/>.
/// </summary>
public sealed partial class CsvReader
{
	// Every block load reads 64 bytes and a compactor writes 8 past its last byte, so each array
	// the scan or a compactor touches has this much room past its data.
	private const int Padding = 64 + 8;

	// The most entries a flattener may write for one block, past the ones it counts.
	private const int TableSlack = 64 + 16;

	private readonly Stream stream;
	private readonly Stream? transcoder;

	private byte separator;
	private byte quote;
	private int comment;
	private bool quoting;
	private bool escapeMode;
	private bool fixedWidth;
	private bool trim;
	private byte[]? whitespace;
	private int[]? widthEnds;
	private int skipLines;

	// The input: buffer[0..end) holds bytes from the stream offset bufferOffset on; recStart is
	// where the next record begins.
	private byte[] buffer = [];
	private int end;
	private bool eof;
	private long bufferOffset;
	private int recStart;
	private long nextLine = 1;

	// The current record: its fields index data through table[first..first + fieldCount].
	private byte[] data = [];
	private int[] table = [];
	private int first;
	private int fieldCount;
	private int rawStart;
	private int rawEnd;
	private long recordOffset;
	private long lineNumber;
	private CsvMalformedReason? malformed;

	// Decoded records (escaped, trimmed or fixed width) are written here, one byte between fields.
	private byte[] side = [];
	private int sideNext;
	private List<int>? escapes;

	// Once a dynamic record holds the arrays they are only ever replaced, never written again;
	// the records then follow each other in the table from nextEntry on.
	private bool keep;
	private int nextEntry;

	private enum ScanResult
	{
		Record,
		NeedMore,
	}

	private void InitializeScan()
	{
		var options = Options;
		escapeMode = options.Mode == CsvMode.Escape;
		fixedWidth = options.Mode == CsvMode.FixedWidth;
		quoting = options.Mode is CsvMode.Rfc4180 or CsvMode.Escape;
		quote = (byte)options.Quote;
		separator = (byte)(options.Separator ?? ',');
		comment = options.CommentPrefix is { } prefix ? prefix : -1;
		trim = options.TrimWhitespace ?? fixedWidth;
		whitespace = System.Text.Encoding.ASCII.GetBytes(options.WhitespaceCharacters);
		skipLines = options.SkipLines;

		if (fixedWidth)
		{
			var starts = FixedWidth.Starts(options.FieldWidths!);
			widthEnds = starts[1..];
		}

		buffer = new byte[options.BufferSize + Padding];
		table = new int[256];
	}

	/// <summary>
	/// Fills the buffer the first time: skips a byte order mark and detects the separator.
	/// </summary>
	private void BeginInput()
	{
		while (end < 3 && !eof)
		{
			Fill();
		}

		if (buffer.AsSpan(0, end).StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF]))
		{
			recStart = 3;
		}

		if (Options.Separator is not null)
		{
			return;
		}

		while (!eof && !CsvSeparatorDetector.HasEnoughData(buffer.AsSpan(recStart, end - recStart)))
		{
			Fill();
		}

		// A first line "sep=;" names the separator and is not a record.
		var head = buffer.AsSpan(recStart, end - recStart);
		if (Options.DetectSeparatorHint && head.StartsWith("sep="u8) && head.Length > 4
			&& (head.Length == 5 || head[5] is (byte)'\r' or (byte)'\n'))
		{
			separator = head[4];
			while (!SkipLine())
			{
				Fill();
			}

			// The hint takes one line, which line numbers count.
			nextLine++;

			return;
		}

		separator = (byte)CsvSeparatorDetector.Detect(head, Options.SeparatorCandidates, quoting && !escapeMode ? quote : -1, eof);
	}

	/// <summary>
	/// Reads more of the stream, moving the unread part of the buffer to its start and doubling
	/// the buffer when one record fills it.
	/// </summary>
	private void Fill()
	{
		if (eof)
		{
			return;
		}

		var size = buffer.Length - Padding;
		var pending = end - recStart;
		if (recStart > 0 || end == size)
		{
			var grown = recStart == 0 ? size * 2 : size;
			var target = keep || grown != size ? new byte[grown + Padding] : buffer;
			Buffer.BlockCopy(buffer, recStart, target, 0, pending);
			buffer = target;
			bufferOffset += recStart;
			recStart = 0;
			end = pending;
		}

		var read = stream.Read(buffer, end, buffer.Length - Padding - end);
		if (read == 0)
		{
			eof = true;
		}

		end += read;
	}

	private void KeepArrays()
	{
		if (!keep)
		{
			keep = true;
			// The next record's entries go after this one's instead of over them.
			nextEntry = first + fieldCount + 1;
		}
	}

	/// <summary>
	/// Scans the next record, past skipped lines, comments and empty lines.
	/// </summary>
	private bool NextRecord()
	{
		while (true)
		{
			if (recStart >= end)
			{
				if (eof)
				{
					fieldCount = 0;
					return false;
				}

				Fill();
				continue;
			}

			var b = buffer[recStart];
			if (skipLines > 0 || b == comment || Options.SkipEmptyLines && b is (byte)'\r' or (byte)'\n')
			{
				var from = recStart;
				if (!SkipLine())
				{
					Fill();
					continue;
				}

				CountLines(from);
				if (skipLines > 0)
				{
					skipLines--;
				}

				continue;
			}

			var start = recStart;
			var result = Scan();
			if (result == ScanResult.NeedMore)
			{
				if (Options.MaxRecordSize is int max && end - start > 3L * max + 3)
				{
					// Bytes are at most three per character, so the record is already too long.
					TooLong(start);
				}

				Fill();
				continue;
			}

			recordOffset = bufferOffset + start;
			lineNumber = Options.TrackLineNumbers ? nextLine : 0;
			CountLines(start);

			if (Options.MaxRecordSize is int limit && rawEnd - rawStart > limit
				&& System.Text.Encoding.UTF8.GetCharCount(RawRecord) > limit)
			{
				TooLong(start);
			}

			Decode();
			return true;
		}
	}

	private void TooLong(int start) =>
		throw new CsvFormatException($"Record {rowNumber + 1} is longer than MaxRecordSize ({Options.MaxRecordSize} characters).", rowNumber + 1, bufferOffset + start)
		{
			LineNumber = Options.TrackLineNumbers ? nextLine : 0,
		};

	/// <summary>
	/// Skips one line whatever it holds; false when the buffer ends before its line break does.
	/// </summary>
	private bool SkipLine()
	{
		var rest = buffer.AsSpan(recStart, end - recStart);
		var at = rest.IndexOfAny((byte)'\r', (byte)'\n');
		if (at < 0 || rest[at] == '\r' && at + 1 == rest.Length)
		{
			if (!eof)
			{
				return false;
			}

			recStart = end;
			return true;
		}

		recStart += at + (rest[at] == '\r' && rest[at + 1] == '\n' ? 2 : 1);
		return true;
	}

	/// <summary>
	/// Counts the line breaks from <paramref name="from"/> to the next record: LF, CRLF and a
	/// lone CR each end a line.
	/// </summary>
	private void CountLines(int from)
	{
		if (!Options.TrackLineNumbers)
		{
			return;
		}

		var span = buffer.AsSpan(from, recStart - from);
		var lines = span.Count((byte)'\n');
		for (var i = span.IndexOf((byte)'\r'); i >= 0; i = span.IndexOf((byte)'\r'))
		{
			if (i + 1 >= span.Length || span[i + 1] != '\n')
			{
				lines++;
			}

			span = span[(i + 1)..];
		}

		nextLine += lines;
	}

	private ScanResult Scan()
	{
		// The widest masks the hardware runs, and the compress flattener where VBMI2 has it.
		if (Vector512.IsHardwareAccelerated)
		{
			return Avx512Vbmi2.IsSupported ? Scan<Masks512, CompressFlattener>() : Scan<Masks512, BitFlattener>();
		}

		if (Vector256.IsHardwareAccelerated)
		{
			return Scan<Masks256, BitFlattener>();
		}

		return Vector128.IsHardwareAccelerated ? Scan<Masks128, BitFlattener>() : Scan<Masks64, BitFlattener>();
	}

	/// <summary>
	/// Scans one record from <see cref="recStart"/>, 64 bytes a block, writing one entry per
	/// field end into the table; a record the buffer does not hold whole is scanned again after
	/// the next fill.
	/// </summary>
	private ScanResult Scan<TMasks, TFlattener>()
		where TMasks : struct, IBlockMasks<TMasks>
		where TFlattener : struct, IFlattener<TFlattener>
	{
		var start = recStart;
		// In Escape mode the quote has no meaning, so the escape takes its place in the masks.
		var masks = default(TMasks).Create(separator, escapeMode ? (byte)Options.Escape : quote, 0);
		var flattener = default(TFlattener).Create();
		var buf = buffer;

		first = keep ? nextEntry : 0;
		EnsureTable(0);
		table[first] = start;
		escapes?.Clear();

		// InQuote: inside a quoted field; PrevCloseQ: right after a quote that may close it;
		// FieldQuoted: the field began with a quote; PrevEscape: the block's first byte is escaped;
		// PrevEscapedCr: the block's first byte is the LF of an escaped CRLF.
		var carry = ScanCarry.Initial;
		var count = 0;
		var fieldStart = start;
		var lastQuote = -2;
		CsvMalformedReason? reason = null;
		var recordEnd = -1;

		for (var p = start; recordEnd < 0; p += 64)
		{
			if (p >= end)
			{
				if (!eof)
				{
					return ScanResult.NeedMore;
				}

				// The end of the input ends the last record as a line break would.
				if (carry.InQuote != 0)
				{
					reason ??= CsvMalformedReason.UnterminatedQuote;
				}
				else if (carry.PrevCloseQ != 0 && !Blank(lastQuote + 1, end))
				{
					reason ??= CsvMalformedReason.TextAfterClosingQuote;
				}

				EnsureTable(count);
				table[first + 1 + count++] = (end + 1) | (carry.FieldQuoted != 0 ? int.MinValue : 0);
				recordEnd = end;
				break;
			}

			var valid = end - p >= 64 ? ulong.MaxValue : (1UL << (end - p)) - 1;
			masks.Compute(ref buf[p], quoting, false, out var sepM, out var lfM, out var crM, out var qM, out _);
			sepM = fixedWidth ? 0 : sepM & valid;
			var nlM = (lfM | crM) & valid;
			qM &= valid;

			// The bytes the escapes of this block make literal; the first one may come from the
			// block before.
			var literalM = carry.PrevEscape | carry.PrevEscapedCr;
			carry.PrevEscape = carry.PrevEscapedCr = 0;

			if (qM == 0 && carry.InQuote == 0 && carry.PrevCloseQ == 0 && literalM == 0)
			{
				// No quote or escape in the block and none open: every separator ends a field and
				// the first line break ends the record, so the flattener writes them all at once.
				var lineBit = nlM & (0 - nlM);
				var termM = lineBit == 0 ? sepM : (sepM & (lineBit - 1)) | lineBit;
				if (termM != 0)
				{
					var n = BitOperations.PopCount(termM);
					EnsureTable(count + n);
					// A quoted field with text after its closing quote may still be open: its end
					// keeps the flag that sends it to decoding.
					var decodeM = carry.FieldQuoted != 0 ? termM & (0 - termM) : 0;
					flattener.Write(ref table[first + 1 + count], termM, decodeM, n, p + 1, 0);
					count += n;
					carry.FieldQuoted = 0;
					fieldStart = p + 64 - BitOperations.LeadingZeroCount(termM);
				}

				if (lineBit != 0)
				{
					recordEnd = p + BitOperations.TrailingZeroCount(lineBit);
				}

				continue;
			}

			// Otherwise the block's structural bytes are walked in order.
			var events = sepM | nlM | qM;
			while (events != 0 && recordEnd < 0)
			{
				var bit = BitOperations.TrailingZeroCount(events);
				events &= events - 1;
				var pos = p + bit;

				if ((literalM >> bit & 1) != 0)
				{
					// An escaped byte is literal; an escaped CR takes its LF with it.
					if (buf[pos] == '\r')
					{
						if (pos + 1 >= end && !eof)
						{
							return ScanResult.NeedMore;
						}

						if (pos + 1 < end && buf[pos + 1] == '\n')
						{
							Escape(ref literalM, bit, ref carry.PrevEscapedCr);
						}
					}

					continue;
				}

				if ((qM >> bit & 1) != 0)
				{
					if (escapeMode)
					{
						if (pos + 1 >= end)
						{
							if (!eof)
							{
								return ScanResult.NeedMore;
							}

							// Nothing follows to escape: the escape stays as it is.
							reason ??= CsvMalformedReason.TrailingEscape;
							continue;
						}

						(escapes ??= []).Add(pos);
						Escape(ref literalM, bit, ref carry.PrevEscape);
					}
					else if (carry.InQuote != 0)
					{
						carry.InQuote = 0;
						carry.PrevCloseQ = 1;
						lastQuote = pos;
					}
					else if (carry.PrevCloseQ != 0 && pos == lastQuote + 1)
					{
						// A doubled quote is a quote in the field's text.
						carry.InQuote = 1;
						carry.PrevCloseQ = 0;
					}
					else if (carry.PrevCloseQ == 0 && carry.FieldQuoted == 0 && Blank(fieldStart, pos))
					{
						carry.InQuote = 1;
						carry.FieldQuoted = 1;
					}
					else
					{
						reason ??= carry.PrevCloseQ != 0 ? CsvMalformedReason.TextAfterClosingQuote : CsvMalformedReason.StrayQuote;
						carry.PrevCloseQ = 0;
					}

					continue;
				}

				var isSeparator = (sepM >> bit & 1) != 0;
				if (carry.InQuote != 0)
				{
					if (isSeparator || Options.AllowLineBreaksInQuotes)
					{
						continue;
					}

					// The line break ends the record, and the quoted field with it.
					reason ??= CsvMalformedReason.LineBreakInQuotes;
					carry.InQuote = 0;
				}
				else if (carry.PrevCloseQ != 0)
				{
					if (!Blank(lastQuote + 1, pos))
					{
						reason ??= CsvMalformedReason.TextAfterClosingQuote;
					}

					carry.PrevCloseQ = 0;
				}

				EnsureTable(count);
				table[first + 1 + count++] = (pos + 1) | (carry.FieldQuoted != 0 ? int.MinValue : 0);
				carry.FieldQuoted = 0;
				fieldStart = pos + 1;

				if (!isSeparator)
				{
					recordEnd = pos;
				}
			}
		}

		var next = recordEnd + 1;
		if (recordEnd < end && buf[recordEnd] == '\r')
		{
			if (recordEnd + 1 >= end && !eof)
			{
				return ScanResult.NeedMore;
			}

			if (recordEnd + 1 < end && buf[recordEnd + 1] == '\n')
			{
				next++;
			}
		}

		recStart = Math.Min(next, end);
		rawStart = start;
		rawEnd = recordEnd;
		fieldCount = count;
		malformed = reason;
		data = buf;
		if (keep)
		{
			nextEntry = first + count + 1;
		}

		return ScanResult.Record;
	}

	/// <summary>
	/// Makes the byte after <paramref name="bit"/> literal: in this block, or through the carry
	/// flag when it is the next block's first.
	/// </summary>
	private static void Escape(ref ulong literalM, int bit, ref ulong next)
	{
		if (bit == 63)
		{
			next = 1;
		}
		else
		{
			literalM |= 1UL << (bit + 1);
		}
	}

	/// <summary>
	/// True when the bytes between are all whitespace that trimming removes; with trimming off,
	/// only when there are none.
	/// </summary>
	private bool Blank(int from, int to) =>
		from >= to || trim && buffer.AsSpan(from, to - from).IndexOfAnyExcept(whitespace) < 0;

	/// <summary>
	/// Makes room in the table for the record's next <paramref name="count"/> entries; a full
	/// table is replaced by a larger one holding the record's entries so far.
	/// </summary>
	private void EnsureTable(int count)
	{
		if (first + count + 1 + TableSlack <= table.Length)
		{
			return;
		}

		var larger = new int[Math.Max(table.Length * 2, (count + 1 + TableSlack) * 2)];
		Array.Copy(table, first, larger, 0, Math.Min(count + 1, table.Length - first));
		table = larger;
		first = 0;
	}

	/// <summary>
	/// Turns the scanned record into the fields that are read: escapes dropped, fixed-width lines
	/// cut, and whitespace trimmed, each into the side array.
	/// </summary>
	private void Decode()
	{
		if (escapes is { Count: > 0 })
		{
			Unescape();
		}

		if (fixedWidth)
		{
			var widths = widthEnds!;
			Span<int> ends = widths.Length <= 64 ? stackalloc int[widths.Length] : new int[widths.Length];
			var line = buffer.AsSpan(rawStart, rawEnd - rawStart);
			FixedWidth.Offsets(line, widths, ends);

			BeginSide(line.Length + widths.Length);
			var from = 0;
			EnsureTable(widths.Length);
			table[first] = sideNext;
			for (var i = 0; i < ends.Length; i++)
			{
				AppendField(line[from..ends[i]], false, i);
				from = ends[i];
			}

			fieldCount = widths.Length;
			data = side;
			return;
		}

		if (trim || Options.TrimInsideQuotes)
		{
			var source = data;
			var length = (table[first + fieldCount] & int.MaxValue) - table[first];
			BeginSide(length + fieldCount);
			var start = table[first];
			table[first] = sideNext;
			for (var i = 0; i < fieldCount; i++)
			{
				var entry = table[first + i + 1];
				var stop = entry & int.MaxValue;
				AppendField(source.AsSpan(start, stop - start - 1), entry < 0, i);
				start = stop;
			}

			data = side;
		}
	}

	/// <summary>
	/// Drops the escape bytes of the record with the compactor the hardware runs, and moves its
	/// entries to the compacted bytes.
	/// </summary>
	private void Unescape()
	{
		if (Avx512Vbmi2.IsSupported)
		{
			Unescape<CompressCompactor>();
		}
		else if (Vector128.IsHardwareAccelerated)
		{
			Unescape<ShuffleCompactor>();
		}
		else
		{
			Unescape<ScalarCompactor>();
		}
	}

	private void Unescape<TCompactor>()
		where TCompactor : struct, ICompactor<TCompactor>
	{
		var compactor = default(TCompactor).Create(0);
		var list = escapes!;
		var start = rawStart;
		var length = rawEnd - start;

		BeginSide(length + 1);
		var at = sideNext;
		var k = 0;
		for (var block = 0; block < length; block += 64)
		{
			var keepM = length - block >= 64 ? ulong.MaxValue : (1UL << (length - block)) - 1;
			for (; k < list.Count && list[k] < start + block + 64; k++)
			{
				keepM &= ~(1UL << (list[k] - start - block));
			}

			at += compactor.Compact(ref buffer[start + block], ref side[at], 0, keepM);
		}

		// Each entry, one past its field's terminator, moves back by the escapes before that
		// terminator; the entries and the escapes both rise.
		k = 0;
		for (var i = first; i <= first + fieldCount; i++)
		{
			var position = table[i] & int.MaxValue;
			while (k < list.Count && list[k] < position - 1)
			{
				k++;
			}

			table[i] = sideNext + position - start - k;
		}

		data = side;
		sideNext = at + 1;
	}

	private void BeginSide(int length)
	{
		// After unescaping, the side array is also the source, so it is appended to, not reused.
		if (!keep && data != side)
		{
			sideNext = 0;
		}

		var needed = sideNext + length + 1 + Padding;
		if (needed > side.Length)
		{
			side = new byte[Math.Max(needed * 2, 4096)];
			sideNext = 0;
		}
	}

	/// <summary>
	/// Appends one field to the side array: quotes removed and whitespace trimmed as the options
	/// say, then the byte its entry counts past.
	/// </summary>
	private void AppendField(ReadOnlySpan<byte> field, bool quoted, int index)
	{
		if (trim)
		{
			field = field.Trim(whitespace);
		}

		if (quoted && field.Length > 0 && field[0] == quote)
		{
			field = CsvDynamicRecord.Value(field, quote);
			if (Options.TrimInsideQuotes)
			{
				field = field.Trim(whitespace);
			}
		}

		field.CopyTo(side.AsSpan(sideNext));
		sideNext += field.Length + 1;
		table[first + index + 1] = sideNext;
	}
}
