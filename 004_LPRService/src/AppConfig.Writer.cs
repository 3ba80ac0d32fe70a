using System.IO;
using Newtonsoft.Json;
using static Ralsavel.Internal.LibCommon.LF;

namespace LPRService
{
    public partial class AppConfig
    {
        /// <summary>The licence the stored plates are recognised under (the engine's licence text).</summary>
        public string LicenseId => LicenseInfo?.Text ?? "";

        /// <summary>
        /// Serialization runs before the lock, so _file_sync is held only for the write.
        /// ExportConfig has already encrypted the passwords.
        /// </summary>
        private void InvokeConfigWriter()
        {
            log.Trace(Func);

            string json = JsonConvert.SerializeObject(ExportConfig(), Formatting.Indented);

            lock (_file_sync)
            {
                File.WriteAllText(EnsureConfigPath(), json);
            }
        }
    }
}
