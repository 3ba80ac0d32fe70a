/*
 * Wraps a raw SQL string that ToString returns unchanged.
 */
namespace DbProvider
{
    public class SqlLiteral
    {
        public string S { get; }

        public SqlLiteral(string s)
        {
            S = s;
        }

        public override string ToString() { return S; }
    }
}
