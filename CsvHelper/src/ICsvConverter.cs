namespace CsvHelper
{
    /// <summary>
    /// Provides custom read/write logic for a single type.
    /// </summary>
    /// <typeparam name="T">The type of value to convert.</typeparam>
    public interface ICsvConverter<T>
    {
        /// <summary>
        /// Reads the value for the field at the given
        /// reader column index without boxing.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="index">The column index.</param>
        T Read(CsvReader reader, int index);

        /// <summary>
        /// Writes the given value without boxing.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="value">The value.</param>
        void Write(CsvWriter writer, T value);
    }
}
