/*
 * Checks how DbtDispatcher pools connections per config: Dispatch hands back the same connection
 * for a config, a config that names another database file under the same name replaces the old
 * connection and closes it, a closed connection is replaced on the next Dispatch, and
 * DisposeByConfig closes one config's connection while the others stay.
 */
using System.Data;
using DbProvider;
using Xunit;

namespace Program.Tests.Db
{
    public class DispatcherTests
    {
        [Fact]
        public void DispatcherKeepsOneConnectionPerConfig()
        {
            var a = DbtConfig.Sqlite("a");
            var b = DbtConfig.Sqlite("b");
            using (var dd = new DbtDispatcher())
            {
                var c1 = dd.Dispatch(a, dbc => dbc);
                Assert.Same(c1, dd.Dispatch(a, dbc => dbc));
                // A separate DbConfig object with the same name, driver and database file is
                // expected to reach the same connection, so matching goes by these values, not by
                // object identity.
                Assert.Same(c1, dd.Dispatch(new DbConfig { Name = "a", Driver = "sqlite", Database = a.Database, Password = null }, dbc => dbc));
                var c2 = dd.Dispatch(b, dbc => dbc);
                Assert.NotSame(c1, c2);
                // Two configs give two first connections, because the three dispatches for "a"
                // counted only once.
                Assert.Equal(2, dd.FirstConnections);

                // "a" now names another database file: new connection, the old one closed
                var a2 = DbtConfig.Sqlite("a");
                var c3 = dd.Dispatch(a2, dbc => dbc);
                Assert.NotSame(c1, c3);
                Assert.Equal(ConnectionState.Closed, c1.Connection.State);
                Assert.Equal(3, dd.FirstConnections);

                // a dropped connection restarts the pool
                c3.Connection.Close();
                var c4 = dd.Dispatch(a2, dbc => dbc);
                Assert.NotSame(c3, c4);
                Assert.Equal(ConnectionState.Open, c4.Connection.State);

                dd.DisposeByConfig(a2);
                Assert.Equal(ConnectionState.Closed, c4.Connection.State);
                Assert.Equal(ConnectionState.Open, dd.Dispatch(a2, dbc => dbc).Connection.State);
                Assert.Same(c2, dd.Dispatch(b, dbc => dbc));
            }
        }
    }
}
