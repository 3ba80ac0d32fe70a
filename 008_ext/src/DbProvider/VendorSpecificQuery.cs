/*
 * Chooses a format provider from the connection's driver string and wraps it, so callers reach it
 * only through IQueryFormatProvider.
 */
namespace DbProvider
{
    public static class VendorSpecificQueryFactory
    {
        public static IQueryFormatProvider Create(string driver)
        {
            // "mssql" and "mssql-odbc" share one provider. Any other string falls to the default
            // provider, including a null driver, which a C# string switch sends to default.
            switch (driver)
            {
                case "sqlite": return new VendorSpecificQuery<SqliteQueryFormatProvider>();
                case "mssql-odbc":
                case "mssql": return new VendorSpecificQuery<MsSqlQueryFormatProvider>();
                case "mariadb-odbc": return new VendorSpecificQuery<MariaDbQueryFormatProvider>();
                default: return new VendorSpecificQuery<DefaultQueryFormatProvider>();
            }
        }
    }

    /// <summary>
    /// Forwards each of the six interface calls to one TFormatProvider created in the constructor.
    /// Members outside the interface, such as MariaDB's AddForeignKeyConstraintLiteral, cannot be
    /// reached through this wrapper. When columns build their own text, they receive the inner
    /// provider, not this wrapper.
    /// </summary>
    public class VendorSpecificQuery<TFormatProvider> : IQueryFormatProvider
        where TFormatProvider : IQueryFormatProvider, new()
    {
        readonly IQueryFormatProvider _format_provider;

        public VendorSpecificQuery()
        {
            _format_provider = new TFormatProvider();
        }

        public string CheckTableExists(string dbname, string tablename)
        {
            return _format_provider.CheckTableExists(dbname, tablename);
        }

        public string TableCreateCommand(string tablename, DbColumn[] columns)
        {
            return _format_provider.TableCreateCommand(tablename, columns);
        }

        public string ColumnCreatePartialText(DbColumn[] columns)
        {
            return _format_provider.ColumnCreatePartialText(columns);
        }

        public string KeyConstraintLiteral(DbColumn ci)
        {
            return _format_provider.KeyConstraintLiteral(ci);
        }

        public string ResolveTypeName(DbColumn ci)
        {
            return _format_provider.ResolveTypeName(ci);
        }

        public string ForeignKeyConstraintLiteral(DbColumn ci)
        {
            return _format_provider.ForeignKeyConstraintLiteral(ci);
        }
    }
}
