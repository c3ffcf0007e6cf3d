/*
 * Supplies extension methods with span, memory and try-pattern signatures by forwarding to older
 * check-then-act, array and pointer calls. The span encoding helpers pin the first element through
 * MemoryMarshal.GetReference and hand a pointer and length to Encoding. The async read and write
 * helpers unwrap memory into its backing array segment and call the array overloads, so memory
 * without an array throws. The dispose helpers run synchronously and return an already completed
 * ValueTask.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CsvHelper
{
	internal static class PolyfillExtensions
	{
		/// <summary>
		/// Looks the key up, then adds it, so this takes two lookups; an existing key keeps its old
		/// value and the call returns false.
		/// </summary>
		public static bool TryAdd<TKey, TValue>( this Dictionary<TKey, TValue> dictionary, TKey key, TValue value )
		{
			if( dictionary.ContainsKey( key ) )
			{
				return false;
			}

			dictionary.Add( key, value );
			return true;
		}

		/// <summary>
		/// An empty stack gives default(T) and false instead of the exception that Pop throws.
		/// </summary>
		public static bool TryPop<T>( this Stack<T> stack, out T result )
		{
			if( stack.Count == 0 )
			{
				result = default;
				return false;
			}

			result = stack.Pop();
			return true;
		}

		public static bool Contains( this string text, char value )
		{
			return text.IndexOf( value ) >= 0;
		}

		public static bool Contains( this ReadOnlySpan<byte> span, byte value )
		{
			return span.IndexOf( value ) >= 0;
		}

		public static int Count( this Span<byte> span, byte value )
		{
			int count = 0;
			foreach( byte item in span )
			{
				if( item == value )
				{
					count++;
				}
			}
			return count;
		}

		/// <summary>
		/// Both loops stop once end meets start, so input made only of trim bytes gives an empty
		/// slice. For "  ab " trimmed of spaces, start becomes 2 and end becomes 4, giving "ab".
		/// </summary>
		public static ReadOnlySpan<byte> Trim( this ReadOnlySpan<byte> span, ReadOnlySpan<byte> trimElements )
		{
			int start = 0;
			int end = span.Length;

			while( start < end && trimElements.IndexOf( span[ start ] ) >= 0 )
			{
				start++;
			}

			while( end > start && trimElements.IndexOf( span[ end - 1 ] ) >= 0 )
			{
				end--;
			}

			return span.Slice( start, end - start );
		}

		public static bool ContainsAny(
			this Span<byte> span,
			System.Buffers.SearchValues<byte> values )
		{
			// Only the stored array is used, so the values act as a plain set for IndexOfAny.
			return span.IndexOfAny( values.Values ) >= 0;
		}

		public static bool ContainsAny(
			this ReadOnlySpan<byte> span,
			System.Buffers.SearchValues<byte> values )
		{
			return span.IndexOfAny( values.Values ) >= 0;
		}

		public static unsafe string GetString( this Encoding encoding, ReadOnlySpan<byte> bytes )
		{
			// Returns before pinning, so the pointer overload is never handed an empty buffer.
			if( bytes.IsEmpty )
			{
				return string.Empty;
			}

			fixed( byte* bytesPointer = &MemoryMarshal.GetReference( bytes ) )
			{
				return encoding.GetString( bytesPointer, bytes.Length );
			}
		}

		/// <summary>
		/// Returns the number of chars written; chars must hold the whole decoded result, or the
		/// pointer overload throws.
		/// </summary>
		public static unsafe int GetChars( this Encoding encoding, ReadOnlySpan<byte> bytes, Span<char> chars )
		{
			if( bytes.IsEmpty )
			{
				return 0;
			}

			fixed( byte* bytesPointer = &MemoryMarshal.GetReference( bytes ) )
			fixed( char* charsPointer = &MemoryMarshal.GetReference( chars ) )
			{
				return encoding.GetChars( bytesPointer, bytes.Length, charsPointer, chars.Length );
			}
		}

		public static ValueTask<int> ReadAsync(
			this Stream stream,
			Memory<byte> buffer,
			CancellationToken cancellationToken = default( CancellationToken ) )
		{
			var array = ArrayOf<byte>( buffer );
			return new ValueTask<int>( stream.ReadAsync( array.Array, array.Offset, array.Count, cancellationToken ) );
		}

		public static ValueTask WriteAsync(
			this Stream stream,
			ReadOnlyMemory<byte> buffer,
			CancellationToken cancellationToken = default( CancellationToken ) )
		{
			var array = ArrayOf( buffer );
			return new ValueTask( stream.WriteAsync( array.Array, array.Offset, array.Count, cancellationToken ) );
		}

		public static ValueTask<int> ReadAsync(
			this TextReader reader,
			Memory<char> buffer,
			CancellationToken cancellationToken = default( CancellationToken ) )
		{
			// The array overload takes no token, so cancellation is checked only before the read
			// starts.
			cancellationToken.ThrowIfCancellationRequested();
			var array = ArrayOf<char>( buffer );
			return new ValueTask<int>( reader.ReadAsync( array.Array, array.Offset, array.Count ) );
		}

		public static ValueTask WriteAsync(
			this TextWriter writer,
			ReadOnlyMemory<char> buffer,
			CancellationToken cancellationToken = default( CancellationToken ) )
		{
			cancellationToken.ThrowIfCancellationRequested();
			var array = ArrayOf( buffer );
			return new ValueTask( writer.WriteAsync( array.Array, array.Offset, array.Count ) );
		}

		public static Task FlushAsync( this TextWriter writer, CancellationToken cancellationToken )
		{
			cancellationToken.ThrowIfCancellationRequested();
			return writer.FlushAsync();
		}

		/// <summary>
		/// Memory&lt;T&gt; arguments convert implicitly to ReadOnlyMemory&lt;T&gt;. The segment
		/// keeps the slice position: memory over elements 10 to 19 of an array gives Offset 10 and
		/// Count 10.
		/// </summary>
		private static ArraySegment<T> ArrayOf<T>( ReadOnlyMemory<T> memory )
		{
			if( !MemoryMarshal.TryGetArray( memory, out ArraySegment<T> segment ) )
			{
				throw new NotSupportedException( "Only array backed memory is supported." );
			}

			return segment;
		}

		public static ValueTask DisposeAsync( this Stream stream )
		{
			stream.Dispose();
			return default;
		}

		public static ValueTask DisposeAsync( this TextWriter writer )
		{
			writer.Dispose();
			return default;
		}
	}
}
