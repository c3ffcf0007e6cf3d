using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;

namespace CsvHelper.Generators
{
	/// <summary>
	/// A container for the default <see cref="Location"/> instance for a diagnostic.
	/// </summary>
	/// <param name="FilePath">The optional source file path for the location.</param>
	/// <param name="Span">The span of the original diagnostic location.</param>
	/// <param name="LineSpan">The line position span for the diagnostic.</param>
	internal sealed record LocationInfo(
		string? FilePath,
		TextSpan Span,
		LinePositionSpan LineSpan)
	{
		/// <summary>
		/// Creates a new <see cref="LocationInfo"/> instance from a given <see cref="Location"/> value.
		/// </summary>
		/// <param name="location">The input <see cref="Location"/> value.</param>
		/// <returns>A <see cref="LocationInfo"/> instance with data from <paramref name="location"/>.</returns>
		public static LocationInfo? From(Location? location)
		{
			// Metadata and absent locations have no source tree or file span, so they yield null
			// instead of a position.
			if (location is not { IsInSource: true })
			{
				return null;
			}

			// The file path and line span are read once here, so the record keeps no reference to
			// the syntax tree.
			return new(location.SourceTree!.FilePath, location.SourceSpan, location.GetLineSpan().Span);
		}

		/// <summary>
		/// Converts the current <see cref="LocationInfo"/> instance to a <see cref="Location"/> value.
		/// </summary>
		/// <returns>The resulting <see cref="Location"/> value.</returns>
		public Location ToLocation()
		{
			// Rebuilds an external file location from the stored path and spans; the live syntax
			// tree is not consulted.
			return Location.Create(FilePath!, Span, LineSpan);
		}
	}
}
