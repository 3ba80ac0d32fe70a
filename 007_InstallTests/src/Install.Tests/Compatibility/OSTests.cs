using System;

namespace Install.Tests.Compatibility
{
    /// <summary>
    /// Checks that the Windows version is one the client supports (the server list on server editions).
    /// </summary>
    public class ClientOSTest
    {
        public bool PerformTest()
        {
            OSHelpers os = new OSHelpers();
            TdigitVersion version = new TdigitVersion(os.nMajorVersion, os.nMinorVersion, os.nSPVersion);
            // The edition string is searched for "SERVER" with a case-sensitive match. Any edition
            // containing it is checked against the server list, which starts at 6.2.
            supportedOS supported = os.GetWinEdition().Contains("SERVER") ? new clientCompatServerOS() : new clientCompatOS();
            return supported.Lookup(version);
        }
    }

    /// <summary>
    /// Checks that the Windows version is one the installer supports.
    /// </summary>
    public class InstallerOSTest
    {
        public bool PerformTest()
        {
            OSHelpers os = new OSHelpers();
            return new installerCompatOS().Lookup(new TdigitVersion(os.nMajorVersion, os.nMinorVersion, os.nSPVersion));
        }
    }

    /// <summary>
    /// The CPU device check: plain, any processor the system reports passes.
    /// </summary>
    public class CPUCheck
    {
        public bool PerformTest()
        {
            // The check passes whenever the runtime reports at least one logical processor.
            return Environment.ProcessorCount > 0;
        }
    }
}
