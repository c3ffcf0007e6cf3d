using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.Linq.Expressions;
using System.Reflection;

namespace CsvHelper;

/// <summary>
/// A single row of dynamically read CSV data.
/// The fields are read from the returned buffer without being
/// decoded until they are accessed.
/// </summary>
/// <remarks>
/// Records share the schema's header names.
/// </remarks>
public sealed class CsvDynamicRecord : IDynamicMetaObjectProvider, IReadOnlyDictionary<string, string>
{
	private static readonly MethodInfo GetValue = typeof( CsvDynamicRecord )
		.GetMethod( nameof( GetMemberValue ), BindingFlags.Instance | BindingFlags.NonPublic )!;
	private static readonly FieldInfo SchemaField = typeof( CsvDynamicRecord )
		.GetField( nameof( schema ), BindingFlags.Instance | BindingFlags.NonPublic )!;

	private readonly CsvDynamicSchema schema;
	private readonly byte[] data;
	private readonly int[] offsets;
	private readonly int first;
	private readonly int count;

	/// <summary>
	/// The record keeps references to data and offsets instead of copying them. It reads count + 1
	/// entries, from first onward.
	/// </summary>
	internal CsvDynamicRecord( CsvDynamicSchema schema, byte[] data, int[] offsets, int first, int count )
	{
		this.schema = schema;
		this.data = data;
		this.offsets = offsets;
		this.first = first;
		this.count = count;
	}

	/// <summary>
	/// The number of fields the record has.
	/// </summary>
	public int FieldCount => count;

	/// <summary>
	/// The names of the record's fields.
	/// </summary>
	/// <remarks>
	/// When the first record is read as a header this is the header
	/// fields, otherwise it is <c>Field0</c>, <c>Field1</c>, and so on.
	/// </remarks>
	public IReadOnlyList<string> Names
	{
		get
		{
			if( schema.HasHeader )
			{
				return schema.Names;
			}

			// Without a header, a new array is built on every call.
			var names = new string[count];
			for( var i = 0; i < names.Length; i++ )
			{
				names[i] = schema.NameOf( i );
			}

			return names;
		}
	}

	/// <summary>
	/// The schema that created the record.
	/// </summary>
	internal CsvDynamicSchema Schema => schema;

	/// <summary>
	/// With a header, the count follows the header keys rather than the record's field count, so a
	/// short row still lists every key. Its absent fields are read through Missing.
	/// </summary>
	int IReadOnlyCollection<KeyValuePair<string, string>>.Count
		=> schema.HasHeader ? schema.KeyIndexes.Length : count;
	IEnumerable<string> IReadOnlyDictionary<string, string>.Keys => GetColumnNames();

	IEnumerable<string> IReadOnlyDictionary<string, string>.Values
	{
		get
		{
			foreach( var field in this )
			{
				yield return field.Value;
			}
		}
	}

	/// <summary>
	/// Gets the undecoded bytes of the field at the given index.
	/// </summary>
	/// <remarks>
	/// The span is valid only until the next read.
	/// </remarks>
	public ReadOnlySpan<byte> GetSpan( int index )
	{
		// The unsigned compare sends negative indexes to Missing as well. Missing always throws
		// for those, even when ThrowOnMissing is off.
		if( (uint)index >= (uint)count )
		{
			return Missing( index );
		}

		// Each field owns offsets[first + index] up to the next entry, and the next entry counts
		// one byte past the field, so the span drops that byte. For example, data "abc," with
		// offsets 0 and 4 gives the 3 bytes "abc". The start is masked because the same entry may
		// carry the previous field's quote flag.
		var start = offsets[first + index] & int.MaxValue;
		var end = offsets[first + index + 1];
		var ended = ( end & int.MaxValue ) - start;
		var raw = new ReadOnlySpan<byte>( data, start, ended - 1 );

		// The top bit marks a quoted field.
		return end < 0 ? Value( raw, schema.Quote ) : raw;
	}

	/// <summary>
	/// Gets the field's value, with its quotes removed and any
	/// doubled quotes folded back to one.
	/// </summary>
	public string this[int index] => schema.Value( GetSpan( index ) );

	/// <summary>
	/// Gets the field's value, with its quotes removed and any
	/// doubled quotes folded back to one.
	/// </summary>
	/// <exception cref="KeyNotFoundException">
	/// There is no field with the given name.
	/// </exception>
	public string this[string name] => this[IndexOrThrow( name )];

