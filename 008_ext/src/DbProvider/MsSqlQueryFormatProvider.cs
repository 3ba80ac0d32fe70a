/*
 * SQL Server variant of the default provider. It emits IDENTITY-based keys with a PK_ constraint
 * name and inline foreign-key references with an FK_ constraint name. It also maps types to the
 * SQL Server names BIT, UNIQUEIDENTIFIER and VARBINARY(MAX). The table existence check and CREATE
 * TABLE text are inherited from the default, so the check matches on table name alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsavel.Internal.LibCommon;

namespace DbProvider
{
    public class MsSqlQueryFormatProvider : DefaultQueryFormatProvider
    {
        /// <summary>
        /// Produces the same layout as the default: a leading space and definitions joined with
        /// "\n,".
        /// </summary>
        public override string ColumnCreatePartialText(DbColumn[] columns)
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

        /// <summary>
        /// IDENTITY(0,1) makes the key start at 0 and increase by 1. It is added only when
        /// Config.AutoIncrement is set. The other branch starts with a space to separate it from
        /// the type.
        /// </summary>
        public override string KeyConstraintLiteral(DbColumn ci)
        {
            return _g.W (
                 ci.Config.AutoIncrement
                                         ? "IDENTITY(0,1) CONSTRAINT PK_{0} PRIMARY KEY"
                                         : " CONSTRAINT PK_{0} PRIMARY KEY",
                ci.PropInfo.Name       
            );
        }

        /// <summary>
        /// This is an inline column constraint with no FOREIGN KEY clause. The table and column
        /// parts come from splitting the property name as in the default, and FKName overrides the
        /// column part. A name that does not split into exactly two parts throws.
        /// </summary>
        public override string ForeignKeyConstraintLiteral(DbColumn ci)
        {
            string[] tn = ci.PropInfo.Name.Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
            if (tn.Length != 2)
            {
                throw new ArgumentOutOfRangeException();
            }

            string tname = tn[0];
            string cname = string.IsNullOrEmpty(ci.DbAttr.FKName) ? tn[1] : ci.DbAttr.FKName;

            return _g.W("CONSTRAINT FK_{0}_{1} REFERENCES {0}({1})", tname, cname);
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
                // SQL Server has no BOOLEAN type, so BIT stands in.
                case DbFieldType.Bool: return "BIT";
                case DbFieldType.Text: return "TEXT";
                case DbFieldType.Uuid: return "UNIQUEIDENTIFIER";
                case DbFieldType.Timestamp: return "TIMESTAMP";
                case DbFieldType.ByteChunk: return "VARBINARY(MAX)";
                case DbFieldType.Float: return "REAL";
                case DbFieldType.Double: return "DOUBLE PRECISION";
                default: throw new ArgumentOutOfRangeException();
            }
        }
    }
}
