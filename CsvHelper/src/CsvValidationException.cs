/*
 * A sealed FormatException subtype that only forwards its message to the base.
 */
namespace CsvHelper;

public sealed class CsvValidationException(string message) : FormatException(message);
