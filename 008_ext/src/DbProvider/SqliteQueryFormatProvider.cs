/*
 * SQLite variant that checks sqlite_master for existence. It adds PRIMARY KEY and AUTOINCREMENT to
 * column text itself, and works around ODBC reader limits for 64-bit integers. Other type names
 * come from the default mapping.
 */
using System.Data;
using System.Linq;
using Ralsavel.Internal.LibCommon;

namespace DbProvider
{
    public class SqliteQueryFormatProvider : DefaultQueryFormatProvider
    {
        public override string CheckTableExists(string dbname, string tablename)
        {
            return CheckTableExistsImpl(dbname, tablename);
        }

        /// <summary>
        /// Looks only at entries of type 'table', so a view with the same name is not counted.
        /// dbname is ignored. The query yields 1 or 0.
        /// </summary>
        private static string CheckTableExistsImpl(string dbname, string tablename)
        {
            return _g.W(
                @"SELECT CASE WHEN EXISTS (
    SELECT name FROM sqlite_master WHERE type='table' AND name='{0}'
) then 1 else 0 end;", tablename);
        }

        public override string ColumnCreatePartialText(DbColumn[] columns)
        {
            return " " + string.Join("\n,", columns.Select(ci =>
                                                               {
                                                                   // The key is decided from the property's key
                                                                   // attribute here, not by the column's own constraint
                                                                   // text.
                                                                   bool has_key_attr = ci.PropInfo.HasKeyAttr();
                                                                   string key_constraint = has_key_attr
                                                                                            ? " PRIMARY KEY"
                                                                                            : "";
                                                                   // SQLite accepts AUTOINCREMENT only on an INTEGER
                                                                   // PRIMARY KEY, so only int and int? keys get it. A
                                                                   // long key gets PRIMARY KEY alone.
                                                                   if (has_key_attr &&
                                                                       (ci.PropInfo.PropertyType == typeof (int) ||
                                                                        ci.PropInfo.PropertyType == typeof (int?)))
                                                                   {
                                                                       key_constraint += " AUTOINCREMENT";
                                                                   }
                                                                   return _g.W("{0,-48}{1}{2}", "\"" + ci.Config.Name + "\"", ci.ColumnAccessLiteral(this), key_constraint);
                                                               }));
        }

        // the SQLite3 ODBC driver reports BIGINT columns as a type Mono's ODBC reader rejects, and reads INTEGER as 32 bits
        public override string ResolveTypeName(DbColumn ci)
        {
            // An INTEGER key in SQLite becomes the 64-bit rowid alias, so key columns keep
            // INTEGER. Non-key 64-bit values are stored as DECIMAL.
            if (ci.Config.DataType == DbFieldType.BigInteger)
                return ci.Config.Key ? "INTEGER" : "DECIMAL";
            return base.ResolveTypeName(ci);
        }
    }
}
