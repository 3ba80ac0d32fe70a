/*
 * Tests the running service as the fixture started it. They check the Config.json and log it
 * writes, the database versions and empty tables after upgrade, basic authentication, the 404
 * page, static content and the licence page. The last test saves passwords and restarts the
 * service, checking that the passwords come back from the file though they are not in it as plain
 * text. It then saves the defaults back.
 */
using System.IO;
using System.Linq;
using System.Net;
using DbProvider;
using LPRService;
using LPRService.Database;
using LPRService.Models;
using Newtonsoft.Json.Linq;
using Ralsavel.Internal.LibCommon;
using Xunit;

namespace Program.Tests.Service
{
    [Collection("Service")]
    public class ServiceTests
    {
        private readonly ServiceFixture _f;

        public ServiceTests(ServiceFixture f)
        {
            _f = f;
        }

        /// <summary>
        /// Runs one SQL statement on the given database and converts its single value to int, for
        /// example a COUNT(*).
        /// </summary>
        int Scalar(DbConfig db, string sql) =>
            Static<LocalDispatcher>.V().Dispatch(db, dbc => dbc.Query(cmd => { cmd.CommandText = sql; return System.Convert.ToInt32(cmd.ExecuteScalar()); }));

        [Fact]
        public void StartsWritesConfigLogsUpgradesDatabasesAndServesTheLicencePage()
        {
            Assert.True(File.Exists(_f.ConfigPath));
            // The written Config.json carries the fixture's free port.
            Assert.Equal(_f.Port, (int)JObject.Parse(File.ReadAllText(_f.ConfigPath))["Port"]);
            // Log files are ordered by name and the last is taken as the current one. It must have
            // been written after the fixture started, allowing one second.
            var log = Directory.GetFiles(Path.Combine(ProductInfo.VendorDataPath, "logs")).OrderBy(x => x).Last();
            Assert.True(File.GetLastWriteTimeUtc(log) >= _f.Started.AddSeconds(-1));
            Assert.Contains("No license", File.ReadAllText(log));

            var dispatcher = Static<LocalDispatcher>.V();
            // After start the recognition database is at version 8 and the tags database at
            // version 3.
            Assert.Equal(8, dispatcher.Dispatch(_f.Config.GetDbConfig(), dbc => dbc.QueryEx(ServiceConfigQuery.GetDatabaseVersion)));
            Assert.Equal(3, dispatcher.Dispatch(_f.Config.GetTagDbConfig(), dbc => dbc.QueryEx(ServiceConfigQuery.GetTagsDatabaseVersion)));
            Assert.True(File.Exists(Path.Combine(_f.Folder, "recognition.db")));
            // Each recognition table and the two result views must exist and be empty; a missing
            // one makes the query throw.
            foreach (var table in new[] { "TagConfig", "InteropPlate", "RefInteropPlate", "Plate", ApplicationStorage.RESULTS_VIEW_NAME, ApplicationStorage.REFERENCES_VIEW_NAME })
                Assert.Equal(0, Scalar(_f.Config.GetDbConfig(), $"SELECT COUNT(*) FROM {table}"));
            foreach (var table in new[] { "TagConfig", "InstanceConfig" })
                Assert.Equal(0, Scalar(_f.Config.GetTagDbConfig(), $"SELECT COUNT(*) FROM {table}"));

            Assert.Equal(HttpStatusCode.OK, _f.Get("/").StatusCode);
        }

        [Fact]
        public void LicencePageShowsNoLicenseAndTheChangeForm()
        {
            var page = _f.Text(_f.Get("/"));
            Assert.Contains("No license", page);
            // The change form appears only when the page is requested with a query string.
            Assert.DoesNotContain("action=\"/html/License\"", page);

            Assert.Contains("action=\"/html/License\"", _f.Text(_f.Get("/?x=1")));
        }

        [Fact]
        public void OnlyTheConfiguredCredentialsGetIn()
        {
            // With no credentials the service answers 401 with a single Basic challenge.
            var anonymous = _f.Get("/", null);
            Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
            Assert.Equal("Basic", anonymous.Headers.WwwAuthenticate.Single().Scheme);
            Assert.Equal(HttpStatusCode.Unauthorized, _f.Get("/", "admin", "wrong").StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, _f.Get("/", "root", "admin").StatusCode);
            // The fixture's default admin/admin also reaches pages beyond the root.
            Assert.Equal(HttpStatusCode.OK, _f.Get("/html/Index").StatusCode);
        }

        [Fact]
        public void UnknownUrlsGetThe404PageAndContentIsServed()
        {
            var missing = _f.Get("/nosuch/page");
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
            // The not-found body is just the text "404".
            Assert.Equal("404", _f.Text(missing));

            var css = _f.Get("/css/site.css");
            Assert.Equal(HttpStatusCode.OK, css.StatusCode);
            Assert.Equal("text/css", css.Content.Headers.ContentType.MediaType);
            Assert.Contains("font-family", _f.Text(css));
        }

        [Fact]
        public void SavedSettingsSurviveARestartWithEncryptedPasswords()
        {
            var cf = _f.Config;
            try
            {
                cf.HttpPassword = "s3cret";
                cf.TagsDatabasePassword = "db-pass";
                cf.ImmediateSave();
                // Neither password appears as plain text in the saved file.
                var json = File.ReadAllText(_f.ConfigPath);
                Assert.DoesNotContain("s3cret", json);
                Assert.DoesNotContain("db-pass", json);

                // Changed after the save, so the restart must lose it.
                cf.HttpPassword = "not saved";
                _f.Service.Stop();
                // While the service is stopped nothing answers on the port, so the request throws.
                Assert.ThrowsAny<System.Exception>(() => _f.Get("/"));
                _f.Service.Start();

                Assert.Equal("s3cret", cf.HttpPassword);
                Assert.Equal("db-pass", cf.TagsDatabasePassword);
                // After the restart the service checks against the saved password, so the default
                // admin password is refused.
                Assert.Equal(HttpStatusCode.OK, _f.Get("/", "admin", "s3cret").StatusCode);
                Assert.Equal(HttpStatusCode.Unauthorized, _f.Get("/").StatusCode);
            }
            finally
            {
                // The defaults are saved back and pushed to the service, so later tests log in
                // with admin again.
                cf.HttpPassword = "admin";
                cf.TagsDatabasePassword = "";
                cf.ImmediateSave();
                _f.Service.ReviewConfig();
            }
            Assert.Equal(HttpStatusCode.OK, _f.Get("/").StatusCode);
        }
    }
}
