using Ralsavel.Internal.LibCommon;

namespace DbProvider
{
    public class DbColumnConfig
    {
        public string Table { get; set; }
        public string Name  { get; set; }
        // type cast appended to the column reference
        public string Cast  { get; set; }

        public bool Key { get; set; }
        public bool AutoIncrement { get; set; }
        public DbFieldType DataType { get; set; }

        public DbColumnConfig() { Name = Cast = Table = string.Empty; }
        public string ColName   { get { return string.IsNullOrEmpty(Name) ? null : _g.W("\"{0}\"{1}", Name, Cast);                  } }
        public string FullName  { get { return string.IsNullOrEmpty(Name) ? null : _g.W("\"{0}\".\"{1}\"{2}", Table, Name, Cast);   } }
        public string TempName  { get { return _g.W("\"{0}\".\"{1}\"", Table, Name);                      } }
    }
}
