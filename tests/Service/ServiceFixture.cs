using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using LPRService;
using Ralsavel.Internal.LibCommon;
using Xunit;

namespace Program.Tests.Service
{
    /// <summary>
    /// Starts the LPR service once, in-process (AppConfig is a process-wide singleton), on a free port, with its
    /// databases and frame archive in a temporary folder; the Config.json it writes replaces the machine's for the run
    /// and the machine's is put back afterwards. Shared by every test class of the collection "Service". Config.json is
    /// machine-wide, so a lock file keeps test runs of other work trees out until this one is done.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public readonly global::LPRService.LPRService Service = new global::LPRService.LPRService();
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "lpr-service-" + Guid.NewGuid().ToString("N"));
        public readonly string ConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Contoso Systems", "Ralsavel License Plate Recognition", "Config.json");
        public AppConfig Config => Static<AppConfig>.V();
        public ushort Port { get; }
        public readonly DateTime Started = DateTime.UtcNow;

        private readonly string _backup;
        /// <summary>
        /// FileShare.ReadWrite lets other runs open the file, so only the byte lock keeps them out.
        /// </summary>
        private readonly FileStream _lock = new FileStream(Path.Combine(Path.GetTempPath(), "lpr-service-tests.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);

        public ServiceFixture()
        {
            // Lock throws IOException while another process holds the byte, so this polls every
            // 250 ms until that run releases it.
            while (!TryLock())
                System.Threading.Thread.Sleep(250);
            Directory.CreateDirectory(Folder);
            // The machine's Config.json is moved aside before the service writes its own.
            if (File.Exists(ConfigPath))
            {
                _backup = Path.Combine(Folder, "Config.json.machine");
                File.Move(ConfigPath, _backup);
            }

            // Port 0 lets the system pick a free port, and the listener is stopped so the service
            // can bind to it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // Everything is set before Start, so the Config.json the service writes carries these
            // values.
            Config.Port = Port;
            Config.FrameArchiveLocation = Path.Combine(Folder, "frames");
            Config.DatabaseConnectionString = $"Database={Path.Combine(Folder, "recognition.db")}";
            Config.TagsDatabaseConnectionString = $"Database={Path.Combine(Folder, "tags.db")}";
            Service.Start();
        }

        public HttpResponseMessage Get(string path, string user = "admin", string password = "admin")
        {
            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{Port}{path}");
                if (user != null)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                        Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}")));
                var response = client.SendAsync(request).Result;
                // Buffered so the content can still be read after the HttpClient is disposed.
                response.Content.LoadIntoBufferAsync().Wait();
                return response;
            }
        }

        private bool TryLock()
        {
            try
            {
                _lock.Lock(0, 1);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public string Text(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        public void Dispose()
        {
            // Stopped first so the service no longer uses the files deleted next. The lock is
            // released last, once the machine's Config.json is back.
            Service.Stop();
            File.Delete(ConfigPath);
            if (_backup != null)
                File.Move(_backup, ConfigPath);
            Directory.Delete(Folder, true);
            _lock.Dispose();
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