	/// <summary>
	/// Returns true when the record has a field with the given name.
	/// </summary>
	public bool ContainsKey( string name ) => IndexOf( name ) >= 0;

	/// <summary>
	/// Gets the field's value by name.
	/// </summary>
	public bool TryGetValue( string name, [NotNullWhen( true )] out string? value )
	{
		var index = IndexOf( name );
		if( index < 0 )
		{
			value = null;
			return false;
		}

		value = this[index];
		return true;
	}

	/// <summary>
	/// Parses the field's value as <typeparamref name="T" />.
	/// </summary>
	/// <remarks>
	/// A built-in type is parsed straight from the buffer,
	/// without allocating the string.
	/// </remarks>
	public T Parse<T>( string name ) where T : ISpanParsable<T>
	{
		var span = GetSpan( IndexOrThrow( name ) );
		return CsvValue.IsBuiltIn<T>()
			? CsvValue.Parse<T>( span, schema.Provider, schema.HideValues, schema.Booleans )
			: CsvValue.ParseDecoded<T>( span, schema.Provider, schema.HideValues );
	}

	/// <summary>
	/// Creates a dictionary of the record's header fields and values.
	/// </summary>
	/// <remarks>
	/// This builds a string for every header field, unlike enumerating
	/// the record.
	/// </remarks>
	public Dictionary<string, string> ToDictionary()
	{
		var dictionary = new Dictionary<string, string>( ( (IReadOnlyCollection<KeyValuePair<string, string>>)this ).Count );
		foreach( var field in this )
		{
			// Add throws if the enumeration yields the same name twice.
			dictionary.Add( field.Key, field.Value );
		}

		return dictionary;
	}

	/// <summary>
	/// Returns a copy of the record that borrows nothing.
	/// </summary>
	/// <remarks>
	/// Use this when several records need to be read at once,
	/// rather than for each read.
	/// </remarks>
	public CsvDynamicRecord Detach()
	{
		var first = this.offsets[this.first] & int.MaxValue;
		var last = this.offsets[this.first + count] & int.MaxValue;
		var data = new byte[Math.Max( last - first, 0 )];
		Array.Copy( this.data, first, data, 0, data.Length );

		var offsets = new int[count + 1];
		for( var i = 0; i <= count; i++ )
		{
			// Subtracting the base keeps a set top bit, because the masked part is never below the
			// base. For example, 0x80000010 minus 16 gives 0x80000000.
			offsets[i] = this.offsets[this.first + i] - first;
		}

		// The first entry is only ever read as a start. It may still hold the previous field's
		// quote flag, which this clears.
		offsets[0] &= int.MaxValue;
		return new CsvDynamicRecord( schema, data, offsets, 0, count );
	}

	/// <summary>
	/// Returns the record's fields in the form
	/// <c>Name1: value1, Name2: value2</c>.
	/// </summary>
	public override string ToString()
	{
		var builder = new System.Text.StringBuilder();
		foreach( var field in this )
		{
			if( builder.Length > 0 )
			{
				builder.Append( ", " );
			}

			builder.Append( field.Key ).Append( ": " ).Append( field.Value );
		}

		return builder.ToString();
	}

	/// <summary>
	/// Returns an enumerator over the record's fields,
	/// in the form <see cref="KeyValuePair{TKey, TValue}" />,
	/// in the order they appear in the file.
	/// </summary>
	public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
	{
		if( !schema.HasHeader )
		{
			for( var i = 0; i < count; i++ )
			{
				yield return new KeyValuePair<string, string>( schema.NameOf( i ), this[i] );
			}

			yield break;
		}

		var indexes = schema.KeyIndexes;
		for( var i = 0; i < indexes.Length; i++ )
		{
			var index = indexes[i];
			yield return new KeyValuePair<string, string>( schema.Names[index], this[index] );
		}
	}

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	private IEnumerable<string> GetColumnNames()
	{
		if( !schema.HasHeader )
		{
			for( var i = 0; i < count; i++ )
			{
				yield return schema.NameOf( i );
			}

			yield break;
		}

		var indexes = schema.KeyIndexes;
		for( var i = 0; i < indexes.Length; i++ )
		{
			var index = indexes[i];
			if( index >= count && schema.ThrowOnMissing )
			{
				// This throws, so the return below is never
				// reached for names missing from the record.
				Missing( index );
			}

			yield return schema.Names[index];
		}
	}

	DynamicMetaObject IDynamicMetaObjectProvider.GetMetaObject( Expression parameter ) => new MetaObject( parameter, this );

