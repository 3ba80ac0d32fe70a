/*
 * Describes one table column and renders it as a quoted SQL reference, with an optional cast or
 * wrapping function.
 */
using Ralsavel.Internal.LibCommon;

namespace DbProvider
{
    public class DbColumnConfig
    {
        public string Table { get; set; }
        public string Name  { get; set; }
        // type cast appended to the column reference, or a function around it: "UPPER({0})"
        public string Cast  { get; set; }

        public bool Key { get; set; }
        public bool AutoIncrement { get; set; }
        public DbFieldType DataType { get; set; }

        /// <summary>
        /// Empty-string defaults keep the Cast.Contains check and the Name tests working on a fresh
        /// instance.
        /// </summary>
        public DbColumnConfig() { Name = Cast = Table = string.Empty; }
        public string ColName   { get { return string.IsNullOrEmpty(Name) ? null : WithCast(_g.W("\"{0}\"", Name));                  } }
        public string FullName  { get { return string.IsNullOrEmpty(Name) ? null : WithCast(_g.W("\"{0}\".\"{1}\"", Table, Name));   } }
        /// <summary>
        /// A Cast containing {0} wraps the reference, as described above. Any other Cast is
        /// appended as a suffix, so Name id with Cast ::text ends in ::text.
        /// </summary>
        string WithCast(string column) { return Cast.Contains("{0}") ? _g.W(Cast, column) : column + Cast; }
        /// <summary>
        /// Unlike ColName and FullName, this ignores Cast and does not return null for an empty
        /// Name.
        /// </summary>
        public string TempName  { get { return _g.W("\"{0}\".\"{1}\"", Table, Name);                      } }
    }
}
