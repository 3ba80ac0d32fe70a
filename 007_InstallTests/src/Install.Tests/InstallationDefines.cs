/*
 * Returns true for exactly one hard-coded pair of new and installed package names, and false for
 * every other pair.
 */
namespace Install.Tests
{
    public static class InstallationDefines
    {
        static public bool CrossOEMUpgradeAllowed(string InstalledPackage, string Package)
        {
            if (Package == "Ralsavel")
              if (InstalledPackage == "ObdaLor View Pro")
				return true;

            return false;
        }
    }
}