	internal bool TryGetSpan( string name, out ReadOnlySpan<byte> span )
	{
		var index = IndexOf( name );
		// A name the schema knows still returns true when this row is too short to hold it, and
		// the span is then empty.
		span = (uint)index < (uint)count ? GetSpan( index ) : default;
		return index >= 0;
	}

	internal ReadOnlySpan<byte> FieldSpan( string name ) => GetSpan( IndexOrThrow( name ) );

	internal bool HideValues => schema.HideValues;

	/// <summary>
	/// This returns object so the bound call matches the member binder's object result type.
	/// </summary>
	private object GetMemberValue( int index ) => this[index];

	private int IndexOf( string name )
	{
		ArgumentNullException.ThrowIfNull( name );
		var index = schema.IndexOf( name );

		// A field appended after the header is not part of the header.
		return !schema.HasHeader && index >= count ? -1 : index;
	}

	private int IndexOrThrow( string name )
	{
		var index = IndexOf( name );
		return index < 0
			? throw new KeyNotFoundException( $"The record has no column named '{name}'." )
			: index;
	}

	internal static ReadOnlySpan<byte> Value( ReadOnlySpan<byte> raw, byte quote )
	{
		// A field with no quote between its enclosing quotes needs no copy.
		var length = raw.Length;
		if( length >= 2 && raw[length - 1] == quote )
		{
			var inner = raw.Slice( 1, length - 2 );
			if( !CsvReader.ContainsByte( inner, quote ) )
			{
				return inner;
			}
		}

		var body = raw.Slice( 1 );
		var at = body.IndexOf( quote );
		if( at < 0 )
		{
			return body;
		}

		// A quote at the very end closes the field.
		if( at == body.Length - 1 )
		{
			return body.Slice( 0, at );
		}

		// The output is never longer than the body, because each doubled quote writes one byte for
		// two. For example, body a""b" gives a"b, and any bytes after the closing quote are copied
		// as they are.
		var buffer = new byte[body.Length];
		body.Slice( 0, at ).CopyTo( buffer );
		var read = at;
		var wrote = at;
		do
		{
			read++;
			if( read >= body.Length || body[read] != quote )
			{
				body.Slice( read ).CopyTo( buffer.AsSpan( wrote ) );
				wrote += body.Length - read;
				break;
			}

			buffer[wrote++] = quote;
			read++;

			while( read < body.Length && body[read] != quote )
			{
				buffer[wrote++] = body[read++];
			}
		} while( read != body.Length );

		return buffer.AsSpan( 0, wrote );
	}

	private ReadOnlySpan<byte> Missing( int index )
	{
		if( index < 0 )
		{
			throw new ArgumentOutOfRangeException( nameof( index ), index, "Field index cannot be negative." );
		}

		return schema.ThrowOnMissing
			? throw new IndexOutOfRangeException( $"The record has {count} fields; field {index} does not exist." )
			: default;
	}

	private sealed class MetaObject : DynamicMetaObject
	{
		public MetaObject( Expression expression, CsvDynamicRecord record )
			: base( expression, BindingRestrictions.Empty, record )
		{
		}

		public override DynamicMetaObject BindGetMember( GetMemberBinder binder )
		{
			var instance = (CsvDynamicRecord)Value!;
			var cast = Expression.Convert( Expression, typeof( CsvDynamicRecord ) );
			// The field index is baked in as a constant, so the binding is also tied to this
			// schema instance. A record from another schema has to rebind, since its names may map
			// to other indexes.
			var restrictions = BindingRestrictions
				.GetTypeRestriction( Expression, typeof( CsvDynamicRecord ) )
				.Merge( BindingRestrictions.GetExpressionRestriction(
					Expression.ReferenceEqual( Expression.Field( cast, SchemaField ), Expression.Constant( instance.schema ) ) ) );

			var index = instance.schema.IndexOf( binder.Name );
			if( index < 0 )
			{
				var fallback = binder.FallbackGetMember( new DynamicMetaObject( Expression, restrictions, instance ) );
				// The fallback result is given the same restrictions, so an unknown name is also
				// cached only for this schema.
				return new DynamicMetaObject( fallback.Expression, fallback.Restrictions.Merge( restrictions ) );
			}

			return new DynamicMetaObject(
				Expression.Call( cast, GetValue, Expression.Constant( index ) ),
				restrictions );
		}

		public override IEnumerable<string> GetDynamicMemberNames() => ( (CsvDynamicRecord)Value! ).GetColumnNames();
	}
}
