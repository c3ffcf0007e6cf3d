using System;
using System.Runtime.CompilerServices;

namespace CsvHelper
{
	internal static class MemoryMarshal
	{
		/// <summary>
		/// Returns a reference to element 0, or for an empty array a reference taken from its empty
		/// span, so callers never index an empty array.
		/// </summary>
		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static ref T GetArrayDataReference<T>( T[ ] array )
		{
			// Before .NET 7, GetReference for arrays would return a null reference if the array didn't have any elements.
			// Newer versions return a reference to where the element would have been.
			return ref array.Length == 0
				? ref System.Runtime.InteropServices.MemoryMarshal.GetReference( array.AsSpan() )
				: ref array[ 0 ];
		}

		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static ref T GetReference<T>( Span<T> span )
		{
			return ref System.Runtime.InteropServices.MemoryMarshal.GetReference( span );
		}

		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static ref T GetReference<T>( ReadOnlySpan<T> span )
		{
			return ref System.Runtime.InteropServices.MemoryMarshal.GetReference( span );
		}

		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static ReadOnlySpan<T> CreateReadOnlySpan<T>( ref T reference, int length )
		{
			return System.Runtime.InteropServices.MemoryMarshal.CreateReadOnlySpan( ref reference, length );
		}

		/// <summary>
		/// Succeeds only when the memory wraps an array; the segment then carries that array's
		/// offset and count.
		/// </summary>
		public static bool TryGetArray<T>( ReadOnlyMemory<T> memory, out ArraySegment<T> segment )
		{
			return System.Runtime.InteropServices.MemoryMarshal.TryGetArray( memory, out segment );
		}
	}
}
