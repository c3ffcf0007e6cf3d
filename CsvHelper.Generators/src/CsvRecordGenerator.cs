/*
 * Wires the incremental generator: three attribute pipelines parse record, map and converter
 * types, and compilation-wide values supply the projection flag, assembly converter diagnostics
 * and whether a module initializer attribute exists. Each record and map model is paired with the
 * projection flag; it reports its diagnostics and, when free of errors, emits its own file.
 * Converter models only report diagnostics and supply registrations. Registrations from all three
 * pipelines are gathered into one sorted registrations file.
 */
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CsvHelper.Generators
{
	[Generator(LanguageNames.CSharp)]
	public sealed class CsvRecordGenerator : IIncrementalGenerator
	{
		/// <summary>
		/// Names the record step so it can be found among the generator driver's tracked steps.
		/// </summary>
		public const string TrackingName = "CsvRecordModels";
		private const string ModuleInitializer = "System.Runtime.CompilerServices.ModuleInitializerAttribute";
		private const string ProjectionsAttribute = "CsvHelper.CsvRecordProjectionsAttribute";

		public void Initialize(IncrementalGeneratorInitializationContext context)
		{
			var records = context.SyntaxProvider
				.ForAttributeWithMetadataName("CsvHelper.CsvRecordAttribute", (node, _) => node is TypeDeclarationSyntax, (syntaxContext, cancellationToken) => RecordParser.Parse(syntaxContext, cancellationToken))
				.WithTrackingName(TrackingName);
			var maps = context.SyntaxProvider
				.ForAttributeWithMetadataName("CsvHelper.CsvRecordMapAttribute", (node, _) => node is TypeDeclarationSyntax, (syntaxContext, cancellationToken) => RecordParser.ParseMap(syntaxContext, cancellationToken));

			// Projection members are only emitted when the assembly references CsvHelper.Linq or is marked with
			// [assembly: CsvRecordProjections].
			var projections = context.CompilationProvider
				.Select((c, _) => Projections(c));

			// Combine pairs every model with the one compilation-wide flag, so a change in the
			// flag reruns the output for every record.
			var projectable = records.Combine(projections);
			var csvMaps = maps.Combine(projections);
			context.RegisterSourceOutput(projectable, (context, input) => Generate(context, input.Left, input.Right));
			context.RegisterSourceOutput(csvMaps, (context, input) => Generate(context, input.Left, input.Right));

			// Types marked with [CsvConverter] are parsed per file; the [assembly: CsvConverter(typeof(...))]
			// attributes are read from the compilation and only checked here.
			var converters = context.SyntaxProvider
				.ForAttributeWithMetadataName("CsvHelper.CsvConverterAttribute", (node, _) => node is TypeDeclarationSyntax, (syntaxContext, cancellationToken) => MapperParser.Parse(syntaxContext, cancellationToken));
			// Converter types get no source file of their own here, only their diagnostics.
			context.RegisterSourceOutput(converters, (context, model) =>
			{
				foreach (var diagnostic in model.Diagnostics)
				{
					context.ReportDiagnostic(diagnostic.ToDiagnostic());
				}
			});
			// Runs for each new compilation, but equal diagnostic arrays keep the output step from
			// rerunning.
			var assemblyConverters = context.CompilationProvider
				.Select((c, cancellationToken) => AssemblyConverterParser.Parse(c, cancellationToken));
			context.RegisterSourceOutput(assemblyConverters, (context, diagnostics) =>
			{
				foreach (var diagnostic in diagnostics)
				{
					context.ReportDiagnostic(diagnostic.ToDiagnostic());
				}
			});

			// The registrations of [CsvRecord] records, [CsvRecordMap] maps and converter mappers are collected and
			// emitted together in one file for the assembly.
			var registrations = projectable
				.Where(m => !m.Left.HasErrors)
				.Select((m, _) => Registration(m.Left, m.Right, false))
				.Collect();
			var mapRegistrations = csvMaps
				.Where(m => !m.Left.HasErrors)
				.Select((m, _) => Registration(m.Left, m.Right, true))
				.Collect();
			// Only converter models that carry a Registration take part.
			var converterRegistrations = converters
				.Where(m => m.Registration is not null)
				.Select((m, _) => m.Registration)
				.Collect();
			// True when the compilation lacks ModuleInitializerAttribute; the emitter is told so
			// through this flag.
			var noModuleInitializer = context.CompilationProvider
				.Select((c, _) => c.GetTypeByMetadataName(ModuleInitializer) is null);
			context.RegisterSourceOutput(registrations.Combine(mapRegistrations).Combine(converterRegistrations).Combine(noModuleInitializer), (context, input) =>
			{
				// The tuple shape follows the nesting of the Combine calls above.
				var ((records, maps), converters) = input.Left;
				var noModuleInitializer = input.Right;
				// No registrations file is added when there is nothing to register.
				if (records.IsEmpty && maps.IsEmpty && converters.IsEmpty)
				{
					return;
				}
				// Ordinal sorting makes the file independent of collection order; a record sorts
				// before a map of the same type because its null MapHost compares as empty.
				var all = records.Concat(maps).Concat(converters).OrderBy(r => r.FullName, System.StringComparer.Ordinal).ThenBy(r => r.MapHost ?? "", System.StringComparer.Ordinal);
				context.AddSource("CsvRecordRegistrations.g.cs", RecordEmitter.EmitRegistrations(all, noModuleInitializer));
			});
		}

		/// <summary>
		/// Diagnostics are always reported, but a model with errors adds no source.
		/// </summary>
		private static void Generate(SourceProductionContext context, RecordModel model, bool projections)
		{
			foreach (var diagnostic in model.Diagnostics)
			{
				context.ReportDiagnostic(diagnostic.ToDiagnostic());
			}
			if (!model.HasErrors)
			{
				context.AddSource(model.HintName, RecordEmitter.Emit(model, projections));
			}
		}

		/// <summary>
		/// Method names are built from the host, so host Ns.Person gives Ns.Person.CreateCsvMapper
		/// and Ns.Person.CreateCsvWriter; options, projection and map hosts are set only when their
		/// condition holds.
		/// </summary>
		private static RegistrationModel Registration(RecordModel model, bool projections, bool map)
		{
			return new RegistrationModel(
				model.FullName,
				model.HostFullName + ".CreateCsvMapper",
				model.FieldWidths,
				model.HostFullName + ".CreateCsvWriter",
				model.Options is null ? null : model.HostFullName,
				projections ? model.HostFullName : null,
				map ? model.HostFullName : null);
		}

		/// <summary>
		/// A reference to CsvHelper.Linq is enough; otherwise the assembly attributes are matched
		/// by display string.
		/// </summary>
		private static bool Projections(Compilation compilation)
		{
			if (compilation.ReferencedAssemblyNames.Any(a => a.Name == "CsvHelper.Linq"))
			{
				return true;
			}
			return compilation.Assembly.GetAttributes().Any(a => a.AttributeClass?.ToDisplayString() == ProjectionsAttribute);
		}
	}
}
