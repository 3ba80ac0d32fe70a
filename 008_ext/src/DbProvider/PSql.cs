/*
 * Builds a SQL statement from text fragments and bound parameters, then runs it once on an
 * IDbCommand while holding a lock on that command's connection. Callers append to Pieces and get
 * placeholder names from BindParameter. One of the Exec or Read methods then calls Bind, which
 * copies the text and parameters into the command and marks the instance processed. After that,
 * any further Bind or BindParameter call throws. LockConnection makes threads that share one
 * connection object run their commands one after another.
 */
using Ralsavel.Internal.LibCommon;
using Microsoft.CSharp.RuntimeBinder;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;

namespace DbProvider
{
    public partial class PSql
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Source of new parameters. It is carried over by the copy constructors, so a copy creates
        /// parameters the same way.
        /// </summary>
        private DbConnection _dbc;

        public PSql(DbConnection dbc, IDbCommand c)
        {
            _dbc = dbc;
            Init(c);
        }

        public PSql(PSql p, bool clear = false)
        {
            Init(p, clear);
        }

        /// <summary>
        /// A non-null RawCommandText takes precedence, so an explicitly set text ignores Pieces and
        /// ForUpdate completely.
        /// </summary>
        public string CommandText { get { return RawCommandText ?? GetCommandText(); } set { RawCommandText = value; } }

        protected IDbCommand Command { get; private set; }

        public List<string> Pieces { get; private set; }

        public List<IDbDataParameter> Parameters { get; private set; }

        private bool Processed { get; set; }

        public bool ForUpdate { get; set; }

        public DbConnection Connection => _dbc;

        /// <summary>
        /// Joins Pieces with single spaces, for example "SELECT *", "FROM t" gives "SELECT * FROM
        /// t". When ForUpdate is set, a suffix built from the Name of each registered type, each
        /// wrapped in double quotes, is appended.
        /// </summary>
        private string GetCommandText()
        {
            var t = String.Join(" ", Pieces);
            var f = ForUpdate ? _g.W(" FOR UPDATE OF {0}", String.Join(", ", Types.Select(x => _g.W("\"{0}\"", x.Name)))) : "";

            return _g.W("{0}{1}", t, f);
        }

        private void Clear()
        {
            Parameters.Clear();
            Pieces.Clear();
        }

        /// <summary>
        /// Empties any supplied command so that text or parameters left over from an earlier use
        /// cannot leak into this statement.
        /// </summary>
        private void Init(IDbCommand c = null)
        {
            if (c != null)
            {
                c.CommandText = "";
                c.Parameters.Clear();
            }
            Command = c;
            Pieces = new List<string>();
            Parameters = new List<IDbDataParameter>();
            Processed = false;
        }

        /// <summary>
        /// Without clear, the new instance uses the very same Pieces and Parameters lists as p, so
        /// anything appended through either instance shows up in both. Types and Processed are not
        /// copied; the new instance keeps its own values.
        /// </summary>
        protected void Init(PSql p, bool clear = false)
        {
            _dbc = p._dbc;
            Command = p.Command;
            if (clear)
            {
                if (Command != null)
                {
                    Command.CommandText = "";
                    Command.Parameters.Clear();
                }
                Pieces = new List<string>();
                Parameters = new List<IDbDataParameter>();
            }
            else
            {
                Pieces = p.Pieces ?? (new List<string>());
                Parameters = p.Parameters ?? (new List<IDbDataParameter>());
            }
        }

        ~PSql()
        {
        }

        /// <summary>
        /// Table types that the statement targets, without duplicates. Subclasses fill it, and it
        /// feeds the FOR UPDATE OF suffix.
        /// </summary>
        protected readonly List<Type> Types = new List<Type>();

        /// <summary>
        /// Subclass constructors that take a PSql run this first, then replace its empty lists
        /// through Init(p, clear).
        /// </summary>
        protected PSql() { Init(); }

        public void Flag()
        {
            Processed = true;
        }

        /// <summary>
        /// Does not reset Processed, so an instance that has already run still throws when bound
        /// again.
        /// </summary>
        public void SetCommand(IDbCommand c)
        {
            if (c == null) throw new InvalidOperationException();
            Command = c;
            Command.CommandText = "";
            Command.Parameters.Clear();
        }

