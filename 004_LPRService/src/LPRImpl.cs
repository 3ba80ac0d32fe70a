/*
 * Hosts the LPR service core: it keeps one ServerMonitor per configured server, opens a local IPC
 * endpoint that receives tag lists, and stores each recognised plate in the databases before
 * passing it to the engine and to other modules. Construction runs Init, which tears down any
 * previous state and checks the license. It then reconciles monitors with the configuration,
 * starts IPC, imports tags and arms a 15-second reconnect timer. Monitor callbacks arrive on other
 * threads. Shared state (monitors, IPC host, timer, imported tags) is therefore guarded by _sync.
 */
#pragma warning disable 1591 // ignore all the missing comments error

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.ServiceModel;
using System.IO;
using Ralsavel.Internal.LibCommon;
using DbProvider;
using LPRService.Interfaces;
using LPRService.Interop;
using LPRService.Shared;
using NLog;
using DB = LPRService.Database;

namespace LPRService
{
#region Service class
    [ServiceBehavior(InstanceContextMode=InstanceContextMode.Single, ConcurrencyMode=ConcurrencyMode.Multiple)]
    partial class LPRImpl: ILPRImpl, ITagImport, IDisposable
    {
        int _reconnect_ticks;
        string _old_sha;
        private readonly ILPRService _svc;
        private static readonly Logger log =
            LogManager.GetCurrentClassLogger();
        private readonly List<ServerMonitor> _monitors = new List<ServerMonitor>();
        /// <summary>
        /// Auto-reset, so each Set wakes only one waiting thread, and the event rearms itself after
        /// that wait.
        /// </summary>
        private AutoResetEvent _tags_handed_over = new AutoResetEvent(false);
        private Timer _timer;
        private List<DB.TagConfig> _imported_tags = new List<DB.TagConfig>();
        private readonly ArchiveFolderTree _tree;
        /// <summary>
        /// Holds the first free port found by StartIpc. StartLPRImport passes it to LPRImport.exe
        /// as its only argument.
        /// </summary>
        private ushort _ipc_port = 40032;
        private ServiceHost _svh;
        /// <summary>
        /// Guards _monitors, _svh, _timer and _imported_tags. Init holds it while calling Shutdown
        /// and ReviewConfig, which lock it again; this works because C# lock is reentrant on the
        /// same thread.
        /// </summary>
        private readonly object _sync = new object();

        public LPRImpl(ILPRService svc)
        {
            _svc = svc;
            {
                // The archive tree is built once from the configured location and quota, before
                // Init runs.
                var cf = Static<AppConfig>.V();
                // Config service
                _tree = new ArchiveFolderTree(cf.FrameArchiveLocation, cf.FrameArchiveQuota);
            }

            Init();
        }

        /// <summary>
        /// Matches on port only, so a listener on any local address makes the port count as busy.
        /// </summary>
        bool CheckPortBusy(IPEndPoint[] ipe, ushort port) =>
            ipe.Any(listener => listener.Port == port);

        /// <summary>
        /// Takes one snapshot of active TCP listeners and picks the first port from 40032 up to
        /// 40999 that none of them uses. It then hosts ITagImport on loopback at that port, with
        /// this instance as the service object.
        /// </summary>
        void StartIpc()
        {
            // Find vacant IPC port
            var listeners  = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
            int from_port = 40032;
            ushort to_port = 41000;
            ushort i = (ushort)from_port;
            // The loop stops at the first free port. For example, if 40032 and 40033 are taken,
            // the endpoint opens on 40034.
            for (; i < to_port; i++)
            {
                if (CheckPortBusy(listeners, i))
                    continue;

                _ipc_port = i;
                break;
            }

            log.Info($"Starting IPC on port {i}");
            _svh = Ralsavel.Internal.LibCommon.IPC_ServicePointT<ITagImport, LPRImpl>.Create(new Ralsavel.Internal.LibCommon.IPC_Config
            {
                Host = "127.0.0.1",
                Port = i,
                ServicePath = "/lpr2_import",
                CommonTimeout = TimeSpan.FromMinutes(1),
            }, this);
        }

