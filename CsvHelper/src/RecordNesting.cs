namespace CsvHelper;

/// <summary>
/// The types whose mapper or writer is being created on this thread, so that a record that nests
/// itself fails with a message instead of recursing until the stack overflows.
/// </summary>
internal static class RecordNesting
{
	[ThreadStatic]
	private static List<Type>? types;

	/// <summary>
	/// Puts the type on the stack; throws when it already is on it.
	/// </summary>
	public static void Enter(Type type, string what)
	{
		var stack = types ??= [];

		if (stack.Contains(type))
		{
			var chain = string.Join(" -> ", stack.SkipWhile(t => t != type).Append(type));
			throw new InvalidOperationException($"The {what} of {type} cannot be created: the record nests itself ({chain}).");
		}

		stack.Add(type);
	}

	/// <summary>
	/// Takes the last type entered off the stack.
	/// </summary>
	public static void Exit()
	{
		var stack = types!;
		stack.RemoveAt(stack.Count - 1);
	}
}
