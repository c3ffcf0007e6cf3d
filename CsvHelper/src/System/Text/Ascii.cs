/*
 * Forwards ASCII narrowing from UTF-16 and case-insensitive ASCII byte comparison to
 * CsvHelper.Portable, returning its status and results unchanged.
 */
using System.Buffers;

namespace System.Text
{
	internal static class Ascii
	{
		public static OperationStatus FromUtf16( ReadOnlySpan<char> source, Span<byte> destination, out int bytesWritten )
		{
			return CsvHelper.Portable.NarrowAscii( source, destination, out bytesWritten );
		}

		public static bool EqualsIgnoreCase( ReadOnlySpan<byte> left, ReadOnlySpan<byte> right )
		{
			return CsvHelper.Portable.AsciiEqualsIgnoreCase( left, right );
		}
	}
}
