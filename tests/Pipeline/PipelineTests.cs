/*
 * Tests plate recognition, monitor lifecycle, search and the frame archive against the shared
 * service fixture. Each test adds servers to the process-wide configuration and calls ReviewConfig
 * on its own LPRImpl, which builds the monitors. Fire then pushes engine events into a monitor's
 * native handle through TestFire_. Results are checked in the configuration's server entries, the
 * recognition database, the Owner's dispatched plates and the fixture's HTTP pages. Dispose
 * removes every server, gives the configuration back to the fixture's service and empties the tags
 * and plate tables, so no test sees another's data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using DbProvider;
using LPRService;
using LPRService.Database;
using LPRService.Interfaces;
using LPRService.Interop;
using Program.Tests.Service;
using Ralsavel.Internal.LibCommon;
using Xunit;

namespace Program.Tests.Pipeline
{
    // The recognition behind the licence gate: an LPRImpl of the test's own (the engine stand-in never grants a licence,
    // so nothing else starts its monitors), driven through the stand-in's TestFire_ as the engine would call it.
    [Collection("Service")]
    public class PipelineTests : IDisposable
    {
        /// <summary>
        /// Native entry point taking a monitor handle, an event kind, a UTF-8 JSON payload with its
        /// length, a time range and a reply buffer. out_len goes in as the buffer's capacity and
        /// comes back as the length written, and the call returns a result code.
        /// </summary>
        [DllImport("LPREngine.dll")]
        static extern long TestFire_(IntPtr monitor, int kind, byte[] json, ulong len, double from, double to, byte[] out_buf, ref ulong out_len);

        // The service as LPRImpl and AppConfig see it; only DispatchToModules does anything here, so a configuration
        // change reaches the monitors only when a test calls ReviewConfig.
        class Owner : ILPRServiceImpl
        {
            /// <summary>
            /// Counts ReviewConfig calls, so a test can check how often a saved configuration
            /// reached the owner.
            /// </summary>
            public int Reviews;
            public void ReviewConfig() => Reviews++;
            public void UpdateInstanceConfig() { }
            public System.Collections.ObjectModel.ReadOnlyCollection<ServerMonitor> GetMonitors() => null;
            /// <summary>
            /// Holds the plates handed to DispatchToModules, in arrival order; tests read it to see
            /// which recognitions reached the modules.
            /// </summary>
            public readonly List<SimplePlate> Plates = new List<SimplePlate>();
            public void DispatchToModules(SimplePlate sp) => Plates.Add(sp);
            public void Start() { }
            public void Stop() { }
            public void StartLPR() { }
            public void StopLPR() { }
            public void RestartLPR() { }
            public void StartWebService() { }
            public void StopWebService() { }
            public string GetInitState() => "";
            public string GetModuleIndexEmbedded(string mn) => "";
            public void ForwardPostDataToModule(string mn, string key, string data) { }
            public RazorService GetRazorService() => null;
            public WebService GetWebService() => null;
        }

        /// <summary>
        /// The collection's shared fixture: the running service, its configuration and the HTTP
        /// helpers.
        /// </summary>
        readonly ServiceFixture _f;
        readonly Owner _owner = new Owner();
        readonly ILPRImpl _impl;

        public PipelineTests(ServiceFixture f)
        {
            _f = f;
            // The owner is installed before LPRImpl is built, so configuration changes made during
            // the test call this Owner instead of the fixture's service.
            _f.Config.SetSvcImpl(_owner);
            // LPRImpl is not public, so it is found by name in the service assembly and built
            // through its constructor that takes the owner, with non-public constructors allowed.
            _impl = (ILPRImpl)Activator.CreateInstance(typeof(ServerMonitor).Assembly.GetType("LPRService.LPRImpl"),
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { _owner }, null);
        }

        public void Dispose()
        {
            // Clears every server a test added, so the next test starts with no monitors.
            foreach (var sc in _f.Config.Servers())
                _f.Config.RemoveServer(sc);
            // Hands the configuration back to the fixture's own service before the local LPRImpl
            // is disposed.
            _f.Config.SetSvcImpl(_f.Service);
            System.Threading.Thread.Sleep(500); // the delayed save and reload of these changes is over before the next test
            ((IDisposable)_impl).Dispose();
            // Replaces the tags with an empty set, so one test's tags cannot match plates stored
            // by the next.
            TagConfig.UpdateTagsDb(new TagConfig[0], true);
            DeletePlates();
        }

        /// <summary>
        /// Deletes the reference rows first, then the interop plates they point to by group, then
        /// the plates. The lambda returns 0 only because Db needs a result.
        /// </summary>
        void DeletePlates() =>
            Db(p => { p.Delete<RefInteropPlate>().ExecNonQuery(); p.Delete<InteropPlate>().ExecNonQuery(); p.Delete<Plate>().ExecNonQuery(); return 0; });

        /// <summary>
        /// Pushes one engine event into a monitor and returns the result code and the reply text
        /// joined by a newline, for example "0" followed by one line per search result.
        /// </summary>
        static string Fire(ServerMonitor m, int kind, string json, double from = 0, double to = 0)
        {
            // The native monitor handle is kept in the private field _cpp_monitor, so it is read
            // by reflection.
            var handle = (IntPtr)typeof(ServerMonitor).GetField("_cpp_monitor", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(m);
            var bytes = Encoding.UTF8.GetBytes(json);
            // 1 << 16 gives a 65536-byte reply buffer; the decode below uses the out_len that
            // comes back, not the buffer's full length.
            var out_buf = new byte[1 << 16];
            ulong out_len = (ulong)out_buf.Length;
            long code = TestFire_(handle, kind, bytes, (ulong)bytes.Length, from, to, out_buf, ref out_len);
            return $"{code}\n{Encoding.UTF8.GetString(out_buf, 0, (int)out_len)}";
        }

        /// <summary>
        /// Adds a server whose channels are named "Cam {id}", lets LPRImpl build its monitor and
        /// returns that monitor.
        /// </summary>
        ServerMonitor AddServer(string title, string host, params ulong[] channels)
        {
            var sc = new ServerConfig { Title = title, Host = host };
            sc.Channels.AddRange(channels.Select(id => new ChannelConfig { Id = id, Name = $"Cam {id}" }));
            _f.Config.AddServer(sc);
            // Without this call the new server has no monitor, and the Single in Monitor would
            // throw.
            _impl.ReviewConfig();
            return Monitor(title);
        }

        /// <summary>
        /// Single throws unless exactly one monitor has this title, so titles must be unique within
        /// a test.
        /// </summary>
        ServerMonitor Monitor(string title) => _impl.GetMonitors().Single(m => m.GetServerConfig().Title == title);

        ServerConfig Server(string title) => _f.Config.Servers().Single(s => s.Title == title);

        /// <summary>
        /// Queries the recognition database with whatever driver and connection string the
        /// configuration holds at call time, so it follows the MariaDB switch in the theory.
        /// </summary>
        T Db<T>(Func<PSql, T> f) => Static<LocalDispatcher>.V().Dispatch(_f.Config.GetDbConfig(), dbc => dbc.QueryEx(f));

        /// <summary>
        /// Builds a recognition event with a box from 10 to 110 across and 20 to 50 down, a 64 x 48
        /// frame and one reference spanning 12 to 108. Times are OLE Automation dates written with
        /// the invariant culture, so the decimal separator is always a dot.
        /// </summary>
        static string PlateJson(Guid group, string text, string norm, uint channel, DateTime time) =>
            $"{{\"Uid\":\"{Guid.NewGuid()}\",\"Uuid\":\"u-{text}\",\"PlateGroupUid\":\"{group}\",\"Text\":\"{text}\",\"NormText\":\"{norm}\"," +
            $"\"ChannelId\":{channel},\"Time\":{time.ToOADate().ToString(System.Globalization.CultureInfo.InvariantCulture)},\"Left\":10,\"Right\":110,\"Top\":20,\"Bottom\":50," +
            $"\"Confidence\":93,\"FrameWidth\":64,\"FrameHeight\":48,\"References\":[{{\"Text\":\"{text}\",\"NormText\":\"{norm}\",\"Time\":{time.ToOADate().ToString(System.Globalization.CultureInfo.InvariantCulture)},\"Left\":12,\"Right\":108}}]}}";

        [Fact]
        public void MonitorsFollowTheConfigurationAndReportTheirStateToIt()
        {
            // No video server listens at these hosts, so each server is still disconnected right
            // after its monitor is created.
            var a = AddServer("A", "127.0.0.1");
            var b = AddServer("B", "127.0.0.2");
            Assert.Equal(2, _impl.GetMonitors().Count);
            // no video server: the first connection fails with the engine's error text
            Assert.False(Server("A").Connected);
            Assert.Equal("Disconnected - Video server not reachable (error 10004)", Server("A").Status);

            // Kind 3 with the title and an ExternalId connects the monitor and writes ExternalId 7
            // back to the server entry.
            Fire(a, 3, "{\"Title\":\"A\",\"ExternalId\":7}");
            Assert.True(a.Connected);
            Assert.Equal("Connected", Server("A").Status);
            Assert.Equal(7u, Server("A").ExternalId);

            // The Servers page reads the same entry and shows the Connected flag True with status
            // Connected.
            Assert.Contains("<td>True</td><td>Connected</td>", _f.Text(_f.Get("/html/Servers")));

            // Kind 4 with payload 5 disconnects, and the status shows that number as the engine
            // error.
            Fire(a, 4, "5");
            Assert.Equal("Disconnected - Engine error 5", Server("A").Status);

            // the reconnect tick connects again the monitors that are down (the stand-in fails with its own error)
            _impl.GetType().GetMethod("MaybeReconnect", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_impl, new object[] { null });
            Assert.Equal("Disconnected - Video server not reachable (error 10004)", Server("A").Status);

            // an edited server gets a new monitor with the new settings; the other keeps its own
            var sb = Server("B");
            sb.Host = "127.0.0.3";
            // Updating the entry alone leaves the monitors as they are; the ReviewConfig below
            // rebuilds only the server that changed.
            _f.Config.UpdateServer(sb);
            _impl.ReviewConfig();
            Assert.Same(a, Monitor("A"));
            Assert.NotSame(b, Monitor("B"));
            // The rebuilt monitor answers with the new host for channel 1.
            Assert.Equal("127.0.0.3", Monitor("B").GetHostForChannelId(1));
            // The edited entry's Reload flag is cleared once its monitor has been rebuilt.
            Assert.False(Server("B").Reload);

            // removed after an edit that a status change has already reached: disposed once, the other stays
            _f.Config.UpdateServer(Server("A"));
            // This status change reaches the entry after its edit and before its removal.
            Fire(a, 4, "5");
            _f.Config.RemoveServer(Server("A"));
            _impl.ReviewConfig();
            // After A's removal only B's monitor is left.
            Assert.Equal(new[] { "B" }, _impl.GetMonitors().Select(m => m.GetServerConfig().Title));

            // a save asked for while an added server's save and reload is pending still reloads
            System.Threading.Thread.Sleep(500);
            // Resets the count, so only the ReviewConfig calls caused by the steps below are
            // counted.
            _owner.Reviews = 0;
            _f.Config.AddServer(new ServerConfig { Title = "C", Host = "127.0.0.4" });
            // Asked for while the added server's own save and reload is still pending; after the
            // one second wait exactly one ReviewConfig must have reached the owner.
            _f.Config.DelayedSave();
            System.Threading.Thread.Sleep(1000);
            Assert.Equal(1, _owner.Reviews);
        }

        [Fact]
        public void ATriggeredPlateIsStoredWithItsFrameAndTagsAndReachesTheModules()
        {
            // similar characters of the settings: A ~ 4, B ~ 8, I ~ 1
            TagConfig.UpdateTagsDb(new[] { new TagConfig { Plate = "A 123 BC", Tag = "wanted" }, new TagConfig { Plate = "4I23-8C", Tag = "stolen" },
                new TagConfig { Plate = "A123BD", Tag = "other" } });
            // One server P with a single channel, 3.
            var m = AddServer("P", "127.0.0.1", 3);
            var group = Guid.NewGuid();
            var time = new DateTime(2026, 3, 4, 5, 6, 7);

            // Kind 0 with a new plate makes the monitor store it, save its frame, tag it and
            // dispatch it.
            Fire(m, 0, PlateJson(group, "A123BC", "41238C", 3, time));

            // One event stores two Plate rows in the same group, ordered by RefSerial: 0 for the
            // plate itself and 1 for its reference.
            var plates = Db(p => p.Select<Plate>().Where(x => x.PlateGroupUid == group).ReadAny()).OrderBy(x => x.RefSerial).ToList();
            Assert.Equal(new[] { 0, 1 }, plates.Select(x => x.RefSerial));
            var plate = plates[0];
            // From PlateJson's box: X = Left 10, Y = Top 20, W = 110 - 10 = 100, H = 50 - 20 = 30.
            Assert.Equal(new object[] { "A123BC", "41238C", 3u, 10L, 20L, 100L, 30L }, new object[] { plate.Text, plate.NormText, plate.ChannelId, plate.X, plate.Y, plate.W, plate.H });
            // "A 123 BC" and "4I23-8C" both match the normalized 41238C under these similar
            // characters, while "A123BD" ends in D and does not match. TagsString's order isn't
            // fixed, so the tags are sorted before comparing.
            Assert.Equal(new[] { "stolen", "wanted" }, plate.TagsString.Split(new[] { ", " }, StringSplitOptions.None).OrderBy(t => t));
            // The reference row's width is 108 - 12 = 96.
            Assert.Equal(96L, plates[1].W);
            // the engine's time is UTC: the same instant in the plate's local and universal times and in its Time2
            var ip = Assert.Single(Db(p => p.Select<InteropPlate>().Where(x => x.PlateGroupUid == group).ReadAny()));
            // The DateTime passed in has no kind and is read as UTC, so both the converted local
            // time and UTCTime give it back.
            Assert.Equal(new[] { time, time }, new[] { ip.DateTime.ToUniversalTime(), ip.UTCTime });
            // Time2 holds the same UTC instant as Unix milliseconds.
            Assert.Equal(new DateTimeOffset(time, TimeSpan.Zero).ToUnixTimeMilliseconds(), plate.Time2);
            Assert.Single(Db(p => p.Select<RefInteropPlate>().Where(x => x.InteropPlate_PlateGroupUid == group).ReadAny()));

            // the frame: a JPEG of the plate's frame size in the archive's hour folder
            var local = time.ToLocalTime();
            // Folder names come from the local time as unpadded numbers, and the file is named
            // after the plate group.
            Assert.Equal(Path.Combine(_f.Config.FrameArchiveLocation, $"{local.Year}", $"{local.Month}", $"{local.Day}", $"{local.Hour}", $"{group}.jpg"), plate.Thumbnail);
            using (var image = Image.FromFile(plate.Thumbnail))
                Assert.Equal(new[] { 64, 48 }, new[] { image.Width, image.Height });

            // Exactly one plate reached the modules, with channel 3 as an unsigned long under the
            // ChanelId name.
            var sp = Assert.Single(_owner.Plates);
            Assert.Equal(new object[] { "A123BC", "41238C", 3UL }, new object[] { sp.Text, sp.NormalizedText, sp.ChanelId });

            // Kind 1 with the same plate does not dispatch it a second time.
            Fire(m, 1, PlateJson(group, "A123BC", "41238C", 3, time));
            Assert.Single(_owner.Plates);
        }

        [Fact]
        public void ChannelStatusReachesTheSubscribersAndTheChannelsPage()
        {
            // the Channels page shows the service's own monitors
            AddServer("C", "127.0.0.1", 1, 2);
            // AddServer updates only the test's LPRImpl, while the Channels page shows the
            // service's own monitors, so those are rebuilt too.
            _f.Service.ReviewConfig();
            var m = _f.Service.GetMonitors().Single(x => x.GetServerConfig().Title == "C");
            var reported = new List<SimpleChannel>();
            m.OnChannelsStatus += (monitor, channels) => reported.AddRange(channels);
            var uid = Server("C").Uid;

            // Kind 2 carries the channel list: channel 1 active and named Gate, channel 2 inactive
            // with no name.
            Fire(m, 2, $"[{{\"Id\":1,\"Name\":\"Gate\",\"ServerUid\":\"{uid}\",\"Active\":true}},{{\"Id\":2,\"ServerUid\":\"{uid}\",\"Active\":false}}]");

            Assert.Equal(new ulong[] { 1, 2 }, reported.Select(c => c.Id));
            Assert.Equal(new[] { true, false }, m.GetChannels().Select(c => c.Active));
            var page = _f.Text(_f.Get("/html/Channels"));
            // The page takes its names from the configuration (Cam 1 and Cam 2), not Gate from the
            // event.
            Assert.Contains($"<td>1</td><td>Cam 1</td><td>{uid}</td><td>active</td>", page);
            Assert.Contains($"<td>2</td><td>Cam 2</td><td>{uid}</td><td>inactive</td>", page);

            // a disconnection clears the monitor's channels, not the list a caller already holds
            var held = m.GetChannels();
            Fire(m, 4, "5");
            Assert.Equal(2, held.Count);
            Assert.Empty(m.GetChannels());
        }

        // the recognition database on SQLite (the fixture's) and on the test MariaDB, where Guid columns are BINARY(16); its own
        // database there, as the tags tests keep lpr_test and both make a TagConfig table
        [Theory]
        [InlineData(null)]
        [InlineData("DSN=lpr_test_mariadb;Database=lpr_test_recognition")]
        public void AStoredPlateIsOnTheResultsPageOfItsChannelAndOnItsDetailsPage(string mariadb)
        {
            // Kept so the finally block can switch back to the fixture's SQLite database.
            var sqlite = _f.Config.DatabaseConnectionString;
            if (mariadb != null)
            {
                _f.Config.DatabaseDriver = "mariadb-odbc";
                _f.Config.DatabaseConnectionString = mariadb;
                _f.Config.DatabaseUser = _f.Config.DatabasePassword = "lpr";
            }
            try
            {
                var m = AddServer("R", "127.0.0.1", 4, 5);
                var group = Guid.NewGuid();
                Fire(m, 0, PlateJson(group, "E555EE", "E555EE", 4, DateTime.Now));

                var uid = Server("R").Uid;
                // Results are filtered by both channel and server uid, and each plate links to its
                // details page by group uid.
                var results = _f.Text(_f.Get($"/html/Results?channel=4&server={uid}"));
                Assert.Contains($"<a href=\"/html/Details/{group}\">E555EE</a>", results);
                // Channel 5 of the same server has no plates.
                Assert.DoesNotContain("E555EE", _f.Text(_f.Get($"/html/Results?channel=5&server={uid}")));

                var details = _f.Text(_f.Get($"/html/Details/{group}"));
                Assert.Contains("<h1>Plate E555EE</h1>", details);
                // The details page shows the box corners and the frame size from PlateJson.
                Assert.Contains("10, 20 - 110, 50 in 64 x 48", details);
                Assert.Contains("<td>E555EE</td><td>0</td>", details);
            }
            finally
            {
                // Runs while MariaDB is still selected, so that database is emptied; Dispose's
                // DeletePlates later empties SQLite.
                DeletePlates();
                _f.Config.DatabaseDriver = "sqlite";
                _f.Config.DatabaseConnectionString = sqlite;
            }
        }

        [Fact]
        public void ASearchIsAnsweredFromTheStoredPlates()
        {
            // Only K777KK is tagged vip.
            TagConfig.UpdateTagsDb(new[] { new TagConfig { Plate = "K777KK", Tag = "vip" } });
            var m = AddServer("S", "127.0.0.1", 1, 2);
            var time = new DateTime(2026, 5, 6, 7, 8, 9);
            var groups = new[] { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };
            // The first two plates fall within the searched hour, K777KK on channel 1 and X001XX
            // on channel 2. The third, K777KK on channel 2, is a day later.
            Fire(m, 0, PlateJson(groups[0], "K777KK", "K777KK", 1, time));
            Fire(m, 0, PlateJson(groups[1], "X001XX", "X001XX", 2, time));
            Fire(m, 0, PlateJson(groups[2], "K777KK", "K777KK", 2, time.AddDays(1)));

            // Kind 5 searches from one hour before time to one hour after, so the third plate is
            // outside every search. The reply splits into the code line, then one line per plate.
            Func<string, string[]> search = json =>
                Fire(m, 5, json, time.AddHours(-1).ToOADate(), time.AddHours(1).ToOADate()).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

            var all = search("{}");
            Assert.Equal("0", all[0]);
            // Each result line starts with its channel id and a tab: 1 for K777KK and 2 for
            // X001XX.
            Assert.Equal(new[] { "1", "2" }, all.Skip(1).Select(l => l.Split('\t')[0]).OrderBy(t => t));
            Assert.Contains($"\"PlateGroupUid\":\"{groups[1]}\"", all.Single(l => l.StartsWith("2\t")));

            // The plate filter matches K777KK despite the lower case and spaces, giving the code
            // line plus one result.
            Assert.Equal(2, search("{\"Plate\":[\"k 777 kk\"]}").Length);
            Assert.Equal(2, search("{\"Camera\":[1]}").Length);
            // Camera and tag filters combine: the only vip plate in range is on channel 1, so
            // camera 2 with vip returns only the code.
            Assert.Equal(new[] { "0" }, search("{\"Camera\":[2],\"Tag\":[\"vip\"]}"));
            Assert.StartsWith("1\t", search("{\"Tag\":[\"vip\"]}")[1]);
        }

        [Fact]
        public void TheArchiveMakesHourFoldersAndRemovesTheOldestWhenOverQuota()
        {
            var root = Path.Combine(_f.Folder, "archive");
            var time = new DateTime(2026, 1, 2, 3, 0, 0);

            // With a quota of 100 the tree creates and returns the hour folder as year, month, day
            // and hour, unpadded.
            var path = new ArchiveFolderTree(root, 100).GenerateFramePath(time);
            Assert.Equal(Path.Combine(root, "2026", "1", "2", "3"), path);
            File.WriteAllText(Path.Combine(path, "f.jpg"), "x");
            // A new tree for the next hour leaves the previous hour's file in place.
            Assert.Equal(Path.Combine(root, "2026", "1", "2", "4"), new ArchiveFolderTree(root, 100).GenerateFramePath(time.AddHours(1)));
            Assert.True(File.Exists(Path.Combine(path, "f.jpg")));

            // a quota of 0 % is always exceeded: the hours go until none is left, and no path is given
            Assert.Null(new ArchiveFolderTree(root, 0).GenerateFramePath(time.AddHours(2)));
            // The root remains, but every year folder under it is gone.
            Assert.Empty(Directory.GetDirectories(root));
        }
    }
}