        void Init()
        {
            log.Trace(LF.Func);

            lock (_sync)
            {
                // Tears down any earlier host, timer and monitors first, so a repeated Init starts
                // clean instead of adding a second set.
                Shutdown();

                // With a type-0 license, Init returns after Shutdown, so no monitors, IPC endpoint
                // or timer are left running.
                if (LPRService.GetLicense().Type == 0)
                {
                    log.Warn("No license");
                    return;
                }

                ReviewConfig();

                // Start incoming connections listener
                StartIpc();

                ImportOrUpdateTags();

                _timer?.Dispose();
                // The timer runs MaybeReconnect for the first time after 15 s and then every 15 s,
                // with this instance as its state.
                _timer = new Timer(MaybeReconnect, this, 15000, 15000);
            }
        }

        public void Dispose()
        {
            Shutdown();
        }

        /// <summary>
        /// Closes the IPC host, giving it one second, then stops the timer and disposes and forgets
        /// every monitor. ReviewConfig has to run again to recreate the monitors.
        /// </summary>
        public void Shutdown()
        {
            lock (_sync)
            {
                _svh?.Close(TimeSpan.FromSeconds(1));
                _timer?.Dispose();

                foreach (var monitor in _monitors)
                {
                    monitor.Dispose();
                }

                _monitors.Clear();
            }
        }

        /// <summary>
        /// Replaces the whole tag cache with the given tags. It deletes every cached row, then
        /// inserts each tag inside one read-committed transaction. A failure rolls back, so the old
        /// cache stays intact, and the exception is rethrown to the caller.
        /// </summary>
        private void WriteTagsCache(IEnumerable<DB.TagConfig> tags)
        {
            var cf = Static<AppConfig>.V();
            Static<LocalDispatcher>.V().Dispatch(cf.GetTagCacheConfig(), dbc =>
            {
                var tr = dbc.GetTransaction(IsolationLevel.ReadCommitted);
                try
                {
                    dbc.QueryEx(tr, p =>
                    {
                        p.Delete<DB.TagConfig>().ExecNonQuery();
                        foreach (var t in tags)
                        {
                            p.Insert(t).ExecNonQuery();
                        }
                    });
                    tr.Commit();
                }
                catch (Exception)
                {
                    tr.Rollback();
                    throw;
                }
            });
        }

        /// <summary>
        /// Builds one fingerprint for a set of tags. Each tag's Tag, Plate and NormPlate are
        /// concatenated and hashed with SHA-256, and the 32-byte digests are XORed together.
        /// Because XOR is commutative, the order of the tags does not change the result. The output
        /// is 64 lowercase hex characters.
        /// </summary>
        private string HashTagCollection(IEnumerable<DB.TagConfig> tags)
        {
            var xor = new byte[32];
            Array.Clear(xor, 0, xor.Length);

            foreach (var t in tags)
            {
                var s = $"{t.Tag}{t.Plate}{t.NormPlate}";
                var r = InternalHelpers.Sha256Bytes(s);

                for (int i = 0; i < 32; i++)
                {
                    xor[i] ^= r[i];
                }
            }

            return xor.Aggregate("", (current, b) => current + $"{b:x2}");
        }

        /// <summary>
        /// Swaps in the received list under the lock before signalling. Any thread woken by the
        /// event therefore sees the new list.
        /// </summary>
        public void HandOverTags(List<DB.TagConfig> tags)
        {
            lock (_sync)
            {
                _imported_tags = tags;
            }

            _tags_handed_over.Set();
        }

