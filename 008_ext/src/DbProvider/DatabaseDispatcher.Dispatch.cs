using System;
using Ralsavel.Internal.LibCommon;

namespace DbProvider
{
    public partial class DatabaseDispatcher
    {
        /// <summary>
        /// Runs func on the pooled connection of the config: one entry per config name, a changed config replaces the
        /// entry's connections, a dropped connection restarts the pool; the first connection of a config is handed to
        /// FirstConnectionForConfig.
        /// </summary>
        public T Dispatch<T>(DbConfig cf, Func<DbConnection, T> func)
        {
            log.Trace<LF.CFunction>(LF.Func);
            DbConnection dbc;
            lock (_sync)
            {
                var entry = _map[cf];
                entry.Cleanup();
                if (entry.DbConnections.Count == 0)
                {
                    dbc = CreateConnection(cf);
                    try
                    {
                        FirstConnectionForConfig(dbc, cf);
                    }
                    catch
                    {
                        dbc.Dispose();
                        throw;
                    }
                    entry.DbConnections.Add(dbc);
                }
                else
                    dbc = entry.DbConnections[0];
            }

            lock (dbc.Connection)
                return func(dbc);
        }
    }
}
