/*
 * Runs a versioned upgrade sequence three times over the same SQLite database and checks that only
 * steps above the stored version run, in ascending order. DbtUpgrades keeps the version as a
 * DatabaseVersion row in the DbtVersion table, seeded to 1 the first time VerifyDatabase finds
 * that table missing, and it logs every verify call and every step. Each run wraps Upgrade in a
 * transaction and reads the version back after the commit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq.Expressions;
using DbProvider;
using Xunit;

namespace Program.Tests.Db
{
    // the version store, shaped like the service's ServiceConfig
    public class DbtVersion : DatabaseTable<DbtVersion>
    {
        public DbtVersion() { }
        public DbtVersion(IDataReader rdr) : base(rdr) { }
        [DbColumn]
        public string ItemId { get; set; }
        [DbColumn]
        public string Value { get; set; }
        public override Expression<Func<object>> KeyExpression => () => ItemId;
    }

    public class DbtTag : DatabaseTable<DbtTag>
    {
        public DbtTag() { }
        public DbtTag(IDataReader rdr) : base(rdr) { }
        [Key]
        [DbColumn(AutoIncrement = true, Constraint = "NOT NULL")]
        public int DbtTagId { get; set; }
        [DbColumn]
        public string Plate { get; set; }
        [DbColumn]
        public string Tag { get; set; }
        [DbColumn]
        public int Revision { get; set; }
        public override Expression<Func<object>> KeyExpression => () => DbtTagId;
    }

    class DbtUpgrades : CommonUpgradePattern
    {
        /// <summary>
        /// Set by the test before each run and returned as the step list.
        /// </summary>
        public UpgradeArray Steps;
        public readonly List<string> Log = new List<string>();

        protected override UpgradeArray Upgrades => Steps;

        protected override void VerifyDatabase(UpgradeContext uc)
        {
            Log.Add("verify");
            if (uc.CheckTableExists<DbtVersion>())
                return;
            uc.CreateTable<DbtVersion>(true);
            // The true flag keeps the given ItemId as the key; starting at version 1 makes every
            // listed step above 1 run on the first upgrade.
            uc.Connection.QueryEx(uc.Transaction, p => p.Insert(new DbtVersion { ItemId = "DatabaseVersion", Value = "1" }, true).ExecNonQuery());
        }

        public int Version(DbConnection dbc) => dbc.QueryEx(GetDbVersion);

        protected override int GetDbVersion(PSql p)
        {
            // ReadSingle throws unless exactly one DatabaseVersion row exists; the stored text is
            // parsed as an int.
            return int.Parse(p.Select<DbtVersion>().Where(x => x.ItemId == "DatabaseVersion").ReadSingle().Value);
        }

        protected override void SetDbVersion(PSql p, int v)
        {
            p.Update<DbtVersion>(x => new { x.Value, s = v.ToString() }).Where(x => x.ItemId == "DatabaseVersion").ExecNonQuery();
        }
    }

    public class UpgradeTests
    {
        [Fact]
        public void UpgradeRunsMissingVersionsInOrderOnce()
        {
            var cf = DbtConfig.Sqlite();
            var up = new DbtUpgrades();
            // The first step creates the table with only the key and Plate columns, and the later
            // ones add Tag and then Revision, so the final row read back shows all three steps
            // took effect.
            Action<UpgradeContext> v2 = uc => { up.Log.Add("2"); uc.CreateTable<DbtTag>(x => new List<object> { x.DbtTagId, x.Plate }); };
            Action<UpgradeContext> v3 = uc => { up.Log.Add("3"); uc.AddColumn<DbtTag>(x => new List<object> { x.Tag }); };
            Action<UpgradeContext> v4 = uc => { up.Log.Add("4"); uc.AddColumn<DbtTag>(x => new List<object> { x.Revision }); };
            using (var dd = new DbtDispatcher())
                dd.Dispatch(cf, dbc =>
                {
                    Func<int> run = () =>
                    {
                        using (var txn = dbc.GetTransaction())
                        {
                            var uc = new UpgradeContext(VendorSpecificQueryFactory.Create(cf.Driver), dbc, txn);
                            up.Upgrade(uc);
                            txn.Commit();
                        }
                        return up.Version(dbc);
                    };

                    up.Steps = new UpgradeArrayLiteral { { 2, v2 } };
                    Assert.Equal(2, run());
                    up.Steps = new UpgradeArrayLiteral { { 2, v2 }, { 3, v3 }, { 4, v4 } };
                    Assert.Equal(4, run());
                    Assert.Equal(4, run());
                    // First run: step 2 takes version 1 to 2. Second run: steps 3 and 4 from
                    // version 2. Third run: already at 4, so only verify is logged.
                    Assert.Equal(new[] { "verify", "2", "verify", "3", "4", "verify" }, up.Log);

                    dbc.QueryEx(p => p.Insert(new DbtTag { Plate = "AB123", Tag = "vip", Revision = 7 }).ExecNonQuery());
                    var row = dbc.QueryEx(p => p.Select<DbtTag>().ReadSingle());
                    Assert.Equal(new object[] { 1, "AB123", "vip", 7 }, new object[] { row.DbtTagId, row.Plate, row.Tag, row.Revision });
                });
        }
    }
}
