using System.Runtime.CompilerServices;
using System.Text;

namespace CsvHelper;

/// <summary>
/// Converts a field's UTF-8 bytes into a value: the built-in types straight from the bytes, any
/// other <see cref="ISpanParsable{TSelf}"/> through its characters.
/// </summary>
internal static class CsvValue
{
	/// <summary>
	/// True for the types that <see cref="CsvParse"/> converts from UTF-8 itself.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static bool IsBuiltIn<T>() =>
		typeof(T) == typeof(int) || typeof(T) == typeof(long) || typeof(T) == typeof(double) ||
		typeof(T) == typeof(float) || typeof(T) == typeof(decimal) || typeof(T) == typeof(bool) ||
		typeof(T) == typeof(DateTime) || typeof(T) == typeof(DateTimeOffset) || typeof(T) == typeof(Guid);

	/// <summary>
	/// Converts a built-in type; <see cref="IsBuiltIn{T}"/> must be true for <typeparamref name="T"/>.
	/// </summary>
	public static T Parse<T>(ReadOnlySpan<byte> s, IFormatProvider provider, bool hide, CsvBooleanText booleans)
	{
		// Each branch is a constant per instantiation, so the JIT keeps only the one that applies.
		if (typeof(T) == typeof(int)) return As<int, T>(CsvParse.Int32(s, provider, hide));
		if (typeof(T) == typeof(long)) return As<long, T>(CsvParse.Int64(s, provider, hide));
		if (typeof(T) == typeof(double)) return As<double, T>(CsvParse.Double(s, provider, hide));
		if (typeof(T) == typeof(float)) return As<float, T>(CsvParse.Single(s, provider, hide));
		if (typeof(T) == typeof(decimal)) return As<decimal, T>(CsvParse.Decimal(s, provider, hide));
		if (typeof(T) == typeof(bool)) return As<bool, T>(booleans.Parse(s, hide));
		if (typeof(T) == typeof(DateTime)) return As<DateTime, T>(CsvParse.DateTime(s, provider, hide));
		if (typeof(T) == typeof(DateTimeOffset)) return As<DateTimeOffset, T>(CsvParse.DateTimeOffset(s, provider, hide));
		if (typeof(T) == typeof(Guid)) return As<Guid, T>(CsvParse.Guid(s, hide));

		throw new NotSupportedException($"{typeof(T)} is not converted from UTF-8 by CsvParse.");
	}

	/// <summary>
	/// Tries a built-in type; <see cref="IsBuiltIn{T}"/> must be true for <typeparamref name="T"/>.
	/// </summary>
	public static bool TryParse<T>(ReadOnlySpan<byte> s, IFormatProvider provider, CsvBooleanText booleans, out T value)
	{
		if (typeof(T) == typeof(int)) return Result(CsvParse.TryInt32(s, provider, out var i), i, out value);
		if (typeof(T) == typeof(long)) return Result(CsvParse.TryInt64(s, provider, out var l), l, out value);
		if (typeof(T) == typeof(double)) return Result(CsvParse.TryDouble(s, provider, out var d), d, out value);
		if (typeof(T) == typeof(float)) return Result(CsvParse.TrySingle(s, provider, out var f), f, out value);
		if (typeof(T) == typeof(decimal)) return Result(CsvParse.TryDecimal(s, provider, out var m), m, out value);
		if (typeof(T) == typeof(bool)) return Result(booleans.TryParse(s, out var b), b, out value);

		// The date and Guid forms have no try form in CsvParse; their exception is the miss.
		try
		{
			value = Parse<T>(s, provider, true, booleans);
			return true;
		}
		catch (FormatException)
		{
			value = default!;
			return false;
		}
	}

	/// <summary>
	/// Decodes the field to characters and calls <typeparamref name="T"/>'s own parse.
	/// </summary>
	public static T ParseDecoded<T>(ReadOnlySpan<byte> s, IFormatProvider provider, bool hide)
		where T : ISpanParsable<T>
	{
		var chars = Decode(s, out var rented);

		try
		{
			return T.Parse(chars, provider);
		}
		catch (Exception e) when (hide && e is FormatException or OverflowException)
		{
			throw CsvParse.Hidden(e, typeof(T).Name);
		}
		finally
		{
			System.Buffers.ArrayPool<char>.Shared.Return(rented);
		}
	}

	/// <summary>
	/// The try form of <see cref="ParseDecoded{T}"/>.
	/// </summary>
	public static bool TryParseDecoded<T>(ReadOnlySpan<byte> s, IFormatProvider provider, out T value)
		where T : ISpanParsable<T>
	{
		var chars = Decode(s, out var rented);

		try
		{
			return T.TryParse(chars, provider, out value!);
		}
		finally
		{
			System.Buffers.ArrayPool<char>.Shared.Return(rented);
		}
	}

	private static ReadOnlySpan<char> Decode(ReadOnlySpan<byte> s, out char[] rented)
	{
		// A UTF-8 field never decodes to more characters than it has bytes.
		rented = System.Buffers.ArrayPool<char>.Shared.Rent(Math.Max(s.Length, 1));
		return rented.AsSpan(0, Encoding.UTF8.GetChars(s, rented));
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static bool Result<TFrom, T>(bool ok, TFrom parsed, out T value)
	{
		value = As<TFrom, T>(parsed);
		return ok;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static T As<TFrom, T>(TFrom value) => Unsafe.As<TFrom, T>(ref value);
}