        /// <summary>
        /// Returns the text to splice into a piece. For a non-null value this is the name of a
        /// parameter added to Parameters.
        /// </summary>
        public string BindParameter(dynamic value)
        {
            // NULL can be NULL here

            if (value == null)
            {
                // Null becomes the literal NULL with no parameter added, so this branch still
                // works after the instance is processed.
                return "NULL";
            }

            // DON'T bind more than once
            if (Processed)
            {
                throw new InvalidOperationException("PSql marked as processed");
            }

            // create proper parameter
            dynamic parameter = _dbc.CreateParameter(this, value);

            // add it into parameter list
            Parameters.Add(parameter);

            // and this what will be used in the comand text
            return parameter.ParameterName;
        }

        private DbType DetectDbType(dynamic value)
        {
            if (value is int)
            {
                return DbType.Int32;
            }
            if (value is uint)
            {
                return DbType.UInt32;
            }
            if (value is long)
            {
                return DbType.Int64;
            }
            if (value is ulong)
            {
                return DbType.UInt64;
            }
            if (value is float)
            {
                return DbType.Single;
            }
            if (value is double)
            {
                return DbType.Double;
            }
            if (value is string)
            {
                return DbType.String;
            }
            throw new InvalidOperationException("unsupoprted odbc type");
        }

        private OdbcType DetectOdbcType(dynamic value)
        {
            if ((value is int) || (value is uint))
            {
                return OdbcType.Int;
            }
            if ((value is long) || (value is ulong))
            {
                return OdbcType.BigInt;
            }
            if (value is float)
            {
                return OdbcType.Real;
            }
            if (value is double)
            {
                return OdbcType.Double;
            }
            if (value is string)
            {
                return OdbcType.Text;
            }
            throw new InvalidOperationException("unsupoprted odbc type");
        }

        /// <summary>
        /// Command must have been set before this runs. Flagging happens last, so an exception
        /// before that point leaves the instance usable.
        /// </summary>
        protected void Bind(Boolean clear = false)
        {
            if (Processed)
            {
                throw new InvalidOperationException("PSql marked as processed");
            }

            Command.CommandTimeout = 60; // 1-minute timeout
            Command.CommandText = CommandText;

            // Clears parameters the command may still hold from another PSql that shares it,
            // before this instance's own parameters are added.
            Command.Parameters.Clear();

            foreach (var p in Parameters)
            {
                Command.Parameters.Add(p);
            }

            Flag();
        }

        public void ExecNonQuery()
        {
            Bind();

            LockConnection(() => Command.ExecuteNonQuery());
        }

        public dynamic ExecScalar()
        {
            Bind();

            dynamic re = null;
            LockConnection(() => re = Command.ExecuteScalar());

            return re;
        }

        /// <summary>
        /// Calls action once per row while the reader is open and the lock is held. The reader is
        /// disposed before the lock is released.
        /// </summary>
        public void ReadAny(Action<IDataReader> action)
        {
            Bind();

            LockConnection(() =>
            {
                using (var r = Command.ExecuteReader())
                {
                    while (r.Read())
                    {
                        action.Invoke(r);
                    }
                }
            });
        }

        /// <summary>
        /// The lock object is Command.Connection, so commands on different connections never block
        /// each other. An exception thrown by the action is caught, the lock is released, and the
        /// exception is then rethrown to the caller.
        /// </summary>
        protected void LockConnection(Action a)
        {
            var lockObj = Command.Connection;
            Exception exc = null;

            // TryEnter only decides whether to log a warning. Both branches run the action in the
            // same way.
            if (Monitor.TryEnter(lockObj))
            {
                try
                {
                    // invoke
                    a();
                }
                catch (Exception e)
                {
                    exc = e;
                }

                Monitor.Exit(lockObj);
            }
            else
            {
                log.Warn("PSql: Connection already locked, waiting..");

                Monitor.Enter(lockObj);

                try
                {
                    // invoke
                    a();
                }
                catch (Exception e)
                {
                    exc = e;
                }

                Monitor.Exit(lockObj);
            }

            if (exc != null)
            {
                throw exc;
            }
        }
    }
}