        /// <summary>
        /// Records whether tag import is configured for this instance. It deletes the row with this
        /// InstanceUid, then inserts a fresh row with the current UTC time in Unix milliseconds, so
        /// at most one row per instance is written here.
        /// </summary>
        public void UpdateInstanceConfig()
        {
            var cf = Static<AppConfig>.V();
            // Instance rows are written only to non-sqlite tag databases.
            if (cf.GetTagDbConfig().Driver == "sqlite")
            {
                return;
            }

            var uid = cf.InstanceUid;
            int import_active = cf.TagImportConfigured ? 1: 0;

            var dispatcher = Static<LocalDispatcher>.V();
            dispatcher.Dispatch(cf.GetTagDbConfig(), dbc=>
            {
                dbc.QueryEx(p =>
                {
                    p.Delete<DB.InstanceConfig>().Where(x => x.InstanceUid == uid).ExecNonQuery();
                    p.Insert(new DB.InstanceConfig { InstanceUid = uid, Timestamp = UnixTime.UnixTimestamp_Milliseconds(DateTime.UtcNow), ImportActive = import_active }).ExecNonQuery();
                });
            });
        }

        private class InternalHelpers
        {
            public static byte[] Sha256Bytes(string input)
            {
                return Sha256Bytes(Encoding.UTF8.GetBytes(input));
            }

            public static byte[] Sha256Bytes(byte[] data)
            {
                // Every call goes through the same shared SHA256Managed instance from Static.
                return Static<SHA256Managed>.V().ComputeHash(data);
            }

            public static string Sha256Text(byte[] data)
            {
                return Sha256Bytes(data).Aggregate(String.Empty, (current, b) => current + $"{b:x2}");
            }

            public static string Sha256Text(string input)
            {
                return Sha256Text(Sha256Bytes(input));
            }
        }

        /// <summary>
        /// Reconciles the running monitors with the configured servers in two passes. The first
        /// pass collects monitors whose server is gone or flagged for reload. The second pass
        /// updates monitors that still match a server and creates monitors for servers that have
        /// none.
        /// </summary>
        public void ReviewConfig()
        {
            log.Trace(LF.Func);

            var cf = Static<AppConfig>.V();
            lock (_sync)
            {
                var configured_servers = cf.Servers();

                // Monitors are collected first and removed afterwards, so _monitors is not changed
                // while the index loop walks it.
                var unused_servers = new List<ServerMonitor>();

                for (int i = 0; i < _monitors.Count; i++)
                {
                    var monitor = _monitors[i];

                    ServerConfig sv_cf = monitor.GetServerConfig();
                    // Find monitors that no longer have a corresponding server in the configuration
                    bool server_unused = configured_servers.All(cs => cs.Uid != sv_cf.Uid);
                    if (server_unused)
                    {
                        unused_servers.Add(monitor);
                    }

                    else if (configured_servers.Any(cs => cs.Uid == sv_cf.Uid && cs.Reload))
                    {
                        // A reloaded server has its reload flag cleared and its monitor discarded.
                        // The second pass then builds a new monitor for it from the current
                        // configuration.
                        cf.ResetReloadState(sv_cf);
                        unused_servers.Add(monitor);
                    }
                }

                foreach (var monitor in unused_servers)
                {
                    monitor.Dispose();
                    _monitors.Remove(monitor);
                }

                for (int i = 0; i < configured_servers.Count; i++)
                {
                    var configured_server = configured_servers[i];
                    // SingleOrDefault throws if two monitors match the same server, so each server
                    // is expected to have at most one monitor.
                    var monitor = _monitors.SingleOrDefault(m =>
                        ServerConfig.UidMatchPredicate(m.GetServerConfig(), configured_server));

                    // Find server configs without corresponding monitors and add missing monitors
                    if (monitor != null)
                    {
                        monitor.UpdateConfiguration(configured_server);
                        // After an in-place update, each channel's Reload flag is reset to 0.
                        configured_server.Channels.ForEach(ch=>ch.Reload = 0);
                    }
                    else
                    {
                        monitor = new ServerMonitor(configured_server);
                        // New monitors report plates, channel status and searches through these
                        // handlers, which run on the monitor's callback threads.
                        monitor.OnPlateTrigger += HandlePlateTrigger;
                        monitor.OnPlateEnd += HandlePlateEnd;
                        monitor.OnChannelsStatus += HandleChannelsStatus;
                        monitor.OnSearch += HandleSearch;
                        _monitors.Add(monitor);
                    }

                }
            }
        }

