namespace CsvHelper
{
    /// <summary>
    /// The column a CSV record member reads from, or writes to.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class CsvColumnAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CsvColumnAttribute"/> class.
        /// </summary>
        public CsvColumnAttribute() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="CsvColumnAttribute"/> class.
        /// </summary>
        public CsvColumnAttribute(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CsvColumnAttribute"/> class.
        /// </summary>
        public CsvColumnAttribute(string name, params string[] alternateNames)
        {
            Name = name;
            // A null array, passed explicitly as alternateNames, becomes empty, so AlternateNames
            // is never null. Passing no alternates at all binds to the constructor that takes only
            // a name.
            AlternateNames = alternateNames ?? Array.Empty<string>();
        }

        /// <summary>
        /// The name of the column in the header.
        /// </summary>
        public string? Name { get; }

        /// <summary>
        /// Other names of the column in the header.
        /// </summary>
        public IReadOnlyList<string> AlternateNames { get; } = Array.Empty<string>();

        /// <summary>
        /// The index of the column.
        /// </summary>
        public int Index { get; set; } = -1;

        /// <summary>
        /// The last column of the member, when it spans more than one.
        /// </summary>
        public int EndIndex { get; set; } = -1;

        /// <summary>
        /// Which occurrence of <see cref="Name"/> in the header, starting at 0, is mapped by
        /// this member.
        /// </summary>
        public int NameIndex { get; set; }

        /// <summary>
        /// <see langword="true"/> if the column can be missing from the input.
        /// </summary>
        public bool Optional { get; set; }

        /// <summary>
        /// The width of the column, counted in characters, for the
        /// <see cref="CsvMode.FixedWidth"/> mode.
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// The prefix of the column.
        /// </summary>
        public string? Prefix { get; set; }
    }
}
