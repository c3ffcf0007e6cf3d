/*
 * Throws ArgumentNullException named by the caller's argument expression, or
 * ObjectDisposedException named by the instance's full type name when the condition holds, and
 * returns a fixed length limit.
 */
using System;
using System.Runtime.CompilerServices;

namespace CsvHelper
{
	internal static class PolyfillStaticExtensions
	{
		public static void ThrowIfNull( object argument, [CallerArgumentExpression( "argument" )] string paramName = null )
		{
			if( argument is null )
			{
				throw new ArgumentNullException( paramName );
			}
		}

		public static void ThrowIf( bool condition, object instance )
		{
			if( condition )
			{
				throw new ObjectDisposedException( instance.GetType().FullName );
			}
		}

		public static int MaxLength()
		{
			return 0x7FFFFFC7;
		}
	}
}
