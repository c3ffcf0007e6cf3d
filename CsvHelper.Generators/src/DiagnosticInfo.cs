using Microsoft.CodeAnalysis;

namespace CsvHelper.Generators
{
	/// <summary>
	/// A container for a DiagnosticDescriptor, and the data needed to report it.
	/// </summary>
	/// <param name="Descriptor">The diagnostic descriptor.</param>
	/// <param name="Location">The original location for the diagnostic, if it was available.</param>
	/// <param name="Arguments">The default formatting arguments for the diagnostic message.</param>
	internal sealed record DiagnosticInfo(
		DiagnosticDescriptor Descriptor,
		LocationInfo? Location,
		EquatableArray<string> Arguments)
	{
		/// <summary>
		/// Creates a new <see cref="Diagnostic"/> value wrapping the current value.
		/// </summary>
		/// <returns>The resulting <see cref="Diagnostic"/>.</returns>
		public Diagnostic ToDiagnostic()
		{
			// Diagnostic.Create takes object?[], so the string arguments are copied into a new
			// array; an empty Arguments gives an empty array and an unformatted message.
			object?[] args = [.. Arguments];

			// A null Location reports the diagnostic with no source position.
			return Diagnostic.Create(Descriptor, Location?.ToLocation(), args);
		}
	}
}
