using System;
using System.Collections.Generic;

namespace CsvHelper;

/// <summary>
/// The arithmetic of a fixed width row. There are no separators to hunt for, so the
/// widths decide every boundary. Widths are measured in characters, counting every
/// character the same, one even when the encoding calls it fullwidth.
/// </summary>
internal static class FixedWidth
{
	// The sum of the widths. One place that rejects the bad ones, so a constructor
	// that stores the widths cannot admit a number that breaks Starts.
	public static int Validate( IReadOnlyList<int> widths, string name )
	{
		if( widths is null || widths.Count == 0 )
		{
			throw new ArgumentException( "FixedWidth mode needs the widths of the fields.", name );
		}

		// The sum is a long so that two large widths, such as int.MaxValue twice, cannot wrap to a
		// small or negative total before the check below.
		long total = 0;

		for( int i = 0; i < widths.Count; i++ )
		{
			// A zero or negative width would make Starts go flat or backwards, and a field end
			// could come before its start.
			if( widths[i] <= 0 )
			{
				throw new ArgumentException( $"Field width {i} is {widths[i]}; widths must be positive.", name );
			}

			total += widths[i];
		}

		if( total > int.MaxValue )
		{
			throw new ArgumentException( "The field widths add up to more than int.MaxValue.", name );
		}

		return (int)total;
	}

	// The cumulative widths, so field i runs from starts[i] to starts[i + 1].
	public static int[] Starts( IReadOnlyList<int> widths )
	{
		int[] starts = new int[widths.Count + 1];

		for( int i = 0; i < widths.Count; i++ )
		{
			// Widths 3, 5, 2 give starts 0, 3, 8, 10, and the last entry is the row length. A sum
			// passed by Validate cannot overflow here.
			starts[i + 1] = starts[i] + widths[i];
		}

		return starts;
	}

	/// <summary>
	/// How much of <paramref name="s"/> is ASCII. Every one of those bytes is one
	/// character, whatever comes after them, so it crosses out for free.
	/// </summary>
	public static int AsciiPrefixLength( ReadOnlySpan<byte> s )
	{
		int i = s.IndexOfAnyExceptInRange( (byte)0, (byte)127 );
		return i < 0 ? s.Length : i;
	}

	/// <summary>
	/// Bytes till <paramref name="chars"/> characters have gone by, or the end of the line.
	/// </summary>
	/// <remarks>
	/// <para>
	/// A character is a byte below 0x80, or a valid UTF-8 sequence. The continuation
	/// bytes of that sequence ride with the character and cost nothing on their own.
	/// A stray byte that opens no valid sequence counts as one character.
	/// </para>
	/// <para>
	/// That has limits. The accents of a decomposed sequence count as characters here,
	/// where Unicode calls them zero width, and a supplementary code point counts as the
	/// two characters its UTF-16 form costs.
	/// </para>
	/// </remarks>
	public static int Offset( ReadOnlySpan<byte> line, int chars )
	{
		// Every unit costs at least one byte, so a measure of chars units never spans fewer than
		// chars bytes. Once chars reaches the byte length, the whole line fits.
		if( chars >= line.Length )
		{
			// The whole line is no longer than the measure, so every byte is in.
			return line.Length;
		}

		// Only the first chars bytes can matter. If they are all ASCII they are exactly chars
		// characters, and the line may still go on past them.
		int ascii = AsciiPrefixLength( line[..chars] );

		if( ascii == chars )
		{
			// Every one of those bytes is a character, so this count of bytes is a
			// count of characters, and resting place of the walk.
			return ascii;
		}

		// The first character that is not ASCII is somewhere past those bytes, so
		// the walk starts there rather than at the start of the line.
		return Walk( line, ascii, ascii, chars );
	}

	/// <summary>
	/// The end offset of every field of a line, in one pass. Walking to a wider width
	/// does not redo the part of the line the narrower ones already walked.
	/// </summary>
	public static void Offsets( ReadOnlySpan<byte> line, ReadOnlySpan<int> chars, Span<int> offsets )
	{
		int i = 0;
		int units = 0;

		for( int f = 0; f < chars.Length; f++ )
		{
			// Each entry of chars is a running total of units from the line start, not a single
			// width, because units carries over. A target already reached returns i unchanged.
			// offsets must hold at least chars.Length entries.
			i = Walk( line, i, units, chars[f], out units );
			offsets[f] = i;
		}
	}

