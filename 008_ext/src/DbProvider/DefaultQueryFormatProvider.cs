/*
 * Baseline SQL text builder that the vendor providers extend. TableCreateCommand wraps the output
 * of ColumnCreatePartialText, and each column gets this provider passed in so it can build its own
 * constraint text. ResolveTypeName maps DbFieldType values to type names.
 * ForeignKeyConstraintLiteral takes the referenced table from the property name. Subclasses
 * override single methods and inherit the rest.
 */
using System;
using System.Collections.Generic;
using Ralsavel.Internal.LibCommon;

namespace DbProvider
{
    public class DefaultQueryFormatProvider : IQueryFormatProvider
    {
        public virtual string CheckTableExists(string dbname, string tablename)
        {
            return CheckTableExistsImpl(dbname, tablename);
        }

        /// <summary>
        /// Matches on TABLE_NAME only and ignores dbname, so a table of the same name in any schema
        /// counts. The query yields 1 or 0.
        /// </summary>
        private static string CheckTableExistsImpl(string dbname, string tablename)
        {
            return string.Format(
                 @"SELECT CASE WHEN EXISTS (
    (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = '{0}')
) then 1 else 0 end", tablename);
        }

        /// <summary>
        /// ColumnCreatePartialText is called virtually, so a subclass's column format is used here
        /// without overriding this method.
        /// </summary>
        public virtual string TableCreateCommand(string tablename, DbColumn[] columns)
        {
            return string.Format(
                @"CREATE TABLE ""{0}"" 
(
{1}
);",
                tablename, ColumnCreatePartialText(columns));
        }


        /// <summary>
        /// Definitions are joined with "\n,", so each one after the first starts a new line with a
        /// leading comma. Two columns give " &lt;a&gt;\n,&lt;b&gt;". An empty array gives a single
        /// space.
        /// </summary>
        public virtual string ColumnCreatePartialText(DbColumn[] columns)
        {
            var column_defs = new List<string>();
            foreach (var it in columns)
            {
                string cons = it.ColumnConstraintLiteral(this);
                column_defs.Add(_g.W("{0,-48} {1}", "\"" + it.Config.Name + "\"", cons));
            }
            return
                " " +
                string.Join(
                    "\n,",
                    column_defs
                );
        }

        public virtual string KeyConstraintLiteral(DbColumn ci)
        {
            return "PRIMARY KEY";
        }

        /// <summary>
        /// The property name must split on '_' into exactly two non-empty parts. For example,
        /// "Users_Id" gives REFERENCES Users(Id), and a non-empty FKName of "UserId" gives
        /// REFERENCES Users(UserId). "A_B_C" or "Id" throws. Empty parts are dropped, so
        /// "Users__Id" still counts as two parts.
        /// </summary>
        public virtual string ForeignKeyConstraintLiteral(DbColumn ci)
        {
            string[] tn = ci.PropInfo.Name.Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
            if (tn.Length != 2)
            {
                throw new ArgumentOutOfRangeException();
            }

            string tname = tn[0];
            string cname = string.IsNullOrEmpty(ci.DbAttr.FKName) ? tn[1] : ci.DbAttr.FKName;
            
            return string.Format("REFERENCES {0}({1})", tname, cname);
        }

        public virtual string ResolveTypeName(DbColumn ci)
        {

            switch (ci.Config.DataType)
            {
                case DbFieldType.SmallInteger: return "SMALLINT";
                case DbFieldType.Integer: return "INTEGER";
                case DbFieldType.BigInteger: return "BIGINT";
                // Serial kinds map to the same plain integer types as their non-serial
                // counterparts, so this method adds no auto-increment behaviour.
                case DbFieldType.SmallSerial: return "SMALLINT";
                case DbFieldType.Serial: return "INTEGER";
                case DbFieldType.BigSerial: return "BIGINT"; 
                case DbFieldType.Bool: return "BOOLEAN";
                case DbFieldType.Text: return "TEXT";
                case DbFieldType.Uuid: return "UUID";
                case DbFieldType.Timestamp: return "TIMESTAMP";
                case DbFieldType.ByteChunk: return "BYTEA";
                case DbFieldType.Float: return "REAL";
                case DbFieldType.Double: return "DOUBLE PRECISION";
                // A DbFieldType value without a case here throws, so a new enum member needs a
                // case in every provider's switch.
                default: throw new ArgumentOutOfRangeException();
            }

        }
    }

}
