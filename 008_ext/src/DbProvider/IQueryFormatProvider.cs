/*
 * Contract for turning table and column descriptions into vendor-specific SQL text. Table checks,
 * table creation, column lists, key and foreign-key constraints and type names each have their own
 * method.
 */
namespace DbProvider
{
    public interface IQueryFormatProvider {
        string CheckTableExists(string dbname, string tablename);
        string TableCreateCommand(string tablename, DbColumn[] columns);
        string ColumnCreatePartialText(DbColumn[] columns);
        string KeyConstraintLiteral(DbColumn dc);
        string ResolveTypeName(DbColumn dc);
        string ForeignKeyConstraintLiteral(DbColumn dc);
    }
}