	/// <summary>
	/// How many UTF-16 units a UTF-8 encoded run of bytes decodes to, counting the way
	/// the walk does: a four byte sequence is two units, anything else one.
	/// </summary>
	public static int Utf16Length( ReadOnlySpan<byte> utf8 )
	{
		// A run of ASCII is as many units as it is bytes, and a line is mostly that, so
		// the sequences are the only place the count is worked out.
		int i = AsciiPrefixLength( utf8 );

		if( i == utf8.Length )
		{
			return i;
		}

		int units = i;

		while( i < utf8.Length )
		{
			if( utf8[i] < 0x80 )
			{
				i++;
				units++;
			}
			else
			{
				i += Sequence( utf8, i, out int u );
				units += u;
			}
		}

		return units;
	}

	private static int Walk( ReadOnlySpan<byte> s, int i, int units, int chars )
		=> Walk( s, i, units, chars, out _ );

	// The end of a character run, and the count of units it spent. One copy of the
	// walk, which the single field form and Offsets both run.
	private static int Walk( ReadOnlySpan<byte> s, int i, int units, int chars, out int reached )
	{
		// A four byte sequence adds two units, so the walk can stop one unit past chars when it
		// straddles the target. Offsets carries that overshoot into the next field through
		// reached.
		while( i < s.Length && units < chars )
		{
			if( s[i] < 0x80 )
			{
				i++;
				units++;
				continue;
			}

			i += Sequence( s, i, out int u );
			units += u;
		}

		reached = units;
		return i;
	}

	// The length of the UTF-8 sequence opening at s[i], and the units it decodes to.
	private static int Sequence( ReadOnlySpan<byte> s, int i, out int units )
	{
		units = 1;

		// Not a lead byte, or a sequence too short to hold one: a lone continuation,
		// or a lead cut short by the line's end. One byte counts as one character
		// either way.
		byte lead = s[i];
		int continuations;
		byte low = 0x80;
		byte high = 0xBF;

		// C0 and C1 could only open overlong two byte forms.
		if( lead < 0xC2 )
		{
			// Below C2 is a lone continuation or an overlong lead, and a byte of
			// each is one character.
			return 1;
		}

		if( lead < 0xE0 )
		{
			continuations = 1;
		}
		else if( lead < 0xF0 )
		{
			continuations = 2;

			// E0 and ED narrow the second byte: E0 would open an overlong, ED
			// would open a surrogate.
			if( lead == 0xE0 )
			{
				low = 0xA0;
			}
			else if( lead == 0xED )
			{
				high = 0x9F;
			}
		}
		else if( lead < 0xF5 )
		{
			continuations = 3;

			if( lead == 0xF0 )
			{
				// F0 below 90 would be overlong, and F4 above 8F would pass U+10FFFF.
				low = 0x90;
			}
			else if( lead == 0xF4 )
			{
				high = 0x8F;
			}
		}
		else
		{
			// F5 and above would decode past U+10FFFF.
			return 1;
		}

		for( int k = 1; k <= continuations; k++ )
		{
			if( i + k >= s.Length )
			{
				// The line ended mid sequence.
				return k;
			}

			byte b = s[i + k];

			// A byte outside the range ends the sequence after k bytes, the lead and k - 1 good
			// continuations, and still counts as one unit; the next walk step starts at the
			// rejected byte.
			if( b < low || b > high )
			{
				// The sequence ends here, and this byte starts its own.
				return k;
			}

			// The narrowing applies only to the first continuation.
			low = 0x80;
			high = 0xBF;
		}

		// A four byte sequence is a supplementary code point, which UTF-16 carries as a
		// surrogate pair, so it counts as two units.
		if( continuations == 3 )
		{
			units = 2;
		}

		return continuations + 1;
	}
}
