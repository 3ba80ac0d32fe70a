/*
 * Holds the service's settings in one in-memory SimpleConfig that a single lock guards, exposes
 * each setting through a locking property, and stores the whole set as a JSON file with its
 * passwords encrypted. Load and LoadServers read the file, upgrade version 1 content, and copy the
 * values into the live object. Server and channel edits change the live list, then call
 * SaveAndOrReloadImpl. That method merges bursts of changes with a 250 ms one-shot timer, whose
 * callback writes the file and, unless only a save was asked for, calls ReviewConfig on the
 * service implementation. Servers and GetConfigCopy return clones rather than the live objects.
 */
using AutoMapper;
using Ralsavel.Internal.LibCommon;
using static Ralsavel.Internal.LibCommon.LF;
using LPRService.Interfaces;
using LPRService.Interop;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Serialization;
using NLog;
using DbProvider;

namespace LPRService
{
    public partial class AppConfig
    {
        /// <summary>
        /// Set through SetSvcImpl. The save timer callback calls ReviewConfig on it, so it has to
        /// be set before the first reloading save fires.
        /// </summary>
        private ILPRServiceImpl _service_impl = null;
        private LicenseInfo _li = null;
        /// <summary>
        /// Created on the first scheduled save. After that it is kept and re-armed with Change
        /// rather than created again.
        /// </summary>
        private Timer _save_timer = null;
        /// <summary>
        /// Pending-save mode. Null means nothing is pending, false means the next firing writes and
        /// reloads, and true means it only writes. The timer callback reads it and resets it to
        /// null.
        /// </summary>
        private bool? _save_only = null;
        private string _engine_version = null;

        /// <summary>
        /// Guards _simple_cf and the other mutable fields. C# locks are re-entrant, which lets
        /// GetDbConfig and the import methods call the locking properties while they already hold
        /// it.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Serializes directory creation and file reads apart from _sync, so reading the file does
        /// not block property access.
        /// </summary>
        private readonly object _file_sync = new object();
        /// <summary>
        /// The live settings object. It is readonly, so a load copies values into it instead of
        /// replacing it.
        /// </summary>
        private readonly SimpleConfig _simple_cf = new SimpleConfig();
        /// <summary>
        /// Cipher for every password written to or read from the file; EncryptBase64 and
        /// MaybeDecryptBase64 also expose it.
        /// </summary>
        private readonly RijndaelEncryption _crypto = new RijndaelEncryption(256);

        /// <summary>
        /// Runtime flag kept outside _simple_cf, so GetConfigCopy and ExportConfig leave it out.
        /// </summary>
        private bool _modules_enabled = true;

        public AppConfig()
        {
            log.Trace(Func);

            // Configures AutoMapper's static mapper with a SimpleConfig-to-SimpleConfig map.
            // ImportConfig uses that map to copy loaded values onto the existing _simple_cf. The
            // static API is process-wide, so each new AppConfig initializes it again.
            Mapper.Initialize(cfg => { cfg.CreateMap<SimpleConfig, SimpleConfig>(); });
        }

        /// <summary>
        /// Kept in its own field rather than in _simple_cf, so config copies and ExportConfig
        /// output do not include it.
        /// </summary>
        public LicenseInfo LicenseInfo
        {
            get
            {
                lock (_sync)
                {
                    return _li;
                }
            }
            set
            {
                lock (_sync)
                {
                    _li = value;
                }
            }
        }

        /// <summary>
        /// Replacing an existing reference is allowed but logged as a warning. The timer callback
        /// uses whichever reference is current when it fires.
        /// </summary>
        public void SetSvcImpl(ILPRServiceImpl svc_impl)
        {
            log.Trace(Func);

            lock (_sync)
            {
                if (_service_impl != null)
                {
                    log.Warn("Overriding service impl reference");
                }

                _service_impl = svc_impl;
            }
        }

        public bool ModulesEnabled
        {
            get
            {
                lock (_sync)
                {
                    return _modules_enabled;
                }
            }
            set
            {
                lock (_sync)
                {
                    _modules_enabled = value;
                }
            }
        }

        /// <summary>
        /// True only when both the import query and the import connection string contain
        /// non-whitespace text. The import user and password are not checked.
        /// </summary>
        public bool TagImportConfigured
        {
            get
            {
                lock (_sync)
                {
                    return !string.IsNullOrWhiteSpace(TagsImportQuery)
                           && !string.IsNullOrWhiteSpace(TagsImportDatabaseConnectionString);
                }
            }
        }

        /// <summary>
        /// Each setting property below takes _sync for one read or write of the matching _simple_cf
        /// member. A single get or set is atomic, but several calls in a row can interleave with
        /// other threads. Methods here that need a consistent set hold _sync around the whole run,
        /// as GetDbConfig does.
        /// </summary>
        public ushort Port
        {
            get
            {
                lock (_sync)
                {
                    return _simple_cf.Port;
                }
            }
            set
            {
                lock (_sync)
                {
                    _simple_cf.Port = value;
                }
            }
        }

