/*
 * Hosts the recognition service either as a console program or under a service host. In console
 * mode Main calls Start, waits for SIGINT or SIGTERM, then calls Stop. Start loads and saves the
 * settings, reads the licence and engine version, opens the three databases and creates the Razor
 * views once. It then starts the modules, the web service and the recognition, and Stop shuts them
 * down in reverse order before disposing the dispatcher. _sync guards creating, replacing and
 * disposing the recognition and web service instances.
 */
namespace LPRService
{
    using System;
    using System.ServiceProcess;
    using Database;
    using Interfaces;
    using Ralsavel.Internal.LibCommon;
    using Ralsavel.Internal.LibCommon.LprIndex;
    using NLog;

    enum Mode
    {
        Console,
        Service,
    }

    /// <summary>
    /// The LPR service: loads the settings, opens the databases, the web UI and the recognition (LPRImpl).
    /// Runs as a console program by default, or as the service "LPRService" with --service (mono-service).
    /// </summary>
    public partial class LPRService : ServiceBase, ILPRServiceImpl
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private readonly object _sync = new object();
        private LPRImpl _impl;
        private WebService _web;
        private RazorService _razor;
        private string _init_state = "";
        private string _http_user;

        public LPRService()
        {
            ServiceName = "LPRService";
        }

        public static int Main(string[] args)
        {
            // --service anywhere in args selects service mode; anything else, including no
            // arguments, runs in the console.
            var mode = Array.IndexOf(args, "--service") >= 0 ? Mode.Service : Mode.Console;
            var svc = new LPRService();

            if (mode == Mode.Service)
            {
                // ServiceBase.Run blocks until the service host stops the service, which goes
                // through OnStop and Stop.
                Run(svc);
                return 0;
            }

            svc.Start();
            Console.WriteLine($"LPR service listening on port {Static<AppConfig>.V().Port}; Ctrl+C (SIGINT) or SIGTERM stops it");
            // Blocks until either signal arrives; the index WaitAny returns is ignored, because
            // both signals lead to Stop.
            Mono.Unix.UnixSignal.WaitAny(new[] { new Mono.Unix.UnixSignal(Mono.Unix.Native.Signum.SIGINT), new Mono.Unix.UnixSignal(Mono.Unix.Native.Signum.SIGTERM) });
            svc.Stop();
            return 0;
        }

        protected override void OnStart(string[] args) => Start();

        protected override void OnStop() => Stop();

        public static LicenseInfo GetLicense()
        {
            var li = Interop.ServerMonitor.GetLicenseInfo();
            Static<AppConfig>.V().LicenseInfo = li;
            return li;
        }

        public static void MoveDtkLicense()
        {
            // The licence lives in the engine (LPREngine.dll); there is no separate DTK licence file to move on this host.
            log.Trace(LF.Func);
        }

        public void Start()
        {
            var cf = Static<AppConfig>.V();
            // Settings load first because the log level, the HTTP user, the similar characters and
            // the database configs below all come from them.
            cf.Load();
            cf.SetSvcImpl(this);
            Logging.PrepareLoggingConfiguration(cf.LogLevel);
            log.Info($"{ProductInfo.ProductName} starting");
            cf.ImmediateSave();
            // Kept so that ReviewConfig can pass the previous user name to the web service when
            // the settings change.
            _http_user = cf.HttpUser;

            GetLicense();
            cf.EngineVersion = Interop.ServerMonitor.GetVersionInfo();
            Interop.ServerMonitor.SetSimChars(cf.SimilarCharacters);

            _init_state = "";
            try
            {
                var dispatcher = Static<LocalDispatcher>.V();
                // Dispatching an empty action opens each database in turn. The first failure ends
                // the loop and is stored as the init state instead of aborting start-up, so the
                // web service still comes up and GetInitState can show the message.
                foreach (var db_cf in new[] { cf.GetDbConfig(), cf.GetTagDbConfig(), cf.GetTagCacheConfig() })
                    dispatcher.Dispatch(db_cf, dbc => { });
            }
            catch (Exception e)
            {
                log.Error(e, "Database initialisation failed");
                _init_state = $"Database initialisation failed: {e.Message}";
            }

            lock (_sync)
            {
                // Created only while _razor is null, so a later Start reuses the same views.
                if (_razor == null)
                    _razor = new RazorService(this, Views.Compiled);
            }

            StartModules();
            StartWebService();
            StartLPR();
        }

        /// <summary>
        /// Hides ServiceBase.Stop. Its order is the reverse of Start, and the dispatcher is
        /// disposed only after the parts that use it are stopped.
        /// </summary>
        public new void Stop()
        {
            log.Info($"{ProductInfo.ProductName} stopping");
            StopLPR();
            StopWebService();
            StopModules();
            Static<LocalDispatcher>.V().Dispose();
            LogManager.Flush();
        }

        public void StartLPR()
        {
            lock (_sync)
            {
                try
                {
                    // If the constructor throws, the error is only logged and _impl is not set.
                    // The service keeps running without recognition, and the null checks elsewhere
                    // skip it.
                    _impl = new LPRImpl(this);
                }
                catch (Exception e)
                {
                    log.Error(e, "Recognition not started");
                }
            }
        }

        public void StopLPR()
        {
            lock (_sync)
            {
                _impl?.Dispose();
                _impl = null;
            }
        }

        public void RestartLPR()
        {
            StopLPR();
            // The licence is read again between stop and start, so the new LPRImpl sees a changed
            // licence.
            GetLicense();
            StartLPR();
        }

        public void StartWebService()
        {
            lock (_sync)
                _web = _web ?? new WebService(this, Static<AppConfig>.V().Port);
        }

        public void StopWebService()
        {
            lock (_sync)
            {
                _web?.Stop();
                _web = null;
            }
        }

        public string GetInitState() => _init_state;

        public RazorService GetRazorService() => _razor;

        public WebService GetWebService() => _web;

        public void ReviewConfig()
        {
            var cf = Static<AppConfig>.V();
            // The old user name goes along with the new credentials so the web service can swap
            // them; the stored name is then updated for the next review.
            _web?.Update(_http_user, cf.HttpUser, cf.HttpPassword);
            _http_user = cf.HttpUser;
            lock (_sync)
                _impl?.ReviewConfig();
        }

        public void UpdateInstanceConfig()
        {
            lock (_sync)
                _impl?.UpdateInstanceConfig();
        }

        public System.Collections.ObjectModel.ReadOnlyCollection<Interop.ServerMonitor> GetMonitors()
        {
            // With no recognition running, an empty collection is returned instead of null.
            lock (_sync)
                return _impl?.GetMonitors() ?? new System.Collections.ObjectModel.ReadOnlyCollection<Interop.ServerMonitor>(new Interop.ServerMonitor[0]);
        }
    }
}
