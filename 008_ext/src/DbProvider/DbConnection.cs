/*
 * Wraps one open ADO.NET connection for a config and runs commands on it while timing and counting
 * them. There are two families of calls: Query hands the callback a plain command, while QueryEx
 * first prepares one by switching to the configured database, and on mariadb-odbc enabling
 * ANSI_QUOTES, then wraps it in a PSql. Every call disposes its command afterwards, warns on empty
 * command text or runs of 100 ms or more, and adds to totals logged on dispose. Paging helpers
 * build 20-row pages on top of these calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Ralsavel.Internal.LibCommon;
using NLog;

namespace DbProvider
{
    public abstract class DbConnection: IDisposable
    {
        public DbConfig Config => _config;

        protected readonly string _ConnectionString;
        private readonly DatabaseDispatcher _dbd;
        protected readonly Func<string, IDbConnection> _conn_factory;
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private int _queries = 0;
        private double _total_ms = 0;
        private DbConfig _config;

        public IDbConnection Connection { get; private set; }
        protected abstract IDbConnection CreateConnection(DbConfig cf);

        protected DbConnection(DatabaseDispatcher dbd, DbConfig cf, bool nocache = false, Func<string, IDbConnection> conn_factory = null)
        {
            log.Trace<LF.CFunction>(LF.Func);
            // The factory and connection string must be stored before Init, because Init calls the
            // overridden CreateConnection before the derived constructor has run.
            _conn_factory = conn_factory;
            _ConnectionString = cf.ConnectionString;
            _dbd = dbd;
            Init(cf, nocache);
        }

        void Init(DbConfig cf = null, bool nocache = false)
        {
            _config = cf;
            // The connection is opened immediately, so a failure to open throws out of the
            // constructor.
            Connection = CreateConnection(cf);
            Connection.Open();
            if (cf?.Driver == "mariadb-odbc")
                GetConfiguredCommand(null).Dispose(); // the session's ANSI_QUOTES, for the plain commands (CREATE TABLE...) too
        }

        public void Dispose()
        {
            log.Debug(LF.Func_(_g.W("queries: {0}, total ms: {1:0.00}", _queries, _total_ms)));
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        void Dispose(bool disposing)
        {
            // Only closes the connection; the query counters stay as they are.
            if (disposing)
                Connection.Close();
        }

        /// <summary>
        /// For factory pipeline implementations
        /// </summary>
        public IDbDataParameter CreateParameter(PSql psql, object value)
        {
            // Parameter creation goes through the dispatcher so its driver-specific Guid handling
            // applies.
            return _dbd.CreateParameter(psql, value);
        }

        public IDbTransaction GetTransaction(IsolationLevel il = IsolationLevel.ReadCommitted)
        {
            return Connection.BeginTransaction(il);
        }

        public IDbCommand GetPlainCommand()
        {
            return Connection.CreateCommand();
        }

        private IDbCommand GetConfiguredCommand(IDbTransaction txn)
        {
            var cmd = GetPlainCommand();
            if (txn != null)
                cmd.Transaction = txn;
            // sqlite gets the command with no preparation; every other driver first runs USE on
            // the configured database, whose name is inserted unquoted.
            if (Config.Driver == "sqlite")
                return cmd;

            cmd.ExecNonQuery($"USE {Config.Database};");

            // On this driver the SQL_MODE statement runs on each prepared command, and the command
            // text keeps that statement until the caller replaces it.
            if (Config.Driver == "mariadb-odbc")
            {
                cmd.CommandText = "SET @@SQL_MODE = CONCAT(@@SQL_MODE, ',ANSI_QUOTES');";
                cmd.ExecuteNonQuery();
            }

            return cmd;
        }

        public TimeSpan QueryEx(Action<PSql> func)
        {
            return QueryEx((IDbTransaction) null, func);
        }

        public TimeSpan QueryEx(IDbTransaction txn, Action<PSql> func)
        {
            using var cmd = GetConfiguredCommand(txn);

            // The PSql receives this connection and the prepared command; the duration covers only
            // the callback, not the preparation.
            var d = Duration(() => { func(new PSql(this, cmd)); });
            AccountQuery(cmd, d);
            return d;
        }

        public T QueryEx<T>(Func<PSql, T> func)
        {
            return QueryEx((IDbTransaction) null, func);
        }

        public T QueryEx<T>(IDbTransaction txn, Func<PSql, T> func)
        {
            using var cmd = GetConfiguredCommand(txn);

            // Returns the callback's result rather than the duration, which is still recorded
            // through AccountQuery.
            T re = default(T);
            var d = Duration(() => { re = func(new PSql(this, cmd)); });
            AccountQuery(cmd, d);
            return re;
        }

        public TimeSpan Query(Action<IDbCommand> func)
        {
            return Query((IDbTransaction) null, func);
        }

        public TimeSpan Query(IDbTransaction txn, Action<IDbCommand> func)
        {
            using var cmd = GetPlainCommand();
            if (txn != null)
                cmd.Transaction = txn;

            var d = Duration(() => { func(cmd); });
            AccountQuery(cmd, d);
            return d;
        }

        public T Query<T>(Func<IDbCommand, T> func)
        {
            return Query((IDbTransaction) null, func);
        }

        public T Query<T>(IDbTransaction txn, Func<IDbCommand, T> func)
        {
            using var cmd = GetPlainCommand();
            if (txn != null)
                cmd.Transaction = txn;

            T re = default(T);
            var d = Duration(() => { re = func(cmd); });
            AccountQuery(cmd, d);
            return re;
        }

        private void AccountQuery(IDbCommand cmd, TimeSpan d)
        {
            // Checked after the callback, so a callback that never set CommandText triggers the
            // warning.
            CheckEmptyCommand(cmd);
            AccountDuration(cmd, d);
            _queries++;
        }

        private static void CheckEmptyCommand(IDbCommand cmd)
        {
            if (String.IsNullOrEmpty(cmd.CommandText))
                log.Warn("Empty command - missing Bind() somewhere?");
        }

        private void AccountDuration(IDbCommand cmd, TimeSpan d)
        {
            _total_ms += d.TotalMilliseconds;
            // Every query's time adds to the total; one taking 100 ms or more is also logged with
            // its text.
            if (d.TotalMilliseconds >= 100.0)
            {
                log.Warn(LF.Func_(_g.W("Query ({0:0.00} ms): {1}", d.TotalMilliseconds, cmd.CommandText)));
            }
        }

        private static TimeSpan Duration(Action a)
        {
            // Takes the wall-clock difference from DateTime.Now, so its resolution and any clock
            // change affect the result.
            var ds = DateTime.Now;
            a();
            var de = DateTime.Now;
            return de - ds;
        }

        private static readonly int _per_page = 20;

        /// <summary>
        /// Pages are 1-based: page 3 gives offset (3-1)*20 = 40, that is rows 41 to 60.
        /// </summary>
        private static long GetOffset(long page)
        {
            return (page - 1) * _per_page;
        }

        public List<T> SelectResolvedSubsetOrdered<T>(long page, PSql<T> p) where T : DatabaseTable<T>
        {
            log.Info(LF.Func_(null, null, page, p));

            // Pages below 1 are treated as page 1.
            if (page < 1)
                page = 1;

            var re = Query(cmd =>
            {
                p.SetCommand(cmd);
                // Sorts descending before paging, so page 1 holds the first 20 rows of that order.
                return p.OrderByDesc().Limit(_per_page).Offset(GetOffset(page)).ReadAny();
            });
            // These lookups run after Query has disposed its command, through further calls on
            // this connection.
            foreach (var x in re)
                x.ReverseLookup(this);
            return re;
        }

        public List<T> SelectResolvedSubset<T>(long page, PSql<T> p) where T : DatabaseTable
        {
            log.Info(LF.Func_(null, null, page, p));

            if (page < 1)
                page = 1;

            return Query(cmd =>
                         {
                             p.SetCommand(cmd);
                             // No ordering is applied here, and the lookups run inside the
                             // callback while the command is still alive.
                             var re = p.Limit(_per_page).Offset(GetOffset(page)).ReadAny();
                             foreach (var x in re)
                                 x.ReverseLookup(this);
                             return re;
                         });
        }

        public List<T> SelectSubset<T>(long page = 1) where T : DatabaseTable<T>
        {
            if (page < 1)
                page = 1;

            // Uses the prepared command, so the select runs in the configured database.
            return QueryEx(cmd => cmd.Select<T>().OrderByDesc().Limit(_per_page).Offset(GetOffset(page)).ReadAny());
        }

        public List<T> SelectSubsetResolved<T>(long page = 1) where T : DatabaseTable<T>
        {
            var re = SelectSubset<T>(page);
            foreach (var x in re)
                x.ReverseLookup(this);
            return re;
        }

        public List<T> SelectAll<T>() where T : DatabaseTable<T>
        {
            // Reads every row with no limit.
            return QueryEx(cmd => cmd.Select<T>().ReadAny());
        }

        public T SelectById<T>(long id, IDbTransaction txn = null) where T : DatabaseTable
        {
            return Query(txn, cmd => LocalQuery.SelectById<T>(cmd, id));
        }

        public TFrom SelectById<TFrom, TBy>(long id)
            where TFrom : DatabaseTable, new()
            where TBy : DatabaseTable
        {
            return null;
        }

        public List<TFrom> SelectAnyById<TFrom, TBy>(long id)
            where TFrom : DatabaseTable, new()
            where TBy : DatabaseTable
        {
            return null;
        }
    }

    public class DbConnection<T>: DbConnection where T: IDbConnection
    {
        /// <summary>
        /// The factory may return any IDbConnection, so this cast throws InvalidCastException when
        /// the connection is not a T.
        /// </summary>
        public T RawConnection { get { return (T)this.Connection; } }

        public DbConnection(DatabaseDispatcher dbd, DbConfig cf, bool nocache = false, Func<string, IDbConnection> conn_factory = null)
            : base(dbd, cf, nocache, conn_factory)
        {}

        protected override IDbConnection CreateConnection(DbConfig cf)
        {
            // A null config falls back to the string captured at construction. Without a factory,
            // T must have a public constructor taking one string, or Activator throws.
            return _conn_factory != null
                ? _conn_factory(cf == null ? _ConnectionString : cf.ConnectionString)
                : (IDbConnection)Activator.CreateInstance(typeof(T), (cf == null ? _ConnectionString : cf.ConnectionString));
        }
    }


    internal static class LocalQuery
    {
        /// <summary>
        /// Same paging as SelectResolvedSubsetOrdered, but with a caller-given page size and no
        /// reverse lookups; page 2 with perpage 50 reads rows 51 to 100.
        /// </summary>
        public static List<T> SelectResolvedSubsetEx<T>(DbConnection dbc, int page, int perpage, PSql<T> p) where T : DatabaseTable<T>
        {
            if (page < 1)
                page = 1;

            var re = dbc.Query(cmd =>
                     {
                         p.SetCommand(cmd);
                         return p.OrderByDesc().Limit(perpage).Offset((page - 1) * perpage).ReadAny();
                     });
            return re;
        }
        public static T SelectById<T>(IDbCommand cmd, long id) where T : DatabaseTable
        {
            return null;
        }
    }
}
