/*
 * Exercises the service's web UI over HTTP through the shared running service. Each test reads a
 * page or posts a form, then checks the HTML, the redirect, the in-memory config or the config
 * file saved on disk. Settings are written to disk after a delay, so checks on the saved file go
 * through Until, which polls. Tests that add servers, tags or database rows remove them in
 * finally, because every test in the collection shares one service, config and database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using DbProvider;
using LPRService;
using LPRService.Database;
using LPRService.Interop;
using Newtonsoft.Json.Linq;
using Program.Tests.Service;
using Ralsavel.Internal.LibCommon;
using Xunit;

namespace Program.Tests.Pages
{
    /// <summary>The web UI's pages through the running service: what each shows, and what its POST changes.</summary>
    [Collection("Service")]
    public class PagesTests
    {
        private readonly ServiceFixture _f;

        public PagesTests(ServiceFixture f)
        {
            _f = f;
        }

        string Page(string path) => _f.Text(_f.Get(path));

        /// <summary>
        /// Redirects are turned off so a successful POST can be seen as its 301 and Location
        /// header. The body is buffered before the client is disposed so it can still be read
        /// afterwards.
        /// </summary>
        HttpResponseMessage Post(string path, string form)
        {
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                // Every request uses Basic authentication with the same fixed account.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:admin")));
                var response = client.PostAsync($"http://127.0.0.1:{_f.Port}{path}",
                    new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded")).Result;
                response.Content.LoadIntoBufferAsync().Wait();
                return response;
            }
        }

        void Until(Func<bool> condition)
        {
            // the settings are saved with a delay, and may be read while written
            Func<bool> holds = () => { try { return condition(); } catch (Exception) { return false; } };
            // Up to 100 checks, 100 ms apart, give the save about ten seconds. An exception from
            // reading a half-written file counts as not yet.
            for (int i = 0; i < 100 && !holds(); i++)
                Thread.Sleep(100);
            // The last check runs outside the catch, so it can fail with its own exception, or
            // fail with the saved config text as the message.
            Assert.True(condition(), File.ReadAllText(_f.ConfigPath));
        }

        JObject SavedConfig() => JObject.Parse(File.ReadAllText(_f.ConfigPath));

        /// <summary>
        /// Finds the saved server by its Uid and returns its channel list, so the channel tests can
        /// follow what was written to disk.
        /// </summary>
        JToken SavedChannels(Guid server) => SavedConfig()["Servers"].Single(s => (Guid)s["Uid"] == server)["Channels"];

        ServerConfig AddServer(string host)
        {
            _f.Config.AddServer(new ServerConfig { Host = host, User = "op" });
            // Servers are looked up again by host to get the Uid the config assigned, which the
            // channel forms and lookups need.
            return _f.Config.Servers().Single(s => s.Host == host);
        }

        [Fact]
        public void SettingsHidePasswordsAndHelpListsTheSettings()
        {
            _f.Config.TagsImportDatabasePassword = "import-secret";
            try
            {
                var page = Page("/html/Settings");
                // A password that is set still shows as an empty cell, so the secret never reaches
                // the page.
                Assert.Contains("<th>TagsImportDatabasePassword</th><td></td>", page);
                Assert.Contains($"<th>Port</th><td>{_f.Port}</td>", page);
                Assert.DoesNotContain("import-secret", page);
            }
            finally
            {
                _f.Config.TagsImportDatabasePassword = "";
            }
            // The help page lists each setting with its value; the test expects FrameArchiveQuota
            // at 90.
            Assert.Contains("<td>FrameArchiveQuota</td><td>90</td>", Page("/html/ConfigHelp"));
        }

        [Fact]
        public void LogShowsTheNewestLogFile()
        {
            // The newest log is taken as the one whose file name sorts last, and the page shows
            // its path and its HTML-encoded first line.
            var newest = new DirectoryInfo(Path.Combine(ProductInfo.VendorDataPath, "logs")).GetFiles().OrderBy(x => x.Name).Last();
            var page = Page("/html/Log");
            Assert.Contains(newest.FullName, page);
            Assert.Contains(WebUtility.HtmlEncode(File.ReadLines(newest.FullName).First()), page);
        }

        [Fact]
        public void ServersAreAddedEditedAndRemovedInConfigAndMonitors()
        {
            Assert.Contains("name=\"Host\"", Page("/html/AddServer"));
            var added = Post("/html/AddServer", "Host=cam-a.test&Port=8081&User=op&Password=pw");
            // A valid form redirects to the server list rather than rendering a page.
            Assert.Equal(HttpStatusCode.MovedPermanently, added.StatusCode);
            Assert.Equal("/html/Servers", added.Headers.Location.ToString());
            Until(() => SavedConfig()["Servers"].Any(s => (string)s["Host"] == "cam-a.test"));
            var uid = _f.Config.Servers().Single(s => s.Host == "cam-a.test").Uid;
            Assert.Contains("cam-a.test:8081", Page("/html/Servers"));
            // The monitors page picks up the new server only after some delay, so it is polled
            // too.
            Until(() => Page("/html/Monitors").Contains("cam-a.test"));

            Post("/html/EditServer", $"Uid={uid}&Host=cam-b.test&Port=8082&User=op2");
            Until(() => SavedConfig()["Servers"].Any(s => (string)s["Host"] == "cam-b.test" && (int)s["Port"] == 8082));
            Assert.Contains("cam-b.test:8082", Page("/html/Servers"));

            Post("/html/RemoveServer", $"Uid={uid}");
            Until(() => !SavedConfig()["Servers"].Any());
            Assert.DoesNotContain("cam-b.test", Page("/html/Servers"));
            // The monitors page is searched for the Uid, not the host, because the host was
            // already renamed.
            Until(() => !Page("/html/Monitors").Contains(uid.ToString()));
        }

        [Theory]
        [InlineData("Host=&User=op&Port=80")]
        [InlineData("Host=cam.test&User=&Port=80")]
        [InlineData("Host=cam.test&User=op&Port=70000")]
        public void AServerWithoutHostOrUserOrWithABadPortIsRefused(string form)
        {
            // Each form has an empty host, an empty user or a port above 65535. Each one
            // re-renders the add form with the same error text and adds no server.
            var page = _f.Text(Post("/html/AddServer", form));
            Assert.Contains("<p class=\"error\">Server host should not be empty</p>", page);
            Assert.Contains("action=\"/html/AddServer\"", page);
            Assert.Empty(_f.Config.Servers());
        }

        [Fact]
        public void ChannelsAreAddedEditedProfiledAndRemoved()
        {
            var sv = AddServer("cam-c.test");
            try
            {
                var q = $"channel=7&server={sv.Uid}";
                Assert.Contains("action=\"/html/AddChannel\"", Page("/html/AddChannel"));
                Assert.Equal(HttpStatusCode.MovedPermanently,
                    Post("/html/AddChannel", $"ServerUid={sv.Uid}&Id=7&Name=Gate&FrameWidth=640&FrameHeight=480").StatusCode);
                Until(() => SavedChannels(sv.Uid).Any(c => (string)c["Name"] == "Gate"));
                // A new channel is listed as inactive, because its server cannot be reached.
                Assert.Contains("<td>7</td><td>Gate</td><td>" + sv.Uid + "</td><td>inactive</td>", Page("/html/Channels"));

                var edit = Page("/html/EditChannel?" + q);
                Assert.Contains("action=\"/html/EditChannel\"", edit);
                Assert.Contains("name=\"Name\" value=\"Gate\"", edit);
                Post("/html/EditChannel", $"ServerUid={sv.Uid}&Id=7&Name=Gate2&CharSizeMin=21");
                Until(() => (int?)SavedChannels(sv.Uid).SingleOrDefault(c => (string)c["Name"] == "Gate2")?["CharSizeMin"] == 21);

                // The fast and very slow profiles fill the form with fixed trigger times (300 and
                // 1000 ms) and render without the layout's nav. The profile ~ shows the channel's
                // own saved values.
                var fast = Page($"/html/ChannelSettingsProfile?{q}&p=fast");
                Assert.Contains("name=\"PlateTriggerMs\" value=\"300\"", fast);
                Assert.DoesNotContain("<nav>", fast);
                Assert.Contains("name=\"PlateTriggerMs\" value=\"1000\"", Page($"/html/ChannelSettingsProfile?{q}&p=very slow"));
                var own = Page($"/html/ChannelSettingsProfile?{q}&p=~");
                Assert.Contains("name=\"Name\" value=\"Gate2\"", own);
                Assert.Contains("name=\"CharSizeMin\" value=\"21\"", own);

                // The token must parse as a Guid, and Guid.Parse throws if it does not.
                Guid.Parse((string)JObject.Parse(Page("/html/CreateLiveToken?" + q))["token"]);

                Post("/html/RemoveChannel", $"ServerUid={sv.Uid}&Id=7");
                Until(() => !SavedChannels(sv.Uid).Any());
            }
            finally
            {
                _f.Config.RemoveServer(sv);
            }
        }

        [Fact]
        public void ChannelChecksAndAMissingChannelAreAnswered()
        {
            var sv = AddServer("cam-d.test");
            try
            {
                // Channel id 0, a name that is only a space, and a frame width of 0 are each
                // refused. No channel is stored.
                Assert.Contains("Server not found", _f.Text(Post("/html/AddChannel", $"ServerUid={sv.Uid}&Id=0&Name=Gate&FrameWidth=640&FrameHeight=480")));
                Assert.Contains("Server not found", _f.Text(Post("/html/AddChannel", $"ServerUid={sv.Uid}&Id=5&Name=+&FrameWidth=640&FrameHeight=480")));
                Assert.Contains("An internal error has occured", _f.Text(Post("/html/AddChannel", $"ServerUid={sv.Uid}&Id=5&Name=Gate&FrameWidth=0&FrameHeight=480")));
                Assert.Empty(_f.Config.Servers().Single().Channels);

                Assert.Contains("Error: Channel not found", Page($"/html/EditChannel?channel=5&server={sv.Uid}"));
                Assert.Contains("Error: Channel not found", Page($"/html/Results?channel=5&server={sv.Uid}"));
                Assert.Contains("Error: Server not found", Page($"/html/Results?channel=5&server={Guid.NewGuid()}"));
                // Without a channel and server in the query, the token comes back as "-" rather
                // than a Guid.
                Assert.Equal("-", (string)JObject.Parse(Page("/html/CreateLiveToken"))["token"]);
            }
            finally
            {
                _f.Config.RemoveServer(sv);
            }
        }

        [Fact]
        public void TagsShowTheirColumnsAreReadOnlyWithAnImportAndExportAsCsv()
        {
            var cf = _f.Config;
            TagConfig.UpdateTagsDb(new[] {
                new TagConfig { Plate = "AB123", Tag = "staff", Comment1 = "Ann", Comment2 = "red" },
                new TagConfig { Plate = "CD456", Tag = "visitor", Comment1 = "Bob, Jr.", Comment2 = "" } });
            // The two extra column names become the headers of Comment1 and Comment2 on the tags
            // page.
            cf.AdditionalTagColumns = new[] { "Owner", "Colour" };
            try
            {
                var page = Page("/html/Tags");
                Assert.Contains("<th>Owner</th><th>Colour</th>", page);
                Assert.Contains("<td>AB123</td><td>staff</td><td>Ann</td><td>red</td>", page);
                Assert.DoesNotContain("Read-only", page);

                cf.TagsImportQuery = "SELECT plate, tag FROM tags";
                cf.TagsImportDatabaseConnectionString = "DSN=none";
                // Setting both an import query and a connection string makes the tags page
                // read-only; setting only one is not tried here.
                Assert.Contains("Read-only", Page("/html/Tags"));
                Assert.Contains("/html/ExportTags", Page("/html/Tags2"));

                var csv = _f.Get("/html/ExportTags");
                Assert.Equal("text/csv", csv.Content.Headers.ContentType.MediaType);
                Assert.Equal("Export.csv", csv.Content.Headers.ContentDisposition.FileName);
                var lines = _f.Text(csv).Split('\n');
                Assert.Contains("AB123,staff,Ann,red", lines);
                // A comment that holds a comma is quoted in the CSV, and an empty comment leaves a
                // trailing empty field.
                Assert.Contains("CD456,visitor,\"Bob, Jr.\",", lines);
            }
            finally
            {
                cf.TagsImportQuery = cf.TagsImportDatabaseConnectionString = "";
                cf.AdditionalTagColumns = new[] { "", "" };
                // This clears the tags table, so later tests do not see these rows.
                TagConfig.UpdateTagsDb(new TagConfig[0], true);
            }
        }

        [Fact]
        public void ResultsFilterAndPageAndDetailsShowAPlateWithItsReferences()
        {
            var sv = AddServer("cam-e.test");
            _f.Config.AddChannel(new ChannelConfig { ServerUid = sv.Uid, Id = 3, Name = "Gate" });
            var db = _f.Config.GetDbConfig();
            var start = new DateTime(2026, 3, 1, 12, 30, 0, DateTimeKind.Utc);
            // Plate i is taken i hours after start. Its time is stored both as Unix milliseconds
            // and as an OLE date, and the results filters below depend on those hours.
            var plates = Enumerable.Range(1, 151).Select(i => new InteropPlate {
                Text = $"AB{i:000}", ChannelId = 3, Time2 = UnixTime.UnixTimestamp_Milliseconds(start.AddHours(i)),
                Time = start.AddHours(i).ToOADate(), Confidence = 90, PlateGroupUid = Guid.NewGuid() }).ToList();
            // This plate is on channel 4, so a results page for channel 3 must never show it.
            plates.Add(new InteropPlate { Text = "AB999", ChannelId = 4, Time2 = plates[0].Time2, PlateGroupUid = Guid.NewGuid() });
            // The reference row is linked to plates[149], which is AB150, through its group Uid.
            // The details page of AB150 therefore lists it, and the page of AB149 does not.
            var reference = new RefInteropPlate { Text = "A8150", Confidence = 61, InteropPlate_PlateGroupUid = plates[149].PlateGroupUid };
            // The rows are written straight to the database through the dispatcher, so the results
            // page reads stored plates.
            Static<LocalDispatcher>.V().Dispatch(db, (DbConnection dbc) => dbc.QueryEx(p => {
                foreach (var plate in plates)
                    p.Insert(plate).ExecNonQuery();
                p.Insert(reference).ExecNonQuery();
            }));
            try
            {
                var url = $"/html/Results?channel=3&server={sv.Uid}";
                var first = Page(url);
                // The newest plate comes first. The test expects 150 rows on the first page, AB151
                // down to AB002, which pushes AB001 onto page 2.
                Assert.Contains(">AB151</a>", first);
                Assert.Contains(">AB002</a>", first);
                Assert.DoesNotContain(">AB001</a>", first);
                Assert.DoesNotContain("AB999", first);
                var second = Page(url + "&p=2");
                Assert.Contains(">AB001</a>", second);
                Assert.DoesNotContain(">AB002</a>", second);

                var found = Page(url + "&plate=ab15*");
                // The pattern ab15* matches AB150 and AB151 regardless of case, but not AB015 or
                // AB149, and the box keeps the pattern as typed.
                Assert.Equal(new[] { "AB150", "AB151" }, new[] { "AB150", "AB151", "AB015", "AB149" }.Where(t => found.Contains($">{t}</a>")));
                Assert.Contains("value=\"ab15*\"", found);
                var day = Page(url + "&from=2026-03-02&to=2026-03-02");
                // Start is at 12:30 UTC. Plate 12 lands at 00:30 the next day and plate 35 at
                // 23:30, so that one-day filter gives exactly AB012 to AB035.
                Assert.Equal(Enumerable.Range(12, 24).Select(i => $"AB{i:000}"), plates.Select(p => p.Text).Where(t => day.Contains($">{t}</a>")));
                Assert.Contains(">AB001</a>", Page(url + "&tagsqty=0&p=2"));
                // The test expects no linked plate rows when tagsqty is 1, and expects AB001 still
                // on page 2 when tagsqty is 0.
                Assert.DoesNotContain("</a></td>", Page(url + "&tagsqty=1"));

                Assert.Contains($"/html/Details/{plates[149].PlateGroupUid}\">AB150</a>", first);
                var details = Page($"/html/Details/{plates[149].PlateGroupUid}");
                Assert.Contains("<h1>Plate AB150</h1>", details);
                Assert.Contains("<td>A8150</td><td>61</td>", details);
                Assert.DoesNotContain("<td>A8150</td>", Page($"/html/Details/{plates[148].PlateGroupUid}"));
            }
            finally
            {
                Static<LocalDispatcher>.V().Dispatch(db, (DbConnection dbc) => dbc.QueryEx(p => {
                    // References are deleted before the plates they point at.
                    p.Delete<RefInteropPlate>().ExecNonQuery();
                    p.Delete<InteropPlate>().ExecNonQuery();
                }));
                _f.Config.RemoveServer(sv);
            }
        }

        [Fact]
        public void LicencePagesKeepNoLicenseAndAnEmptyActivationCodeIsAnError()
        {
            // The offline page shows the system id that ServerMonitor.GetSystemId gives for "z".
            Assert.Contains($"<b>{ServerMonitor.GetSystemId("z")}</b>", Page("/html/OfflineActivation"));
            Assert.Contains("action=\"/html/PutActivation\"", Page("/html/OfflineActivation"));
            Assert.Contains("action=\"/html/License\"", Page("/html/OnlineActivation"));

            Assert.Equal("ok", _f.Text(Post("/html/License", "Text=LICENSE-TEXT")));
            Assert.Equal("ok", _f.Text(Post("/html/License", "RequestTrial=true")));
            // An empty activation code answers "Err". A code that is not empty redirects to a page
            // that still reports no license.
            Assert.Equal("Err", _f.Text(Post("/html/PutActivation", "ActivationCode=")));
            var put = Post("/html/PutActivation", "ActivationCode=CODE");
            Assert.Equal(HttpStatusCode.MovedPermanently, put.StatusCode);
            Assert.Contains("No license", Page(put.Headers.Location.ToString()));
        }

        [Fact]
        public void TheModulePageRendersInTheLayout()
        {
            var page = _f.Get("/html/GetModuleIndex");
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.Contains("<nav>", _f.Text(page));
        }

        [Fact]
        public void MaintenanceReplacesEveryPageButSettingsWhileADatabaseFails()
        {
            var cf = _f.Config;
            var connection = cf.DatabaseConnectionString;
            try
            {
                cf.DatabaseConnectionString = $"Database={Path.Combine(_f.ConfigPath, "recognition.db")}"; // a file for a folder
                // ImmediateSave writes the broken setting to disk before the restart, so the
                // service starts with a database it cannot open.
                cf.ImmediateSave();
                _f.Service.Stop();
                _f.Service.Start();
                // While the database has failed, GetInitState holds a message that is not empty.
                // The pages show that message in place of their content, and Settings still
                // renders so the connection can be corrected.
                var state = _f.Service.GetInitState();
                Assert.NotEmpty(state);
                Assert.Contains(WebUtility.HtmlEncode(state), Page("/html/Servers"));
                Assert.Contains(WebUtility.HtmlEncode(state), Page("/html/Tags"));
                Assert.Contains("<h1>Settings</h1>", Page("/html/Settings"));
            }
            finally
            {
                // Restoring the connection and restarting lets later tests find the Servers page
                // rendered normally again, which the last line checks.
                cf.DatabaseConnectionString = connection;
                cf.ImmediateSave();
                _f.Service.Stop();
                _f.Service.Start();
            }
            Assert.Contains("<h1>Servers</h1>", Page("/html/Servers"));
        }
    }
}
