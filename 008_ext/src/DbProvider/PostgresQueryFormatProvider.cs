/*
 * PostgreSQL variant whose existence check looks only in the 'public' schema and returns a
 * boolean. Column text is built from each column's ColumnAccessLiteral rather than
 * ColumnConstraintLiteral. A private helper maps CLR types to PostgreSQL type names.
 */
using System;
using System.Data;
using System.Linq;
using Ralsavel.Internal.LibCommon;


namespace DbProvider
{
    public class PostgresQueryFormatProvider : DefaultQueryFormatProvider
    {

        /// <summary>
        /// dbname is ignored, and the schema is fixed to 'public'. The SELECT EXISTS form returns a
        /// boolean, not the 1/0 produced by the other providers.
        /// </summary>
        public override string CheckTableExists(string dbname, string tablename)
        {
            return _g.W(
                @"SELECT EXISTS (
SELECT 1 FROM information_schema.tables WHERE table_schema = 'public' AND table_name = '{0}'
)",
                tablename

                );
        }


        public override string ColumnCreatePartialText(DbColumn[] columns)
        {
            return
                " " +
                string.Join(
                    "\n,",
                    columns.Select(ci => {
                        return _g.W("{0,-48}{1}", "\"" + ci.Config.Name + "\"", ci.ColumnAccessLiteral(this));
                    })
                );
        }

        /// <summary>
        /// Signed and unsigned integers of each width share one name. The serial flag selects the
        /// serial family in place of the integer family for 16-, 32- and 64-bit integers. Any type
        /// without a branch throws NotImplementedException.
        /// </summary>
        private string DbTypeNameImpl(Type type, bool serial = false)
        {

            string res;

            string ss = serial ? "serial" : "integer";

            if (type == typeof(Int16) || type == typeof(UInt16))
                res = _g.W("small{0}", ss);
            else if (type == typeof(Int32) || type == typeof(UInt32))
                res = _g.W("{0}", ss);
            else if (type == typeof(Int64) || type == typeof(UInt64))
                res = _g.W("big{0}", ss);
            else if (type == typeof(string))
                res = "text";
            else if (type == typeof(Boolean))
                res = "bool";
            else if (type == typeof(Guid))
                res = "uuid";
            else if (type == typeof(DateTime))
                res = "timestamp";
            else if (type == typeof(byte[]))
                res = "bytea";
            else if (type == typeof(Single))
                res = "real";
            else if (type == typeof(Double))
                res = "double precision";
            else
                throw new NotImplementedException("Automatic PostgreSQL data type failed");
            return res;
        }
    }
}
