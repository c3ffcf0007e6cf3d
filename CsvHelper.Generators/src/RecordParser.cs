/*
 * Analyses one annotated type through Roslyn symbols and produces a RecordModel of code fragments
 * that the generator emits to read CSV rows into the type and write it back out. Parse and
 * ParseMap create a parser. Build checks the declaration, picks a constructor, then sends each
 * constructor parameter and each settable, non-ignored member through MemberValue. MemberValue
 * chooses a constant, nested record, collection or single-column path. Those paths append to
 * shared lists tagged with the current owner index, and mutable fields such as memberKind pass
 * their result on to MemberOf. Problems are collected as diagnostics instead of thrown, and
 * Layout, Options and BuildWriter turn the accumulated lists into the final model.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace CsvHelper.Generators;

internal sealed class RecordParser
{
	/// <summary>
	/// Fully qualified names that keep the '?' on nullable reference types. DisplayNullable uses it
	/// so that generated locals and collection element types keep their annotations.
	/// </summary>
	private static readonly SymbolDisplayFormat NullableFormat = SymbolDisplayFormat.FullyQualifiedFormat.AddMiscellaneousOptions(SymbolDisplayMiscellaneousOptions.IncludeNullableReferenceTypeModifier);

	/// <summary>
	/// Metadata names of the attributes this parser understands. The constructor resolves each one
	/// through the compilation. A name that does not resolve leaves its field null, and Attribute
	/// and Carrier then never match it.
	/// </summary>
	private const string RecordAttributeName = "CsvHelper.CsvRecordAttribute";

	private const string ColumnAttributeName = "CsvHelper.CsvColumnAttribute";

	private const string IgnoreAttributeName = "CsvHelper.CsvIgnoreAttribute";

	private const string ConstructorAttributeName = "CsvHelper.CsvConstructorAttribute";

	private const string FormatAttributeName = "CsvHelper.CsvFormatAttribute";

	private const string ConverterAttributeName = "CsvHelper.CsvConverterAttribute";

	private const string NullValuesAttributeName = "CsvHelper.CsvNullValuesAttribute";

	private const string BooleanValuesAttributeName = "CsvHelper.CsvBooleanValuesAttribute";

	private const string EnumNameAttributeName = "CsvHelper.CsvEnumNameAttribute";

	private const string DefaultAttributeName = "CsvHelper.CsvDefaultAttribute";

	private const string CultureAttributeName = "CsvHelper.CsvCultureAttribute";

	private const string ConstantAttributeName = "CsvHelper.CsvConstantAttribute";

	private const string ValidateAttributeName = "CsvHelper.CsvValidateAttribute";

	private const string IgnoreBaseAttributeName = "CsvHelper.CsvIgnoreBaseAttribute";

	private const string OptionsAttributeName = "CsvHelper.CsvOptionsAttribute";

	private const string MapAttributeName = "CsvHelper.CsvRecordMapAttribute";

	/// <summary>
	/// The "`1" suffix is the metadata arity of the generic converter interface, so the lookup
	/// finds the open definition. Implements compares against it.
	/// </summary>
	private const string ConverterInterfaceName = "CsvHelper.ICsvConverter`1";

	private const string SetsRequiredMembersName = "System.Diagnostics.CodeAnalysis.SetsRequiredMembersAttribute";

	/// <summary>
	/// Default advice for UnsupportedMemberType diagnostics. Build swaps in ParameterAdvice while a
	/// constructor parameter is analysed and restores this afterwards.
	/// </summary>
	private const string MemberAdvice = "use a type with a static Parse method or add [CsvIgnore]";

	/// <summary>
	/// Generated statement that writes an empty field. It fills missing collection items, gaps left
	/// by index placement and NameIndex slots that no member reads.
	/// </summary>
	private const string EmptyField = "writer.WriteField(global::System.ReadOnlySpan<char>.Empty);";

	private readonly Compilation compilation;

	private readonly SemanticModel semanticModel;

	/// <summary>
	/// The type whose members are read and written. It equals host unless a record map names
	/// another type.
	/// </summary>
	private readonly INamedTypeSymbol type;

	/// <summary>
	/// The annotated type that receives the generated code. All accessibility checks and the
	/// [CsvValidate] method lookup are made against it, so for a map they are relative to the map
	/// class.
	/// </summary>
	private readonly INamedTypeSymbol host;

	/// <summary>
	/// True when a record map supplied the type. Attributes then come from the map class's
	/// same-named "mirror" members instead of the mapped type's own members.
	/// </summary>
	private readonly bool mapped;

	private readonly TypeDeclarationSyntax syntax;

	private readonly CancellationToken cancellationToken;

	private readonly INamedTypeSymbol? recordAttribute;

	private readonly INamedTypeSymbol? columnAttribute;

	private readonly INamedTypeSymbol? ignoreAttribute;

	private readonly INamedTypeSymbol? constructorAttribute;

	private readonly INamedTypeSymbol? formatAttribute;

	private readonly INamedTypeSymbol? converterAttribute;

	private readonly INamedTypeSymbol? nullValuesAttribute;

	private readonly INamedTypeSymbol? booleanValuesAttribute;

	private readonly INamedTypeSymbol? enumNameAttribute;

	private readonly INamedTypeSymbol? defaultAttribute;

	private readonly INamedTypeSymbol? cultureAttribute;

	private readonly INamedTypeSymbol? constantAttribute;

	private readonly INamedTypeSymbol? validateAttribute;

	private readonly INamedTypeSymbol? ignoreBaseAttribute;

	private readonly INamedTypeSymbol? optionsAttribute;

	private readonly INamedTypeSymbol? mapAttribute;

	private readonly INamedTypeSymbol? converterInterface;

	private readonly INamedTypeSymbol? uriType;

	private readonly INamedTypeSymbol? listType;

	private readonly INamedTypeSymbol? dictionaryType;

	private readonly INamedTypeSymbol? dictionaryInterface;

	private readonly INamedTypeSymbol? readOnlyDictionaryInterface;

	private readonly INamedTypeSymbol? setsRequiredMembers;

	private readonly INamedTypeSymbol? spanParsable;

	private readonly INamedTypeSymbol? formatProvider;

	private readonly bool readerParsesSpans;

	private readonly bool readerParsesSpansWithProvider;

	private readonly INamedTypeSymbol? writerFormattable;

	private readonly INamedTypeSymbol? formattable;

	/// <summary>
	/// Converters registered for the whole assembly, keyed by the type they convert.
	/// ApplyAssemblyConverter uses them for members without their own converter, format, boolean or
	/// culture settings.
	/// </summary>
	private readonly Dictionary<ITypeSymbol, AttributeData> assemblyConverters = new Dictionary<ITypeSymbol, AttributeData>(SymbolEqualityComparer.Default);

	/// <summary>
	/// Problems found during analysis. They are returned in the model and never thrown, so one run
	/// can report several of them.
	/// </summary>
	private readonly List<DiagnosticInfo> diagnostics = new List<DiagnosticInfo>();

	/// <summary>
	/// Columns of single-value members. A member's position in this list is the number in its
	/// generated "columnN" field, as produced by Field.
	/// </summary>
	private readonly List<ColumnModel> columns = new List<ColumnModel>();

	private readonly List<EnumModel> enums = new List<EnumModel>();

	private readonly List<NullMatcherModel> nullMatchers = new List<NullMatcherModel>();

	private readonly List<BooleanModel> booleans = new List<BooleanModel>();

	private readonly List<ConverterModel> converters = new List<ConverterModel>();

	private readonly List<CultureModel> cultures = new List<CultureModel>();

	/// <summary>
	/// Nested record fields shared by type and prefix. The index of each entry matches its owner
	/// list in nestedOwners.
	/// </summary>
	private readonly List<NestedModel> nested = new List<NestedModel>();

	/// <summary>
	/// Widths collected by AddColumn. Layout validates them and turns them into the fixed-width
	/// layout.
	/// </summary>
	private readonly List<WidthInfo> widths = new List<WidthInfo>();

	/// <summary>
	/// Writer columns in the order members were analysed. BuildWriter sorts and places them. Their
	/// count also numbers the generated "valueN" and "itemsN" variables.
	/// </summary>
	private readonly List<WriteColumnInfo> writeColumns = new List<WriteColumnInfo>();

	private readonly List<EnumFormatModel> enumFormats = new List<EnumFormatModel>();

	private readonly List<CultureModel> writeCultures = new List<CultureModel>();

	/// <summary>
	/// Reasons the type cannot be written. BuildWriter joins the distinct ones into one message.
	/// </summary>
	private readonly List<string> writeProblems = new List<string>();

	private readonly List<StepModel> steps = new List<StepModel>();

	private readonly List<FormatArrayModel> formatArrays = new List<FormatArrayModel>();

	private readonly List<ValidatorModel> validators = new List<ValidatorModel>();

	private readonly List<CollectionModel> collections = new List<CollectionModel>();

	private readonly List<MemberModel> members = new List<MemberModel>();

	/// <summary>
	/// Parallel to nested. Entry i lists the owner indexes of the members that read through
	/// nested[i], and Build copies it into that NestedModel's Owners.
	/// </summary>
	private readonly List<List<int>> nestedOwners = new List<List<int>>();

	/// <summary>
	/// Set when some parse needs the caller's format provider, emitted as "provider", rather than a
	/// culture of its own.
	/// </summary>
	private bool needsProvider;

	/// <summary>
	/// Index in members that the member now being analysed will receive. It is set before
	/// MemberValue, so every model created on its behalf carries the right owner.
	/// </summary>
	private int owner;

	/// <summary>
	/// Result channel of MemberValue: "Column", "Constant", "Nested" or "Collection". MemberOf and
	/// ProjectionFallback read it afterwards, so they must run after MemberValue for the same
	/// member.
	/// </summary>
	private string memberKind = "Column";

	/// <summary>
	/// Advice text placed in UnsupportedMemberType diagnostics. It is never null when read, because
	/// it is reset to MemberAdvice after each parameter.
	/// </summary>
	private string? unsupportedAdvice = MemberAdvice;

	/// <summary>
	/// Resolves every symbol the analysis compares against up front, so the later checks are plain
	/// symbol comparisons. mappedType is non-null only for a valid record map.
	/// </summary>
	private RecordParser(GeneratorAttributeSyntaxContext context, INamedTypeSymbol? mappedType, CancellationToken cancellationToken)
	{
		compilation = context.SemanticModel.Compilation;
		semanticModel = context.SemanticModel;
		host = (INamedTypeSymbol)context.TargetSymbol;
		type = mappedType ?? host;
		mapped = mappedType != null;
		syntax = (TypeDeclarationSyntax)context.TargetNode;
		this.cancellationToken = cancellationToken;
		recordAttribute = compilation.GetTypeByMetadataName(RecordAttributeName);
		columnAttribute = compilation.GetTypeByMetadataName(ColumnAttributeName);
		ignoreAttribute = compilation.GetTypeByMetadataName(IgnoreAttributeName);
		constructorAttribute = compilation.GetTypeByMetadataName(ConstructorAttributeName);
		formatAttribute = compilation.GetTypeByMetadataName(FormatAttributeName);
		converterAttribute = compilation.GetTypeByMetadataName(ConverterAttributeName);
		nullValuesAttribute = compilation.GetTypeByMetadataName(NullValuesAttributeName);
		booleanValuesAttribute = compilation.GetTypeByMetadataName(BooleanValuesAttributeName);
		enumNameAttribute = compilation.GetTypeByMetadataName(EnumNameAttributeName);
		defaultAttribute = compilation.GetTypeByMetadataName(DefaultAttributeName);
		cultureAttribute = compilation.GetTypeByMetadataName(CultureAttributeName);
		constantAttribute = compilation.GetTypeByMetadataName(ConstantAttributeName);
		validateAttribute = compilation.GetTypeByMetadataName(ValidateAttributeName);
		ignoreBaseAttribute = compilation.GetTypeByMetadataName(IgnoreBaseAttributeName);
		optionsAttribute = compilation.GetTypeByMetadataName(OptionsAttributeName);
		mapAttribute = compilation.GetTypeByMetadataName(MapAttributeName);
		converterInterface = compilation.GetTypeByMetadataName(ConverterInterfaceName);
		uriType = compilation.GetTypeByMetadataName("System.Uri");
		listType = compilation.GetTypeByMetadataName("System.Collections.Generic.List`1");
		dictionaryType = compilation.GetTypeByMetadataName("System.Collections.Generic.Dictionary`2");
		dictionaryInterface = compilation.GetTypeByMetadataName("System.Collections.Generic.IDictionary`2");
		readOnlyDictionaryInterface = compilation.GetTypeByMetadataName("System.Collections.Generic.IReadOnlyDictionary`2");
		// When two registrations name the same converted type, the first one kept wins; later ones
		// are ignored.
		foreach (var (converter, attribute) in AssemblyConverterParser.Converters(compilation, converterAttribute, converterInterface))
		{
			if (!assemblyConverters.ContainsKey(converter))
			{
				assemblyConverters.Add(converter, attribute);
			}
		}
		setsRequiredMembers = compilation.GetTypeByMetadataName(SetsRequiredMembersName);
		spanParsable = compilation.GetTypeByMetadataName("System.ISpanParsable`1");
		formatProvider = compilation.GetTypeByMetadataName("System.IFormatProvider");
		// CsvReader is looked up only when ISpanParsable<T> exists. Otherwise readerParses stays
		// empty and both span-parsing flags are false.
		INamedTypeSymbol? csvReader = (spanParsable == null) ? null : compilation.GetTypeByMetadataName("CsvHelper.CsvReader");
		// Picks CsvReader's generic Parse overloads whose first parameter is an int and whose type
		// parameter is constrained to ISpanParsable<T>. Their arity tells which forms the
		// generated code may call.
		List<IMethodSymbol> readerParses = ((csvReader == null) ? new List<IMethodSymbol>() : (from m in csvReader.GetMembers("Parse").OfType<IMethodSymbol>()
			where m.TypeParameters.Length == 1 && m.Parameters.Length > 0 && m.Parameters[0].Type.SpecialType == SpecialType.System_Int32 && m.TypeParameters[0].ConstraintTypes.Any((ITypeSymbol c) => Is(c.OriginalDefinition, spanParsable))
			select m).ToList());
		// Parse(int) exists: any ISpanParsable type can be read through reader.Parse<T>(column).
		readerParsesSpans = readerParses.Any((IMethodSymbol m) => m.Parameters.Length == 1);
		// Parse(int, IFormatProvider) exists: span parsing can also take a culture.
		readerParsesSpansWithProvider = readerParses.Any((IMethodSymbol m) => m.Parameters.Length == 2 && Is(m.Parameters[1].Type, formatProvider));
		formattable = compilation.GetTypeByMetadataName("System.IFormattable");
		// Finds a generic WriteField(T, x, IFormatProvider) overload and takes the first
		// constraint of its type parameter. WriteValue then routes types implementing that
		// constraint through the span-formatting overloads. The field stays null when no such
		// overload exists.
		writerFormattable = compilation.GetTypeByMetadataName("CsvHelper.CsvWriter")?.GetMembers("WriteField").OfType<IMethodSymbol>()
			.Where((IMethodSymbol m) => m.TypeParameters.Length == 1 && m.Parameters.Length == 3 && m.Parameters[0].Type is ITypeParameterSymbol && Is(m.Parameters[2].Type, formatProvider))
			.Select((IMethodSymbol m) => m.TypeParameters[0].ConstraintTypes.FirstOrDefault())
			.OfType<INamedTypeSymbol>()
			.FirstOrDefault();
	}

	public static RecordModel Parse(GeneratorAttributeSyntaxContext context, CancellationToken cancellationToken)
	{
		return new RecordParser(context, null, cancellationToken).Build();
	}

	/// <summary>
	/// The map attribute's first constructor argument is the mapped type. A missing or unresolved
	/// type produces a model marked Skip, with no diagnostics of its own.
	/// </summary>
	public static RecordModel ParseMap(GeneratorAttributeSyntaxContext context, CancellationToken cancellationToken)
	{
		INamedTypeSymbol? mappedType = context.Attributes[0].ConstructorArguments.FirstOrDefault().Value as INamedTypeSymbol;
		RecordParser parser = new RecordParser(context, (mappedType == null || mappedType.TypeKind == TypeKind.Error) ? null : mappedType, cancellationToken);
		if (!parser.mapped)
		{
			return parser.EmptyModel() with
			{
				Skip = true
			};
		}
		return parser.Build();
	}

	/// <summary>
	/// Builds a model with names and no content. Build starts from it and early exits return it
	/// with diagnostics attached.
	/// </summary>
	private RecordModel EmptyModel()
	{
		StringBuilder hintName = new StringBuilder();
		// Hint name: each character of the host's display name that is not a letter, digit or '.'
		// becomes '_'. For example, "MyApp.Orders.Order" gives
		// "MyApp.Orders.Order.CsvRecord.g.cs".
		foreach (char character in host.ToDisplayString().Select((char c) => (!char.IsLetterOrDigit(c) && c != '.') ? '_' : c))
		{
			hintName.Append(character);
		}
		hintName.Append(".CsvRecord.g.cs");
		// The namespace is written without the "global::" prefix that the fully qualified format
		// adds, and it is null for the global namespace.
		return new RecordModel(host.ContainingNamespace.IsGlobalNamespace ? null : host.ContainingNamespace.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat).Substring("global::".Length), EquatableArray<string>.Empty, "partial " + Keyword(syntax) + " " + syntax.Identifier.Text, type.Name, Display(type), Display(host), hintName.ToString(), EquatableArray<ColumnModel>.Empty, EquatableArray<MemberModel>.Empty, EquatableArray<ArgumentModel>.Empty, EquatableArray<AssignmentModel>.Empty, EquatableArray<AssignmentModel>.Empty, EquatableArray<StepModel>.Empty, EquatableArray<EnumModel>.Empty, EquatableArray<NullMatcherModel>.Empty, EquatableArray<BooleanModel>.Empty, EquatableArray<ConverterModel>.Empty, EquatableArray<CultureModel>.Empty, EquatableArray<NestedModel>.Empty, EquatableArray<FormatArrayModel>.Empty, EquatableArray<ValidatorModel>.Empty, EquatableArray<CollectionModel>.Empty, EquatableArray<int>.Empty, NeedsProvider: false, Refillable: false, null, WriterModel.Empty, EquatableArray<DiagnosticInfo>.Empty);
	}

	/// <summary>
	/// Runs the analysis in a fixed order. Declaration checks come first, then the constructor,
	/// then parameters (write group 0), then members (group 1), and finally layout, options and
	/// writer, which need everything collected before them.
	/// </summary>
	private RecordModel Build()
	{
		List<string> containers = new List<string>();
		RecordModel result = EmptyModel();
		// Generated code requires C# 9 or later, so analysis stops here with only this diagnostic.
		if (((CSharpParseOptions)syntax.SyntaxTree.Options).LanguageVersion < LanguageVersion.CSharp9)
		{
			Report(Diagnostics.LanguageVersionTooLow, syntax.Identifier.GetLocation(), host.Name);
			return result with
			{
				Diagnostics = diagnostics.ToEquatableArray()
			};
		}
		// A type with its own [CsvConverter] cannot also get a generated mapper. A mapped type is
		// checked in CheckMappedType instead.
		if (!mapped)
		{
			AttributeData? converter = Attribute(type, converterAttribute);
			if (converter != null)
			{
				Report(Diagnostics.InvalidConverter, AttributeLocation(converter, syntax.Identifier.GetLocation()), type.Name, ConverterName(converter), "the type has [CsvRecord], whose generated mapper would replace it; remove one of the two attributes");
				return result with
				{
					Diagnostics = diagnostics.ToEquatableArray()
				};
			}
		}
		CheckDeclaration(containers);
		if (mapped)
		{
			CheckMappedType();
		}
		// Any declaration error stops analysis before members are examined, so later code can rely
		// on a usable type.
		if (diagnostics.Count > 0)
		{
			return result with
			{
				Diagnostics = diagnostics.ToEquatableArray()
			};
		}
		string? problem;
		IMethodSymbol? constructor = ChooseConstructor(type, out problem);
		if (constructor == null)
		{
			Report(Diagnostics.NoConstructor, syntax.Identifier.GetLocation(), type.Name, problem!);
			return result with
			{
				Diagnostics = diagnostics.ToEquatableArray()
			};
		}
		List<ArgumentModel> arguments = new List<ArgumentModel>();
		// Case-insensitive, so a property "Name" counts as set by a parameter "name" and the
		// member loop skips it.
		HashSet<string> parameterNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (IParameterSymbol parameter in constructor.Parameters)
		{
			cancellationToken.ThrowIfCancellationRequested();
			parameterNames.Add(parameter.Name);
			// Looks up the member that stores the parameter, case-insensitively, through the base
			// types. It supplies fallback attributes, the write access and the name in
			// diagnostics.
			ISymbol? member = FindMember(parameter.Name);
			string display = type.Name + "." + (member?.Name ?? parameter.Name);
			// For a map, the parameter's attributes come from the map class's member with the same
			// name, ignoring case. Otherwise they come from the parameter, with the matching
			// member as fallback in Settings.
			ISymbol? source = mapped ? MirrorOf(parameter.Name, ignoreCase: true) : parameter;
			Location location = LocationOf(parameter, source);
			MemberSettings settings = (mapped ? Settings(source, null, parameter.Name) : Settings(parameter, member, parameter.Name));
			// A constant needs no record access: MemberValue writes the constant expression
			// itself.
			string? access = ((settings.Constant == null) ? WriteAccess(member, display, parameter.Name) : null);
			bool optional = settings.Optional || parameter.HasExplicitDefaultValue;
			owner = members.Count;
			// While the parameter is analysed, an unsupported type gets advice about constructors
			// instead of [CsvIgnore], because a parameter cannot be skipped.
			unsupportedAdvice = ParameterAdvice(constructor, member?.Name ?? parameter.Name);
			string? value = MemberValue(parameter.Type, settings, display, location, access, 0, 0, optional, out var column);
			unsupportedAdvice = MemberAdvice;
			// A null value means UnsupportedMemberType was reported. The parameter then gets no
			// argument and no member entry.
			if (value == null)
			{
				continue;
			}
			string fallback = (parameter.HasExplicitDefaultValue ? Literal(parameter.ExplicitDefaultValue, parameter.Type) : Default(parameter.Type));
			// An optional column guards its read. With column 3 and a string parameter without a
			// default, the argument becomes "column3 >= 0 ? <read> : default(string)!", so a
			// negative generated index gives the fallback.
			if (optional && column >= 0)
			{
				value = Field(column) + " >= 0 ? " + Parenthesize(value) + " : " + fallback;
			}
			arguments.Add(new ArgumentModel(value, ProjectionFallback(parameter, value, fallback), owner));
			// members.Count equalled owner before MemberValue, so this entry lands at the index
			// the member's models already refer to.
			members.Add(MemberOf(member?.Name ?? parameter.Name, parameter.Type, settings, optional, parameter: true));
		}
		List<AssignmentModel> initializers = new List<AssignmentModel>();
		List<AssignmentModel> assignments = new List<AssignmentModel>();
		// A reused instance is only possible for a class built by a parameterless constructor. Any
		// init-only member clears this below.
		bool refillable = type.TypeKind == TypeKind.Class && constructor.Parameters.Length == 0;
		// A constructor with [SetsRequiredMembers] makes required members optional to set, which
		// allows [CsvIgnore] on them.
		bool setsRequired = setsRequiredMembers != null && constructor.GetAttributes().Any((AttributeData a) => Is(a.AttributeClass, setsRequiredMembers));
		foreach (var (member, place) in Members())
		{
			cancellationToken.ThrowIfCancellationRequested();
			string display = type.Name + "." + member.Name;
			ISymbol? source = SourceOf(member);
			Location location = LocationOf(member, source);
			bool required = member is IPropertySymbol { IsRequired: true } || member is IFieldSymbol { IsRequired: true };
			// An ignored member is skipped, unless it is required and the constructor does not set
			// required members. In that case RequiredIgnored is reported and the member is still
			// not read.
			if (Attribute(source, ignoreAttribute) != null)
			{
				if (setsRequired || !required)
				{
					continue;
				}
				Report(Diagnostics.RequiredIgnored, location, display);
			}
			else
			{
				// Already filled through the constructor parameter of the same name.
				if (parameterNames.Contains(member.Name))
				{
					continue;
				}
				ITypeSymbol memberType;
				bool settable;
				bool initOnly;
				if (member is IPropertySymbol property)
				{
					memberType = property.Type;
					IMethodSymbol? setter = Setter(property);
					// A property is settable when it has a setter (possibly inherited through
					// overrides) that the host can access, and that setter is public or internal
					// or the member opts in with [CsvColumn].
					settable = setter != null && compilation.IsSymbolAccessibleWithin(setter, host) && (Attribute(source, columnAttribute) != null || IsVisible(setter.DeclaredAccessibility));
					initOnly = setter?.IsInitOnly ?? false;
				}
				else
				{
					IFieldSymbol field = (IFieldSymbol)member;
					memberType = field.Type;
					settable = !field.IsReadOnly && !field.IsConst;
					initOnly = false;
				}
				// Unsettable members are skipped silently. Only an explicit [CsvColumn] turns that
				// into a NotSettable error.
				if (!settable)
				{
					if (Attribute(source, columnAttribute) != null)
					{
						Report(Diagnostics.NotSettable, location, display);
					}
					continue;
				}
				if (initOnly)
				{
					refillable = false;
				}
				MemberSettings settings = Settings(source, null, member.Name);
				string name = Escape(member.Name);
				string? access = ((settings.Constant == null) ? WriteAccess(member, display, member.Name) : null);
				owner = members.Count;
				// Group 1 puts members after constructor parameters in the writer. The depth of
				// the declaring type's base chain lets base-class members come before derived
				// ones.
				string? value = MemberValue(memberType, settings, display, location, access, 1, Depth(place.ContainingType), settings.Optional, out var column);
				if (value != null)
				{
					bool requireInit = initOnly || required;
					// Required and optional members go to the object initializer. An optional
					// member that has a column goes there only when it must be initialised, with a
					// guard and a default; otherwise it becomes a separate assignment.
					if (!settings.Optional || column < 0)
					{
						initializers.Add(new AssignmentModel(name, value, column, owner, MustInitialize: requireInit));
					}
					else if (requireInit)
					{
						initializers.Add(new AssignmentModel(name, Field(column) + " >= 0 ? " + Parenthesize(value) + " : " + Default(memberType), column, owner, MustInitialize: true));
					}
					else
					{
						assignments.Add(new AssignmentModel(name, value, column, owner, MustInitialize: false));
					}
					members.Add(MemberOf(member.Name, memberType, settings, settings.Optional, parameter: false));
				}
			}
		}
		// Mirror members are compared after all members, because every mismatch is reported
		// independently of the reads.
		if (mapped)
		{
			CheckMirrors(constructor);
		}
		// Layout runs before Options because fixed-width mode copies the validated widths into
		// both option lists.
		EquatableArray<int> layout = Layout();
		OptionsModel? options = Options(layout);
		// The writer comes last: the write columns and write problems are filled while parameters
		// and members are analysed.
		WriterModel writer = BuildWriter();
		return result with
		{
			Containers = containers.ToEquatableArray(),
			Columns = columns.ToEquatableArray(),
			Members = members.ToEquatableArray(),
			Arguments = arguments.ToEquatableArray(),
			Initializers = initializers.ToEquatableArray(),
			Assignments = assignments.ToEquatableArray(),
			Steps = steps.ToEquatableArray(),
			Enums = enums.ToEquatableArray(),
			NullMatchers = nullMatchers.ToEquatableArray(),
			Booleans = booleans.ToEquatableArray(),
			Converters = converters.ToEquatableArray(),
			Cultures = cultures.ToEquatableArray(),
			Nested = nested.Select((NestedModel n, int i) => n with
			{
				Owners = nestedOwners[i].ToEquatableArray()
			}).ToList().ToEquatableArray(),
			FormatArrays = formatArrays.ToEquatableArray(),
			Validators = validators.ToEquatableArray(),
			Collections = collections.ToEquatableArray(),
			FieldWidths = layout,
			NeedsProvider = needsProvider,
			Refillable = refillable,
			Options = options,
			Writer = writer,
			Diagnostics = diagnostics.ToEquatableArray()
		};
	}

	/// <summary>
	/// Records the member for the model using the memberKind left by the preceding MemberValue
	/// call. Only column and collection members keep their index.
	/// </summary>
	private MemberModel MemberOf(string name, ITypeSymbol memberType, MemberSettings settings, bool optional, bool parameter)
	{
		// Header names are listed only when the member is found by name: a column, or a collection
		// without an Index. The primary name comes first, then the alternates.
		EquatableArray<string> alternates = ((memberKind == "Column" || (memberKind == "Collection" && settings.Index < 0)) ? new EquatableArray<string>(new string[1] { settings.Name }.Concat(settings.AlternateNames).ToArray()) : EquatableArray<string>.Empty);
		bool byColumn = memberKind == "Column" || memberKind == "Collection";
		int index = (byColumn ? settings.Index : (-1));
		return new MemberModel(name, Display(memberType), memberKind, alternates, index, optional, parameter);
	}

	/// <summary>
	/// Chooses the value a parameter gets when no column supplies it. A constant keeps its constant
	/// value and an explicit default keeps that default. A non-nullable string gets "" instead of a
	/// null-forgiven default, and everything else gets its default.
	/// </summary>
	private string? ProjectionFallback(IParameterSymbol parameter, string value, string fallback)
	{
		if (memberKind == "Constant" || parameter.HasExplicitDefaultValue)
		{
			if (memberKind != "Constant")
			{
				return fallback;
			}
			return value;
		}
		if (parameter.Type.SpecialType != SpecialType.System_String || parameter.NullableAnnotation != NullableAnnotation.NotAnnotated)
		{
			return fallback;
		}
		return "\"\"";
	}

	/// <summary>
	/// Dispatches in a fixed order: constant, nested record, collection, single column. Only the
	/// single-column path sets column. group and depth are passed through so writer columns sort
	/// correctly.
	/// </summary>
	private string? MemberValue(ITypeSymbol memberType, MemberSettings settings, string display, Location location, string? access, int group, int depth, bool optional, out int column)
	{
		column = -1;
		memberKind = "Column";
		AttributeData? constant = settings.Constant;
		if (constant != null)
		{
			memberKind = "Constant";
			// A constant whose value is unusable still gets its type's default, so the member
			// takes part in reading and writing.
			string constantValue = DefaultLiteral(constant, memberType, display, location, "[CsvConstant]") ?? Default(memberType);
			// The constant is written as a cast expression instead of being read from the record.
			AddWrite(group, depth, "((" + DisplayNullable(memberType) + ")(" + constantValue + "))", memberType, settings, display);
			return constantValue;
		}
		// Must run before NestedValue: an assembly converter for a record type makes it read as
		// one column rather than as a nested record.
		ApplyAssemblyConverter(settings, memberType);
		string? nestedValue = NestedValue(memberType, settings, display, location, out var nestedField);
		if (nestedValue != null)
		{
			memberKind = "Nested";
			AddNestedWrite(group, depth, access, memberType, nestedField);
			string? validatedNested = Validated(nestedValue, memberType, settings, display, location);
			// Nested steps have no column (-1) and name the shared nested field that reads them.
			steps.Add(new StepModel(display, validatedNested, -1, nestedField, null, owner));
			return validatedNested;
		}
		string? collectionValue = CollectionValue(memberType, settings, display, location, access, group, depth, out var finder);
		if (collectionValue != null)
		{
			memberKind = "Collection";
			string? validatedCollection = Validated(collectionValue, memberType, settings, display, location);
			// The collection's own read is named by finder, so the step carries a value only when
			// validation wrapped it.
			steps.Add(new StepModel(display, (validatedCollection == collectionValue) ? null : validatedCollection, -1, null, finder, owner));
			return validatedCollection;
		}
		// The column is registered before reading so Field(column) names it. It stays registered
		// even when the type turns out to be unsupported.
		column = AddColumn(settings, optional, display, location);
		string? value = ReadMember(memberType, Field(column), settings, display, location);
		if (value == null)
		{
			Report(Diagnostics.UnsupportedMemberType, location, display, memberType.ToDisplayString(), unsupportedAdvice!);
			return null;
		}
		AddWrite(group, depth, access, memberType, settings, display);
		value = Validated(value, memberType, settings, display, location);
		steps.Add(new StepModel(display, value, column, null, null, owner));
		return value;
	}

	/// <summary>
	/// Fills in an assembly-wide converter only when the member has no converter, format, boolean
	/// values or culture of its own. For Nullable&lt;T&gt;, a converter for T is also accepted. The
	/// settings object is changed in place.
	/// </summary>
	private void ApplyAssemblyConverter(MemberSettings settings, ITypeSymbol memberType)
	{
		if (settings.Converter == null && settings.Format == null && settings.Booleans == null && settings.Culture == null)
		{
			ITypeSymbol? underlying = (IsNullable(memberType) ? ((INamedTypeSymbol)memberType).TypeArguments[0] : null);
			if (assemblyConverters.TryGetValue(memberType, out var converter) || (underlying != null && assemblyConverters.TryGetValue(underlying, out converter)))
			{
				settings.Converter = converter;
			}
		}
	}

	/// <summary>
	/// Classifies collection types. Rank-1 arrays and the read-only or enumerable interfaces are
	/// "array". IList&lt;T&gt;, ICollection&lt;T&gt; and List&lt;T&gt; are "list". Dictionary types
	/// with string keys are "dictionary", and element gets their value type. A dictionary with
	/// other keys returns null.
	/// </summary>
	private string? CollectionKind(ITypeSymbol memberType, out ITypeSymbol element)
	{
		element = memberType;
		if (memberType is IArrayTypeSymbol { Rank: 1 } arrayTypeSymbol)
		{
			element = arrayTypeSymbol.ElementType;
			return "array";
		}
		if (!(memberType is INamedTypeSymbol { IsGenericType: true } namedTypeSymbol))
		{
			return null;
		}
		INamedTypeSymbol originalDefinition = namedTypeSymbol.OriginalDefinition;
		switch (originalDefinition.SpecialType)
		{
		case SpecialType.System_Collections_Generic_IEnumerable_T:
		case SpecialType.System_Collections_Generic_IReadOnlyList_T:
		case SpecialType.System_Collections_Generic_IReadOnlyCollection_T:
			element = namedTypeSymbol.TypeArguments[0];
			return "array";
		case SpecialType.System_Collections_Generic_IList_T:
		case SpecialType.System_Collections_Generic_ICollection_T:
			element = namedTypeSymbol.TypeArguments[0];
			return "list";
		default:
			if (Is(originalDefinition, listType))
			{
				element = namedTypeSymbol.TypeArguments[0];
				return "list";
			}
			if ((Is(originalDefinition, dictionaryType) || Is(originalDefinition, dictionaryInterface) || Is(originalDefinition, readOnlyDictionaryInterface)) && namedTypeSymbol.TypeArguments[0].SpecialType == SpecialType.System_String)
			{
				element = namedTypeSymbol.TypeArguments[1];
				return "dictionary";
			}
			return null;
		}
	}

	/// <summary>
	/// Handles collection members unless a converter converts the whole collection type, in which
	/// case the member falls through to a single column. Errors return "default!", so the member
	/// still counts as a collection and is not reported twice.
	/// </summary>
	private string? CollectionValue(ITypeSymbol memberType, MemberSettings settings, string display, Location location, string? access, int group, int depth, out string? finder)
	{
		ITypeSymbol element;
		string? kind = CollectionKind(memberType, out element);
		finder = null;
		if (kind != null)
		{
			object? converterType = settings.Converter?.ConstructorArguments.FirstOrDefault().Value;
			if (!(converterType is INamedTypeSymbol converter) || !Implements(converter, memberType))
			{
				Location columnLocation = AttributeLocation(settings.Column, location);
				// Width, NameIndex and Prefix describe a single column or a nested record, so they
				// do not apply to collections.
				if (settings.Width != 0 || settings.NameIndex != 0 || settings.Prefix != null)
				{
					Report(Diagnostics.AttributeDoesNotApply, columnLocation, display, "[CsvColumn] with Width, NameIndex or Prefix", "the member is a collection");
				}
				if (kind == "dictionary" && settings.Index < 0)
				{
					Report(Diagnostics.InvalidAttributeArgument, columnLocation, display, "[CsvColumn]", "a dictionary needs an Index: its keys are the header names of its columns, from Index to EndIndex");
					return "default!";
				}
				// With Index 5 and EndIndex 3 the range is empty, which is reported instead of
				// generating a loop that reads nothing.
				if (settings.Index >= 0 && settings.EndIndex >= 0 && settings.EndIndex < settings.Index)
				{
					Report(Diagnostics.InvalidAttributeArgument, columnLocation, display, "[CsvColumn]", "EndIndex is before Index");
					return "default!";
				}
				// Elements inherit only the per-value settings. Layout settings (index, width,
				// prefix) stay with the collection.
				MemberSettings elementSettings = new MemberSettings
				{
					Name = settings.Name,
					Format = settings.Format,
					Converter = settings.Converter,
					NullValues = settings.NullValues,
					Booleans = settings.Booleans,
					Default = settings.Default,
					Culture = settings.Culture
				};
				ApplyAssemblyConverter(elementSettings, element);
				// The element read uses "i" as its column expression, so the generated collection
				// reader supplies the column of each element in that variable.
				string? elementValue = ReadMember(element, "i", elementSettings, display, location);
				if (elementValue == null)
				{
					Report(Diagnostics.UnsupportedMemberType, location, display, memberType.ToDisplayString(), unsupportedAdvice!);
					return "default!";
				}
				// Each collection gets its own numbered methods: the third one analysed reads
				// through "ReadCollection2(reader)" and is located by "FindReadCollection2".
				string number = collections.Count.ToString(CultureInfo.InvariantCulture);
				string method = "ReadCollection" + number;
				// Name lookup needs a "columnsN" field when there is no Index. A dictionary with
				// an Index needs "keysN" for the header names of its range. A list or array with
				// an Index needs neither.
				string? namesField = ((settings.Index < 0) ? ("columns" + number) : ((kind != "dictionary") ? null : ("keys" + number)));
				collections.Add(new CollectionModel(method, DisplayNullable(memberType), DisplayNullable(element), kind, namesField, (settings.Index < 0) ? new EquatableArray<string>(new string[1] { settings.Name }.Concat(settings.AlternateNames).ToArray()) : EquatableArray<string>.Empty, settings.Optional, settings.Index, settings.EndIndex, elementValue, display, owner));
				finder = "Find" + method;
				AddCollectionWrite(group, depth, access, kind, memberType, element, settings, elementSettings, display);
				return method + "(reader)";
			}
		}
		return null;
	}

	/// <summary>
	/// Writes a collection as one column per position from Index to EndIndex. For Index 2 and
	/// EndIndex 4 that is three columns, at 2, 3 and 4, each writing its item or an empty field
	/// when the collection is shorter or null.
	/// </summary>
	private void AddCollectionWrite(int group, int depth, string? access, string kind, ITypeSymbol memberType, ITypeSymbol element, MemberSettings settings, MemberSettings elementSettings, string display)
	{
		if (access == null)
		{
			return;
		}
		// A dictionary or an open-ended collection cannot be written with a fixed header, so it
		// only records a write problem.
		if (kind == "dictionary")
		{
			writeProblems.Add("'" + display + "' is a dictionary, whose keys are header names that a record writer does not know before the first record");
		}
		else if (settings.Index < 0 || settings.EndIndex < 0)
		{
			writeProblems.Add("'" + display + "' is a collection without a fixed number of columns; give it [CsvColumn(Index = n, EndIndex = m)] to write it");
		}
		else
		{
			string items = "items" + writeColumns.Count.ToString(CultureInfo.InvariantCulture);
			string elementName = DisplayNullable(element);
			string readOnlyList = "global::System.Collections.Generic.IReadOnlyList<" + elementName + ">";
			// Arrays, List<T> and IReadOnlyList<T> are indexed directly. Other collections are
			// cast to IReadOnlyList<T> or, failing that, copied once into a List<T>.
			bool indexable = memberType is IArrayTypeSymbol || (memberType is INamedTypeSymbol namedTypeSymbol && (Is(namedTypeSymbol.OriginalDefinition, listType) || namedTypeSymbol.OriginalDefinition.SpecialType == SpecialType.System_Collections_Generic_IReadOnlyList_T));
			string source = (indexable ? access : (access + " as " + readOnlyList + " ?? (" + access + " == null ? null : new global::System.Collections.Generic.List<" + elementName + ">(" + access + "))"));
			for (int i = 0; i <= settings.EndIndex - settings.Index; i++)
			{
				string position = i.ToString(CultureInfo.InvariantCulture);
				List<string> lines = new List<string>();
				if (i == 0)
				{
					// Only the first column declares the items variable. Later columns' lines use
					// it, so they rely on the first column's lines coming before them in the same
					// scope.
					lines.Add(readOnlyList + "? " + items + " = " + source + ";");
				}
				lines.Add("if (" + items + " != null && " + items + ".Count > " + position + ")");
				lines.Add("{");
				lines.AddRange(WriteLines(element, items + "[" + position + "]", elementSettings, items + "_" + position).Select((string l) => "\t" + l));
				lines.Add("}");
				lines.Add("else");
				lines.Add("{");
				lines.Add("\t" + EmptyField);
				lines.Add("}");
				writeColumns.Add(new WriteColumnInfo(group, depth, settings.Index + i, 0, new WriteColumnModel(settings.Name, null, lines.ToEquatableArray()), display));
			}
		}
	}

	/// <summary>
	/// Wraps a read in a validator call when the member has [CsvValidate]. On failure it reports
	/// and returns the value unwrapped, so reading still works.
	/// </summary>
	private string? Validated(string value, ITypeSymbol memberType, MemberSettings settings, string display, Location location)
	{
		AttributeData? validate = settings.Validate;
		if (validate == null)
		{
			return value;
		}
		string? name = validate.ConstructorArguments.FirstOrDefault().Value as string;
		string? message = validate.NamedArguments.FirstOrDefault((KeyValuePair<string, TypedConstant> a) => a.Key == "Message").Value.Value as string;
		// The validator must be a static, non-generic method on the host that takes exactly the
		// member type by value or by in and returns bool. For a map, the host is the map class.
		IMethodSymbol? method = ((name == null) ? null : host.GetMembers(name).OfType<IMethodSymbol>().FirstOrDefault((IMethodSymbol m) => m.IsStatic && !m.IsGenericMethod && m.ReturnType.SpecialType == SpecialType.System_Boolean && m.Parameters.Length == 1 && (m.Parameters[0].RefKind is RefKind.None or RefKind.In) && SymbolEqualityComparer.Default.Equals(m.Parameters[0].Type, memberType)));
		if (method == null)
		{
			Report(Diagnostics.InvalidAttributeArgument, AttributeLocation(validate, location), display, "[CsvValidate]", "'" + host.Name + "' has no static method '" + name + "' that takes a '" + memberType.ToDisplayString() + "' and returns bool");
			return value;
		}
		string validator = "Validate" + validators.Count.ToString(CultureInfo.InvariantCulture);
		validators.Add(new ValidatorModel(validator, DisplayNullable(memberType), Display(host) + "." + Escape(method.Name), message, display));
		// With one validator already registered, this returns "Validate1(reader, <value>)".
		return validator + "(reader, " + value + ")";
	}

	/// <summary>
	/// Translates [CsvOptions] named arguments on the host into option assignments for the
	/// generated reader and writer. Returns null when the attribute is absent. An argument with an
	/// unexpected value type is skipped.
	/// </summary>
	private OptionsModel? Options(EquatableArray<int> layout)
	{
		AttributeData? attribute = Attribute(host, optionsAttribute);
		if (attribute == null)
		{
			return null;
		}
		List<string> readerOptions = new List<string>();
		List<string> writerOptions = new List<string>();
		bool fixedWidth = false;
		foreach (KeyValuePair<string, TypedConstant> namedArgument in attribute.NamedArguments)
		{
			TypedConstant t = namedArgument.Value;
			switch (namedArgument.Key)
			{
			case "Separator":
			case "Escape":
			case "CommentPrefix":
			{
				if (!(t.Value is char c))
				{
					continue;
				}
				// Separator, Escape and CommentPrefix go to both the reader and the writer options.
				readerOptions.Add(namedArgument.Key + " = " + SymbolDisplay.FormatLiteral(c, quote: true));
				writerOptions.Add(namedArgument.Key + " = " + SymbolDisplay.FormatLiteral(c, quote: true));
				continue;
			}
			case "HasHeader":
			{
				if (!(t.Value is bool hasHeader))
				{
					continue;
				}
				readerOptions.Add("HasHeader = " + (hasHeader ? "true" : "false"));
				writerOptions.Add("HasHeader = " + (hasHeader ? "true" : "false"));
				continue;
			}
			// Trimming only affects reading, so the writer gets no counterpart.
			case "TrimWhitespace":
				if (!(t.Value is bool trim))
				{
					continue;
				}
				readerOptions.Add("TrimWhitespace = " + (trim ? "true" : "false"));
				continue;
			case "Mode":
			{
				if (!(t.Value is int mode))
				{
					continue;
				}
				// The enum value is emitted as an integer cast, which keeps the generated code
				// independent of the member's name.
				string option = "Mode = (global::CsvHelper.CsvMode)(" + mode.ToString(CultureInfo.InvariantCulture) + ")";
				readerOptions.Add(option);
				writerOptions.Add(option);
				// Fixed-width mode is detected by comparing the value with the enum's FixedWidth
				// constant, so the layout can be added after the loop.
				fixedWidth = t.Type?.GetMembers("FixedWidth").OfType<IFieldSymbol>().FirstOrDefault()?.ConstantValue is int fixedWidthMode && fixedWidthMode == mode;
				continue;
			}
			// A line ending only matters to the writer.
			case "NewLine":
			{
				if (!(t.Value is string newLine))
				{
					continue;
				}
				writerOptions.Add("NewLine = " + Quote(newLine));
				continue;
			}
			case "Culture":
			{
				if (!(t.Value is string culture))
				{
					continue;
				}
				// Reader and writer share one culture, created from its name when the generated
				// options are built.
				string provider = "FormatProvider = global::System.Globalization.CultureInfo.GetCultureInfo(" + Quote(culture) + ")";
				readerOptions.Add(provider);
				writerOptions.Add(provider);
				continue;
			}
			case "NullValues":
			case "TrueValues":
			case "FalseValues":
				break;
			default:
				continue;
			}
			// The reader gets the full list. The writer gets only the first value, under the
			// singular name: "NullValues" with ["NA", "-"] gives the writer NullValue = "NA".
			if (!t.IsNull)
			{
				string[] values = Strings(t);
				readerOptions.Add(namedArgument.Key + " = new string[] { " + string.Join(", ", values.Select(Quote)) + " }");
				if (values.Length != 0)
				{
					writerOptions.Add(namedArgument.Key.Substring(0, namedArgument.Key.Length - 1) + " = " + Quote(values[0]));
				}
			}
		}
		// The widths apply only in fixed-width mode and only when Layout produced a valid layout.
		if (fixedWidth && layout.Length > 0)
		{
			string widths = "FieldWidths = new int[] { " + string.Join(", ", layout.Select((int w) => w.ToString(CultureInfo.InvariantCulture))) + " }";
			readerOptions.Add(widths);
			writerOptions.Add(widths);
		}
		return new OptionsModel(readerOptions.ToEquatableArray(), writerOptions.ToEquatableArray());
	}

	/// <summary>
	/// Checks that the host can receive a partial declaration and collects its containing types,
	/// outermost first, for the generated code to reopen. A type that cannot be generated is
	/// reported, and some checks stop at the first problem.
	/// </summary>
	private void CheckDeclaration(List<string> containers)
	{
		Location location = syntax.Identifier.GetLocation();
		bool allPartial = syntax.Modifiers.Any(SyntaxKind.PartialKeyword);
		// Every containing type must also be partial, or the generated nested declaration cannot
		// merge with them.
		for (TypeDeclarationSyntax? typeDeclarationSyntax = syntax.Parent as TypeDeclarationSyntax; typeDeclarationSyntax != null; typeDeclarationSyntax = typeDeclarationSyntax.Parent as TypeDeclarationSyntax)
		{
			allPartial &= typeDeclarationSyntax.Modifiers.Any(SyntaxKind.PartialKeyword);
			containers.Insert(0, "partial " + Keyword(typeDeclarationSyntax) + " " + typeDeclarationSyntax.Identifier.Text);
		}
		if (!allPartial)
		{
			Report(Diagnostics.NotPartial, location, host.Name);
		}
		// For a map, the mapped type is checked in CheckMappedType. Only the map class itself is
		// checked here.
		if (!mapped && type.IsRefLikeType)
		{
			Report(Diagnostics.UnsupportedRecordType, location, type.Name, "ref structs cannot be type arguments");
		}
		else
		{
			if (!mapped && (type.IsAbstract || type.IsStatic))
			{
				Report(Diagnostics.NoConstructor, location, type.Name, "the type is abstract or static");
				return;
			}
			// Walks from the host out through its containers: any generic or non-public/internal
			// level stops generation.
			for (INamedTypeSymbol? containingType = host; containingType != null; containingType = containingType.ContainingType)
			{
				if (containingType.IsGenericType)
				{
					Report(Diagnostics.UnsupportedRecordType, location, host.Name, "generic types and types nested in them are not supported");
					return;
				}
				if (!IsVisible(containingType.DeclaredAccessibility))
				{
					Report(Diagnostics.UnsupportedRecordType, location, host.Name, "the type must be accessible from its whole assembly (public or internal)");
					return;
				}
			}
			// The "file" modifier is matched by its text.
			if (syntax.Modifiers.Any((SyntaxToken m) => m.Text == "file"))
			{
				Report(Diagnostics.UnsupportedRecordType, location, host.Name, "file-local types are not supported");
			}
		}
	}

	/// <summary>
	/// Validates the type named by a record map and reports only the first problem found, at the
	/// map attribute when possible.
	/// </summary>
	private void CheckMappedType()
	{
		Location location = AttributeLocation(Attribute(host, mapAttribute), syntax.Identifier.GetLocation());
		string display = type.ToDisplayString();
		string? problem = null;
		if (type.TypeKind != TypeKind.Class && type.TypeKind != TypeKind.Struct)
		{
			problem = "only classes, structs and records can be mapped";
		}
		else if (type.IsRefLikeType)
		{
			problem = "ref structs cannot be type arguments";
		}
		else if (type.IsAbstract || type.IsStatic)
		{
			problem = "the type is abstract or static";
		}
		else if (type.IsUnboundGenericType || type.TypeArguments.Any((ITypeSymbol a) => a is ITypeParameterSymbol))
		{
			problem = "it is an open generic type; map a closed one, such as typeof(Pair<int>)";
		}
		else if (!compilation.IsSymbolAccessibleWithin(type, host))
		{
			problem = "the map class cannot access it";
		}
		else if (Attribute(type, recordAttribute) != null || Attribute(type, converterAttribute) != null)
		{
			problem = "it already has a mapper ([CsvRecord] or [CsvConverter])";
		}
		else if (Attribute(host, recordAttribute) != null)
		{
			problem = "the map class has [CsvRecord] too, whose code would clash with the map's";
		}
		if (problem != null)
		{
			Report(Diagnostics.InvalidRecordMap, location, host.Name, display, problem);
		}
	}

	/// <summary>
	/// Each instance field or property declared on the map class must name a member or constructor
	/// parameter of the mapped type, ignoring case, and have exactly its type.
	/// </summary>
	private void CheckMirrors(IMethodSymbol constructor)
	{
		foreach (ISymbol mirror in host.GetMembers().Where((ISymbol m) => !m.IsStatic && !m.IsImplicitlyDeclared && m.CanBeReferencedByName && (m is IFieldSymbol || m is IPropertySymbol { IsIndexer: false })))
		{
			ITypeSymbol mirrorType = TypeOf(mirror);
			IParameterSymbol? parameter = constructor.Parameters.FirstOrDefault((IParameterSymbol p) => string.Equals(p.Name, mirror.Name, StringComparison.OrdinalIgnoreCase));
			ISymbol? member = FindMember(mirror.Name);
			// The member's type counts only when its name matches exactly. For a mirror "name"
			// against a member "Name", the parameter's type is used, and without such a parameter
			// the mirror is reported.
			ITypeSymbol? memberType = ((member != null && string.Equals(member.Name, mirror.Name, StringComparison.Ordinal)) ? TypeOf(member) : parameter?.Type);
			Location? location = mirror.Locations.FirstOrDefault();
			if (memberType == null)
			{
				Report(Diagnostics.InvalidRecordMap, location, host.Name, type.ToDisplayString(), "'" + mirror.Name + "' is not a member or constructor parameter of '" + type.Name + "'");
			}
			else if (!SymbolEqualityComparer.Default.Equals(mirrorType, memberType))
			{
				Report(Diagnostics.InvalidRecordMap, location, host.Name, type.ToDisplayString(), "'" + host.Name + "." + mirror.Name + "' has type '" + mirrorType.ToDisplayString() + "', but '" + type.Name + "." + mirror.Name + "' has type '" + memberType.ToDisplayString() + "'");
			}
		}
	}

	private static ITypeSymbol TypeOf(ISymbol member)
	{
		if (!(member is IPropertySymbol propertySymbol))
		{
			return ((IFieldSymbol)member).Type;
		}
		return propertySymbol.Type;
	}

	/// <summary>
	/// Attributes for a member come from the member itself, or for a map from the map class's
	/// mirror with exactly the same name. A missing mirror gives null, meaning no attributes.
	/// </summary>
	private ISymbol? SourceOf(ISymbol member)
	{
		if (!mapped)
		{
			return member;
		}
		return MirrorOf(member.Name);
	}

	private ISymbol? MirrorOf(string name, bool ignoreCase = false)
	{
		return host.GetMembers().FirstOrDefault((ISymbol m) => !m.IsStatic && !m.IsImplicitlyDeclared && (m is IFieldSymbol || m is IPropertySymbol { IsIndexer: false }) && string.Equals(m.Name, name, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
	}

	/// <summary>
	/// Reports at the attribute source's own location when it is in source. A mapped type may come
	/// from metadata, so the map's identifier is used instead.
	/// </summary>
	private Location LocationOf(ISymbol member, ISymbol? source)
	{
		Location? location = source?.Locations.FirstOrDefault();
		if (location != null && location.IsInSource)
		{
			return location;
		}
		if (!mapped)
		{
			return member.Locations.FirstOrDefault()!;
		}
		return syntax.Identifier.GetLocation();
	}

	/// <summary>
	/// Uses the single [CsvConstructor] constructor when there is one. Otherwise it picks among
	/// public or internal, accessible, non-copy constructors: a parameterless one is preferred,
	/// else the unique one with the most parameters. With (a, b) and (a, b, c) it picks the second;
	/// two three-parameter constructors are an error.
	/// </summary>
	private IMethodSymbol? ChooseConstructor(INamedTypeSymbol record, out string? problem)
	{
		problem = null;
		List<IMethodSymbol> marked = record.InstanceConstructors.Where((IMethodSymbol c) => Attribute(c, constructorAttribute) != null).ToList();
		if (marked.Count > 1)
		{
			problem = "more than one constructor has [CsvConstructor]";
			return null;
		}
		IMethodSymbol method;
		if (marked.Count == 1)
		{
			method = marked[0];
		}
		else
		{
			List<IMethodSymbol> candidates = record.InstanceConstructors.Where((IMethodSymbol c) => IsVisible(c.DeclaredAccessibility) && compilation.IsSymbolAccessibleWithin(c, host) && !IsCopyConstructor(c, record)).ToList();
			IMethodSymbol? parameterless = candidates.FirstOrDefault((IMethodSymbol c) => c.Parameters.Length == 0);
			// A struct's implicit parameterless constructor wins only when every candidate is
			// parameterless, so a struct with an explicit parameterised constructor is built
			// through that one.
			if (parameterless != null && (!record.IsValueType || !parameterless.IsImplicitlyDeclared || candidates.All((IMethodSymbol c) => c.Parameters.Length == 0)))
			{
				method = parameterless;
			}
			else
			{
				var widest = (from c in candidates
					where c.Parameters.Length > 0
					group c by c.Parameters.Length).OrderByDescending((IGrouping<int, IMethodSymbol> g) => g.Key).FirstOrDefault();
				if (widest == null)
				{
					problem = "it has no public or internal constructor";
					return null;
				}
				if (widest.Count() > 1)
				{
					problem = $"several constructors take {widest.Key} parameters; mark one [CsvConstructor]";
					return null;
				}
				method = widest.First();
			}
		}
		// Marked constructors skip the earlier filters, so ref and out parameters and
		// accessibility are checked for every choice here.
		if (method.Parameters.Any((IParameterSymbol p) => p.RefKind is RefKind.Ref or RefKind.Out))
		{
			problem = "its constructor has ref or out parameters";
			return null;
		}
		if (!compilation.IsSymbolAccessibleWithin(method, host))
		{
			problem = "its [CsvConstructor] constructor is not accessible";
			return null;
		}
		return method;
	}

	/// <summary>
	/// Matches a single parameter of the type itself, the shape of a record's copy constructor,
	/// which is never a row constructor.
	/// </summary>
	private static bool IsCopyConstructor(IMethodSymbol constructor, INamedTypeSymbol record)
	{
		if (constructor.Parameters.Length == 1)
		{
			return SymbolEqualityComparer.Default.Equals(constructor.Parameters[0].Type, record);
		}
		return false;
	}

	private string ParameterAdvice(IMethodSymbol constructor, string name)
	{
		bool marked = Attribute(constructor, constructorAttribute) != null;
		string which = (marked ? "the [CsvConstructor] constructor" : "the constructor that creates the records (the one with the most parameters)");
		string advice = (mapped ? ("give the map class a stand-in '" + name + "' with a [CsvConverter]") : (marked ? "give the parameter a [CsvConverter], or mark another constructor [CsvConstructor]" : "mark another constructor [CsvConstructor] (it can be private), or give the parameter a [CsvConverter]"));
		return "it is a parameter of " + which + ", and constructor parameters cannot be ignored; " + advice;
	}

	/// <summary>
	/// Yields each instance field and property once, from the most derived declaration, paired with
	/// its place: the declaration whose position decides write order. Inaccessible members and
	/// non-public members without [CsvColumn] are skipped.
	/// </summary>
	private IEnumerable<(ISymbol Member, ISymbol Place)> Members()
	{
		List<INamedTypeSymbol> types = DeclaringTypes(type, host).ToList();
		Dictionary<string, ISymbol> read = new Dictionary<string, ISymbol>(StringComparer.Ordinal);
		foreach (ISymbol symbol in types.SelectMany((INamedTypeSymbol t) => t.GetMembers()).Where(IsInstanceMember))
		{
			// Declaring types come most derived first, so the first symbol per name is the most
			// derived one, hiding or overriding those below it.
			if (!read.ContainsKey(symbol.Name))
			{
				read.Add(symbol.Name, symbol);
			}
		}
		foreach (ISymbol place in types.SelectMany((INamedTypeSymbol t) => t.GetMembers()).Where(IsInstanceMember))
		{
			ISymbol member = read[place.Name];
			// Only the entry at the member's place is kept. For Derived overriding Base.P,
			// Derived.P is yielded once, at Base.P's position, and a hidden base member of the
			// same name is dropped.
			if (!Is(PlaceOf(member, types), place) || !compilation.IsSymbolAccessibleWithin(member, host) || (!IsVisible(member.DeclaredAccessibility) && Attribute(SourceOf(member), columnAttribute) == null))
			{
				continue;
			}
			yield return (member, place);
		}
	}

	/// <summary>
	/// Only named, non-static fields and non-indexer properties are candidates.
	/// CanBeReferencedByName leaves out compiler-generated symbols such as backing fields.
	/// </summary>
	private static bool IsInstanceMember(ISymbol member)
	{
		if (!member.IsStatic && member.CanBeReferencedByName)
		{
			if (!(member is IFieldSymbol))
			{
				if (member is IPropertySymbol { IsIndexer: false })
				{
					return true;
				}
				return false;
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// Follows overridden properties down the chain and keeps the lowest one declared in the
	/// analysed types. An override is thus placed where the property was first declared.
	/// </summary>
	private static ISymbol PlaceOf(ISymbol member, List<INamedTypeSymbol> types)
	{
		ISymbol place = member;
		for (IPropertySymbol? overridden = (member as IPropertySymbol)?.OverriddenProperty; overridden != null; overridden = overridden.OverriddenProperty)
		{
			if (types.Contains(overridden.ContainingType, SymbolEqualityComparer.Default))
			{
				place = overridden;
			}
		}
		return place;
	}

	/// <summary>
	/// Lists the record and its base types down to, but not including, object or ValueType.
	/// [CsvIgnoreBase] on the attributes type limits it to the record alone.
	/// </summary>
	private IEnumerable<INamedTypeSymbol> DeclaringTypes(INamedTypeSymbol record, INamedTypeSymbol attributes)
	{
		bool ignoreBase = Attribute(attributes, ignoreBaseAttribute) != null;
		INamedTypeSymbol? current = record;
		while (current != null && current.SpecialType != SpecialType.System_ValueType && current.SpecialType != SpecialType.System_Object)
		{
			yield return current;
			if (ignoreBase)
			{
				break;
			}
			current = current.BaseType;
		}
	}

	/// <summary>
	/// Finds a field or property by name, ignoring case, most derived type first. It is used to
	/// link constructor parameters and mirrors to members.
	/// </summary>
	private ISymbol? FindMember(string name)
	{
		for (INamedTypeSymbol? current = type; current != null; current = current.BaseType)
		{
			ISymbol? member = current.GetMembers().FirstOrDefault((ISymbol m) => (m is IPropertySymbol || m is IFieldSymbol) && !m.IsStatic && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
			if (member != null)
			{
				return member;
			}
		}
		return null;
	}

	/// <summary>
	/// Collects attribute settings from symbol, falling back to the fallback symbol for each
	/// attribute separately. Carrier follows overridden properties, so attributes on a base
	/// property apply to overrides.
	/// </summary>
	private MemberSettings Settings(ISymbol? symbol, ISymbol? fallback, string memberName)
	{
		MemberSettings settings = new MemberSettings
		{
			Name = memberName,
			Column = Attribute(symbol, columnAttribute) ?? Attribute(fallback, columnAttribute),
			Format = Attribute(symbol, formatAttribute) ?? Attribute(fallback, formatAttribute),
			Converter = Attribute(symbol, converterAttribute) ?? Attribute(fallback, converterAttribute),
			NullValues = Attribute(symbol, nullValuesAttribute) ?? Attribute(fallback, nullValuesAttribute),
			Booleans = Attribute(symbol, booleanValuesAttribute) ?? Attribute(fallback, booleanValuesAttribute),
			Default = Attribute(symbol, defaultAttribute) ?? Attribute(fallback, defaultAttribute),
			Culture = Attribute(symbol, cultureAttribute) ?? Attribute(fallback, cultureAttribute),
			Constant = Attribute(symbol, constantAttribute) ?? Attribute(fallback, constantAttribute),
			Validate = Attribute(symbol, validateAttribute) ?? Attribute(fallback, validateAttribute)
		};
		ISymbol? carrier = Carrier(symbol, converterAttribute) ?? Carrier(fallback, converterAttribute);
		// More than one [CsvConverter] on the carrying symbol is reported. The first one still
		// applies.
		if (carrier != null && carrier.GetAttributes().Count((AttributeData a) => Is(a.AttributeClass, converterAttribute)) > 1)
		{
			Report(Diagnostics.InvalidConverter, AttributeLocation(settings.Converter, carrier.Locations.FirstOrDefault()), type.Name + "." + memberName, ConverterName(settings.Converter!), "a member can have only one [CsvConverter]");
		}
		AttributeData? column = settings.Column;
		if (column == null)
		{
			return settings;
		}
		ImmutableArray<TypedConstant> constructorArguments = column.ConstructorArguments;
		// ColumnChosen marks settings that make no sense on a nested record: a name, Index,
		// NameIndex, Optional, Width or EndIndex. Prefix does not set it.
		if (constructorArguments.Length >= 1 && constructorArguments[0].Value is string name)
		{
			settings.Name = name;
			settings.ColumnChosen = true;
		}
		// Alternate names are read only from the two-argument constructor form.
		if (constructorArguments.Length == 2)
		{
			settings.AlternateNames = new EquatableArray<string>(Strings(constructorArguments[1]));
		}
		foreach (KeyValuePair<string, TypedConstant> namedArgument in column.NamedArguments)
		{
			switch (namedArgument.Key)
			{
			case "Index":
				if (namedArgument.Value.Value is int index)
				{
					settings.Index = index;
					settings.ColumnChosen = true;
				}
				break;
			case "NameIndex":
				if (namedArgument.Value.Value is int nameIndex)
				{
					// A negative NameIndex is treated as 0.
					settings.NameIndex = Math.Max(nameIndex, 0);
					settings.ColumnChosen = true;
				}
				break;
			case "Optional":
				if (namedArgument.Value.Value is bool optional)
				{
					settings.Optional = optional;
					settings.ColumnChosen = true;
				}
				break;
			case "Width":
				if (namedArgument.Value.Value is int width)
				{
					settings.Width = width;
					settings.ColumnChosen = true;
				}
				break;
			case "EndIndex":
				if (namedArgument.Value.Value is int endIndex)
				{
					settings.EndIndex = endIndex;
					settings.ColumnChosen = true;
				}
				break;
			case "Prefix":
				settings.Prefix = namedArgument.Value.Value as string;
				break;
			}
		}
		return settings;
	}

	/// <summary>
	/// Adds a single-value column and returns its position, which Field turns into "columnN". A
	/// non-zero width is kept for Layout. A Prefix is reported, since only nested records use one.
	/// </summary>
	private int AddColumn(MemberSettings settings, bool optional, string member, Location location)
	{
		columns.Add(new ColumnModel(settings.Name, settings.AlternateNames, settings.Index, optional, member, settings.NameIndex, owner));
		if (settings.Width != 0)
		{
			AttributeData? column = settings.Column;
			widths.Add(new WidthInfo(settings.Index, settings.Width, member, (column != null) ? AttributeLocation(column, location) : location));
		}
		if (settings.Prefix != null)
		{
			Report(Diagnostics.AttributeDoesNotApply, AttributeLocation(settings.Column, location), member, "[CsvColumn(Prefix = ...)]", "only members whose type is a record type ([CsvRecord], or a type with [CsvConverter]) have a prefix");
		}
		return columns.Count - 1;
	}

	/// <summary>
	/// Builds the fixed-width layout, one width per column index. Widths 5 at Index 0 and 10 at
	/// Index 1 give [5, 10]. Any error reports and returns an empty layout, so Options then adds no
	/// widths.
	/// </summary>
	private EquatableArray<int> Layout()
	{
		if (widths.Count == 0)
		{
			return EquatableArray<int>.Empty;
		}
		bool valid = true;
		foreach (WidthInfo width in widths)
		{
			if (width.Width < 0)
			{
				Report(Diagnostics.InvalidFixedWidthLayout, width.Location, type.Name, "'" + width.Member + "' has a negative width");
				valid = false;
			}
			else if (width.Index < 0)
			{
				Report(Diagnostics.InvalidFixedWidthLayout, width.Location, type.Name, "'" + width.Member + "' has a width but no index; add Index = n");
				valid = false;
			}
		}
		if (!valid)
		{
			return EquatableArray<int>.Empty;
		}
		Location location = syntax.Identifier.GetLocation();
		// Nested records have no fixed indexes, so they cannot be combined with a width layout.
		if (nested.Count > 0)
		{
			Report(Diagnostics.InvalidFixedWidthLayout, location, type.Name, "a type whose members have widths cannot have members whose type is a record type");
			return EquatableArray<int>.Empty;
		}
		// Index values start at -1, so the layout size assumes every column has an index; the
		// earlier width checks only reject width-bearing columns without one. With widths at
		// indexes 0, 1 and 3, the layout has 4 slots and column 2 is then reported as having no
		// width.
		int lastIndex = columns.Max((ColumnModel c) => c.Index);
		int[] layout = new int[lastIndex + 1];
		string?[] members = new string?[lastIndex + 1];
		foreach (WidthInfo width in widths)
		{
			// Two widths at the same index are reported and the first one is kept.
			if (members[width.Index] != null)
			{
				Report(Diagnostics.InvalidFixedWidthLayout, width.Location, type.Name, $"'{members[width.Index]}' and '{width.Member}' both give column {width.Index} a width");
				valid = false;
			}
			else
			{
				members[width.Index] = width.Member;
				layout[width.Index] = width.Width;
			}
		}
		for (int n = 0; n <= lastIndex; n++)
		{
			if (members[n] == null)
			{
				string index = n.ToString(CultureInfo.InvariantCulture);
				Report(Diagnostics.InvalidFixedWidthLayout, location, type.Name, "column " + index + " has no width; give a member [CsvColumn(Index = " + index + ", Width = n)]");
				valid = false;
			}
		}
		if (!valid)
		{
			return EquatableArray<int>.Empty;
		}
		return new EquatableArray<int>(layout);
	}

	/// <summary>
	/// Reads a member whose type (or Nullable&lt;T&gt; underlying type) has [CsvRecord] or
	/// [CsvConverter] through a shared nested reader. A member converter turns this off. Returns
	/// null when the member is not nested.
	/// </summary>
	private string? NestedValue(ITypeSymbol memberType, MemberSettings settings, string display, Location location, out string? nestedField)
	{
		nestedField = null;
		INamedTypeSymbol? record = RecordTypeOf(memberType);
		if (settings.Converter != null || record == null)
		{
			return null;
		}
		if (settings.ColumnChosen)
		{
			Report(Diagnostics.AttributeDoesNotApply, AttributeLocation(settings.Column, location), display, "[CsvColumn] with a name, Index, Optional or Width", "the member's type is a record type, which reads the columns of its own members; only Prefix applies");
		}
		foreach (var (attribute, attributeName) in new (AttributeData?, string)[5]
		{
			(settings.Format, "[CsvFormat]"),
			(settings.NullValues, "[CsvNullValues]"),
			(settings.Booleans, "[CsvBooleanValues]"),
			(settings.Default, "[CsvDefault]"),
			(settings.Culture, "[CsvCulture]")
		})
		{
			if (attribute != null)
			{
				Report(Diagnostics.AttributeDoesNotApply, AttributeLocation(attribute, location), display, attributeName, "the member's type is a record type, which reads the columns of its own members");
			}
		}
		// A nested chain that reaches the analysed type again would create mappers forever, so it
		// is reported and read as default.
		if (LeadsBack(record, new HashSet<INamedTypeSymbol>(SymbolEqualityComparer.Default)))
		{
			Report(Diagnostics.UnsupportedRecordType, location, type.Name, "it contains itself through '" + display + "', so its mapper would never finish creating nested mappers");
			return "default!";
		}
		string fullName = Display(record);
		string prefix = settings.Prefix ?? "";
		// Members of the same record type and prefix share one field. Two Address members without
		// a prefix both read through "record0", while a different prefix gets a new field.
		NestedModel? nestedModel = nested.FirstOrDefault((NestedModel n) => n.Type == fullName && n.Prefix == prefix);
		string? field = nestedModel?.Field;
		field ??= "record" + nested.Count.ToString(CultureInfo.InvariantCulture);
		if (nestedModel == null)
		{
			nested.Add(new NestedModel(field, fullName, prefix, EquatableArray<int>.Empty));
			nestedOwners.Add(new List<int>());
		}
		nestedOwners[(nestedModel == null) ? (nested.Count - 1) : nested.IndexOf(nestedModel)].Add(owner);
		nestedField = field;
		// Indexes inside a nested record cannot keep their meaning once its columns are written
		// inside another record, so writing is blocked.
		if (HasColumnIndexes(record))
		{
			writeProblems.Add("the nested record '" + display + "' has columns with an index ([CsvColumn(Index = n)]), which a record written inside another one cannot keep");
		}
		return field + ".Read(reader)";
	}

	/// <summary>
	/// True when any constructor parameter or instance member of the record has [CsvColumn] with an
	/// Index of 0 or more.
	/// </summary>
	private bool HasColumnIndexes(INamedTypeSymbol record)
	{
		if (ChooseConstructor(record, out var _) is IMethodSymbol method && method.Parameters.Any(HasColumnIndex))
		{
			return true;
		}
		foreach (INamedTypeSymbol declaring in DeclaringTypes(record, record))
		{
			if (declaring.GetMembers().Any((ISymbol m) => !m.IsStatic && (m is IFieldSymbol || m is IPropertySymbol) && HasColumnIndex(m)))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// True when the member reads its own value through a converter, a constant, or an assembly
	/// converter for its type or its Nullable&lt;T&gt; underlying type, so it does not nest
	/// records.
	/// </summary>
	private bool ReadsItself(ISymbol symbol, ITypeSymbol memberType)
	{
		if (Attribute(symbol, converterAttribute) == null && Attribute(symbol, constantAttribute) == null)
		{
			ITypeSymbol? arg = (IsNullable(memberType) ? ((INamedTypeSymbol)memberType).TypeArguments[0] : null);
			if (!assemblyConverters.ContainsKey(memberType))
			{
				if (arg != null)
				{
					return assemblyConverters.ContainsKey(arg);
				}
				return false;
			}
			return true;
		}
		return true;
	}

	/// <summary>
	/// Unwraps Nullable&lt;T&gt; and returns the type only when it has [CsvRecord] or
	/// [CsvConverter].
	/// </summary>
	private INamedTypeSymbol? RecordTypeOf(ITypeSymbol memberType)
	{
		if (memberType is INamedTypeSymbol namedTypeSymbol)
		{
			INamedTypeSymbol originalDefinition = namedTypeSymbol.OriginalDefinition;
			if (originalDefinition != null && originalDefinition.SpecialType == SpecialType.System_Nullable_T)
			{
				memberType = namedTypeSymbol.TypeArguments[0];
			}
		}
		if (!(memberType is INamedTypeSymbol record) || (Attribute(record, recordAttribute) == null && Attribute(record, converterAttribute) == null))
		{
			return null;
		}
		return record;
	}

	/// <summary>
	/// Depth-first search for the analysed type through nested record members. For A containing B
	/// and B containing A, analysing A calls LeadsBack(B), whose nested types include A, so it
	/// returns true. visited stops loops that do not pass through the analysed type.
	/// </summary>
	private bool LeadsBack(INamedTypeSymbol record, HashSet<INamedTypeSymbol> visited)
	{
		if (SymbolEqualityComparer.Default.Equals(record, type))
		{
			return true;
		}
		// Types with only [CsvConverter] read themselves, so their members are not followed.
		if (!visited.Add(record) || Attribute(record, recordAttribute) == null)
		{
			return false;
		}
		foreach (INamedTypeSymbol nestedType in NestedTypesOf(record))
		{
			if (LeadsBack(nestedType, visited))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Yields the record types of the members a record would read nested: constructor parameters
	/// first, then properties with a setter and writable fields, skipping ignored members, members
	/// named like a parameter and members that read themselves.
	/// </summary>
	private IEnumerable<INamedTypeSymbol> NestedTypesOf(INamedTypeSymbol record)
	{
		HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		IMethodSymbol? constructor = ChooseConstructor(record, out var _);
		if (constructor != null)
		{
			foreach (IParameterSymbol parameter in constructor.Parameters)
			{
				names.Add(parameter.Name);
				if (ReadsItself(parameter, parameter.Type))
				{
					continue;
				}
				INamedTypeSymbol? nestedType = RecordTypeOf(parameter.Type);
				if (nestedType != null)
				{
					yield return nestedType;
				}
			}
		}
		foreach (INamedTypeSymbol declaring in DeclaringTypes(record, record))
		{
			foreach (ISymbol member in declaring.GetMembers())
			{
				if (member.IsStatic || !member.CanBeReferencedByName || names.Contains(member.Name) || Attribute(member, ignoreAttribute) != null)
				{
					continue;
				}
				ITypeSymbol? memberType;
				if (member is IPropertySymbol { IsIndexer: false } p && Setter(p) != null)
				{
					memberType = p.Type;
				}
				else if (!(member is IFieldSymbol { IsReadOnly: false, IsConst: false } fieldSymbol))
				{
					memberType = null;
				}
				else
				{
					memberType = fieldSymbol.Type;
				}
				if (memberType != null && !ReadsItself(member, memberType))
				{
					INamedTypeSymbol? nestedType = RecordTypeOf(memberType);
					if (nestedType != null)
					{
						yield return nestedType;
					}
				}
			}
		}
	}

	/// <summary>
	/// Builds the read expression for one column in layers: the base read, then null values, then
	/// the null check, and the default-on-empty test outermost. For int? with [CsvDefault(0)] at
	/// column 2 it gives "reader.IsEmpty(column2) ? (int?)(0) : (reader.IsNull(column2) ?
	/// default(int?) : reader.Parse&lt;int&gt;(column2))".
	/// </summary>
	private string? ReadMember(ITypeSymbol memberType, string column, MemberSettings settings, string display, Location location)
	{
		ITypeSymbol? underlying = (memberType is INamedTypeSymbol { OriginalDefinition: { SpecialType: SpecialType.System_Nullable_T } } namedTypeSymbol) ? namedTypeSymbol.TypeArguments[0] : null;
		string? culture = ((settings.Culture == null) ? null : CultureName(settings.Culture, display, location));
		ReadContext reader = new ReadContext(column, culture);
		string? nullExpression = null;
		string? value;
		if (settings.Converter != null)
		{
			// The converter field and whether it converts the underlying type are kept in
			// settings, because WriteLines writes through the same converter.
			value = ConverterValue(memberType, underlying, settings.Converter, column, display, location, out var readsUnderlying, out var converterField);
			settings.ConverterField = converterField;
			settings.ConverterReadsUnderlying = readsUnderlying;
			// A converter for T on a T? member reads only non-null fields, so the null check is
			// added around it.
			if (readsUnderlying)
			{
				nullExpression = "default(" + Display(memberType) + ")";
			}
			foreach (var (attribute, attributeName) in new (AttributeData?, string)[3]
			{
				(settings.Format, "[CsvFormat]"),
				(settings.Booleans, "[CsvBooleanValues]"),
				(settings.Culture, "[CsvCulture]")
			})
			{
				if (attribute != null)
				{
					Report(Diagnostics.AttributeDoesNotApply, AttributeLocation(attribute, location), display, attributeName, "the member is read by its [CsvConverter]");
				}
			}
		}
		else
		{
			value = ReadValue(underlying ?? memberType, reader, settings, display, location);
			// Recorded so the writer formats with the culture only when reading actually used it.
			settings.CultureUsed = reader.CultureUsed;
			if (underlying != null)
			{
				nullExpression = "default(" + Display(memberType) + ")";
			}
			else if (memberType.NullableAnnotation == NullableAnnotation.Annotated && Is(memberType, uriType))
			{
				nullExpression = "null";
			}
			// A culture that no parse used is reported. A null culture name was already reported
			// by CultureName.
			if (settings.Culture != null && culture != null && !reader.CultureUsed)
			{
				Report(Diagnostics.AttributeDoesNotApply, AttributeLocation(settings.Culture, location), display, "[CsvCulture]", "'" + memberType.ToDisplayString() + "' is not parsed with a format provider");
			}
		}
		if (value == null)
		{
			return null;
		}
		AttributeData? nullVals = settings.NullValues;
		if (nullVals != null)
		{
			string[] nullTexts = Strings(nullVals.ConstructorArguments.FirstOrDefault());
			// Null values need a member that can hold null: a reference type or Nullable<T>.
			if (memberType.IsValueType && underlying == null)
			{
				Report(Diagnostics.AttributeDoesNotApply, AttributeLocation(nullVals, location), display, "[CsvNullValues]", "'" + memberType.ToDisplayString() + "' cannot be null; make the member nullable");
			}
			else if (nullTexts.Length == 0)
			{
				Report(Diagnostics.InvalidAttributeArgument, AttributeLocation(nullVals, location), display, "[CsvNullValues]", "it lists no values");
			}
			else
			{
				value = NullMatcher(nullTexts) + "(reader.GetSpan(" + column + ")) ? " + Default(memberType) + " : " + Parenthesize(value);
				// The first null text is what the writer emits for null.
				settings.NullValue = nullTexts[0];
			}
		}
		if (nullExpression != null)
		{
			value = "reader.IsNull(" + column + ") ? " + nullExpression + " : " + Parenthesize(value);
		}
		AttributeData? defaultValue = settings.Default;
		if (defaultValue != null)
		{
			string? literal = DefaultLiteral(defaultValue, memberType, display, location, "[CsvDefault]");
			if (literal != null)
			{
				value = "reader.IsEmpty(" + column + ") ? " + literal + " : " + Parenthesize(value);
			}
		}
		return value;
	}

	/// <summary>
	/// Chooses how one field becomes fieldType, in order: boolean values, format, string, built-in
	/// types through reader.Parse, Uri, enum, span parsing, then a static Parse method. Returns
	/// null when nothing fits. An invalid [CsvBooleanValues] or [CsvFormat] is reported and falls
	/// through to the later rules.
	/// </summary>
	private string? ReadValue(ITypeSymbol fieldType, ReadContext context, MemberSettings settings, string display, Location location)
	{
		string column = context.Column;
		AttributeData? booleans = settings.Booleans;
		if (booleans != null)
		{
			ImmutableArray<TypedConstant> constructorArguments = booleans.ConstructorArguments;
			// Values are trimmed of spaces and tabs and de-duplicated. A value in both lists,
			// ignoring case, is rejected.
			string[] trueValues = ((constructorArguments.Length == 2) ? Trimmed(Strings(constructorArguments[0])) : Array.Empty<string>());
			string[] falseValues = ((constructorArguments.Length == 2) ? Trimmed(Strings(constructorArguments[1])) : Array.Empty<string>());
			string? overlap = trueValues.FirstOrDefault((string t) => falseValues.Contains(t, StringComparer.OrdinalIgnoreCase));
			if (fieldType.SpecialType != SpecialType.System_Boolean)
			{
				Report(Diagnostics.AttributeDoesNotApply, AttributeLocation(booleans, location), display, "[CsvBooleanValues]", "'" + fieldType.ToDisplayString() + "' is not bool");
			}
			else if (trueValues.Length == 0 || falseValues.Length == 0)
			{
				Report(Diagnostics.InvalidAttributeArgument, AttributeLocation(booleans, location), display, "[CsvBooleanValues]", "it needs at least one true and one false value");
			}
			else if (overlap != null)
			{
				Report(Diagnostics.InvalidAttributeArgument, AttributeLocation(booleans, location), display, "[CsvBooleanValues]", "'" + overlap + "' is both a true and a false value");
			}
			else
			{
				// The first true and false values are kept for the writer.
				settings.TrueValue = trueValues[0];
				settings.FalseValue = falseValues[0];
				return BooleanMethod(trueValues, falseValues) + "(reader, " + column + ")";
			}
		}
		AttributeData? format = settings.Format;
		if (format != null)
		{
			ImmutableArray<TypedConstant> formatArguments = format.ConstructorArguments;
			string? mainFormat = formatArguments.FirstOrDefault().Value as string;
			if (mainFormat == null)
			{
				Report(Diagnostics.InvalidAttributeArgument, AttributeLocation(format, location), display, "[CsvFormat]", "the format is null");
			}
			else
			{
				string[] moreFormats = ((formatArguments.Length > 1) ? Strings(formatArguments[1]) : Array.Empty<string>());
				string[] formats = new string[1 + moreFormats.Length];
				formats[0] = mainFormat;
				moreFormats.CopyTo(formats, 1);
				string? value = FormatValue(fieldType, formats, context);
				if (value != null)
				{
					settings.FormatUsed = mainFormat;
					return value;
				}
				string signature = ((formats.Length == 1) ? "string, string, IFormatProvider" : "string, string[], IFormatProvider");
				Report(Diagnostics.AttributeDoesNotApply, AttributeLocation(format, location), display, "[CsvFormat]", "'" + fieldType.ToDisplayString() + "' has no static ParseExact(" + signature + ") method");
			}
		}
		if (fieldType.SpecialType == SpecialType.System_String)
		{
			if (fieldType.NullableAnnotation != NullableAnnotation.Annotated)
			{
				return "reader.GetString(" + column + ")";
			}
			return "reader.GetStringOrNull(" + column + ")";
		}
		string typeName = fieldType.ToDisplayString();
		if (fieldType.SpecialType is SpecialType.System_Byte or SpecialType.System_SByte or SpecialType.System_Int16 or SpecialType.System_UInt16 or SpecialType.System_Int32 or SpecialType.System_UInt32 or SpecialType.System_Int64 or SpecialType.System_UInt64 or SpecialType.System_Single or SpecialType.System_Double or SpecialType.System_Decimal or SpecialType.System_Char or SpecialType.System_DateTime or SpecialType.System_Boolean || (typeName == "System.DateTimeOffset" || typeName == "System.Guid" || typeName == "System.TimeSpan" || typeName == "System.Numerics.BigInteger"))
		{
			// bool and Guid are parsed without a culture even when one is set.
			if (context.CultureName == null || fieldType.SpecialType == SpecialType.System_Boolean || typeName == "System.Guid")
			{
				return "reader.Parse<" + Display(fieldType) + ">(" + column + ")";
			}
			return "reader.Parse<" + Display(fieldType) + ">(" + column + ", " + Provider(context) + ")";
		}
		if (Is(fieldType, uriType))
		{
			return "new global::System.Uri(reader.GetString(" + column + "), global::System.UriKind.RelativeOrAbsolute)";
		}
		if (fieldType.TypeKind == TypeKind.Enum)
		{
			return EnumMethod((INamedTypeSymbol)fieldType) + "(reader, " + column + ")";
		}
		// A type implementing ISpanParsable of itself is parsed by the reader without building a
		// string, when the reader supports it.
		if (readerParsesSpans && fieldType.AllInterfaces.Any((INamedTypeSymbol i) => Is(i.OriginalDefinition, spanParsable) && SymbolEqualityComparer.Default.Equals(i.TypeArguments[0], fieldType)))
		{
			if (context.CultureName == null || !readerParsesSpansWithProvider)
			{
				return "reader.Parse<" + Display(fieldType) + ">(" + column + ")";
			}
			return "reader.Parse<" + Display(fieldType) + ">(" + column + ", " + Provider(context) + ")";
		}
		List<IMethodSymbol> parses = StaticMethods(fieldType, "Parse").Where((IMethodSymbol m) => m.Parameters[0].Type.SpecialType == SpecialType.System_String).ToList();
		// Parse(string, IFormatProvider) is preferred over Parse(string).
		if (parses.Any((IMethodSymbol m) => m.Parameters.Length == 2 && Is(m.Parameters[1].Type, formatProvider)))
		{
			return Display(fieldType) + ".Parse(reader.GetString(" + column + "), " + Provider(context) + ")";
		}
		if (parses.Any((IMethodSymbol m) => m.Parameters.Length == 1))
		{
			return Display(fieldType) + ".Parse(reader.GetString(" + column + "))";
		}
		return null;
	}

	/// <summary>
	/// Returns a ParseExact expression for the given formats, or null when the type has no usable
	/// ParseExact. DateTime, DateTimeOffset and TimeSpan, plus DateOnly and TimeOnly when span
	/// parsing exists, use reader.ParseExact. Other types need their own static ParseExact(string,
	/// string or string[], ...).
	/// </summary>
	private string? FormatValue(ITypeSymbol fieldType, string[] formats, ReadContext context)
	{
		string column = context.Column;
		bool several = formats.Length > 1;
		string typeName = fieldType.ToDisplayString();
		bool readerParsesExact = fieldType.SpecialType == SpecialType.System_DateTime || typeName == "System.DateTimeOffset" || typeName == "System.TimeSpan" || (readerParsesSpans && (typeName == "System.DateOnly" || typeName == "System.TimeOnly"));
		List<IMethodSymbol> parseExacts = (readerParsesExact ? new List<IMethodSymbol>() : StaticMethods(fieldType, "ParseExact").Where((IMethodSymbol m) => m.Parameters.Length >= 2 && m.Parameters[0].Type.SpecialType == SpecialType.System_String && (!several ? (m.Parameters[1].Type.SpecialType == SpecialType.System_String) : (m.Parameters[1].Type is IArrayTypeSymbol { ElementType: not null } arrayTypeSymbol && arrayTypeSymbol.ElementType.SpecialType == SpecialType.System_String))).ToList());
		// An overload qualifies with or without an IFormatProvider third parameter, as long as any
		// further parameters are optional. The provider form is preferred.
		bool withProvider = parseExacts.Any((IMethodSymbol m) => m.Parameters.Length >= 3 && Is(m.Parameters[2].Type, formatProvider) && m.Parameters.Skip(3).All((IParameterSymbol p) => p.IsOptional));
		bool withoutProvider = parseExacts.Any((IMethodSymbol m) => m.Parameters.Skip(2).All((IParameterSymbol p) => p.IsOptional));
		if (!readerParsesExact && !withProvider && !withoutProvider)
		{
			return null;
		}
		// One format becomes a literal. Several become a shared array field such as "formats0".
		string format = (several ? FormatArray(formats) : SymbolDisplay.FormatLiteral(formats[0], quote: true));
		if (readerParsesExact)
		{
			if (context.CultureName != null)
			{
				return "reader.ParseExact<" + Display(fieldType) + ">(" + column + ", " + format + ", " + Provider(context) + ")";
			}
			return "reader.ParseExact<" + Display(fieldType) + ">(" + column + ", " + format + ")";
		}
		if (!withProvider)
		{
			return Display(fieldType) + ".ParseExact(reader.GetString(" + column + "), " + format + ")";
		}
		return Display(fieldType) + ".ParseExact(reader.GetString(" + column + "), " + format + ", " + Provider(context) + ")";
	}

	/// <summary>
	/// Returns the field holding these formats, reusing an existing field for an identical list in
	/// the same order.
	/// </summary>
	private string FormatArray(string[] formats)
	{
		EquatableArray<string> formatsKey = new EquatableArray<string>(formats);
		FormatArrayModel? formatArrayModel = formatArrays.FirstOrDefault((FormatArrayModel f) => f.Formats.Equals(formatsKey));
		if (formatArrayModel != null)
		{
			return formatArrayModel.Field;
		}
		string field = "formats" + formatArrays.Count.ToString(CultureInfo.InvariantCulture);
		formatArrays.Add(new FormatArrayModel(field, formatsKey));
		return field;
	}

	/// <summary>
	/// Static methods with at least one parameter that return the type itself and are accessible
	/// from the host.
	/// </summary>
	private IEnumerable<IMethodSymbol> StaticMethods(ITypeSymbol fieldType, string name)
	{
		return from m in fieldType.GetMembers(name).OfType<IMethodSymbol>()
			where m.IsStatic && SymbolEqualityComparer.Default.Equals(m.ReturnType, fieldType) && compilation.IsSymbolAccessibleWithin(m, host) && m.Parameters.Length > 0
			select m;
	}

	/// <summary>
	/// Without a culture the generated code uses the caller's "provider" and needsProvider is set.
	/// With one, it marks the culture as used and returns a shared field per culture name, such as
	/// "culture0".
	/// </summary>
	private string Provider(ReadContext context)
	{
		if (context.CultureName == null)
		{
			needsProvider = true;
			return "provider";
		}
		context.CultureUsed = true;
		CultureModel? cultureModel = cultures.FirstOrDefault((CultureModel c) => c.Name == context.CultureName);
		if (cultureModel != null)
		{
			return cultureModel.Field;
		}
		string field = "culture" + cultures.Count.ToString(CultureInfo.InvariantCulture);
		cultures.Add(new CultureModel(field, context.CultureName));
		return field;
	}

	private string? CultureName(AttributeData attribute, string display, Location location)
	{
		if (attribute.ConstructorArguments.FirstOrDefault().Value is string result)
		{
			return result;
		}
		Report(Diagnostics.InvalidAttributeArgument, AttributeLocation(attribute, location), display, "[CsvCulture]", "the culture name is null");
		return null;
	}

	/// <summary>
	/// Builds "converterN.Read(reader, column)". An unresolved converter type returns "default!"
	/// without a report of its own. Other problems are reported and also read as default.
	/// </summary>
	private string? ConverterValue(ITypeSymbol memberType, ITypeSymbol? underlying, AttributeData attribute, string column, string display, Location location, out bool readsUnderlying, out string? converterField)
	{
		readsUnderlying = false;
		converterField = null;
		TypedConstant typedConstant = attribute.ConstructorArguments.FirstOrDefault();
		INamedTypeSymbol? converterType = typedConstant.Value as INamedTypeSymbol;
		if (converterType == null || converterType.TypeKind == TypeKind.Error)
		{
			return "default!";
		}
		string? problem = null;
		if ((converterType.TypeKind != TypeKind.Class && converterType.TypeKind != TypeKind.Struct) || converterType.IsAbstract)
		{
			problem = "it must be a class or struct that is not abstract or static";
		}
		else if (converterType.IsUnboundGenericType || converterType.TypeArguments.Any((ITypeSymbol a) => a is ITypeParameterSymbol))
		{
			problem = "it is an open generic type";
		}
		else if (!compilation.IsSymbolAccessibleWithin(converterType, host) || !converterType.InstanceConstructors.Any((IMethodSymbol c) => c.Parameters.Length == 0 && compilation.IsSymbolAccessibleWithin(c, host)))
		{
			problem = "it needs a public or internal parameterless constructor";
		}
		else if (!Implements(converterType, memberType))
		{
			// A converter for T on a T? member is accepted and flagged, so reading and writing
			// handle null around it.
			if (underlying != null && Implements(converterType, underlying))
			{
				readsUnderlying = true;
			}
			else
			{
				problem = "it does not implement ICsvConverter<" + memberType.ToDisplayString() + ">";
			}
		}
		if (problem != null)
		{
			Report(Diagnostics.InvalidConverter, AttributeLocation(attribute, location), display, converterType.ToDisplayString(), problem);
			return "default!";
		}
		string fullName = Display(converterType);
		// All members with the same converter type share one field.
		ConverterModel? converterModel = converters.FirstOrDefault((ConverterModel c) => c.Type == fullName);
		string? field = converterModel?.Field;
		field ??= "converter" + converters.Count.ToString(CultureInfo.InvariantCulture);
		if (converterModel == null)
		{
			converters.Add(new ConverterModel(field, fullName));
		}
		converterField = field;
		return field + ".Read(reader, " + column + ")";
	}

	private bool Implements(INamedTypeSymbol converter, ITypeSymbol valueType)
	{
		return converter.AllInterfaces.Any((INamedTypeSymbol i) => Is(i.OriginalDefinition, converterInterface) && SymbolEqualityComparer.Default.Equals(i.TypeArguments[0], valueType));
	}

	private static string ConverterName(AttributeData attribute)
	{
		if (!(attribute.ConstructorArguments.FirstOrDefault().Value is INamedTypeSymbol namedTypeSymbol))
		{
			return "?";
		}
		return namedTypeSymbol.ToDisplayString();
	}

	/// <summary>
	/// Turns a [CsvDefault] or [CsvConstant] argument into a literal for the member's type, or
	/// returns null after reporting. Null is allowed only for reference types and
	/// Nullable&lt;T&gt;. [CsvDefault(1)] on a long member gives "(long)(1)".
	/// </summary>
	private string? DefaultLiteral(AttributeData attribute, ITypeSymbol memberType, string display, Location location, string name)
	{
		TypedConstant typedConstant = attribute.ConstructorArguments.FirstOrDefault();
		Location attributeLocation = AttributeLocation(attribute, location);
		if (typedConstant.IsNull)
		{
			if (memberType.IsReferenceType || memberType is INamedTypeSymbol { OriginalDefinition: { SpecialType: SpecialType.System_Nullable_T } })
			{
				return Default(memberType);
			}
			Report(Diagnostics.InvalidAttributeArgument, attributeLocation, display, name, "'" + memberType.ToDisplayString() + "' cannot be null");
			return null;
		}
		if (typedConstant.Kind is not TypedConstantKind.Primitive and not TypedConstantKind.Enum || typedConstant.Type == null)
		{
			Report(Diagnostics.InvalidAttributeArgument, attributeLocation, display, name, "the value must be a constant of the member's type, or null");
			return null;
		}
		string literal = Literal(typedConstant.Value, typedConstant.Type);
		// Implicit convertibility is checked by parsing the literal and classifying its conversion
		// at the declaration, as the compiler would for an assignment.
		if (!semanticModel.ClassifyConversion(syntax.SpanStart, SyntaxFactory.ParseExpression(literal), memberType).IsImplicit)
		{
			Report(Diagnostics.InvalidAttributeArgument, attributeLocation, display, name, literal + " does not convert implicitly to '" + memberType.ToDisplayString() + "'");
			return null;
		}
		if (!SymbolEqualityComparer.Default.Equals(typedConstant.Type, memberType))
		{
			return "(" + Display(memberType) + ")(" + literal + ")";
		}
		return literal;
	}

	/// <summary>
	/// Returns the "IsNullN" matcher for these texts, reusing one with the same list in the same
	/// order.
	/// </summary>
	private string NullMatcher(string[] values)
	{
		EquatableArray<string> key = new EquatableArray<string>(values);
		NullMatcherModel? nullMatcherModel = nullMatchers.FirstOrDefault((NullMatcherModel m) => m.Values.Equals(key));
		if (nullMatcherModel != null)
		{
			return nullMatcherModel.Method;
		}
		string method = "IsNull" + nullMatchers.Count.ToString(CultureInfo.InvariantCulture);
		nullMatchers.Add(new NullMatcherModel(method, key));
		return method;
	}

	/// <summary>
	/// Returns the "ParseBooleanN" method for this pair of value lists, reusing an existing one
	/// when both lists match.
	/// </summary>
	private string BooleanMethod(string[] trueValues, string[] falseValues)
	{
		EquatableArray<string> trueKey = new EquatableArray<string>(trueValues);
		EquatableArray<string> falseKey = new EquatableArray<string>(falseValues);
		BooleanModel? booleanModel = booleans.FirstOrDefault((BooleanModel b) => b.TrueValues.Equals(trueKey) && b.FalseValues.Equals(falseKey));
		if (booleanModel != null)
		{
			return booleanModel.Method;
		}
		string method = "ParseBoolean" + booleans.Count.ToString(CultureInfo.InvariantCulture);
		booleans.Add(new BooleanModel(method, trueKey, falseKey));
		return method;
	}

	private static string Field(int column)
	{
		return "column" + column.ToString(CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Returns the "ParseEnumN" method for an enum, building its text-to-member table on first use.
	/// Member names and [CsvEnumName] aliases share one table. An alias already naming a different
	/// member is reported and not added.
	/// </summary>
	private string EnumMethod(INamedTypeSymbol enumType)
	{
		string fullName = Display(enumType);
		EnumModel? enumModel = enums.FirstOrDefault((EnumModel e) => e.Type == fullName);
		if (enumModel != null)
		{
			return enumModel.Method;
		}
		List<EnumNameModel> names = new List<EnumNameModel>();
		foreach (IFieldSymbol member in from f in enumType.GetMembers().OfType<IFieldSymbol>()
			where f.HasConstantValue
			select f)
		{
			// Each enum member's own name maps to itself first, so an alias cannot take over a
			// real member name that comes earlier; an earlier alias that takes a later name is reported.
			EnumNameModel? taken = names.FirstOrDefault((EnumNameModel n) => n.Text == member.Name);
			if (taken == null)
			{
				names.Add(new EnumNameModel(member.Name, member.Name));
			}
			else
			{
				Report(Diagnostics.InvalidAttributeArgument, member.Locations.FirstOrDefault(), enumType.ToDisplayString() + "." + taken.Member, "[CsvEnumName]", "'" + member.Name + "' names the member " + member.Name);
			}
			AttributeData? enumName = Attribute(member, enumNameAttribute);
			if (enumName != null)
			{
				Location location = AttributeLocation(enumName, member.Locations.FirstOrDefault());
				string[] aliases = Strings(enumName.ConstructorArguments.FirstOrDefault());
				if (aliases.Length == 0)
				{
					Report(Diagnostics.InvalidAttributeArgument, location, enumType.ToDisplayString() + "." + member.Name, "[CsvEnumName]", "it lists no names");
				}
				foreach (string alias in aliases)
				{
					EnumNameModel? existing = names.FirstOrDefault((EnumNameModel n) => n.Text == alias);
					if (existing == null)
					{
						names.Add(new EnumNameModel(alias, member.Name));
					}
					else if (existing.Member != member.Name)
					{
						Report(Diagnostics.InvalidAttributeArgument, location, enumType.ToDisplayString() + "." + member.Name, "[CsvEnumName]", "'" + alias + "' already names " + existing.Member);
					}
				}
			}
		}
		// One method per enum type: every member reading the same enum shares it.
		string method = "ParseEnum" + enums.Count.ToString(CultureInfo.InvariantCulture);
		enums.Add(new EnumModel(method, fullName, enumType.ToDisplayString(), names.ToEquatableArray()));
		return method;
	}

	/// <summary>
	/// Returns "record.Name" when the writer can read the member, with keywords escaped
	/// ("record.@class"). Otherwise it records why the type cannot be written and returns null.
	/// </summary>
	private string? WriteAccess(ISymbol? member, string display, string name)
	{
		if (member is IFieldSymbol)
		{
			if (compilation.IsSymbolAccessibleWithin(member, host))
			{
				return "record." + Escape(member.Name);
			}
		}
		else if (member is IPropertySymbol property)
		{
			IMethodSymbol? getter = Getter(property);
			if (getter != null && compilation.IsSymbolAccessibleWithin(getter, host))
			{
				return "record." + Escape(member.Name);
			}
		}
		else
		{
			writeProblems.Add("the constructor parameter '" + name + "' has no property or field to write it from");
			return null;
		}
		writeProblems.Add("'" + display + "' has no getter that the writer can use");
		return null;
	}

	/// <summary>
	/// Counts the base types above the declaring type. A member of Base : object gets 1 and one of
	/// Derived : Base gets 2, so base members sort first.
	/// </summary>
	private static int Depth(INamedTypeSymbol? declaringType)
	{
		int depth = 0;
		for (INamedTypeSymbol? baseType = declaringType?.BaseType; baseType != null; baseType = baseType.BaseType)
		{
			depth++;
		}
		return depth;
	}

	/// <summary>
	/// Adds a writer column for a single value. The number in its variable name follows the write
	/// column count, so pattern variables never clash.
	/// </summary>
	private void AddWrite(int group, int depth, string? access, ITypeSymbol memberType, MemberSettings settings, string display)
	{
		if (access != null)
		{
			List<string> lines = WriteLines(memberType, access, settings, "value" + writeColumns.Count.ToString(CultureInfo.InvariantCulture));
			writeColumns.Add(new WriteColumnInfo(group, depth, settings.Index, settings.NameIndex, new WriteColumnModel(settings.Name, null, lines.ToEquatableArray()), display));
		}
	}

	/// <summary>
	/// Writes a nested record through its shared field, or an empty record when the value is null.
	/// The column has no index, so placement puts it by order.
	/// </summary>
	private void AddNestedWrite(int group, int depth, string? access, ITypeSymbol memberType, string? field)
	{
		if (access == null || field == null)
		{
			return;
		}
		string variable = "value" + writeColumns.Count.ToString(CultureInfo.InvariantCulture);
		// Only reference types and Nullable<T> need the null test; other value types are written
		// directly.
		List<string> lines = ((!memberType.IsValueType || IsNullable(memberType)) ? new List<string>(2)
		{
			"if (" + access + " is { } " + variable + ") " + field + ".Write(writer, " + variable + ");",
			"else " + field + ".WriteEmpty(writer);"
		} : new List<string>(1) { field + ".Write(writer, " + access + ");" });
		writeColumns.Add(new WriteColumnInfo(group, depth, -1, 0, new WriteColumnModel(null, field, lines.ToEquatableArray()), access));
	}

	/// <summary>
	/// Returns the statements that write one value. A converter writes through the field chosen by
	/// ReadMember. A value that can be null is pattern-matched into variable, and null writes the
	/// first null text, or a null string when there is none.
	/// </summary>
	private List<string> WriteLines(ITypeSymbol memberType, string access, MemberSettings settings, string variable)
	{
		ITypeSymbol? underlying = (IsNullable(memberType) ? ((INamedTypeSymbol)memberType).TypeArguments[0] : null);
		ITypeSymbol valueType = underlying ?? memberType;
		string nullText = ((settings.NullValue != null) ? Quote(settings.NullValue) : "default(string)");
		string? converterField = settings.ConverterField;
		if (converterField != null)
		{
			// The null test is needed when null texts exist, when the converter handles only the
			// underlying type, or for annotated reference types.
			if (settings.NullValue != null || settings.ConverterReadsUnderlying || (!memberType.IsValueType && memberType.NullableAnnotation == NullableAnnotation.Annotated))
			{
				return new List<string>(2)
				{
					"if (" + access + " is { } " + variable + ") " + converterField + ".Write(writer, " + variable + ");",
					"else writer.WriteField(" + nullText + ");"
				};
			}
			return new List<string>(1) { converterField + ".Write(writer, " + access + ");" };
		}
		if (underlying == null && !memberType.IsReferenceType)
		{
			return new List<string>(1) { WriteValue(valueType, access, settings) };
		}
		// A string can be written directly, with ?? supplying the null text.
		if (valueType.SpecialType == SpecialType.System_String)
		{
			return new List<string>(1) { (settings.NullValue != null) ? ("writer.WriteField(" + access + " ?? " + nullText + ");") : ("writer.WriteField(" + access + ");") };
		}
		return new List<string>(2)
		{
			"if (" + access + " is { } " + variable + ") " + WriteValue(valueType, variable, settings),
			"else writer.WriteField(" + nullText + ");"
		};
	}

	/// <summary>
	/// Returns one statement writing a non-null value. The order mirrors reading: custom booleans,
	/// plain bool and string, enum names, Uri text, DateTime and DateTimeOffset, span-formattable
	/// types, IFormattable, then ToString().
	/// </summary>
	private string WriteValue(ITypeSymbol valueType, string value, MemberSettings settings)
	{
		if (settings.TrueValue != null && settings.FalseValue != null)
		{
			return "writer.WriteField(" + value + " ? " + Quote(settings.TrueValue) + " : " + Quote(settings.FalseValue) + ");";
		}
		if (valueType.SpecialType is SpecialType.System_Boolean or SpecialType.System_String)
		{
			return "writer.WriteField(" + value + ");";
		}
		if (valueType.TypeKind == TypeKind.Enum)
		{
			return "writer.WriteField(" + EnumFormatMethod((INamedTypeSymbol)valueType) + "(" + value + "));";
		}
		if (Is(valueType, uriType))
		{
			return "writer.WriteField(" + value + ".OriginalString);";
		}
		string typeName = valueType.ToDisplayString();
		// The culture is reused only when reading actually used it, so writing formats the same
		// way.
		string? cultureName = settings.CultureUsed ? settings.Culture?.ConstructorArguments.FirstOrDefault().Value as string : null;
		string? culture = ((cultureName == null) ? null : WriteCulture(cultureName));
		string? format = settings.FormatUsed;
		// DateOnly and TimeOnly without a format use the round-trip "O" format.
		if (format == null && (typeName == "System.DateOnly" || typeName == "System.TimeOnly"))
		{
			format = "O";
		}
		if (valueType.SpecialType == SpecialType.System_DateTime || typeName == "System.DateTimeOffset")
		{
			if (format == null)
			{
				return "writer.WriteField(" + value + ");";
			}
			if (culture != null)
			{
				return "writer.WriteField(" + value + ", " + Span(format) + ", " + culture + ");";
			}
			return "writer.WriteField(" + value + ", " + Span(format) + ");";
		}
		if (writerFormattable != null && (Is(valueType, writerFormattable) || valueType.AllInterfaces.Any(IsWriterFormattable)))
		{
			if (format == null && culture == null)
			{
				return "writer.WriteField(" + value + ");";
			}
			string formatSpan = ((format == null) ? "default(global::System.ReadOnlySpan<char>)" : Span(format));
			if (culture != null)
			{
				return "writer.WriteField(" + value + ", " + formatSpan + ", " + culture + ");";
			}
			return "writer.WriteField(" + value + ", " + formatSpan + ");";
		}
		if (formattable != null && valueType.AllInterfaces.Any(IsFormattable))
		{
			string formatText = ((format == null) ? "null" : Quote(format));
			// IFormattable values use the member's culture, or else the writer's own format
			// provider.
			return "writer.WriteField(((global::System.IFormattable)" + value + ").ToString(" + formatText + ", " + (culture ?? "writer.Options.FormatProvider") + "));";
		}
		return "writer.WriteField(" + value + ".ToString());";
	}

	/// <summary>
	/// Returns the writer's field for a culture name, shared by name, such as "culture0".
	/// </summary>
	private string WriteCulture(string? name)
	{
		CultureModel? cultureModel = writeCultures.FirstOrDefault((CultureModel c) => c.Name == name);
		if (cultureModel != null)
		{
			return cultureModel.Field;
		}
		string field = "culture" + writeCultures.Count.ToString(CultureInfo.InvariantCulture);
		writeCultures.Add(new CultureModel(field, name));
		return field;
	}

	/// <summary>
	/// Returns the "FormatEnumN" method for an enum. It has one entry per distinct value: with A =
	/// 1 and B = 1 only A is written. An entry uses its first [CsvEnumName] alias when present,
	/// else the member name.
	/// </summary>
	private string EnumFormatMethod(INamedTypeSymbol enumType)
	{
		string fullName = Display(enumType);
		EnumFormatModel? enumFormatModel = enumFormats.FirstOrDefault((EnumFormatModel e) => e.Type == fullName);
		if (enumFormatModel != null)
		{
			return enumFormatModel.Method;
		}
		List<EnumNameModel> names = new List<EnumNameModel>();
		HashSet<object> values = new HashSet<object>();
		foreach (IFieldSymbol member in from f in enumType.GetMembers().OfType<IFieldSymbol>()
			where f.HasConstantValue
			select f)
		{
			object? constantValue = member.ConstantValue;
			if (constantValue != null && values.Add(constantValue))
			{
				string[] aliases = ((Attribute(member, enumNameAttribute) != null) ? Strings(Attribute(member, enumNameAttribute)!.ConstructorArguments.FirstOrDefault()) : Array.Empty<string>());
				names.Add(new EnumNameModel((aliases.Length != 0) ? aliases[0] : member.Name, member.Name));
			}
		}
		string method = "FormatEnum" + enumFormats.Count.ToString(CultureInfo.InvariantCulture);
		enumFormats.Add(new EnumFormatModel(method, fullName, names.ToEquatableArray()));
		return method;
	}

	/// <summary>
	/// Orders writer columns by group (parameters before members), then base depth, then analysis
	/// order. The sort is stable, so ties keep their order. Indexed columns are then placed,
	/// same-named columns are spread by NameIndex, and null slots become empty fields.
	/// </summary>
	private WriterModel BuildWriter()
	{
		List<WriteColumnInfo> sorted = writeColumns.Select((WriteColumnInfo column, int order) => (column: column, order: order)).OrderBy(((WriteColumnInfo column, int order) c) => c.column.Group).ThenBy(((WriteColumnInfo column, int order) c) => c.column.Depth)
			.ThenBy(((WriteColumnInfo column, int order) c) => c.order)
			.Select(((WriteColumnInfo column, int order) c) => c.column)
			.ToList();
		List<WriteColumnInfo?> ordered = sorted.ToList<WriteColumnInfo?>();
		if (sorted.Any((WriteColumnInfo c) => c.Index >= 0))
		{
			// Nested records have no fixed width in columns, so indexes cannot be honoured
			// alongside them. The order is kept and writing is blocked.
			if (nested.Count > 0)
			{
				writeProblems.Add("it has both columns with an index ([CsvColumn(Index = n)]) and nested records, whose columns cannot be placed among them");
			}
			else
			{
				ordered = PlaceByIndex(sorted);
			}
		}
		OrderByNameIndex(ordered);
		WriteColumnModel gap = new WriteColumnModel("", null, new EquatableArray<string>(new string[1] { EmptyField }));
		List<WriteColumnModel> models = ordered.Select((WriteColumnInfo? c) => c?.Column ?? gap).ToList();
		// The problem text is null when writing works. Otherwise the distinct reasons are joined
		// with "; ".
		return new WriterModel((writeProblems.Count == 0) ? null : string.Join("; ", writeProblems.Distinct()), models.ToEquatableArray(), enumFormats.ToEquatableArray(), writeCultures.ToEquatableArray());
	}

	/// <summary>
	/// For each header name used by unindexed columns with a NameIndex above 0, rearranges the
	/// columns with that name in NameIndex order and inserts empty columns for unread positions.
	/// </summary>
	private void OrderByNameIndex(List<WriteColumnInfo?> ordered)
	{
		foreach (string? name in ordered.Where((WriteColumnInfo? c) => c != null && c.Index < 0 && c.NameIndex > 0).Select((WriteColumnInfo? c) => c!.Column.Name).Distinct()
			.ToList())
		{
			List<int> positions = new List<int>();
			for (int j = 0; j < ordered.Count; j++)
			{
				WriteColumnInfo? column = ordered[j];
				if (column != null && column.Index < 0 && column.Column.Name == name)
				{
					positions.Add(j);
				}
			}
			List<WriteColumnInfo> sameName = positions.Select((int p) => ordered[p]!).ToList();
			List<WriteColumnInfo> slots = new List<WriteColumnInfo>();
			for (int i = 0; i <= sameName.Max((WriteColumnInfo c) => c.NameIndex); i++)
			{
				List<WriteColumnInfo> atIndex = sameName.Where((WriteColumnInfo c) => c.NameIndex == i).ToList();
				if (atIndex.Count == 0)
				{
					slots.Add(sameName[0] with
					{
						NameIndex = i,
						Column = new WriteColumnModel(name, null, new EquatableArray<string>(new string[1] { EmptyField }))
					});
				}
				else
				{
					slots.AddRange(atIndex);
				}
			}
			int gaps = slots.Count - positions.Count;
			// Inserted gaps would shift indexed columns, so in that case the columns are left as
			// they are and writing is blocked.
			if (gaps > 0 && ordered.Any((WriteColumnInfo? c) => c != null && c.Index >= 0))
			{
				writeProblems.Add("'" + sameName[0].Member + "' reads a column '" + name + "' after others that no member reads, and the empty columns written for them would move the columns with an index");
				continue;
			}
			for (int j = 0; j < positions.Count; j++)
			{
				ordered[positions[j]] = slots[gaps + j];
			}
			// The missing NameIndex positions become empty columns inserted before the first
			// same-named column. For example, NameIndex values 1 and 2 with nothing at 0 give
			// slots = [gap, a, b], gaps = 1; the two originals are replaced by a and b, and one gap
			// is inserted ahead of them.
			ordered.InsertRange(positions[0], slots.Take(gaps));
		}
	}

	/// <summary>
	/// Puts indexed columns at their index, keeping the first one on a clash. Unindexed columns
	/// then fill the free slots in order, and the rest are appended. Indexes 0 and 2 with X and Y
	/// give [index 0, X, index 2, Y].
	/// </summary>
	private List<WriteColumnInfo?> PlaceByIndex(List<WriteColumnInfo> ordered)
	{
		List<WriteColumnInfo?> placed = new List<WriteColumnInfo?>();
		foreach (WriteColumnInfo column in ordered.Where((WriteColumnInfo c) => c.Index >= 0))
		{
			while (placed.Count <= column.Index)
			{
				placed.Add(null);
			}
			WriteColumnInfo? taken = placed[column.Index];
			if (taken != null)
			{
				writeProblems.Add("'" + taken.Member + "' and '" + column.Member + "' both have column index " + column.Index.ToString(CultureInfo.InvariantCulture));
			}
			else
			{
				placed[column.Index] = column;
			}
		}
		int free = 0;
		foreach (WriteColumnInfo column in ordered.Where((WriteColumnInfo c) => c.Index < 0))
		{
			while (free < placed.Count && placed[free] != null)
			{
				free++;
			}
			if (free == placed.Count)
			{
				placed.Add(column);
			}
			else
			{
				placed[free] = column;
			}
			free++;
		}
		return placed;
	}

	/// <summary>
	/// True only for Nullable&lt;T&gt;, not for annotated reference types.
	/// </summary>
	private static bool IsNullable(ITypeSymbol? t)
	{
		if (t is INamedTypeSymbol namedTypeSymbol)
		{
			INamedTypeSymbol originalDefinition = namedTypeSymbol.OriginalDefinition;
			if (originalDefinition != null)
			{
				return originalDefinition.SpecialType == SpecialType.System_Nullable_T;
			}
		}
		return false;
	}

	/// <summary>
	/// Wraps a literal in AsSpan, for WriteField overloads that take the format as a span.
	/// </summary>
	private static string Span(string text)
	{
		return "global::System.MemoryExtensions.AsSpan(" + Quote(text) + ")";
	}

	/// <summary>
	/// A C# string literal with escaping, safe to paste into generated code.
	/// </summary>
	private static string Quote(string text)
	{
		return SymbolDisplay.FormatLiteral(text, quote: true);
	}

	/// <summary>
	/// Reads an attribute argument as strings. An array gives its string items, with null items
	/// dropped. A single string gives one item. Anything else, including a null array, gives none.
	/// </summary>
	private static string[] Strings(TypedConstant constant)
	{
		if (constant.Kind == TypedConstantKind.Array)
		{
			if (!constant.IsNull)
			{
				return constant.Values.Select((TypedConstant v) => v.Value as string).OfType<string>().ToArray();
			}
			return Array.Empty<string>();
		}
		if (!(constant.Value is string text))
		{
			return Array.Empty<string>();
		}
		return new string[1] { text };
	}

	/// <summary>
	/// Trims spaces and tabs, then removes exact duplicates, keeping the first occurrence.
	/// </summary>
	private static string[] Trimmed(string[] values)
	{
		return values.Select((string v) => v.Trim(' ', '\t')).Distinct(StringComparer.Ordinal).ToArray();
	}

	/// <summary>
	/// Formats a constant as a C# literal of the parameter type. Enums are cast from their number.
	/// Floating values round-trip with a suffix (2.0 as double gives "2D"), and special values use
	/// named constants. Null becomes the type's default.
	/// </summary>
	private static string Literal(object? value, ITypeSymbol parameterType)
	{
		if (value == null)
		{
			return Default(parameterType);
		}
		ITypeSymbol valueType = ((parameterType is INamedTypeSymbol namedTypeSymbol && namedTypeSymbol.OriginalDefinition?.SpecialType == SpecialType.System_Nullable_T) ? namedTypeSymbol.TypeArguments[0] : parameterType);
		CultureInfo invariantCulture = CultureInfo.InvariantCulture;
		if (valueType.TypeKind == TypeKind.Enum)
		{
			return "(" + Display(valueType) + ")(" + SymbolDisplay.FormatPrimitive(value, quoteStrings: false, useHexadecimalNumbers: false) + ")";
		}
		return value switch
		{
			float f => float.IsNaN(f) ? "float.NaN" : (float.IsPositiveInfinity(f) ? "float.PositiveInfinity" : (float.IsNegativeInfinity(f) ? "float.NegativeInfinity" : (f.ToString("R", invariantCulture) + "F"))), 
			double d => double.IsNaN(d) ? "double.NaN" : (double.IsPositiveInfinity(d) ? "double.PositiveInfinity" : (double.IsNegativeInfinity(d) ? "double.NegativeInfinity" : (d.ToString("R", invariantCulture) + "D"))), 
			decimal m => m.ToString(invariantCulture) + "M", 
			long l => l.ToString(invariantCulture) + "L", 
			ulong ul => ul.ToString(invariantCulture) + "UL", 
			uint u => u.ToString(invariantCulture) + "U", 
			bool b => b ? "true" : "false", 
			_ => SymbolDisplay.FormatPrimitive(value, quoteStrings: true, useHexadecimalNumbers: false), 
		};
	}

	/// <summary>
	/// Reference types get "!" so a default assigned to non-nullable members does not warn:
	/// "default(string)!".
	/// </summary>
	private static string Default(ITypeSymbol t)
	{
		if (!t.IsReferenceType)
		{
			return "default(" + Display(t) + ")";
		}
		return "default(" + Display(t) + ")!";
	}

	/// <summary>
	/// Wraps only conditional expressions, detected by " ? ", so nesting them in another
	/// conditional keeps the meaning.
	/// </summary>
	private static string Parenthesize(string expression)
	{
		if (!expression.Contains(" ? "))
		{
			return expression;
		}
		return "(" + expression + ")";
	}

	private static string Display(ITypeSymbol t)
	{
		return t.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
	}

	private static string DisplayNullable(ITypeSymbol t)
	{
		return t.ToDisplayString(NullableFormat);
	}

	private static string Escape(string name)
	{
		if (SyntaxFacts.GetKeywordKind(name) == SyntaxKind.None)
		{
			return name;
		}
		return "@" + name;
	}

	/// <summary>
	/// Public, internal and protected internal are reachable from the whole assembly. Protected,
	/// private protected and private are not.
	/// </summary>
	private static bool IsVisible(Accessibility accessibility)
	{
		return accessibility is Accessibility.Public or Accessibility.Internal or Accessibility.ProtectedOrInternal;
	}

	/// <summary>
	/// Symbol equality that is false when the type to match is null, so types missing from the
	/// compilation never match.
	/// </summary>
	private static bool Is(ISymbol? symbol, ISymbol? other)
	{
		if (other != null)
		{
			return SymbolEqualityComparer.Default.Equals(symbol, other);
		}
		return false;
	}

	/// <summary>
	/// Walks overridden properties, because an override may declare only one accessor while the
	/// other is inherited.
	/// </summary>
	private static IMethodSymbol? Getter(IPropertySymbol property)
	{
		for (IPropertySymbol? propertySymbol = property; propertySymbol != null; propertySymbol = propertySymbol.OverriddenProperty)
		{
			IMethodSymbol? getMethod = propertySymbol.GetMethod;
			if (getMethod != null)
			{
				return getMethod;
			}
		}
		return null;
	}

	private static IMethodSymbol? Setter(IPropertySymbol property)
	{
		for (IPropertySymbol? propertySymbol = property; propertySymbol != null; propertySymbol = propertySymbol.OverriddenProperty)
		{
			IMethodSymbol? setMethod = propertySymbol.SetMethod;
			if (setMethod != null)
			{
				return setMethod;
			}
		}
		return null;
	}

	/// <summary>
	/// Returns the first matching attribute on the nearest carrier, which may be an overridden base
	/// property.
	/// </summary>
	private static AttributeData? Attribute(ISymbol? symbol, INamedTypeSymbol? attributeType)
	{
		return Carrier(symbol, attributeType)?.GetAttributes().First((AttributeData a) => Is(a.AttributeClass, attributeType));
	}

	/// <summary>
	/// Returns the first symbol in the override chain that carries the attribute, starting with the
	/// symbol itself. It is null when none does or the attribute type is missing.
	/// </summary>
	private static ISymbol? Carrier(ISymbol? symbol, INamedTypeSymbol? attributeType)
	{
		if (attributeType == null)
		{
			return null;
		}
		for (ISymbol? current = symbol; current != null; current = (current as IPropertySymbol)?.OverriddenProperty)
		{
			if (current.GetAttributes().Any((AttributeData a) => Is(a.AttributeClass, attributeType)))
			{
				return current;
			}
		}
		return null;
	}

	/// <summary>
	/// Points diagnostics at the attribute's syntax when available, else at the fallback location.
	/// </summary>
	private Location AttributeLocation(AttributeData? attribute, Location? fallback)
	{
		return attribute?.ApplicationSyntaxReference?.GetSyntax(cancellationToken).GetLocation() ?? fallback!;
	}

	/// <summary>
	/// The declaration keyword the partial part must repeat, such as "record struct" or "ref
	/// struct", so it merges with the user's declaration.
	/// </summary>
	private static string Keyword(TypeDeclarationSyntax declaration)
	{
		string keyword = declaration switch
		{
			RecordDeclarationSyntax recordDeclarationSyntax => recordDeclarationSyntax.ClassOrStructKeyword.IsKind(SyntaxKind.StructKeyword) ? "record struct" : "record", 
			StructDeclarationSyntax => "struct", 
			InterfaceDeclarationSyntax => "interface", 
			_ => "class", 
		};
		if (!declaration.Modifiers.Any(SyntaxKind.RefKeyword))
		{
			return keyword;
		}
		return "ref " + keyword;
	}

	private void Report(DiagnosticDescriptor descriptor, Location? location, params string[] arguments)
	{
		diagnostics.Add(new DiagnosticInfo(descriptor, LocationInfo.From(location), new EquatableArray<string>(arguments)));
	}

	/// <summary>
	/// True when [CsvColumn] sets an Index of 0 or more.
	/// </summary>
	private bool HasColumnIndex(ISymbol symbol)
	{
		AttributeData? column = Attribute(symbol, columnAttribute);
		if (column != null)
		{
			return column.NamedArguments.Any((KeyValuePair<string, TypedConstant> a) => a.Key == "Index" && a.Value.Value is int index && index >= 0);
		}
		return false;
	}

	private bool IsWriterFormattable(INamedTypeSymbol i)
	{
		return Is(i, writerFormattable);
	}

	private bool IsFormattable(INamedTypeSymbol i)
	{
		return Is(i, formattable);
	}

	/// <summary>
	/// Per-member settings bag. Settings fills the attribute data. The read analysis then records
	/// FormatUsed, CultureUsed, NullValue, the boolean texts and the converter for the writer, so
	/// each member's read must be analysed before its write.
	/// </summary>
	private sealed class MemberSettings
	{
		public string Name { get; set; } = "";

		public EquatableArray<string> AlternateNames { get; set; } = EquatableArray<string>.Empty;

		/// <summary>
		/// -1 means no index, so the column is found by name.
		/// </summary>
		public int Index { get; set; } = -1;

		public int NameIndex { get; set; }

		public int EndIndex { get; set; } = -1;

		public bool Optional { get; set; }

		public int Width { get; set; }

		public string? Prefix { get; set; }

		public bool ColumnChosen { get; set; }

		public AttributeData? Column { get; set; }

		public AttributeData? Format { get; set; }

		public AttributeData? Converter { get; set; }

		public AttributeData? NullValues { get; set; }

		public AttributeData? Booleans { get; set; }

		public AttributeData? Default { get; set; }

		public AttributeData? Culture { get; set; }

		public AttributeData? Constant { get; set; }

		public AttributeData? Validate { get; set; }

		public string? FormatUsed { get; set; }

		public bool CultureUsed { get; set; }

		public string? NullValue { get; set; }

		public string? TrueValue { get; set; }

		public string? FalseValue { get; set; }

		public string? ConverterField { get; set; }

		public bool ConverterReadsUnderlying { get; set; }
	}

	/// <summary>
	/// Per-read state: the column expression and culture name. CultureUsed is set by Provider and
	/// read back by ReadMember.
	/// </summary>
	private sealed class ReadContext
	{
		public string Column { get; }

		public string? CultureName { get; }

		public bool CultureUsed { get; set; }

		public ReadContext(string column, string? cultureName)
		{
			Column = column;
			CultureName = cultureName;
		}
	}

	/// <summary>
	/// A writer column before placement. Group is 0 for parameters and 1 for members, Depth is the
	/// base depth, and Index is -1 when the column has none.
	/// </summary>
	private sealed record WriteColumnInfo(int Group, int Depth, int Index, int NameIndex, WriteColumnModel Column, string Member);

	/// <summary>
	/// A width from [CsvColumn], with where to report it if Layout rejects it.
	/// </summary>
	private sealed record WidthInfo(int Index, int Width, string Member, Location Location);
}
