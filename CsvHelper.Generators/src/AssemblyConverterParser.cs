/*
 * Reads the assembly-level CsvConverter attributes from the compilation, not from individual
 * files. Converters yields each usable converter once per type it converts, and Parse builds
 * diagnostics for the converters that cannot be used. Both methods walk the same attribute list
 * and share Problem, which holds the usability rules, and ConvertedTypes, which finds the T of
 * each ICsvConverter<T> a converter implements. Only Parse remembers which converter claimed each
 * type, so it alone reports a second converter for the same type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;

namespace CsvHelper.Generators
{
	// The [assembly: CsvConverter(typeof(...))] converters.  Unlike the other markers these are read from the
	// compilation rather than parsed per file, since the assembly attributes can be in any file.
	internal static class AssemblyConverterParser
	{
		private const string ConverterAttributeName = "CsvHelper.CsvConverterAttribute";
		/// <summary>
		/// The `1 suffix is the metadata form of a type with one type parameter, so this finds the
		/// open ICsvConverter&lt;T&gt; definition.
		/// </summary>
		private const string ConverterInterfaceName = "CsvHelper.ICsvConverter`1";

		/// <summary>
		/// Yields nothing if the caller could not resolve either symbol. A converter implementing
		/// ICsvConverter&lt;int&gt; and ICsvConverter&lt;string&gt; yields two pairs that share one
		/// attribute, and clashes between attributes are not filtered here.
		/// </summary>
		public static IEnumerable<(ITypeSymbol, AttributeData)> Converters(Compilation compilation, INamedTypeSymbol converterAttribute, INamedTypeSymbol converterInterface)
		{
			if (converterAttribute is null || converterInterface is null)
			{
				yield break;
			}

			foreach (var attribute in compilation.Assembly.GetAttributes())
			{
				if (!SymbolEqualityComparer.Default.Equals(attribute.AttributeClass, converterAttribute)) { continue; }
				// The first constructor argument is the typeof operand; with no arguments,
				// FirstOrDefault gives a default constant whose Value is null, so the attribute is
				// skipped.
				var converter = attribute.ConstructorArguments.FirstOrDefault().Value as INamedTypeSymbol;
				// Unusable converters are skipped without comment here because Parse reports them.
				if (converter is null || Problem(compilation, converter, converterInterface) is not null) { continue; }

				foreach (var type in ConvertedTypes(converter, converterInterface))
				{
					yield return (type, attribute);
				}
			}
		}

		/// <summary>
		/// Returns an empty array when either symbol cannot be found in the compilation. The result
		/// is an EquatableArray so the incremental pipeline can treat equal diagnostics as
		/// unchanged.
		/// </summary>
		public static EquatableArray<DiagnosticInfo> Parse(Compilation compilation, CancellationToken cancellationToken)
		{
			var converterAttribute = compilation.GetTypeByMetadataName(ConverterAttributeName);
			var converterInterface = compilation.GetTypeByMetadataName(ConverterInterfaceName);
			var diagnostics = new List<DiagnosticInfo>();
			if (converterAttribute is null || converterInterface is null)
			{
				return EquatableArray<DiagnosticInfo>.Empty;
			}

			// Maps each converted type to the first converter that claimed it, in the order
			// GetAttributes returns them.
			var converted = new Dictionary<ITypeSymbol, INamedTypeSymbol>(SymbolEqualityComparer.Default);
			foreach (var attribute in compilation.Assembly.GetAttributes())
			{
				cancellationToken.ThrowIfCancellationRequested();
				if (!SymbolEqualityComparer.Default.Equals(attribute.AttributeClass, converterAttribute)) { continue; }
				var converter = attribute.ConstructorArguments.FirstOrDefault().Value as INamedTypeSymbol;
				// Error types, such as a typeof naming a type that does not resolve, are skipped
				// rather than reported again here.
				if (converter is null || converter.TypeKind == TypeKind.Error) { continue; }

				// When the attribute has no syntax reference, null is passed on to
				// LocationInfo.From.
				var location = LocationInfo.From(attribute.ApplicationSyntaxReference?.GetSyntax(cancellationToken).GetLocation());
				var problem = Problem(compilation, converter, converterInterface);
				if (problem is null)
				{
					foreach (var type in ConvertedTypes(converter, converterInterface))
					{
						// If A already converts int and B also converts int, B gets "'A' already
						// converts 'int'". The loop stops at the first clash, though B's earlier
						// types stay registered.
						if (converted.TryGetValue(type, out var other))
						{
							problem = "'" + other.ToDisplayString() + "' already converts '" + type.ToDisplayString() + "' for the assembly";
							break;
						}
						converted.Add(type, converter);
					}
				}
				if (problem is not null)
				{
					// Arguments fill the InvalidConverter message in order, with fixed text
					// standing in when the compilation has no assembly name.
					diagnostics.Add(new DiagnosticInfo(Diagnostics.InvalidConverter, location, new EquatableArray<string>(new string[] { compilation.AssemblyName ?? "The assembly", converter.ToDisplayString(), problem })));
				}
			}

			return diagnostics.ToEquatableArray();
		}

		// The diagnostic text for a converter that cannot be used, or null for a usable one.
		private static string Problem(Compilation compilation, INamedTypeSymbol converter, INamedTypeSymbol converterInterface)
		{
			// The checks run in order and the first failure is the one reported.
			if ((converter.TypeKind != TypeKind.Class && converter.TypeKind != TypeKind.Struct) || converter.IsAbstract)
			{
				return "it must be a class or struct that is not abstract or static";
			}
			// Rejects both typeof(Conv<>) and a construction whose arguments are still type
			// parameters.
			if (converter.IsUnboundGenericType || converter.TypeArguments.Any(a => a is ITypeParameterSymbol))
			{
				return "it is an open generic type";
			}
			// The type and a zero-parameter instance constructor must both be accessible from the
			// compiling assembly.
			if (!compilation.IsSymbolAccessibleWithin(converter, compilation.Assembly) || !converter.InstanceConstructors.Any(c => c.Parameters.Length == 0 && compilation.IsSymbolAccessibleWithin(c, compilation.Assembly)))
			{
				return "it needs a public or internal parameterless constructor";
			}
			if (!ConvertedTypes(converter, converterInterface).Any())
			{
				return "it does not implement ICsvConverter<T>";
			}
			return null;
		}

		/// <summary>
		/// AllInterfaces includes inherited interfaces, and matching on OriginalDefinition accepts
		/// any construction, so ICsvConverter&lt;DateTime&gt; yields DateTime.
		/// </summary>
		private static IEnumerable<ITypeSymbol> ConvertedTypes(INamedTypeSymbol converter, INamedTypeSymbol converterInterface)
		{
			return converter.AllInterfaces
				.Where(i => SymbolEqualityComparer.Default.Equals(i.OriginalDefinition, converterInterface))
				.Select(i => i.TypeArguments[0]);
		}
	}
}
