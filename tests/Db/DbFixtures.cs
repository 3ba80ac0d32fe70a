using System;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.Odbc;
using System.IO;
using System.Linq.Expressions;
using DbProvider;

namespace Program.Tests.Db
{
    // A plate-like table of the tests' own, shaped like the service's tables.
    public class DbtPlate : DatabaseTable<DbtPlate>
    {
        public DbtPlate() { }
        public DbtPlate(IDataReader rdr) : base(rdr) { }

        [Key]
        [DbColumn(AutoIncrement = true, Constraint = "NOT NULL")]
        public int DbtPlateId { get; set; }
        [DbColumn]
        public string Text { get; set; }
        [DbColumn]
        public int Known { get; set; }
        [DbColumn]
        public long Time2 { get; set; }
        [DbColumn]
        public double Time { get; set; }
        [DbColumn(NotNull = false)]
        public string Tag { get; set; }

        public override Expression<Func<object>> KeyExpression => () => DbtPlateId;
    }

    // Dispatcher as the service sets it up: sqlite configs open their Database file through the SQLite3 ODBC driver,
    // the others go through the DSN of their config.
    public class DbtDispatcher : DatabaseDispatcher
    {
        public int FirstConnections;

        protected override DbConnection CreateConnection(DbConfig cf)
        {
            if (cf.Driver != "sqlite")
                return base.CreateConnection(cf);
            // sqlite configs skip the base path and open their Database file directly by driver
            // name, so they need no DSN.
            return new DbConnection<OdbcConnection>(this, cf, false, s => new OdbcConnection("Driver=SQLite3;Database=" + cf.Database));
        }

        protected override void FirstConnectionForConfig(DbConnection dbc, DbConfig cf)
        {
            // Counts first connections only, so a test can tell a reused connection from a newly
            // opened one.
            FirstConnections++;
        }
    }

    public static class DbtConfig
    {
        public static DbConfig Sqlite(string name = "test db")
        {
            // A new file name on every call, so each test starts on its own empty database in the
            // temp folder.
            return new DbConfig { Name = name, Driver = "sqlite", Database = Path.Combine(Path.GetTempPath(), "dbt_" + Guid.NewGuid().ToString("N") + ".db") };
        }

        // as AppConfig.PrepareDbConfig builds it from "DSN=..." and the user and password settings
        public static DbConfig Dsn(string driver, string dsn)
        {
            // The DSN name doubles as the config's Name, and every DSN config points at the same
            // database, user and password.
            var cf = new DbConfig { Name = dsn, Database = "lpr_test" };
            cf["DSN"] = dsn;
            cf.Driver = driver;
            cf["Uid"] = "lpr";
            cf["Pwd"] = "lpr";
            return cf;
        }
    }
}