        private class SearchConfig
        {
            /// <summary>
            /// Create search condition from valid simple string
            /// </summary>
            public SearchConfig(string json_text = null)
            {
                // With no JSON, Plate, Camera and Tag stay null. Parsed JSON instead turns any
                // missing array into an empty one.
                if (json_text == null)
                    return;

                var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<SearchConfig>(json_text);
                Plate = parsed.Plate??new string[] { };
                Camera = parsed.Camera ?? new uint[] {};
                Tag = parsed.Tag ?? new string[] { };
            }

            public string[] Plate { get; set; }
            public uint[] Camera { get; set; }
            public string[] Tag { get; set; }
        }

        private class Rect
        {
            public long X;
            public long Y;
            public long W;
            public long H;
        }

        /// <summary>
        /// Returns a copy of the monitor list. Callers can enumerate it after the lock is released
        /// while ReviewConfig or Shutdown changes _monitors.
        /// </summary>
        public ReadOnlyCollection<ServerMonitor> GetMonitors()
        {
            lock (_sync)
            {
                return new ReadOnlyCollection<ServerMonitor>(_monitors.ToList());
            }
        }

        /// <summary>
        /// Starts LPRImport.exe from the service's base directory as a hidden process with no
        /// redirected streams. It passes the IPC port so the importer can reach the ITagImport
        /// endpoint.
        /// </summary>
        private void StartLPRImport(object unused)
        {
            var start_info = new ProcessStartInfo
            {
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false,
                ErrorDialog = false,
                RedirectStandardError = false,
                RedirectStandardInput = false,
                RedirectStandardOutput = false,
                FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LPRImport.exe"),
                Arguments = _ipc_port.ToString(),
            };

            Thread.Sleep(20);
            Process.Start(start_info);
        }

        /// <summary>
        /// Only traces the call; the channel list is not used.
        /// </summary>
        private void HandleChannelsStatus(ServerMonitor monitor, IEnumerable<SimpleChannel> channels)
        {
            log.Trace(LF.Func);
        }

