/*
 * Validates a type that carries a converter attribute and, if it qualifies, builds a MapperModel
 * with the registration text that source generation uses. Parse runs the checks on the type and
 * then on its converter in a fixed order, and returns at the first failure with a single
 * diagnostic. DerivesFrom and Is do the symbol comparisons for those checks. Types with
 * CsvRecordAttribute, and attributes with no resolvable converter, give an empty model with no
 * diagnostics.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CsvHelper.Generators;

static class MapperParser
{
	public static MapperModel Parse( GeneratorAttributeSyntaxContext context, CancellationToken cancellationToken )
	{
		var compilation = context.SemanticModel.Compilation;
		var type = (INamedTypeSymbol)context.TargetSymbol;
		var declaration = (TypeDeclarationSyntax)context.TargetNode;
		var attribute = context.Attributes[0];

		// Diagnostics point at the attribute's syntax when a reference exists, otherwise at the
		// type's identifier.
		var location = attribute.ApplicationSyntaxReference?.GetSyntax( cancellationToken ).GetLocation() ?? declaration.Identifier.GetLocation();
		var diagnostics = new List<DiagnosticInfo>();

		// Appends to the shared list and returns a model with no registration; each caller returns
		// straight away, so the list ends up holding one entry.
		MapperModel ReportError( DiagnosticDescriptor descriptor, params string[] arguments )
		{
			diagnostics.Add( new DiagnosticInfo( descriptor, LocationInfo.From( location ), new EquatableArray<string>( arguments ) ) );
			return new MapperModel( null, EquatableArray.ToEquatableArray( diagnostics ) );
		}

		var recordAttribute = compilation.GetTypeByMetadataName( "CsvHelper.CsvRecordAttribute" );

		// Types marked with [CsvRecord] are not handled here.
		if( type.GetAttributes().Any( a => SymbolEqualityComparer.Default.Equals( a.AttributeClass, recordAttribute ) ) )
			return new MapperModel( null, EquatableArray<DiagnosticInfo>.Empty );

		// C# 9 or newer is required.
		if( ( (Microsoft.CodeAnalysis.CSharp.CSharpParseOptions)declaration.SyntaxTree.Options ).LanguageVersion < Microsoft.CodeAnalysis.CSharp.LanguageVersion.CSharp9 )
			return ReportError( Diagnostics.LanguageVersionTooLow, type.Name );

		if( type.IsRefLikeType )
			return ReportError( Diagnostics.UnsupportedRecordType, type.Name, "ref structs cannot be type arguments" );

		if( type.IsStatic )
			return ReportError( Diagnostics.UnsupportedRecordType, type.Name, "static types cannot be type arguments" );

		// Walks outward through every containing type, so a public class nested inside a private
		// class, or inside a generic class, is rejected.
		for( INamedTypeSymbol? containingType = type; containingType != null; containingType = containingType.ContainingType )
		{
			if( containingType.IsGenericType )
				return ReportError( Diagnostics.UnsupportedRecordType, type.Name, "generic types and types nested in them are not supported" );

			var accessibility = containingType.DeclaredAccessibility;

			// The type (and every type containing it) has to be accessible from the whole assembly.
			if( accessibility != Accessibility.Public && accessibility != Accessibility.Internal && accessibility != Accessibility.ProtectedOrInternal )
				return ReportError( Diagnostics.UnsupportedRecordType, type.Name, "the type must be accessible from its whole assembly (public or internal)" );
		}

		// No converter (or one that could not be resolved): nothing is generated.
		if( attribute.ConstructorArguments.FirstOrDefault().Value is not INamedTypeSymbol converter || converter.TypeKind == TypeKind.Error )
			return new MapperModel( null, EquatableArray<DiagnosticInfo>.Empty );

		// A type can have only one type-level converter.
		if( context.Attributes.Length > 1 )
			return ReportError( Diagnostics.InvalidConverter, type.Name, converter.ToDisplayString(), "a type can have only one [CsvConverter]" );

		// Either lookup can be null when these types cannot be resolved; Is then compares as
		// false, so no constructor matches and DerivesFrom fails.
		var mapperBase = compilation.GetTypeByMetadataName( "CsvHelper.CsvRecordMapper`1" );
		var reader = compilation.GetTypeByMetadataName( "CsvHelper.CsvReader" );

		// Only constructors that the compiling assembly can reach are candidates, which matches
		// the accessibility that the generated code needs.
		var constructors = converter.InstanceConstructors.Where( c => compilation.IsSymbolAccessibleWithin( c, compilation.Assembly, null ) ).ToList();
		var primaryConstructor = constructors.FirstOrDefault( c =>
			c.Parameters.Length == 2 &&
			Is( c.Parameters[0].Type, reader ) &&
			c.Parameters[1].Type.SpecialType == SpecialType.System_String );
		var parameterlessConstructor = constructors.FirstOrDefault( c => c.Parameters.Length == 1 && Is( c.Parameters[0].Type, reader ) );

		string? converterProblem = null;

		// The checks are tried in this order and only the first problem found is reported, so an
		// abstract, wrongly based converter reports only that it is abstract.
		if( converter.IsAbstract )
			converterProblem = "it is abstract";
		else if( converter.IsUnboundGenericType || converter.TypeArguments.Any( a => a is ITypeParameterSymbol ) )
			converterProblem = "it is an open generic type";
		else if( !DerivesFrom( converter, mapperBase, type ) )
			converterProblem = "a type-level converter must derive from CsvRecordMapper<" + type.ToDisplayString() + ">";
		else if( !compilation.IsSymbolAccessibleWithin( converter, compilation.Assembly ) )
			converterProblem = "it must be accessible from its whole assembly (public or internal)";
		else if( primaryConstructor == null && parameterlessConstructor == null )
			converterProblem = "it needs a public or internal constructor that takes a CsvReader, or a CsvReader and a string (the column prefix)";

		if( converterProblem != null )
			return ReportError( Diagnostics.InvalidConverter, type.Name, converter.ToDisplayString(), converterProblem );

		// When both constructor shapes exist, the (CsvReader, string) one wins and the column
		// prefix is passed through. The fully qualified name keeps the generated code independent
		// of using directives.
		var createExpression = primaryConstructor != null
			? "static (reader, columnPrefix) => new " + converter.ToDisplayString( SymbolDisplayFormat.FullyQualifiedFormat ) + "(reader, columnPrefix)"
			: "static reader => new " + converter.ToDisplayString( SymbolDisplayFormat.FullyQualifiedFormat ) + "(reader)";

		// Only the record type name and the factory expression are filled in; the other
		// registration fields are left empty or null.
		var registration = new RegistrationModel(
			type.ToDisplayString( SymbolDisplayFormat.FullyQualifiedFormat ),
			createExpression,
			EquatableArray<int>.Empty,
			null,
			null,
			null,
			null );

		return new MapperModel( registration, EquatableArray.ToEquatableArray( diagnostics ) );
	}

	/// <summary>
	/// Checks every type in the base chain, not only the direct base. For example, a mapper
	/// deriving from a class that derives from CsvRecordMapper&lt;Order&gt; returns true for Order,
	/// but returns false for any other record type.
	/// </summary>
	static bool DerivesFrom( INamedTypeSymbol mapper, INamedTypeSymbol? mapperBase, INamedTypeSymbol record )
	{
		for( var baseType = mapper.BaseType; baseType != null; baseType = baseType.BaseType )
		{
			if( !Is( baseType.OriginalDefinition, mapperBase ) )
				continue;

			if( SymbolEqualityComparer.Default.Equals( baseType.TypeArguments[0], record ) )
				return true;
		}

		return false;
	}

	/// <summary>
	/// A null other gives false, so a type lookup that found nothing never matches anything.
	/// </summary>
	static bool Is( ISymbol symbol, ISymbol? other ) =>
		other != null && SymbolEqualityComparer.Default.Equals( symbol, other );
}
