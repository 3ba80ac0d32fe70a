/*
 * Tests the tag import end to end: an SQLite import database reached over ODBC, the LPRImport
 * program run as a child process, and the running service's import, storage and tag pages. The
 * constructor writes an odbc.ini holding the DSN and recreates an empty tags table, so each test
 * starts with no source rows. Dispose clears the import settings and the ODBCINI variable, and
 * deletes every TagConfig row in the tags database. Settings saves the query and connection string
 * at once, so LPRImport, in its own process, sees them.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using DbProvider;
using LPRService;
using LPRService.Database;
using LPRService.Interfaces;
using LPRService.Interop;
using Program.Tests.Service;
using Ralsavel.Internal.LibCommon;
using Xunit;

namespace Program.Tests.Import
{
    /// <summary>An IPC endpoint that keeps what LPRImport hands over.</summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ImportSink : ITagImport
    {
        /// <summary>
        /// One instance serves every call and calls may overlap, so each hand-over is appended
        /// under a lock.
        /// </summary>
        public readonly List<List<TagConfig>> Received = new List<List<TagConfig>>();

        public void HandOverTags(List<TagConfig> tags)
        {
            lock (Received)
                Received.Add(tags);
        }
    }

    /// <summary>
    /// The tag import: an SQLite import database reached through the user DSN lpr_test_import (ODBCINI points at a
    /// file in the fixture's folder; LPRImport inherits it), settings written through AppConfig and put back afterwards.
    /// </summary>
    [Collection("Service")]
    public class ImportTests : IDisposable
    {
        private readonly ServiceFixture _f;
        private readonly string _db;

        public ImportTests(ServiceFixture f)
        {
            _f = f;
            _db = Path.Combine(f.Folder, "import.db");
            var ini = Path.Combine(f.Folder, "odbc.ini");
            File.WriteAllText(ini, $"[lpr_test_import]\nDriver=SQLite3\nDatabase={_db}\n");
            Environment.SetEnvironmentVariable("ODBCINI", ini);
            Sql("DROP TABLE IF EXISTS tags", "CREATE TABLE tags(plate TEXT, tag TEXT, c1 TEXT, c2 TEXT)");
        }

        public void Dispose()
        {
            Settings("");
            Environment.SetEnvironmentVariable("ODBCINI", null);
            Static<LocalDispatcher>.V().Dispatch(_f.Config.GetTagDbConfig(), dbc => dbc.QueryEx(p => p.Delete<TagConfig>().ExecNonQuery()));
        }

        void Sql(params string[] statements)
        {
            using (var c = new OdbcConnection($"Driver=SQLite3;Database={_db}"))
            {
                c.Open();
                foreach (var s in statements)
                {
                    var cmd = c.CreateCommand();
                    cmd.CommandText = s;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        void Settings(string query)
        {
            _f.Config.TagsImportQuery = query;
            // An empty query also empties the connection string, which is how Dispose switches the
            // import off.
            _f.Config.TagsImportDatabaseConnectionString = query == "" ? "" : "DSN=lpr_test_import";
            _f.Config.ImmediateSave();
        }

        static int RunImport(string args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LPRImport.exe");
            // LPRImport.exe from the test output folder runs under mono with args as its command
            // line; only its exit code is read.
            using (var p = Process.Start(new ProcessStartInfo("mono", $"{exe} {args}") { UseShellExecute = false }))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        [Fact]
        public void LPRImportHandsTwoOrFourColumnsToTheEndpointAndFailuresExitWith1()
        {
            Sql("INSERT INTO tags VALUES (' ab 123 ', 'red', 'one', 'two')", "INSERT INTO tags VALUES ('CD456', 'blue', NULL, 'x')");
            var listeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
            // Picks the first port from 40032 to 41000 that has no active TCP listener for the
            // sink's endpoint.
            var port = (ushort)Enumerable.Range(40032, 969).First(p => listeners.All(l => l.Port != p));
            var sink = new ImportSink();
            var host = IPC_ServicePointT<ITagImport, ImportSink>.Create(new IPC_Config { Port = port, ServicePath = "/lpr2_import" }, sink);
            try
            {
                Settings("SELECT plate, tag FROM tags");
                Assert.Equal(0, RunImport($"{port}"));
                Settings("SELECT plate, tag, c1, c2 FROM tags");
                Assert.Equal(0, RunImport($"{port}"));
                // Exit code 1 is expected with no endpoint at 40031, with no port argument, and
                // with a query on a missing table; none of these reaches the sink, which is why it
                // ends with two lists.
                Assert.Equal(1, RunImport("40031"));
                Assert.Equal(1, RunImport(""));
                Settings("SELECT plate, tag FROM missing");
                Assert.Equal(1, RunImport($"{port}"));
            }
            finally
            {
                host.Close();
            }

            Assert.Equal(2, sink.Received.Count);
            // Values arrive as read: the plate keeps its spaces, a two-column query leaves both
            // comments empty, and a NULL c1 comes through empty.
            Assert.Equal(new[] { " ab 123 |red||", "CD456|blue||" },
                sink.Received[0].Select(t => $"{t.Plate}|{t.Tag}|{t.Comment1}|{t.Comment2}"));
            Assert.Equal(new[] { " ab 123 |red|one|two", "CD456|blue||x" },
                sink.Received[1].Select(t => $"{t.Plate}|{t.Tag}|{t.Comment1}|{t.Comment2}"));
        }

        /// <summary>LPRImpl past the licence gate (the engine stand-in licenses nothing): its IPC endpoint and the import.</summary>
        IDisposable StartImport()
        {
            // Built by reflection with the fixture's service, then its non-public StartIpc and
            // ImportOrUpdateTags run in that order; disposing the result ends it.
            var impl = Activator.CreateInstance(typeof(AppConfig).Assembly.GetType("LPRService.LPRImpl"), _f.Service);
            foreach (var m in new[] { "StartIpc", "ImportOrUpdateTags" })
                impl.GetType().GetMethod(m, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(impl, null);
            return (IDisposable)impl;
        }

        /// <summary>
        /// Sorted Plate|Tag strings, so comparisons ignore row order.
        /// </summary>
        static string[] Rows(IEnumerable<TagConfig> tags) =>
            tags.Select(t => $"{t.Plate}|{t.Tag}").OrderBy(x => x).ToArray();

        List<T> Read<T>(DbConfig db) where T : DatabaseTable<T> =>
            Static<LocalDispatcher>.V().Dispatch(db, dbc => dbc.QueryEx(p => p.Select<T>().ReadAny()));

        /// <summary>Waits until the tag cache, written last, holds the rows.</summary>
        void WaitForCache(params string[] rows)
        {
            // Polls up to 150 times at 100 ms, about 15 s, and returns without failing; the
            // assertions that follow report a cache that never matched.
            for (int i = 0; i < 150 && !Rows(Read<TagConfig>(_f.Config.GetTagCacheConfig())).SequenceEqual(rows); i++)
                Thread.Sleep(100);
        }

        [Fact]
        public void TheServiceStoresAnImportInTheTagsDatabaseCacheAndInstanceConfigAndTheNextReplacesIt()
        {
            var cf = _f.Config;
            var sqlite_tags = cf.TagsDatabaseConnectionString;
            // InstanceConfig is kept in a shared (not sqlite) tags database only
            cf.TagsDatabaseDriver = "mariadb-odbc";
            cf.TagsDatabaseConnectionString = "DSN=lpr_test_mariadb;Database=lpr_test";
            cf.TagsDatabaseUser = cf.TagsDatabasePassword = "lpr";
            try
            {
                // Of these four rows only two are expected back, with plate and tag trimmed and
                // the plate upper-cased; the empty plate and the plate with a double quote do not
                // appear.
                Sql("INSERT INTO tags VALUES (' ab 123 ', ' red ', NULL, NULL)", "INSERT INTO tags VALUES ('', 'no plate', NULL, NULL)",
                    "INSERT INTO tags VALUES ('q\"1', 'quoted', NULL, NULL)", "INSERT INTO tags VALUES ('EF7', 'green', NULL, NULL)");
                Settings("SELECT plate, tag FROM tags");
                using (StartImport())
                    WaitForCache("AB 123|red", "EF7|green");

                var first = Read<TagConfig>(cf.GetTagDbConfig());
                Assert.Equal(new[] { "AB 123|red", "EF7|green" }, Rows(first));
                Assert.Equal(ServerMonitor.NormalizePlate("AB 123"), first.Single(t => t.Plate == "AB 123").NormPlate);
                Assert.Equal(1, Read<InstanceConfig>(cf.GetTagDbConfig()).Single(x => x.InstanceUid == cf.InstanceUid).ImportActive);

                // The next import replaces the whole set: AB 123 disappears, cd456 arrives
                // upper-cased, and every row, EF7 included, carries a revision one above the first
                // import's.
                Sql("DELETE FROM tags WHERE plate <> 'EF7'", "INSERT INTO tags VALUES ('cd456', 'blue', NULL, NULL)");
                using (StartImport())
                    WaitForCache("CD456|blue", "EF7|green");

                var second = Read<TagConfig>(cf.GetTagDbConfig());
                Assert.Equal(new[] { "CD456|blue", "EF7|green" }, Rows(second));
                Assert.All(second, t => Assert.Equal(first[0].Revision + 1, t.Revision));
            }
            finally
            {
                // Put back even when an assertion fails, so later tests find the SQLite tags
                // database again.
                cf.TagsDatabaseDriver = "sqlite";
                cf.TagsDatabaseConnectionString = sqlite_tags;
                cf.TagsDatabaseUser = cf.TagsDatabasePassword = "";
            }
        }

        [Fact]
        public void TheTagsPageAndTheExportShowTheImportedTags()
        {
            // The first comment holds a comma, so the export must quote it; the tags page is
            // expected to say Read-only.
            Sql("INSERT INTO tags VALUES ('gh 89', 'white', 'c, one', 'two')");
            Settings("SELECT plate, tag, c1, c2 FROM tags");
            using (StartImport())
                WaitForCache("GH 89|white");

            var page = _f.Text(_f.Get("/html/Tags"));
            Assert.Contains("Read-only", page);
            Assert.Contains("<td>GH 89</td><td>white</td><td>c, one</td><td>two</td>", page);
            Assert.Equal("GH 89,white,\"c, one\",two\n", _f.Text(_f.Get("/html/ExportTags")));

            // the tags database out of reach: the export reads the tag cache
            var tags_db = _f.Config.TagsDatabaseConnectionString;
            _f.Config.TagsDatabaseDriver = "mariadb-odbc";
            _f.Config.TagsDatabaseConnectionString = "DSN=lpr_test_no_such_dsn";
            try
            {
                Assert.Equal("GH 89,white,\"c, one\",two\n", _f.Text(_f.Get("/html/ExportTags")));
            }
            finally
            {
                _f.Config.TagsDatabaseDriver = "sqlite";
                _f.Config.TagsDatabaseConnectionString = tags_db;
            }
        }
    }
}
