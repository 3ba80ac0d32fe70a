/*
 * Expression processors that collect column configs, and in one case values, as they are added
 * through AddImpl. Columns renders its columns as one comma-separated piece of a PSql, either by
 * bare name or qualified by table. ColumnsAndValues keeps columns and values in separate lists,
 * adds nothing to the SQL in Append, and hands both lists back through GetData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsavel.Internal.LibCommon;

namespace DbProvider
{
    public class Columns : ExprProcessor
    {
        readonly ColumnFormat _cf;
        public List<DbColumnConfig> Cols { get; set; }
        /// <summary>
        /// Text always uses ColName, whatever format was chosen in the constructor.
        /// </summary>
        public string Text { get { return Cols.Select(x => x.ColName) .J(", "); } }

        public Columns(ColumnFormat cf = ColumnFormat.Name)
        {
            _cf = cf;
            Cols = new List<DbColumnConfig>();
        }

        protected override void AddImpl(dynamic o, Atom atom)
        {
            // Every non-column atom is rejected, so a Columns list can never hold values.
            if (atom != Atom.Column)
                throw new System.InvalidOperationException("Value in column list expression");
            Cols.Add((DbColumnConfig)o);
        }

        public override PSql Append(PSql p)
        {
            switch (_cf) {
                // ColName is null for a column with an empty Name.
                case ColumnFormat.Name    : p.Pieces.Add(Cols.Select(x => x.ColName) .J(", ")); break;
                case ColumnFormat.FullName: p.Pieces.Add(Cols.Select(x => x.FullName).J(", ")); break;
                default:
                    throw new InvalidOperationException();
            }
            return p;
        }
    }

    public class ColumnsAndValues : ExprProcessor
    {
        public List<DbColumnConfig> Columns { get; set; }
        public List<object> Values{ get; set; }

        public ColumnsAndValues()
        {
            Columns = new List<DbColumnConfig>();
            Values = new List<object>();
        }

        protected override void AddImpl(dynamic o, Atom atom)
        {
            // Columns and values are kept in add order in separate lists, so any pairing by index
            // depends on the order the caller adds them.
            if (atom == Atom.Column)
                Columns.Add((DbColumnConfig)o);
            else
                Values.Add(o);
        }

        /// <summary>
        /// Contributes nothing to the SQL text; callers read the collected data through GetData.
        /// </summary>
        public override PSql Append(PSql p) { return p; }

        public KeyValuePair<DbColumnConfig[], object[]> GetData()
        {
            return new KeyValuePair<DbColumnConfig[], object[]>(Columns.ToArray(), Values.ToArray());
        }
    }

}
