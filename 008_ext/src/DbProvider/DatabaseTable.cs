/*
 * Fills objects from the rows of an IDataReader, using the public instance properties that pass
 * AttrExtensions.HasDbColumnAttr as the column list. Init walks the columns and calls
 * GetColumnValue for each one. GetColumnValue finds the field's position by its configured name,
 * returns null for a DBNull that is allowed, and otherwise lets ReadValueOfType pick a typed
 * reader call. The column list is built by reflection once for each concrete T. The single Default
 * instance supplies the key-based names through virtual members that subclasses can override.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;
using System.Text;
using System.Diagnostics;

using Newtonsoft.Json;
using System.Runtime.Serialization;

using Ralsavel.Internal.LibCommon;

namespace DbProvider
{
#region DataTable friend methods

    abstract public class DatabaseTable
    {
        [JsonIgnore]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        abstract public System.Linq.Expressions.Expression<Func<object>> KeyExpression { get; }

        abstract public void Init(IDataReader rdr, DbColumn[] cols = null);
        [JsonIgnore]
        [IgnoreDataMember]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        abstract public DbColumn[] Columns { get; }

        [JsonIgnore]
        public object KeyValue
        {
            // The expression is compiled again on every read, so each access costs a compile as
            // well as a dynamic invoke.
            get { return KeyExpression.Compile().DynamicInvoke(); }
        }

        abstract public void ReverseLookup(DbConnection dbc);
    }


    /// <summary>
    /// The self-referencing constraint gives each concrete T its own static column cache, Default
    /// instance and names.
    /// </summary>
    abstract public class DatabaseTable<T> : DatabaseTable where T : DatabaseTable<T>
    {
        /// <summary>
        /// Holds every attributed column, including key and deprecated ones; GetColumns filters
        /// these on each call.
        /// </summary>
        static readonly ReadOnlyCollection<DbColumn> _cached_columns = new ReadOnlyCollection<DbColumn>(LoadColumns());

        protected DatabaseTable() { }

        protected DatabaseTable(IDataReader rdr)
        {
            this.Init(rdr);
        }

        /// <summary>
        /// Only the columns listed in expr are read from the row; every other property keeps its
        /// constructed value.
        /// </summary>
        protected DatabaseTable(IDataReader rdr, Expression<Func<T, object>> expr)
        {
            var cols = ColumnsFor(expr);

            this.Init(rdr, cols);
        }


        /// <summary>
        /// This always returns null.
        /// </summary>
        public static System.Linq.Expressions.Expression<Func<T, object>> DefaultExpr { get { return null; } }

        [JsonIgnore]
        public static string KeyName { get { return ColumnNameFor(Default.KeyExpression); } }
        [JsonIgnore]
        public static string TableName { get { return typeof(T).Name; } }
        /// <summary>
        /// Activator needs T to have a parameterless constructor; one instance is created per T and
        /// shared by all static name lookups.
        /// </summary>
        public static T Default { get; } = Activator.CreateInstance<T>();


        public override void Init(IDataReader rdr, DbColumn[] cols = null)
        {
            // grab the row data from the fields
            foreach (var col in (cols ?? Columns))
            {
                var pi = col.PropInfo;
                // The reader must contain a field with the column's configured name, or the
                // ordinal lookup inside GetColumnValue fails.
                var v = GetColumnValue(rdr, col);
                pi.SetValue(this, v);
            }
        }

        public override void ReverseLookup(DbConnection dbc) { }


        static string ColumnNameFor(Expression<Func<object>> expr)
        {
            return ColumnInfoFor(expr).Config.Name;
        }

        public static string ColumnNameFor<TField>(Expression<Func<T, TField>> expr)
        {
            return ColumnInfoFor(expr).Config.Name;
        }

        public static DbColumn ColumnInfoFor(LambdaExpression expr) { return DbColumn.CreateFor(expr); }

        public override DbColumn[] Columns { get { return GetColumns(); } }

        public static DbColumn[] ColumnsFor(Expression<Func<T, object>> expr)
        {
            var rval = new List<DbColumn>();

            // Only a list-initializer body is understood; for example, x => new List<object> {
            // x.A, x.B } gives two columns. Any other body yields an empty array, which Init does
            // not replace with Columns, so no fields are read.
            var init = expr.Body as ListInitExpression;

            if (init != null)
            {
                //listinit
                foreach (var item in init.Initializers)
                    rval.Add(DbColumn.CreateForFieldExpression(item.Arguments[0]));
            }

            return rval.ToArray();
        }

        public static DbColumn[] GetColumns(bool skip_key = false)
        {
            // Insert passes true here so that key columns are left for the database to generate;
            // deprecated columns are dropped in both cases.
            var columns = (skip_key ? _cached_columns.Where(c => !c.Config.Key) : _cached_columns);

            return columns.Where(c => !c.DbAttr.Deprecated).ToArray();
        }

        static List<DbColumn> LoadColumns()
        {
            return typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(AttrExtensions.HasDbColumnAttr).Select(prop => new DbColumn(prop)).ToList();
        }

        protected static TField GetColumnValue<TField>(IDataReader rdr, Expression<Func<T, object>> expr)
        {
            var ci = ColumnInfoFor(expr);

            return (TField)GetColumnValue(rdr, ci);
        }

        static bool ColumnExists(IDataReader reader, string colname)
        {
            for (int i = 0; i < reader.FieldCount; i++)
                if (reader.GetName(i).Equals(colname, StringComparison.InvariantCultureIgnoreCase))
                    return true;

            return false;
        }

        static object GetColumnValue(IDataReader rdr, DbColumn ci)
        {
            var pi = ci.PropInfo;

            var pos = rdr.GetOrdinal(ci.Config.Name);
            var pt = pi.PropertyType;

            // pt is passed by ref, so the type checks below act on whatever MaybeUnwrapNullable
            // leaves in it.
            var maybe_null = DbColumn.MaybeUnwrapNullable(ref pt);

            DbColumn.CheckSupportedType(pt);

            // A column marked NotNull = false is treated as nullable even when its property type
            // is not nullable. In that case a DBNull returns null, and reflection then stores the
            // type's default.
            if (ci.DbAttr.NotNull == false)
                maybe_null = true;

            if (maybe_null && rdr.IsDBNull(pos))
                return null;

            return ReadValueOfType(rdr, pos, pt, maybe_null);
        }

        /// <summary>
        /// The first matching type wins; any type not listed reaches the NotImplementedException at
        /// the end.
        /// </summary>
        static object ReadValueOfType(IDataReader rdr, int pos, Type type, bool is_nullable)
        {
            if (type == typeof(Int16))
                return rdr.GetInt16(pos);
            if (type == typeof(UInt16))
                return (UInt16)rdr.GetInt16(pos);

            if (type == typeof(Int32))
                return rdr.GetInt32(pos);
            if (type == typeof(UInt32))
                return (UInt32)rdr.GetInt32(pos);

            if (type == typeof(Int64))
                return Convert.ToInt64(rdr.GetValue(pos));
            if (type == typeof(UInt64))
                return (UInt64)Convert.ToInt64(rdr.GetValue(pos));

            if (type == typeof(string))
                return rdr.GetString(pos);

            if (type == typeof(bool))
                return Convert.ToInt32(rdr.GetValue(pos)) != 0; // SQLite hands over a bool, MariaDB a TINYINT, PostgreSQL's driver the text "1" or "0"

            if (type == typeof(Guid))
                return rdr.GetValue(pos) is string text ? Guid.Parse(text) : rdr.GetValue(pos) is byte[] guid ? new Guid(guid) : rdr.GetGuid(pos); // SQLite keeps a Guid as text, MariaDB as BINARY(16)

            if (type == typeof(Single))
                return rdr.GetFloat(pos);

            if (type == typeof(Double))
                return rdr.GetDouble(pos);

            if (type == typeof(DateTime))
            {
                // An infinite timestamp becomes null when the value may be null, and
                // DateTime.MinValue converted to UTC otherwise; every other cast error is
                // rethrown.
                try
                {
                    return rdr.GetDateTime(pos);
                }
                catch (InvalidCastException ex)
                {
                    // Can't convert infinite timestamp values to DateTime
                    if (ex.Message == "Can't convert infinite timestamp values to DateTime")
                        return is_nullable ? default(DateTime?) : DateTime.MinValue.ToUniversalTime();
                    throw;
                }
            }

            if (type == typeof(byte[]))
            {
                // A call with a null buffer returns the total length, which sizes the array before
                // the second call copies the data. The array is then trimmed to the number of
                // bytes actually copied.
                byte[] buf = new byte[rdr.GetBytes(pos, 0, null, 0, 0)];

                long bytes = rdr.GetBytes(pos, 0, buf, 0, buf.Length);

                Array.Resize(ref buf, (int)bytes);

                return buf;
            }

            throw new NotImplementedException("Automatic PostgreSQL data type failed");
        }

        /// <summary>
        /// This is virtual so a table can override it; the static ForeignKeyName reads it through
        /// Default.
        /// </summary>
        protected virtual string ForeignKeyName_
        {
            get { return _g.W("{0}_{1}", TableName, KeyName); }
        }

        protected virtual string SubsetOrderColumn_
        {
            get { return KeyName; }
        }

        [JsonIgnore]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public static string ForeignKeyName { get { return Default.ForeignKeyName_; } }
        [JsonIgnore]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public static string SubsetOrderColumn { get { return Default.SubsetOrderColumn_; } }
    }
#endregion

    /// <summary>
    /// Because KeyExpression throws here, KeyName, ForeignKeyName, SubsetOrderColumn and KeyValue
    /// all throw for NoTable.
    /// </summary>
    public class NoTable : DatabaseTable<NoTable>
    {
        public override Expression<Func<object>> KeyExpression
        {
            get { throw new NotImplementedException(); }
        }
    }
}
