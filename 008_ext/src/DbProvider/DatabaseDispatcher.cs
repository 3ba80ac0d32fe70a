/*
 * Keeps connections grouped by database configuration name and builds ODBC parameters for them. A
 * private map holds one entry per config name. Looking up a config returns the existing entry, or
 * closes that entry's connections and swaps in the new config when the stored one no longer
 * compares equal, or else creates a new entry. Each entry owns its list of connections and closes
 * them all on dispose, or as soon as any one of them has left the open or connecting state. The
 * upgrade types at the end turn version-numbered action lists, filled through Add calls, into a
 * read-only dictionary keyed by version.
 */
using NLog;

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Linq;
using Ralsavel.Internal.LibCommon;

namespace DbProvider
{
    public partial class DatabaseDispatcher: IDisposable
    {
        /// <summary>
        /// Owns the connections opened for one config; its Name comes from that config, so the map
        /// finds entries by config name.
        /// </summary>
        class Entry: IDisposable
        {
            public string Name => DbConfig.Name;
            public DbConfig DbConfig { get; set; }

            public List<DbConnection> DbConnections { get; } = new List<DbConnection>();

            public void Cleanup()
            {
                log.Trace<LF.CFunction>(LF.Func);
                // Returns early while every pooled connection is open or connecting, and also when
                // the list is empty; one broken connection is enough to close and drop the whole
                // list.
                if (DbConnections.Any(pool_dbc => pool_dbc.Connection.State != ConnectionState.Open
                                                  && pool_dbc.Connection.State != ConnectionState.Connecting) == false)
                    return;
                log.Info("Pool connection disconnected, pool restart");
                foreach (var d in DbConnections)
                    d.Dispose();
                DbConnections.Clear();
            }

            public void Dispose()
            {
                log.Trace<LF.CFunction>(LF.Func);
                foreach (var d in DbConnections)
                    d.Dispose();
                DbConnections.Clear();
            }
        }

        class Map: System.Collections.Generic.IEnumerable<Entry>, IDisposable
        {
            private readonly List<Entry> _items = new List<Entry>();
            private readonly object _sync = new object();

            public Entry this[DbConfig index]
            {
                get
                {
                    // Matches by name only, so two configs with the same Name share one entry; at
                    // most one entry per name exists because a new one is added only when none is
                    // found.
                    var found = _items.SingleOrDefault(x => x.Name == index.Name);
                    if (found != null)
                    {
                        // Uses DbConfig's == operator, which compares Name, Cache, Driver,
                        // Database and the built connection string; a differing config closes
                        // every connection made under the old one before replacing it.
                        if (found.DbConfig != index)
                        {
                            log.Info(LF.Func_(_g.W("config '{0}' changed", index.Name)));
                            found.Dispose();
                            found.DbConfig = index;
                        }
                        return found;
                    }

                    // The getter has a side effect: an unknown config is added here, so even
                    // DisposeByConfig on a never-used config leaves an empty entry behind.
                    log.Info(LF.Func_(_g.W("config '{0}', new entry", index.Name)));
                    found = new Entry {DbConfig = index};
                    _items.Add(found);
                    return found;
                }
            }

            public void Dispose()
            {
                // Entries are disposed but stay in the list; a later lookup reuses them with empty
                // connection lists.
                foreach (var x in _items)
                    x.Dispose();
            }

            public IEnumerator<Entry> GetEnumerator()
            {
                return _items.GetEnumerator();
            }

            System.Collections.IEnumerator
                System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }

        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private readonly Map _map = new Map();

        private readonly object _sync = new object();

        protected virtual DbConnection CreateConnection(DbConfig cf)
        {
            // The default pool connection type is ODBC; subclasses can override this to use
            // another IDbConnection provider.
            return new DbConnection<OdbcConnection>(this, cf);
        }

        public virtual IDbDataParameter CreateParameter(PSql psql, object value)
        {
            // Guid.ToByteArray gives 16 bytes whose first three fields are little-endian, so the
            // stored byte order differs from the Guid's textual order.
            if (value is Guid guid && psql.Connection?.Config?.Driver == "mariadb-odbc") // a BINARY(16) column there
                return new OdbcParameter("?", OdbcType.Binary) { Value = guid.ToByteArray() };
            // All other values, and Guids for other drivers, get a positional '?' parameter typed
            // by DetectOdbcType, which throws for anything outside its list.
            return new OdbcParameter("?", value) { OdbcType = DetectOdbcType(value) };
        }

