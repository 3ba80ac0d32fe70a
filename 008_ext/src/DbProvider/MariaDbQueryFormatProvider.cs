/*
 * MariaDB variant of the default provider. It qualifies the existence check by schema, marks
 * auto-increment keys with AUTO_INCREMENT, and writes named foreign-key constraints. It maps UUIDs
 * to BINARY(16) and byte chunks to LONGBLOB. Everything else follows the default behaviour, and
 * column text is still joined the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsavel.Internal.LibCommon;

namespace DbProvider
{
    public class MariaDbQueryFormatProvider : DefaultQueryFormatProvider
    {
        public override string TableCreateCommand(string tablename, DbColumn[] columns)
        {
            return string.Format(
                @"CREATE TABLE ""{0}""
(
{1}
);",
                tablename, ColumnCreatePartialText(columns));
        }

        public override string CheckTableExists(string dbname, string tablename)
        {
            return CheckTableExistsImpl(dbname, tablename);
        }

        /// <summary>
        /// Unlike the default, this filters on TABLE_SCHEMA as well, so dbname must be the database
        /// name. A table with the same name in another database is not counted.
        /// </summary>
        private static string CheckTableExistsImpl(string dbname, string tablename)
        {
            return string.Format(
                                 @"SELECT CASE WHEN EXISTS (
    (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = '{0}' AND TABLE_NAME = '{1}')
) then 1 else 0 end", dbname, tablename);
        }

        public override string ColumnCreatePartialText(DbColumn[] columns)
        {
            var column_defs = new List<string>();
            foreach (var it in columns)
            {
                string cons = it.ColumnConstraintLiteral(this);

                column_defs.Add(_g.W("{0,-48} {1}", string.Format("\"{0}\"", it.Config.Name), cons));
            }
            return
                " " +
                string.Join(
                    "\n,",
                    column_defs
                );
        }

        /// <summary>
        /// AUTO_INCREMENT is chosen only when Config.AutoIncrement is set; otherwise the text is a
        /// plain PRIMARY KEY.
        /// </summary>
        public override string KeyConstraintLiteral(DbColumn ci)
        {
            return _g.W(
                ci.Config.AutoIncrement ? "AUTO_INCREMENT PRIMARY KEY" : "PRIMARY KEY",
                ci.PropInfo.Name
                );
        }

        /// <summary>
        /// Returns a separate table-level constraint rather than an inline one. The leading ", "
        /// places it after the preceding column text. For example, "Users_Id" gives ", CONSTRAINT
        /// FK_Users_Id FOREIGN KEY (Users_Id) REFERENCES Users(Id)". The name-splitting rules match
        /// the default.
        /// </summary>
        public override string ForeignKeyConstraintLiteral(DbColumn ci)
        {
            string columnname = ci.PropInfo.Name;
            string[] tn = columnname.Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
            if (tn.Length != 2)
            {
                throw new ArgumentOutOfRangeException();
            }

            string tname = tn[0];
            string cname = string.IsNullOrEmpty(ci.DbAttr.FKName) ? tn[1] : ci.DbAttr.FKName;

            return string.Format(", CONSTRAINT FK_{0}_{1} FOREIGN KEY ({2}) REFERENCES {3}({4})", 
                tname, cname,
                columnname, tname, cname);
        }

        /// <summary>
        /// Same constraint text without the leading ", CONSTRAINT". This method is not part of
        /// IQueryFormatProvider, so it can be called only on this concrete type and not through
        /// VendorSpecificQuery. Example: "Users_Id" gives "FK_Users_Id FOREIGN KEY (Users_Id)
        /// REFERENCES Users(Id)".
        /// </summary>
        public string AddForeignKeyConstraintLiteral(DbColumn ci)
        {
            string columnname = ci.PropInfo.Name;
            string[] tn = columnname.Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
            if (tn.Length != 2)
            {
                throw new ArgumentOutOfRangeException();
            }

            string tname = tn[0];
            string cname = string.IsNullOrEmpty(ci.DbAttr.FKName) ? tn[1] : ci.DbAttr.FKName;

            return string.Format("FK_{0}_{1} FOREIGN KEY ({2}) REFERENCES {3}({4})",
                tname, cname,
                columnname, tname, cname);
        }

        public override string ResolveTypeName(DbColumn ci)
        {

            switch (ci.Config.DataType)
            {
                case DbFieldType.SmallInteger: return "SMALLINT";
                case DbFieldType.Integer: return "INTEGER";
                case DbFieldType.BigInteger: return "BIGINT";
                case DbFieldType.SmallSerial: return "SMALLINT";
                case DbFieldType.Serial: return "INTEGER";
                case DbFieldType.BigSerial: return "BIGINT"; 
                case DbFieldType.Bool: return "BOOLEAN";
                case DbFieldType.Text: return "TEXT";
                case DbFieldType.Uuid: return "BINARY(16)"; //MARIADB does not have native Uuid implementation
                case DbFieldType.Timestamp: return "TIMESTAMP";
                // LONGBLOB replaces the default BYTEA, which MariaDB does not provide.
                case DbFieldType.ByteChunk: return "LONGBLOB";
                case DbFieldType.Float: return "REAL";
                case DbFieldType.Double: return "DOUBLE PRECISION";
                default: throw new ArgumentOutOfRangeException();
            }

        }
    }
}
