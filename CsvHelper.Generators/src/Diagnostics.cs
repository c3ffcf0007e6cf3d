/*
 * Holds the descriptors for every diagnostic the generator reports, all in one category and
 * enabled by default. Their ids run from CSVH001 to CSVH012, and users suppress them by these ids,
 * so changing one changes what their suppressions match. The numbered placeholders are filled from
 * the argument strings a DiagnosticInfo carries, in order. CSVH005 and CSVH010 are warnings, which
 * leave the build going; every other descriptor is an error.
 */
using Microsoft.CodeAnalysis;

namespace CsvHelper.Generators
{
	internal static class Diagnostics
	{
		private const string Category = "CsvHelper";

		/// <summary>
		/// Takes one argument, the record type's name.
		/// </summary>
		public static readonly DiagnosticDescriptor NotPartial = new DiagnosticDescriptor(
			"CSVH001",
			"CSV record types must be partial",
			"'{0}' must be partial, and so must every type that contains it, for its [CsvRecord] code to be generated",
			Category,
			DiagnosticSeverity.Error,
			isEnabledByDefault: true);

		/// <summary>
		/// The third argument is free text appended after the semicolon.
		/// </summary>
		public static readonly DiagnosticDescriptor UnsupportedMemberType = new DiagnosticDescriptor(
			"CSVH002",
			"Unsupported CSV member type",
			"'{0}' has type '{1}', which cannot be read from a CSV field; {2}",
			Category,
			DiagnosticSeverity.Error,
			isEnabledByDefault: true);

		public static readonly DiagnosticDescriptor NoConstructor = new DiagnosticDescriptor(
			"CSVH003",
			"No constructor for CSV records",
			"Cannot create '{0}' records: {1}",
			Category,
			DiagnosticSeverity.Error,
			isEnabledByDefault: true);

		public static readonly DiagnosticDescriptor UnsupportedRecordType = new DiagnosticDescriptor(
			"CSVH004",
			"Unsupported CSV record type",
			"'{0}' cannot be a [CsvRecord] type: {1}",
			Category,
			DiagnosticSeverity.Error,
			isEnabledByDefault: true);

		/// <summary>
		/// Only a warning, because the member is simply left unread.
		/// </summary>
		public static readonly DiagnosticDescriptor NotSettable = new DiagnosticDescriptor(
			"CSVH005",
			"CSV column member cannot be set",
			"'{0}' has [CsvColumn] but cannot be set and is not a constructor parameter, so it is not read",
			Category,
			DiagnosticSeverity.Warning,
			isEnabledByDefault: true);

		public static readonly DiagnosticDescriptor RequiredIgnored = new DiagnosticDescriptor(
			"CSVH006",
			"Required member cannot be ignored",
			"'{0}' is required, so it cannot have [CsvIgnore]",
			Category,
			DiagnosticSeverity.Error,
			isEnabledByDefault: true);

		public static readonly DiagnosticDescriptor LanguageVersionTooLow = new DiagnosticDescriptor(
			"CSVH007",
			"C# 9 or later needed",
			"The code generated for [CsvRecord] or [CsvConverter] type '{0}' needs C# 9 or later (LangVersion)",
			Category,
			DiagnosticSeverity.Error,
			isEnabledByDefault: true);

		public static readonly DiagnosticDescriptor InvalidFixedWidthLayout = new DiagnosticDescriptor(
			"CSVH008",
			"Invalid fixed-width layout",
			"The fixed-width layout of '{0}' is not valid: {1}",
			Category,
			DiagnosticSeverity.Error,
			isEnabledByDefault: true);

		/// <summary>
		/// AssemblyConverterParser fills this with the assembly name, the converter and the problem
		/// text.
		/// </summary>
		public static readonly DiagnosticDescriptor InvalidConverter = new DiagnosticDescriptor(
			"CSVH009",
			"Invalid CSV converter",
			"'{0}' cannot use the converter '{1}': {2}",
			Category,
			DiagnosticSeverity.Error,
			isEnabledByDefault: true);

		/// <summary>
		/// The second argument names the attribute and the third says why it does not apply.
		/// </summary>
		public static readonly DiagnosticDescriptor AttributeDoesNotApply = new DiagnosticDescriptor(
			"CSVH010",
			"CSV attribute does not apply",
			"'{0}' has {1}, which does not apply: {2}",
			Category,
			DiagnosticSeverity.Warning,
			isEnabledByDefault: true);

		public static readonly DiagnosticDescriptor InvalidAttributeArgument = new DiagnosticDescriptor(
			"CSVH011",
			"Invalid CSV attribute argument",
			"'{0}' has {1} with an invalid argument: {2}",
			Category,
			DiagnosticSeverity.Error,
			isEnabledByDefault: true);

		/// <summary>
		/// The arguments are the map type, the mapped type and the reason.
		/// </summary>
		public static readonly DiagnosticDescriptor InvalidRecordMap = new DiagnosticDescriptor(
			"CSVH012",
			"Invalid CSV record map",
			"'{0}' cannot map '{1}': {2}",
			Category,
			DiagnosticSeverity.Error,
			isEnabledByDefault: true);
	}
}