        public int ServiceId
        {
            get
            {
                lock (_sync)
                {
                    return _simple_cf.ServiceId;
                }
            }
            set
            {
                lock (_sync)
                {
                    _simple_cf.ServiceId = value;
                }
            }
        }

        public Guid InstanceUid
        {
            get
            {
                lock (_sync)
                {
                    return _simple_cf.InstanceUid;
                }
            }
            set
            {
                lock (_sync)
                {
                    _simple_cf.InstanceUid = value;
                }
            }
        }

        /// <summary>
        /// Format version of the settings. InvokeConfigReader raises files that report 1 to 2.
        /// </summary>
        public uint Version
        {
            get
            {
                lock (_sync)
                {
                    return _simple_cf.Version;
                }
            }
            set
            {
                lock (_sync)
                {
                    _simple_cf.Version = value;
                }
            }
        }

        /// <summary>
        /// Read together with DatabaseDriver, DatabaseUser and DatabasePassword by GetDbConfig.
        /// </summary>
        public string DatabaseConnectionString
        {
            get
            {
                lock (_sync)
                {
                    return _simple_cf.DatabaseConnectionString;
                }
            }
            set
            {
                lock (_sync)
                {
                    _simple_cf.DatabaseConnectionString = value;
                }
            }
        }

        public string DatabaseDriver
        {
            get
            {
                lock (_sync)
                {
                    return _simple_cf.DatabaseDriver;
                }
            }
            set
            {
                lock (_sync)
                {
                    _simple_cf.DatabaseDriver = value;
                }
            }
        }

        public string DatabaseUser
        {
            get
            {
                lock (_sync)
                {
                    return _simple_cf.DatabaseUser;
                }
            }
            set
            {
                lock (_sync)
                {
                    _simple_cf.DatabaseUser = value;
                }
            }
        }

        /// <summary>
        /// Held as plain text in memory. Only the ExportConfig copy carries it encrypted.
        /// </summary>
        public string DatabasePassword
        {
            get
            {
                lock (_sync)
                {
                    return _simple_cf.DatabasePassword;
                }
            }
            set
            {
                lock (_sync)
                {
                    _simple_cf.DatabasePassword = value;
                }
            }
        }

        /// <summary>
        /// This group of four feeds GetTagDbConfig.
        /// </summary>
        public string TagsDatabaseDriver
        {
            get
            {
                lock (_sync)
                {
                    return _simple_cf.TagsDatabaseDriver;
                }
            }
            set
            {
                lock (_sync)
                {
                    _simple_cf.TagsDatabaseDriver = value;
                }
            }
        }

        public string TagsDatabaseConnectionString
        {
            get
            {
                lock (_sync)
                {
                    return _simple_cf.TagsDatabaseConnectionString;
                }
            }
            set
            {
                lock (_sync)
                {
                    _simple_cf.TagsDatabaseConnectionString = value;
                }
            }
        }

        public string TagsDatabaseUser
        {
            get
            {
                lock (_sync)
                {
                    return _simple_cf.TagsDatabaseUser;
                }
            }
            set
            {
                lock (_sync)
                {
                    _simple_cf.TagsDatabaseUser = value;
                }
            }
        }

        public string TagsDatabasePassword
        {
            get
            {
                lock (_sync)
                {
                    return _simple_cf.TagsDatabasePassword;
                }
            }
            set
            {
                lock (_sync)
                {
                    _simple_cf.TagsDatabasePassword = value;
                }
            }
        }

        public string TagsImportQuery
        {
            get
            {
                lock (_sync)
                {
                    return _simple_cf.TagsImportQuery;
                }
            }
            set
            {
                lock (_sync)
                {
                    _simple_cf.TagsImportQuery = value;
                }
            }
        }

        /// <summary>
        /// Feeds GetTagImportDbConfig along with the import user and password. There is no separate
        /// import driver setting.
        /// </summary>
        public string TagsImportDatabaseConnectionString
        {
            get
            {
                lock (_sync)
                {
                    return _simple_cf.TagsImportDatabaseConnectionString;
                }
            }
            set
            {
                lock (_sync)
                {
                    _simple_cf.TagsImportDatabaseConnectionString = value;
                }
            }
        }

        public string TagsImportDatabaseUser
        {
            get
            {
                lock (_sync)
                {
                    return _simple_cf.TagsImportDatabaseUser;
                }
            }
            set
            {
                lock (_sync)
                {
                    _simple_cf.TagsImportDatabaseUser = value;
                }
            }
        }

