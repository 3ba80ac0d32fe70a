/*
 * Exercises the typed query builder against a fresh SQLite table of 25 numbered plates plus one
 * row with an explicit key. Each block runs inside a QueryEx callback on the dispatcher's
 * connection. Later blocks depend on the rows that earlier blocks update, delete or add, so the
 * steps must keep their order. Known turns results into their Known values in read order, so each
 * assertion checks ordering as well as membership.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DbProvider;
using Xunit;

namespace Program.Tests.Db
{
    public class TypedQueryTests
    {
        static List<int> Known(List<DbtPlate> rows) => rows.Select(x => x.Known).ToList();
        /// <summary>
        /// Reached through a method call so the query translator has to evaluate it to "P7" instead
        /// of reading a constant.
        /// </summary>
        static string Seventh() => "P7";

        [Fact]
        public void TypedQueriesOnSqlite()
        {
            var cf = DbtConfig.Sqlite();
            using (var dd = new DbtDispatcher())
                dd.Dispatch(cf, dbc =>
                {
                    var uc = new UpgradeContext(VendorSpecificQueryFactory.Create(cf.Driver), dbc, null);
                    uc.CreateTable<DbtPlate>(true);
                    dbc.QueryEx(p =>
                    {
                        // The rows read back with ids 1 to 25, so this Insert leaves the key to
                        // the database, while the Insert with true below keeps its 100. Row i gets
                        // Known i, Time2 i*10^10 (past the int range), Time i/4 and Tag "even"
                        // only for even i, so row 7 holds 70000000000 and 1.75 with a null Tag.
                        for (var i = 1; i <= 25; i++)
                            p.Insert(new DbtPlate { DbtPlateId = 99, Text = "P" + i, Known = i, Time2 = i * 10000000000L, Time = i / 4.0, Tag = i % 2 == 0 ? "even" : null }).ExecNonQuery();
                        p.Insert(new DbtPlate { DbtPlateId = 100, Text = "K", Known = 100 }, true).ExecNonQuery();
                    });

                    // Query disposes the command once the callback returns; the Disposed handler
                    // counts that and must fire exactly once.
                    var disposed = 0;
                    dbc.Query(cmd => ((System.ComponentModel.Component)cmd).Disposed += (s, e) => disposed++);
                    Assert.Equal(1, disposed);
                    // a query started from a command-less piece (as Sub builds) does not carry that piece over
                    Assert.DoesNotContain("(", new PSql(null, null) { Pieces = { "(" } }.Select<DbtPlate>().CommandText);

                    var all = dbc.SelectAll<DbtPlate>();
                    Assert.Equal(Enumerable.Range(1, 25).Concat(new[] { 100 }), all.Select(x => x.DbtPlateId));
                    var p7 = all[6];
                    Assert.Equal(new object[] { "P7", 7, 70000000000L, 1.75, null }, new object[] { p7.Text, p7.Known, p7.Time2, p7.Time, p7.Tag });

                    dbc.QueryEx(p =>
                    {
                        // Each anonymous member pair is a column followed by its new value: row 3
                        // gets Tag "upd", rows 24 and 25 get Text "U" and Time2 5, and the keyed
                        // row 100 is removed.
                        p.Update<DbtPlate>(x => new { x.Tag, t = "upd" }).Where(x => x.Known == 3).ExecNonQuery();
                        p.Update<DbtPlate>(x => new { x.Text, t = "U", x.Time2, v = 5L }).Where(x => x.Known >= 24).ExecNonQuery();
                        p.Delete<DbtPlate>().Where(x => x.Known == 100).ExecNonQuery();
                    });
                    dbc.QueryEx(p =>
                    {
                        Assert.Equal("upd", p.Select<DbtPlate>().Where(x => x.Known == 3).ReadSingle().Tag);
                        Assert.Equal(new[] { 24, 25 }, Known(p.Select<DbtPlate>().Where(x => x.Text == "U").AndWhere(x => x.Time2 == 5L).ReadAny()));
                        Assert.Empty(p.Select<DbtPlate>().Where(x => x.Known == 100).ReadAny());

                        var lo = 2; var hi = 22;
                        // Captured locals are read as values: 1 passes Known < 2, 23 passes Known
                        // > 22, and 24 and 25 drop out on Text != "U" after the earlier update.
                        Assert.Equal(new[] { 1, 23 }, Known(p.Select<DbtPlate>().Where(x => x.Known < lo).OrWhere(x => x.Known > hi).AndWhere(x => x.Text != "U").ReadAny()));
                        var ids = new List<int> { 4, 9, 16 };
                        Assert.Equal(ids, Known(p.Select<DbtPlate>().Where("IN", x => new { x.Known, ids }).ReadAny()));
                        Assert.Equal(new[] { 1, 2, 3 }, Known(p.Select<DbtPlate>().Where(x => x.Known < 6).AndWhere("NOT IN", x => new { x.Known, v = new[] { 4, 5 } }).ReadAny()));

                        string none = null;
                        // A captured null must match NULL cells: the 13 odd rows had no Tag and
                        // row 3 now has "upd", leaving 12.
                        Assert.Equal(12, p.Select<DbtPlate>().Where(x => x.Tag == none).ReadAny().Count);
                        Assert.Equal(new[] { 3 }, Known(p.Select<DbtPlate>().Where(x => x.Tag != null).AndWhere(x => x.Tag != "even").ReadAny()));

                        Assert.Equal(new[] { 25, 24, 23 }, Known(p.Select<DbtPlate>().OrderByDesc(x => x.Known).Limit(3).ReadAny()));
                        // Time rises with Known, so skipping the first two ascending rows leaves 3
                        // and 4.
                        Assert.Equal(new[] { 3, 4 }, Known(p.Select<DbtPlate>().OrderBy(x => x.Time).Limit(2).Offset(2).ReadAny()));
                        // With 25 rows ordered by Known descending, page 2 holds 5 down to 1 and
                        // page 0 holds 25 down to 6; SelectSubset(2) returns the same rows outside
                        // a QueryEx.
                        Assert.Equal(Enumerable.Range(1, 5).Reverse(), Known(p.Select<DbtPlate>().PageOrdered(2).ReadAny()));
                        Assert.Equal(Enumerable.Range(6, 20).Reverse(), Known(p.Select<DbtPlate>().PageOrdered(0).ReadAny()));
                    });
                    Assert.Equal(Enumerable.Range(1, 5).Reverse(), Known(dbc.SelectSubset<DbtPlate>(2)));

                    uc.CreateTable<DbtTag>(true);
                    dbc.QueryEx(p =>
                    {
                        // Only P3, P4 and P5 get a tag row, so the join sees three plates: P3
                        // passes by its "vip" tag, P4 by the plate's own "even" Tag, and P5 by
                        // neither.
                        foreach (var plate in new[] { "P3", "P4", "P5" })
                            p.Insert(new DbtTag { Plate = plate, Tag = plate == "P3" ? "vip" : "x" }).ExecNonQuery();
                        // both tables have a Tag column: the join's conditions name theirs by table
                        Assert.Equal(new[] { 3, 4 }, Known(p.Select<DbtPlate>().InnerJoin<DbtTag, DbtPlate>((t, x) => t.Plate == x.Text)
                            .Where((t, x) => t.Tag == "vip").Or((t, x) => x.Tag == "even").To<DbtPlate>().ReadAny()));
                        // lower and upper act on the column inside the query, so "P7" matches
                        // "p7", and in the third query only the even rows above 20, 22 and 24,
                        // pass.
                        Assert.Equal(new[] { 7 }, Known(p.Select<DbtPlate>().Where(x => x.Text.lower() == "p7").ReadAny()));
                        Assert.Equal(new[] { 7 }, Known(p.Select<DbtPlate>().Where(x => x.Text == Seventh()).ReadAny()));
                        Assert.Equal(new[] { 22, 24 }, Known(p.Select<DbtPlate>().Where(x => x.Tag.upper() == "EVEN").AndWhere(x => x.Known > 20).ReadAny()));
                    });

                    dbc.QueryEx(p =>
                    {
                        // ReadSingle needs exactly one row, ReadFirst at least one and ReadMany at
                        // least two. Each failure raises InvalidOperationException with the
                        // message asserted, while the OrDefault forms return null on no rows.
                        // Known > 23 matches 24 and 25.
                        Assert.Equal("No results", Assert.Throws<InvalidOperationException>(() => p.Select<DbtPlate>().Where(x => x.Known > 25).ReadSingle()).Message);
                        Assert.Equal("Multiple results", Assert.Throws<InvalidOperationException>(() => p.Select<DbtPlate>().Where(x => x.Known > 23).ReadSingle()).Message);
                        Assert.Null(p.Select<DbtPlate>().Where(x => x.Known > 25).ReadSingleOrDefault());
                        Assert.Equal("No results", Assert.Throws<InvalidOperationException>(() => p.Select<DbtPlate>().Where(x => x.Known > 25).ReadFirst()).Message);
                        Assert.Null(p.Select<DbtPlate>().Where(x => x.Known > 25).ReadFirstOrDefault());
                        Assert.Equal(24, p.Select<DbtPlate>().Where(x => x.Known > 23).ReadFirst().Known);
                        Assert.Equal("No results", Assert.Throws<InvalidOperationException>(() => p.Select<DbtPlate>().Where(x => x.Known > 25).ReadMany()).Message);
                        Assert.Equal("One result", Assert.Throws<InvalidOperationException>(() => p.Select<DbtPlate>().Where(x => x.Known == 25).ReadMany()).Message);
                        Assert.Equal(2, p.Select<DbtPlate>().Where(x => x.Known > 23).ReadMany().Count);
                    });
                });
        }
    }
}
