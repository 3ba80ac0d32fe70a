/*
 * Schema-upgrade steps written as UpgradeContext extensions. Each runs on the context's connection
 * and transaction, and the context's Formatter supplies the vendor-specific SQL. The generic
 * TTable provides the table name and column set. RecreateTable combines a rename, CreateTable, a
 * copy and a drop so the table can be rebuilt with a chosen set of columns.
 */
using System;
using System.Data;
using System.Linq.Expressions;
using Ralsavel.Internal.LibCommon;

namespace DbProvider
{
    public static class UpgradeExtensions
    {
        public static bool CheckTableExists<TTable>(this UpgradeContext uc)
            where TTable : DatabaseTable<TTable>
        {
             return uc.Connection.Query<bool>(uc.Transaction, (cmd) =>
            {
                cmd.CommandText = uc.Formatter.CheckTableExists(uc.Connection.Config.Database, DatabaseTable<TTable>.TableName);
                // Providers return 1/0 as either a 64-bit or a 32-bit integer depending on driver.
                // Any other scalar type fails the int cast with an exception, and a null result
                // fails the unboxing.
                object val = cmd.ExecuteScalar();
                if (val is long)
                {
                    return (long) val != 0; 
                }
                else
                {
                    return (int) val != 0;
                }
            });
        }

        /// <summary>
        /// Creates the table from the full column set returned by GetColumns(false).
        /// </summary>
        public static void CreateTable<TTable>(this UpgradeContext uc, bool yes_use_deprecated)
            where TTable : DatabaseTable<TTable>
        {
            uc.Connection.Query(uc.Transaction, (cmd) =>
            {
                cmd.ExecNonQuery(uc.Formatter.TableCreateCommand(DatabaseTable<TTable>.TableName, DatabaseTable<TTable>.GetColumns(false)));
            });
        }

        /// <summary>
        /// Only the columns selected by expr go into the CREATE TABLE statement. A null expression
        /// is rejected before any SQL runs.
        /// </summary>
        public static void CreateTable<TTable>(this UpgradeContext uc, Expression<Func<TTable, object>> expr)
            where TTable : DatabaseTable<TTable>
        {
            if (expr == null)
            {
                throw new ArgumentNullException(nameof(expr));
            }

            uc.Connection.Query(uc.Transaction, (cmd) =>
            {
                cmd.ExecNonQuery(uc.Formatter.TableCreateCommand(DatabaseTable<TTable>.TableName, DatabaseTable<TTable>.ColumnsFor(expr)));
            });
        }

        public static void AddColumn<TTable>(this UpgradeContext uc, DbColumn[] cols)
            where TTable : DatabaseTable<TTable>
        {
            // The prefix test covers both "mssql" and "mssql-odbc". T-SQL's ALTER TABLE ... ADD
            // takes no COLUMN keyword, so it is left out for those drivers.
            bool is_mssql = uc.Connection.Config.Driver.StartsWith("mssql"); 
            uc.Connection.Query(uc.Transaction, (cmd) =>
            {
                // All columns go into one statement, using ColumnCreatePartialText's
                // comma-separated list.
                cmd.ExecNonQuery(_g.W("ALTER TABLE \"{0}\" ADD {1}{2}", DatabaseTable<TTable>.TableName, is_mssql ? "" : "COLUMN ", uc.Formatter.ColumnCreatePartialText(cols)));
            });
        }

        public static void AddColumn<TTable>(this UpgradeContext uc, Expression<Func<TTable, object>> expr)
            where TTable : DatabaseTable<TTable>
        {
            if (expr == null)
            {
                throw new ArgumentNullException(nameof(expr));
            }

            uc.AddColumn<TTable>(DatabaseTable<TTable>.ColumnsFor(expr));
        }

        /// <summary>
        /// Runs the rename, copy and drop on cmd, while CreateTable runs through uc.Connection with
        /// uc.Transaction. The rename must come first so the new table can take the original name.
        /// Every column named in expr must exist under the same name in the old table, because the
        /// same list serves as both insert target and select source.
        /// </summary>
        public static void RecreateTable<TTable>(this UpgradeContext uc, IDbCommand cmd, Expression<Func<TTable, object>> expr)
            where TTable : DatabaseTable<TTable>
        {
            var ex = new Columns(ExprProcessor.ColumnFormat.Name);
            Expr.ParseEx(expr, ex);
            string columns = ex.Text;

            cmd.ExecNonQuery(string.Format("ALTER TABLE {0} RENAME TO {1}_temp", DatabaseTable<TTable>.TableName, DatabaseTable<TTable>.TableName));

            uc.CreateTable<TTable>(expr);

            cmd.ExecNonQuery(string.Format("INSERT INTO {0} ({1}) SELECT {2} FROM {3}_temp;", DatabaseTable<TTable>.TableName, columns, columns, DatabaseTable<TTable>.TableName));
            cmd.ExecNonQuery(string.Format("DROP TABLE {0}_temp;", DatabaseTable<TTable>.TableName));
        }
    }
}