        public string TagsImportDatabasePassword
        {
            get
            {
                lock (_sync)
                {
                    return _simple_cf.TagsImportDatabasePassword;
                }
            }
            set
            {
                lock (_sync)
                {
                    _simple_cf.TagsImportDatabasePassword = value;
                }
            }
        }

        /// <summary>
        /// Translates the stored integer, an NLog LogLevel Ordinal, back into the LogLevel object.
        /// Only ordinals 0 to 5, Trace to Fatal, are recognized. Any other stored value, including
        /// Off's ordinal 6, makes the getter throw InvalidOperationException, and that includes the
        /// call at the end of ImportConfig. The default 3 maps to Warn.
        /// </summary>
        public LogLevel LogLevel
        {
            get
            {
                lock (_sync)
                {
                    if (_simple_cf.LogLevel == LogLevel.Trace.Ordinal)
                    {
                        return LogLevel.Trace;
                    }
                    if (_simple_cf.LogLevel == LogLevel.Debug.Ordinal)
                    {
                        return LogLevel.Debug;
                    }
                    if (_simple_cf.LogLevel == LogLevel.Info.Ordinal)
                    {
                        return LogLevel.Info;
                    }
                    if (_simple_cf.LogLevel == LogLevel.Warn.Ordinal)
                    {
                        return LogLevel.Warn;
                    }
                    if (_simple_cf.LogLevel == LogLevel.Error.Ordinal)
                    {
                        return LogLevel.Error;
                    }
                    if (_simple_cf.LogLevel == LogLevel.Fatal.Ordinal)
                    {
                        return LogLevel.Fatal;
                    }

                    throw new InvalidOperationException();
                }
            }
            // Accepts the same six levels. Passing LogLevel.Off throws InvalidOperationException
            // and leaves the stored value unchanged.
            set
            {
                lock (_sync)
                {
                    if (value == LogLevel.Trace) { _simple_cf.LogLevel = LogLevel.Trace.Ordinal; return; }
                    if (value == LogLevel.Debug) { _simple_cf.LogLevel = LogLevel.Debug.Ordinal; return; }
                    if (value == LogLevel.Info) { _simple_cf.LogLevel = LogLevel.Info.Ordinal; return; }
                    if (value == LogLevel.Warn) { _simple_cf.LogLevel = LogLevel.Warn.Ordinal; return; }
                    if (value == LogLevel.Error) { _simple_cf.LogLevel = LogLevel.Error.Ordinal; return; }
                    if (value == LogLevel.Fatal) { _simple_cf.LogLevel = LogLevel.Fatal.Ordinal; return; }

                    throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// Write-only integer form of the level, reduced modulo 6 before it is stored. For example,
        /// 7 becomes 1 (Debug) and 6 becomes 0 (Trace), so any non-negative input lands in the
        /// range the getter accepts.
        /// </summary>
        public int LogLevelInt
        {
            set
            {
                lock (_sync)
                {
                    _simple_cf.LogLevel = value % 6;
                }
            }
        }

        public uint FrameArchiveQuota
        {
            get
            {
                lock (_sync)
                {
                    return _simple_cf.FrameArchiveQuota;
                }
            }
            set
            {
                lock (_sync)
                {
                    _simple_cf.FrameArchiveQuota = value;
                }
            }
        }

        public string FrameArchiveLocation
        {
            get
            {
                lock (_sync)
                {
                    return _simple_cf.FrameArchiveLocation;
                }
            }
            set
            {
                lock (_sync)
                {
                    _simple_cf.FrameArchiveLocation = value;
                }
            }
        }

        public string SimilarCharacters
        {
            get
            {
                lock (_sync)
                {
                    return _simple_cf.SimilarCharacters;
                }
            }
            set
            {
                lock (_sync)
                {
                    _simple_cf.SimilarCharacters = value;
                }
            }
        }

        public string HttpUser
        {
            get
            {
                lock (_sync)
                {
                    return _simple_cf.HttpUser;
                }
            }
            set
            {
                lock (_sync)
                {
                    _simple_cf.HttpUser = value;
                }
            }
        }

        /// <summary>
        /// Plain text in memory; ExportConfig encrypts it only in its copy.
        /// </summary>
        public string HttpPassword
        {
            get
            {
                lock (_sync)
                {
                    return _simple_cf.HttpPassword;
                }
            }
            set
            {
                lock (_sync)
                {
                    _simple_cf.HttpPassword = value;
                }
            }
        }

        public uint LanguageId
        {
            get
            {
                lock (_sync)
                {
                    return _simple_cf.LanguageId;
                }
            }
            set
            {
                lock (_sync)
                {
                    _simple_cf.LanguageId = value;
                }
            }
        }

        public bool Watchdog
        {
            get
            {
                lock (_sync)
                {
                    return _simple_cf.Watchdog;
                }
            }
            set
            {
                lock (_sync)
                {
                    _simple_cf.Watchdog = value;
                }
            }
        }

        public string[] AdditionalTagColumns
        {
            get
            {
                lock (_sync)
                {
                    return _simple_cf.AdditionalTagColumns;
                }
            }
            set
            {
                lock (_sync)
                {
                    _simple_cf.AdditionalTagColumns = value;
                }
            }
        }

        /// <summary>
        /// Returns a read-only wrapper over a list of per-server clones made under the lock, so
        /// neither the list nor its entries are the live ones. Changes have to go back through the
        /// Update methods.
        /// </summary>
        public ReadOnlyCollection<ServerConfig> Servers()
        {
            lock (_sync)
            {
                return new ReadOnlyCollection<ServerConfig>(_simple_cf.Clone().Servers);
            }
        }

        /// <summary>
        /// Copies every key of the ODBC connection string into cf, then sets DSN and the driver.
        /// Uid and Pwd are overridden only when the separate user or password is non-blank. For
        /// example, a blank user keeps whatever user the connection string carried, while a user of
        /// 'b' is written as Uid 'b'.
        /// </summary>
        private void PrepareDbConfig(DbConfig cf, string driver, string connstring, string user, string pass)
        {
            // An empty connection string parses to no keys, which leaves only DSN, the driver and
            // any separate credentials.
            OdbcConnectionStringBuilder csb = new OdbcConnectionStringBuilder(connstring);

            foreach (string key in csb.Keys)
            {
                cf[key] = csb[key];
            }

            // Assigned from the builder's Dsn property after the loop, so the DSN entry exists
            // even when the string named none.
            cf["DSN"] = csb.Dsn;

            cf.Driver = driver;

            if (!string.IsNullOrWhiteSpace(user))
            {
                cf["Uid"] = user;
            }

            if (!string.IsNullOrWhiteSpace(pass))
            {
                cf["Pwd"] = pass;
            }
        }

        /// <summary>
        /// Holds _sync across the four property reads, so the driver, connection string, user and
        /// password all come from the same state while other threads update them. The nested
        /// property locks are re-entrant.
        /// </summary>
        public DbConfig GetDbConfig()
        {
            var db_cf = new DbConfig
            {
                Name = "recognition db",
                Database = "LPR_Recognition"
            };

            lock (_sync)
            {
                PrepareDbConfig(db_cf, DatabaseDriver, DatabaseConnectionString, DatabaseUser, DatabasePassword);
            }

            return db_cf;
        }

        public DbConfig GetTagDbConfig()
        {
            var db_cf = new DbConfig
            {
                Name = "tags db",
                Database = "LPR_Tags"
            };

            lock (_sync)
            {
                PrepareDbConfig(db_cf, TagsDatabaseDriver, TagsDatabaseConnectionString, TagsDatabaseUser, TagsDatabasePassword);
            }

            return db_cf;
        }

        /// <summary>
        /// Passes an empty driver instead of a configured one. Only the connection string and the
        /// credentials come from the settings.
        /// </summary>
        public DbConfig GetTagImportDbConfig()
        {
            var db_cf = new DbConfig
            {
                Name = "tags import db",
                Database = "file.csv"
            };

            lock (_sync)
            {
                PrepareDbConfig(db_cf, "", TagsImportDatabaseConnectionString, TagsImportDatabaseUser, TagsImportDatabasePassword);
            }

            return db_cf;
        }

        /// <summary>
        /// Built from constants alone, so it takes no lock.
        /// </summary>
        public DbConfig GetTagCacheConfig()
        {
            return new DbConfig { Name = "tags cache db", Driver = "sqlite" };
        }

        /// <summary>
        /// Overwrites any Uid the caller set with a fresh one. It stores the caller's own instance,
        /// so later changes to that object reach the live list. A save with reload follows.
        /// </summary>
        public void AddServer(ServerConfig sc)
        {
            log.Trace(Func);

            sc.Uid = Guid.NewGuid();

            lock (_sync)
            {
                _simple_cf.Servers.Add(sc);
            }

            SaveAndOrReloadImpl();
        }

        /// <summary>
        /// Matches entries with UidMatchPredicate and schedules a save only when at least one entry
        /// was removed. An unknown server is a silent no-op.
        /// </summary>
        public void RemoveServer(ServerConfig sc)
        {
            log.Trace(Func);

            lock (_sync)
            {
                if (_simple_cf.Servers.RemoveAll(cf => ServerConfig.UidMatchPredicate(cf, sc)) > 0)
                {
                    SaveAndOrReloadImpl();
                }
            }
        }

        /// <summary>
        /// Single throws InvalidOperationException when no entry, or more than one, matches, so the
        /// method either returns true or throws. Host, Port and User are always copied, and the
        /// password follows the rule below. Reload stays set on the entry until ResetReloadState
        /// clears it.
        /// </summary>
        public bool UpdateServer(ServerConfig sc)
        {
            log.Trace(Func);

            lock (_sync)
            {
                ServerConfig cf = _simple_cf.Servers.Single(c => ServerConfig.UidMatchPredicate(c, sc));

                cf.Host = sc.Host;
                cf.Port = sc.Port;
                cf.User = sc.User;

                // A blank incoming password keeps the stored one, and the fixed marker string
                // clears it to empty. Any other value replaces it, so 'x' stores 'x', while '' or
                // spaces leave the old password in place.
                if (!string.IsNullOrWhiteSpace(sc.Password))
                {
                    cf.Password = (sc.Password == "{04F92ABE-E32F-40C8-B843-C6EEA0104FD8}") ? "" : sc.Password;
                }
                cf.Reload = true;

                SaveAndOrReloadImpl();
            }

            return true;
        }

        /// <summary>
        /// Updates the descriptive and status fields on the live entry without scheduling a save or
        /// reload. It returns a clone taken under the lock, so the caller gets a consistent
        /// snapshot. It throws like UpdateServer when the match is not exactly one entry.
        /// </summary>
        public ServerConfig UpdateServerConfig(ServerConfig sc)
        {
            log.Trace(Func);

            ServerConfig cf;

            lock (_sync)
            {
                cf = _simple_cf.Servers.Single(x => ServerConfig.UidMatchPredicate(sc, x));
                cf.Title = sc.Title;
                cf.Connected = sc.Connected;
                cf.Status = sc.Status;
                cf.ExternalId = sc.ExternalId;
                cf.CriteriaRevision = sc.CriteriaRevision;

                cf = cf.Clone();
            }

            return cf;
        }

        /// <summary>
        /// Narrower form of UpdateServerConfig that touches only Connected and Status. It also
        /// changes memory only, with no save.
        /// </summary>
        public ServerConfig UpdateServerStatus(ServerConfig sc)
        {
            log.Trace(Func);

            ServerConfig cf;

            lock (_sync)
            {
                cf = _simple_cf.Servers.Single(x => ServerConfig.UidMatchPredicate(sc, x));

                cf.Connected = sc.Connected;
                cf.Status = sc.Status;

                cf = cf.Clone();
            }

            return cf;
        }

        /// <summary>
        /// Records the new criteria revision on the live entry. Nothing is saved or reloaded, and
        /// nothing is returned.
        /// </summary>
        public void UpdateSearchCriteria(ServerConfig sc)
        {
            log.Trace(Func);

            lock (_sync)
            {
                ServerConfig cf = _simple_cf.Servers.Single(x => ServerConfig.UidMatchPredicate(sc, x));

                cf.CriteriaRevision = sc.CriteriaRevision;
            }
        }

        /// <summary>
        /// Clears the Reload flag that UpdateServer sets, in memory only, and throws like the other
        /// Single lookups when there is no single match.
        /// </summary>
        public void ResetReloadState(ServerConfig sc)
        {
            log.Trace(Func);

            lock (_sync)
            {
                _simple_cf.Servers.Single(x => ServerConfig.UidMatchPredicate(sc, x)).Reload = false;
            }
        }

        /// <summary>
        /// Finds the server by the channel's ServerUid. If no server matches, nothing is added. If
        /// the server already has a channel with the same Id, the existing one is kept and the new
        /// one is dropped. In every case a save with reload is still scheduled.
        /// </summary>
        public void AddChannel(ChannelConfig channel_cf)
        {
            log.Trace(Func);

            lock (_sync)
            {
                ServerConfig sc = _simple_cf.Servers.SingleOrDefault(x => x.Uid == channel_cf.ServerUid);

                // When sc is null the whole left side is null, which equals null, so control
                // enters the block and the null-conditional Add does nothing. SingleOrDefault
                // throws if two channels already share the Id.
                if (sc?.Channels.SingleOrDefault(x => x.Id == channel_cf.Id) == null)
                {
                    sc?.Channels.Add(channel_cf);
                }
            }

            SaveAndOrReloadImpl();
        }

        /// <summary>
        /// Removes every channel with the matching Id from its server. An unknown server or Id
        /// removes nothing, but the save is still scheduled.
        /// </summary>
        public void RemoveChannel(ChannelConfig channel_cf)
        {
            log.Trace(Func);

            lock (_sync)
            {
                ServerConfig sc = _simple_cf.Servers.SingleOrDefault(x => x.Uid == channel_cf.ServerUid);

                sc?.Channels.RemoveAll(x => x.Id == channel_cf.Id);
            }

            SaveAndOrReloadImpl();
        }

        /// <summary>
        /// Replaces by Id: it removes any channel with the same Id, then appends the new one. The
        /// updated channel therefore moves to the end of the list, and a channel that was not there
        /// is simply added. Returns false without saving only when the server is not found.
        /// </summary>
        public bool UpdateChannel(ChannelConfig channel_cf)
        {
            log.Trace(Func);

            lock (_sync)
            {
                ServerConfig sc = _simple_cf.Servers.SingleOrDefault(x => x.Uid == channel_cf.ServerUid);

                if (sc == null)
                {
                    return false;
                }

                sc.Channels.RemoveAll(x => x.Id == channel_cf.Id);
                sc.Channels.Add(channel_cf);
            }

            SaveAndOrReloadImpl();

            return true;
        }

        /// <summary>
        /// Schedules one write 250 ms after the latest call. The first call creates a one-shot
        /// timer, and each later call re-arms that same timer with Change. For example, three edits
        /// 100 ms apart cause a single write 250 ms after the third. The callback runs on a
        /// thread-pool thread, outside the caller's lock.
        /// </summary>
        private void SaveAndOrReloadImpl()
        {
            log.Trace(Func);

            lock (_sync)
            {
                _save_only = _save_only ?? false; // a change saved here reloads too; a DelayedSave after it keeps that

                if (_save_timer != null)
                {
                    _save_timer.Change(250, Timeout.Infinite);
                    return;
                }

                _save_timer = new Timer(arg =>
                {
                    // A change that arrives while the file is being written re-arms the timer, so
                    // another write picks it up. Because the flag is cleared below, that second
                    // pass sees null, which counts as a reload.
                    InvokeConfigWriter();

                    bool reload = false;

                    lock (_sync)
                    {
                        // Null and false both mean reload; only true skips ReviewConfig.
                        reload = !(_save_only ?? false);
                        _save_only = null;
                    }

                    if (reload)
                    {
                        // Runs on the timer thread without _sync held.
                        _service_impl.ReviewConfig();
                    }

                }, this, 250, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Forces the pending mode to reload, which overrides an earlier DelayedSave that asked for
        /// a save only.
        /// </summary>
        public void DelayedSaveAndReload()
        {
            lock (_sync)
            {
                _save_only = false;
                SaveAndOrReloadImpl();
            }
        }

        /// <summary>
        /// Asks for a save without reload only when nothing is pending. If a reload is already
        /// pending, it stays, because one timer firing serves both requests.
        /// </summary>
        public void DelayedSave()
        {
            lock (_sync)
            {
                if (!_save_only.HasValue)
                {
                    _save_only = true;
                }
                SaveAndOrReloadImpl();
            }
        }

        /// <summary>
        /// Writes synchronously on the calling thread. It bypasses the timer and leaves _save_only
        /// and any pending timed write untouched.
        /// </summary>
        public void ImmediateSave()
        {
            InvokeConfigWriter();
        }

        /// <summary>
        /// Creates the vendor folder and the product folder beneath the common application data
        /// folder when they are missing, and returns the Config.json path inside them. The file
        /// itself is not created here. The lock nests re-entrantly inside InvokeConfigReader's.
        /// </summary>
        private string EnsureConfigPath()
        {
            lock (_file_sync)
            {
                string vendor_dir =
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "Contoso Systems");
                if (!Directory.Exists(vendor_dir))
                {
                    Directory.CreateDirectory(vendor_dir);
                }

                string config_dir = Path.Combine(vendor_dir, "Ralsavel License Plate Recognition");
                if (!Directory.Exists(config_dir))
                {
                    Directory.CreateDirectory(config_dir);
                }

                return Path.Combine(config_dir, "Config.json");
            }
        }

        /// <summary>
        /// Replaces all settings, including the server list, from the file. With no file, the
        /// current values stay as they are; on a fresh instance those are the defaults.
        /// </summary>
        public void Load()
        {
            InvokeConfigReader(ImportConfig);
        }

        /// <summary>
        /// Replaces only the server list from the file and leaves every other setting as it is in
        /// memory.
        /// </summary>
        public void LoadServers()
        {
            InvokeConfigReader(ImportServersConfig);
        }

        /// <summary>
        /// Reads the file under _file_sync, then deserializes and upgrades it outside that lock and
        /// hands the still-encrypted object to handler. A missing file logs a warning and returns
        /// without calling handler.
        /// </summary>
        private void InvokeConfigReader(Action<SimpleConfig> handler)
        {
            log.Trace(Func);

            string json;

            lock (_file_sync)
            {
                string path = EnsureConfigPath();

                if (!File.Exists(path))
                {
                    log.Warn(Func_("Configuration file not found"));
                    return;
                }

                json = Misc.ReadAllText(path);
            }

            SimpleConfig encrypted_cf = JsonConvert.DeserializeObject<SimpleConfig>(json);

            // Version 1 files have the recognition and tags connection strings blanked and are
            // marked version 2 before import. The import connection string is kept.
            if (encrypted_cf.Version == 1)
            {
                encrypted_cf.DatabaseConnectionString = "";
                encrypted_cf.TagsDatabaseConnectionString = "";
                encrypted_cf.Version = 2;
            }

            handler(encrypted_cf);
        }

        /// <summary>
        /// Works on a clone, so the live settings keep plain passwords. In the copy, the four
        /// top-level passwords and each server password are replaced by their encrypted Base64
        /// form. The copy's server entries come from ServerConfig.Clone.
        /// </summary>
        private SimpleConfig ExportConfig()
        {
            log.Trace(Func);

            SimpleConfig encrypted_cf = GetConfigCopy();

            encrypted_cf.HttpPassword = _crypto.EncryptBase64(encrypted_cf.HttpPassword);
            encrypted_cf.DatabasePassword = _crypto.EncryptBase64(encrypted_cf.DatabasePassword);
            encrypted_cf.TagsDatabasePassword = _crypto.EncryptBase64(encrypted_cf.TagsDatabasePassword);
            encrypted_cf.TagsImportDatabasePassword = _crypto.EncryptBase64(encrypted_cf.TagsImportDatabasePassword);

            foreach (ServerConfig cf in encrypted_cf.Servers)
            {
                cf.Password = _crypto.EncryptBase64(cf.Password);
            }

            return encrypted_cf;
        }

        /// <summary>
        /// Copies every mapped value onto the live object, rebuilds the server list, and then
        /// overwrites the four passwords with decrypted values. Each decryption uses a fresh
        /// SimpleConfig's default as its fallback. Last, it reconfigures logging from the loaded
        /// level, which throws if the stored level is outside 0 to 5.
        /// </summary>
        private void ImportConfig(SimpleConfig encrypted_cf)
        {
            log.Trace(Func);

            lock (_sync)
            {
                // After this step the four password properties briefly hold encrypted text. They
                // are replaced below, before the lock is released.
                Mapper.Map(encrypted_cf, _simple_cf);
                ImportServersConfig(encrypted_cf);

                _simple_cf.HttpPassword =
                    _crypto.MaybeDecryptBase64(encrypted_cf.HttpPassword, new SimpleConfig().HttpPassword);

                _simple_cf.DatabasePassword =
                    _crypto.MaybeDecryptBase64(encrypted_cf.DatabasePassword, new SimpleConfig().DatabasePassword);

                _simple_cf.TagsDatabasePassword =
                    _crypto.MaybeDecryptBase64(encrypted_cf.TagsDatabasePassword, new SimpleConfig().TagsDatabasePassword);

                _simple_cf.TagsImportDatabasePassword =
                    _crypto.MaybeDecryptBase64(encrypted_cf.TagsImportDatabasePassword, new SimpleConfig().TagsImportDatabasePassword);

                Logging.PrepareLoggingConfiguration(LogLevel);
            }
        }

        /// <summary>
        /// Clears the live list, then moves the deserialized server objects themselves into it and
        /// decrypts each password in place with an empty fallback. LoadServers calls it on its own,
        /// and ImportConfig calls it under the same re-entrant lock.
        /// </summary>
        private void ImportServersConfig(SimpleConfig encrypted_cf)
        {
            log.Trace(Func);

            lock (_sync)
            {
                _simple_cf.Servers.Clear();
                _simple_cf.Servers.AddRange(encrypted_cf.Servers);

                foreach (ServerConfig cf in _simple_cf.Servers)
                {
                    cf.Password = _crypto.MaybeDecryptBase64(cf.Password, "");
                }
            }
        }

        /// <summary>
        /// Snapshot for callers that need several settings at once; Clone sets how deep the copy
        /// goes.
        /// </summary>
        public SimpleConfig GetConfigCopy()
        {
            lock (_sync)
            {
                return _simple_cf.Clone();
            }
        }

        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Settings bag that is serialized to and from Config.json as a whole. Its initializers
        /// give the defaults a fresh instance has, and ImportConfig uses them as decryption
        /// fallbacks.
        /// </summary>
        public class SimpleConfig
        {
            /// <summary>
            /// A public field rather than a property, which Json.NET still reads and writes. A file
            /// without it keeps the initializer value 2.
            /// </summary>
            public uint Version = 2u;

            [Hint(Label = "Service port", Description = "Web interface port.<br />Please note that service must be restarted after port change")]
            public ushort Port { get; set; } = 8082;

            public Guid InstanceUid { get; set; } = Guid.NewGuid();

            [Hint(Label = "Service instance identifier")]
            public int ServiceId { get; set; } = 1;

            [Hint(Label = "Connection string for Recognition database", Description = "Database connection string")]
            public string DatabaseConnectionString { get; set; } = "";

            [Hint(Label = "Driver to use for Recognition database connection", Description = "")]
            public string DatabaseDriver { get; set; } = "sqlite";

            [Hint(Label = "Recognition database user", Description = "")]
            public string DatabaseUser { get; set; } = "";

            /// <summary>
            /// The four Password hints mark exactly the settings that ExportConfig encrypts and
            /// ImportConfig decrypts. A new secret setting needs code in both methods, not only the
            /// hint.
            /// </summary>
            [Hint(Password = true, Label = "Recognition database password", Description = "")]
            public string DatabasePassword { get; set; } = "";

            [Hint(Label = "Driver to use for Tags database", Description = "")]
            public string TagsDatabaseDriver { get; set; } = "sqlite";

            [Hint(Label = "Connection string for Tags database", Description = "Database connection string")]
            public string TagsDatabaseConnectionString { get; set; } = "";

            [Hint(Label = "Tags database user", Description = "")]
            public string TagsDatabaseUser { get; set; } = "";

            [Hint(Password = true, Label = "Tags database password", Description = "")]
            public string TagsDatabasePassword { get; set; } = "";

            [Hint(Label = "Tags import query", Description = "")]
            public string TagsImportQuery { get; set; } = "";

            [Hint(Label = "Connection string for Tags import database", Description = "Database connection string")]
            public string TagsImportDatabaseConnectionString { get; set; } = "";

            [Hint(Label = "Tags import database user", Description = "")]
            public string TagsImportDatabaseUser { get; set; } = "";

            [Hint(Password = true, Label = "Tags import database password", Description = "")]
            public string TagsImportDatabasePassword { get; set; } = "";

            /// <summary>
            /// Holds an NLog LogLevel Ordinal; the default 3 is Warn.
            /// </summary>
            [Hint(Label = "Log level", Description = "Controls amount of information written to log file")]
            public int LogLevel { get; set; } = 3;

            [Hint(Label = "Frame archive path", Description = "Full path for frame archive top directory")]
            public string FrameArchiveLocation { get; set; } =
                @"C:\License Plate Recognition";

            [Hint(Label = "Frame archive quota (%)", Description = "Maximum amount of storage to use for the frame archive")]
            public uint FrameArchiveQuota { get; set; } = 90;

            [Hint(Label = "Language", Description = "Web interface language")]
            public uint LanguageId { get; set; } = 1;

            [Hint(Label = "Enable Watchdog", Description = "Enable service state monitoring<br />(Requires Watchdog to be installed)")]
            public bool Watchdog { get; set; }

            public string SimilarCharacters { get; set; } =
                "1Il;0ODQО;5S;8BВ;2Z;4AА;VYУ;6GБ;3З";

            [Hint(Label = "HTTP user", Description = "Username for accessing web interface")]
            public string HttpUser { get; set; } = "admin";

            [Hint(Password = true, Label = "HTTP password", Description = "Password for accessing web interface")]
            public string HttpPassword { get; set; } = "admin";

            public string[] AdditionalTagColumns { get; set; } = { "", "" };

            /// <summary>
            /// The setter is private, so only Clone replaces the list; every other path changes it
            /// in place.
            /// </summary>
            public List<ServerConfig> Servers { get; private set; } = new List<ServerConfig>();

            /// <summary>
            /// MemberwiseClone copies every field, then the server list is rebuilt from
            /// ServerConfig.Clone results, so the copy has its own list. AdditionalTagColumns is an
            /// array and stays shared between the original and the copy, so changing an element in
            /// one shows in the other.
            /// </summary>
            public SimpleConfig Clone()
            {
                SimpleConfig cf = (SimpleConfig)this.MemberwiseClone();

                cf.Servers = new List<ServerConfig>();

                foreach (var sc in this.Servers)
                {
                    cf.Servers.Add(sc.Clone());
                }

                return cf;
            }
        }

        public string EncryptBase64(string text)
        {
            return _crypto.EncryptBase64(text);
        }

        public string MaybeDecryptBase64(string base64, string @default)
        {
            return _crypto.MaybeDecryptBase64(base64, @default);
        }

        /// <summary>
        /// Runtime value kept outside _simple_cf, like LicenseInfo and ModulesEnabled, so
        /// GetConfigCopy and ExportConfig leave it out.
        /// </summary>
        public string EngineVersion
        {
            get
            {
                lock (_sync)
                {
                    return _engine_version;
                }
            }
            set
            {
                lock (_sync)
                {
                    _engine_version = value;
                }
            }
        }
    }

    /// <summary>
    /// IExceptionLog implementation whose LogException ignores the exception it receives.
    /// </summary>
    internal class ExceptionLogStub : IExceptionLog
    {
        public void LogException(Exception ex)
        {
        }
    }
}
