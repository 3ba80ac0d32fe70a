/*
 * Checks the CREATE TABLE text made for each database driver. On SQLite, MariaDB over ODBC and
 * PostgreSQL the table is created, filled with one hand-written row and read back through the
 * DbtVendor reader constructor. For SQL Server only the generated text is compared, with no
 * connection. DbtVendor holds one column of each kind the factory maps.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using DbProvider;
using Xunit;

namespace Program.Tests.Db
{
    // the column kinds of the service's plate and instance tables
    public class DbtVendor : DatabaseTable<DbtVendor>
    {
        public DbtVendor() { }
        public DbtVendor(IDataReader rdr) : base(rdr) { }
        [Key]
        [DbColumn(AutoIncrement = true, Constraint = "NOT NULL")]
        public long DbtVendorId { get; set; }
        [DbColumn]
        public int ServiceId { get; set; }
        [DbColumn]
        public uint ChannelId { get; set; }
        [DbColumn]
        public double Time { get; set; }
        [DbColumn]
        public long Time2 { get; set; }
        [DbColumn(NotNull = false)]
        public string Text { get; set; }
        [DbColumn]
        public Guid PlateGroupUid { get; set; }
        [DbColumn]
        public bool Flag { get; set; }
        [DbColumn(NotNull = true)]
        public byte[] Image { get; set; }
        public override Expression<Func<object>> KeyExpression => () => DbtVendorId;
    }

    public class VendorSqlTests
    {
        [Theory]
        [InlineData("sqlite", null)]
        [InlineData("mariadb-odbc", "lpr_test_mariadb")]
        [InlineData("postgres", "lpr_test_postgres")]
        public void CreateTableTextRunsOnItsDatabase(string driver, string dsn)
        {
            var cf = dsn == null ? DbtConfig.Sqlite() : DbtConfig.Dsn(driver, dsn);
            using (var dd = new DbtDispatcher())
                dd.Dispatch(cf, dbc =>
                {
                    var uc = new UpgradeContext(VendorSpecificQueryFactory.Create(cf.Driver), dbc, null);
                    // MariaDB quotes names with backticks and the others with double quotes;
                    // dropping before and after the test means each run starts without the table.
                    Action drop = () => dbc.Query(cmd => cmd.ExecNonQuery(driver == "mariadb-odbc" ? "DROP TABLE IF EXISTS `DbtVendor`" : "DROP TABLE IF EXISTS \"DbtVendor\""));
                    drop();
                    try
                    {
                        Assert.False(uc.CheckTableExists<DbtVendor>());
                        uc.CreateTable<DbtVendor>(true);
                        Assert.True(uc.CheckTableExists<DbtVendor>());
                        // a Bool column and an image past 64 KiB read back whole
                        var image = driver == "sqlite" ? "zeroblob(70000)" : driver == "postgres" ? "decode(repeat('00', 70000), 'hex')" : "REPEAT(CHAR(0), 70000)";
                        // Each driver builds 70000 zero bytes its own way. The Guid is 16 zero
                        // bytes on MariaDB and the string form of Guid.Empty elsewhere, and true
                        // is written TRUE on PostgreSQL and 1 elsewhere.
                        dbc.Query(cmd => cmd.ExecNonQuery($"INSERT INTO \"DbtVendor\" (\"DbtVendorId\", \"ServiceId\", \"ChannelId\", \"Time\", \"Time2\", \"PlateGroupUid\", \"Flag\", \"Image\") VALUES (1, 1, 2, 0, 0, {(driver == "mariadb-odbc" ? "REPEAT(CHAR(0), 16)" : $"'{Guid.Empty}'")}, {(driver == "postgres" ? "TRUE" : "1")}, {image})"));
                        DbtVendor row = null;
                        // The row comes straight from a raw reader, so the column-to-property
                        // mapping of the DbtVendor constructor is what gets checked.
                        dbc.Query(cmd => { cmd.CommandText = "SELECT * FROM \"DbtVendor\""; using (var rdr = cmd.ExecuteReader()) { rdr.Read(); row = new DbtVendor(rdr); } });
                        Assert.True(row.Flag);
                        Assert.Equal(70000, row.Image.Length);
                    }
                    finally { drop(); }
                });
        }

        [Fact]
        public void MsSqlCreateTableText()
        {
            var sql = VendorSpecificQueryFactory.Create("mssql").TableCreateCommand(DatabaseTable<DbtVendor>.TableName, DatabaseTable<DbtVendor>.GetColumns());
            // Whitespace runs collapse to one space, so only the tokens and their order are
            // compared: uint maps to INTEGER, Guid to UNIQUEIDENTIFIER, bool to BIT and byte[] to
            // VARBINARY(MAX), and the auto-increment key gets IDENTITY(0,1) and a named primary
            // key.
            Assert.Equal("CREATE TABLE \"DbtVendor\" ( \"DbtVendorId\" BIGINT NOT NULL IDENTITY(0,1) CONSTRAINT PK_DbtVendorId PRIMARY KEY ,\"ServiceId\" INTEGER"
                + " ,\"ChannelId\" INTEGER ,\"Time\" DOUBLE PRECISION ,\"Time2\" BIGINT ,\"Text\" TEXT ,\"PlateGroupUid\" UNIQUEIDENTIFIER ,\"Flag\" BIT ,\"Image\" VARBINARY(MAX) );", Regex.Replace(sql, @"\s+", " "));
        }
    }
}
