/*
 * Runs the record generator over small declarations and checks which diagnostic ids it reports.
 * Run compiles a snippet against the runtime's assemblies and the library, drives the generator,
 * and returns the generator's diagnostic ids. When the generator reports nothing and the language
 * version is C# 9 or later, Run also returns the compiler's CS errors from the updated
 * compilation, so an empty result means the generated code compiled as well.
 */
using System.Collections.Immutable;
using CsvHelper.Generators;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace CsvHelper.Tests;

/// <summary>
/// Each diagnostic of the generator, from a small declaration that breaks its rule.
/// </summary>
public class DiagnosticsTests
{
	/// <summary>
	/// Assert.Contains needs only the expected id among the results, so a declaration may raise
	/// other diagnostics too.
	/// </summary>
	[Theory]
	[InlineData("CSVH001", "[CsvRecord] public class A { public int X { get; set; } }")]
	[InlineData("CSVH002", "[CsvRecord] public partial class A { public System.IO.Stream S { get; set; } }")]
	[InlineData("CSVH003", "[CsvRecord] public abstract partial class A { public int X { get; set; } }")]
	[InlineData("CSVH004", "[CsvRecord] public partial class A { public A? Next { get; set; } }")]
	[InlineData("CSVH005", "[CsvRecord] public partial class A { [CsvColumn] public int X => 1; }")]
	[InlineData("CSVH006", "[CsvRecord] public partial class A { [CsvIgnore] public required int X { get; set; } }")]
	[InlineData("CSVH008", "[CsvRecord] public partial class A { [CsvColumn(Index = 0, Width = 3)] public int X { get; set; } [CsvColumn(Index = 0, Width = 2)] public int Y { get; set; } }")]
	[InlineData("CSVH009", "[CsvRecord] public partial class A { [CsvConverter(typeof(string))] public int X { get; set; } }")]
	[InlineData("CSVH010", "[CsvRecord] public partial class A { [CsvFormat(\"x\")] public bool X { get; set; } }")]
	[InlineData("CSVH011", "[CsvRecord] public partial class A { [CsvBooleanValues(\"y\", \"Y\")] public bool X { get; set; } }")]
	[InlineData("CSVH012", "public class F { public int X { get; set; } } [CsvRecordMap(typeof(F))] public partial class M { public int Nope { get; set; } }")]
	public void An_invalid_declaration_is_reported(string id, string source)
	{
		Assert.Contains(id, Run(source, LanguageVersion.Latest));
	}

	[Fact]
	public void An_old_language_version_is_reported()
	{
		// Below C# 9 the compiler errors are never appended, so only the generator's own CSVH007
		// can match.
		Assert.Contains("CSVH007", Run("[CsvRecord] public partial class A { public int X { get; set; } }", LanguageVersion.CSharp8));
	}

	[Fact]
	public void A_valid_record_gets_its_code_and_no_diagnostic()
	{
		// With the latest version, empty means no generator diagnostic and no CS error in the
		// generated code.
		Assert.Empty(Run("[CsvRecord] public partial class A { public int X { get; set; } }", LanguageVersion.Latest));
	}

	private static ImmutableArray<string> Run(string source, LanguageVersion version)
	{
		var options = new CSharpParseOptions(version);
		// The prepended using lets each snippet name the library's attributes unqualified.
		var tree = CSharpSyntaxTree.ParseText("using CsvHelper;\n" + source, options);
		// The runtime lists its platform assemblies as one string joined by the path separator;
		// the library's assembly is added for the attributes.
		var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!).Split(Path.PathSeparator)
			.Append(typeof(CsvReader).Assembly.Location)
			.Select(path => MetadataReference.CreateFromFile(path));
		var compilation = CSharpCompilation.Create("Probe", [tree], references, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, nullableContextOptions: NullableContextOptions.Enable));

		// Passing the same parse options makes the generated trees parse with the version under
		// test.
		var driver = CSharpGeneratorDriver.Create([new CsvRecordGenerator().AsSourceGenerator()], parseOptions: options);
		driver.RunGeneratorsAndUpdateCompilation(compilation, out var output, out var diagnostics);

		// A valid record's generated code must also compile.
		var errors = output.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error && d.Id.StartsWith("CS", StringComparison.Ordinal));
		return [.. diagnostics.Select(d => d.Id), .. version >= LanguageVersion.CSharp9 && diagnostics.IsEmpty ? errors.Select(e => e.ToString()) : []];
	}
}