        /// <summary>
        /// Handles a recognised plate. It enriches the plate and saves a thumbnail, looks up
        /// matching tags, and writes the plate twice to the recognition database. It then notifies
        /// the engine and the service modules, in that order.
        /// </summary>
        private void HandlePlateTrigger(IntPtr engine, string json_text)
        {
            log.Trace(LF.Func);

            var plate = Newtonsoft.Json.JsonConvert.DeserializeObject<DB.InteropPlate>(json_text);

            // Null text fields become empty strings, so the tag lookup, the log line and the
            // stored rows never receive null.
            var text = plate.Text??"";
            var norm_text = plate.NormText ?? "";

            var cf = Static<AppConfig>.V();
            var dispatcher = Static<LocalDispatcher>.V();

            plate.ServiceId = cf.ServiceId;
            // Time is an OLE Automation date. Time2 stores the same instant as Unix milliseconds.
            plate.Time2 = UnixTime.UnixTimestamp_Milliseconds(DateTime.FromOADate(plate.Time));
            var thumbnail = SaveFrame(engine, plate);
            var eetc = new ExternalEventTriggerConfig
            {
                Text = text,
                NormText = norm_text,
                Time = plate.Time,
                Thumbnail = thumbnail,
            };

            // Tags are matched against the plate text normalised here, not against the NormText
            // supplied by the engine.
            var norm_plate = ServerMonitor.NormalizePlate(text);
            eetc.Tags = DB.TagConfig.UseExternalOrCacheConnection(tag_dbc => tag_dbc.QueryEx(psql =>
                psql.Select<DB.TagConfig>().Where(t => t.NormPlate == norm_plate).ReadAny())).Select(t => t.Tag).ToList();

            dispatcher.Dispatch(cf.GetDbConfig(), dbc =>
            {
                dbc.QueryEx(psql =>
                {
                    var dbver = DB.ServiceConfigQuery.GetDatabaseVersion(psql);
                    // The insert is refused if the database schema is newer than the highest
                    // version this code can upgrade to.
                    if (DbUpgrades.RecognitionDatabaseHelpers.MaxVersion < dbver)
                    {
                        throw new InvalidOperationException();
                    }

                    psql.Insert(plate).ExecNonQuery();

                    // Reference frames are linked to the trigger plate through PlateGroupUid and
                    // get their own Unix-millisecond times.
                    foreach (var pf in plate.References)
                    {
                        pf.Time2 = UnixTime.UnixTimestamp_Milliseconds(DateTime.FromOADate(pf.Time));
                        pf.InteropPlate_PlateGroupUid = plate.PlateGroupUid;
                        psql.Insert(pf).ExecNonQuery();
                    }
                });
            });

            var tags = (eetc.Tags ?? new string[] { }).ToArray();
            var tags_text = tags.Length > 0 ? string.Join(", ",tags) : "";
            log.Debug(LF.Func_($"Channel: {plate.ChannelId}, plate: {text}, tags: {tags_text}"));

            dispatcher.Dispatch(cf.GetDbConfig(), conn =>
            {
                conn.QueryEx(psql =>
                {
                    // The second write stores the plate row with its tags, this service's id and
                    // the license id. Its references reuse the group uid and get the same ids.
                    var trigger_plate = new DB.Plate
                    {
                        Uid = plate.Uid,
                        Text = text,
                        NormText = norm_text,
                        Uuid = plate.Uuid,
                        ChannelId = plate.ChannelId,
                        Time = plate.Time,
                        Time2 = UnixTime.UnixTimestamp_Milliseconds(DateTime.FromOADate(plate.Time)),
                        X = plate.X,
                        Y = plate.Y,
                        W = plate.W,
                        H = plate.H,
                        Thumbnail = plate.Thumbnail,
                        RefSerial = 0,
                        PlateGroupUid = plate.PlateGroupUid,
                        TagsString = JoinAndAddTags(tags),
                        ServiceId = plate.ServiceId,
                        LicenceId = cf.LicenseId,
                    };

                    DB.Plate.InsertQuery(psql, trigger_plate);

                    foreach (var pf in plate.References)
                    {
                        pf.Time2 = UnixTime.UnixTimestamp_Milliseconds(DateTime.FromOADate(pf.Time));
                        pf.ServiceId = plate.ServiceId;
                        pf.LicenceId = cf.LicenseId;
                        pf.InteropPlate_PlateGroupUid = plate.PlateGroupUid;

                        DB.Plate.InsertQuery(psql, pf);
                    }
                });
            });

            // The engine and the modules are notified only after both database writes have
            // returned.
            ServerMonitor.TriggerExternalEvent(engine, eetc);
            _svc.DispatchToModules(new SimplePlate { Text = text, NormalizedText = norm_text, ChanelId = plate.ChannelId, Engine = engine, Time = plate.DateTime });
        }

        /// <summary>
        /// Deserialises the finished plate only to log its channel and text; nothing is stored.
        /// </summary>
        private void HandlePlateEnd(IntPtr engine, string json_text)
        {
            Static<AppConfig>.V();

            var plate = Newtonsoft.Json.JsonConvert.DeserializeObject<DB.InteropPlate>(json_text);

            var text = plate.Text ?? "";
            log.Info(LF.Func_($"Channel {plate.ChannelId}: {text}"));
        }
    }

#endregion
}