        /// <summary>
        /// Signed and unsigned 32- and 64-bit integers share Int and BigInt; bool, DateTime,
        /// byte[], decimal and null all reach the exception.
        /// </summary>
        private OdbcType DetectOdbcType(object value)
        {
            if (value is int || value is uint)
                return OdbcType.Int;
            if (value is long || value is ulong)
                return OdbcType.BigInt;
            if (value is float)
                return OdbcType.Real;
            if (value is double)
                return OdbcType.Double;
            if (value is string)
                return OdbcType.Text;
            if (value is Guid)
                return OdbcType.UniqueIdentifier;
            throw new InvalidOperationException("unsupported odbc type");
        }

        public void Dispatch(DbConfig cf, Action<DbConnection> func)
        {
            // Adapts an action to the Func overload by always reporting true.
            Dispatch(cf, (DbConnection connection) => { func(connection); return true; });
        }

        public void Dispose()
        {
            _map.Dispose();
        }

        public void DisposeByConfig(DbConfig cf)
        {
            // The indexer may add an entry, so the lookup and the dispose run under the
            // dispatcher's lock.
            lock (_sync)
            {
                _map[cf].Dispose();
            }
        }

        /// <summary>
        /// Empty hook that takes a connection and its config; it does nothing unless overridden.
        /// </summary>
        protected virtual void FirstConnectionForConfig(DbConnection dbc, DbConfig cf)
        {
        }
    }

    /// <summary>
    /// Bundles what an upgrade action gets: the query formatter, the connection and the transaction
    /// passed in.
    /// </summary>
    public class UpgradeContext
    {
        public UpgradeContext(IQueryFormatProvider f, DbConnection dbc, IDbTransaction txn)
        {
            Formatter = f;
            Connection = dbc;
            Transaction = txn;
        }

        public IQueryFormatProvider Formatter { get; }
        public DbConnection Connection { get; }
        public IDbTransaction Transaction { get; }
    }

    public class UpgradeArrayLiteral : Ralsavel.Internal.LibCommon.EnumInitializer
    {
        public int Version { get; set; }
        public Action<UpgradeContext>[] Actions { get; set; }

        /// <summary>
        /// Builds a fresh read-only dictionary on every read, and two Add calls with the same
        /// version make ToDictionary throw ArgumentException. For example, Add(1, a) then Add(2, b,
        /// c) gives {1: [a], 2: [b, c]}.
        /// </summary>
        public UpgradeArray Value { get  { return new UpgradeArray(new System.Collections.ObjectModel.ReadOnlyDictionary<int, Action<UpgradeContext>[]>(_items.ToDictionary(k => k.Version, v => v.Actions))); } }

        public static implicit operator UpgradeArray(UpgradeArrayLiteral l) => l.Value;

        private readonly List<UpgradeArrayLiteral> _items = new List<UpgradeArrayLiteral>();

        /// <summary>
        /// Each call stores a nested literal holding only its version and actions; the nested
        /// literal's own list stays empty.
        /// </summary>
        public void Add(int version, params Action<UpgradeContext>[] actions)
        {
            _items.Add(new UpgradeArrayLiteral {Version = version, Actions = actions});
        }
    }

    /// <summary>
    /// Read-only view over version-to-actions pairs; both enumerators walk the wrapped dictionary.
    /// </summary>
    public class UpgradeArray: System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<int,Action<UpgradeContext>[]>>
    {
        public System.Collections.ObjectModel.ReadOnlyDictionary<int, Action<UpgradeContext>[]> Value { get; }

        public UpgradeArray(System.Collections.ObjectModel.ReadOnlyDictionary<int, Action<UpgradeContext>[]> x)
        {
            Value = x;
        }

        IEnumerator<KeyValuePair<int, Action<UpgradeContext>[]>> IEnumerable<KeyValuePair<int, Action<UpgradeContext>[]>>.GetEnumerator()
        {
            return Value.GetEnumerator();
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            return Value.GetEnumerator();
        }
    }
}
