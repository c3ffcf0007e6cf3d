namespace CsvHelper
{
    /// <summary>
    /// Keeps the member out of the mapping of a CSV record.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class CsvIgnoreAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CsvIgnoreAttribute"/> class.
        /// </summary>
        public CsvIgnoreAttribute() { }
    }
}
