/*
 * Wraps a value array so callers can search spans with IndexOfAny; Create copies the input span
 * into a new array.
 */
namespace System.Buffers
{
	internal static class SearchValues
	{
		public static SearchValues<byte> Create( ReadOnlySpan<byte> values )
		{
			return new SearchValues<byte>( values.ToArray() );
		}
	}

	internal sealed class SearchValues<T> where T : IEquatable<T>
	{
		public readonly T[] Values;

		public SearchValues( T[] values )
		{
			Values = values;
		}
	}
}
