namespace CsvHelper
{
    /// <summary>
    /// Marks the constructor that is used to construct a CSV record.
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor)]
    public sealed class CsvConstructorAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CsvConstructorAttribute"/> class.
        /// </summary>
        public CsvConstructorAttribute() { }
    }
}
