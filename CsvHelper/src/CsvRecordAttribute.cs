namespace CsvHelper
{
    /// <summary>
    /// Marks a type as a record that is read from, and written to, CSV.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
    public sealed class CsvRecordAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CsvRecordAttribute"/> class.
        /// </summary>
        public CsvRecordAttribute() { }
    }
}
