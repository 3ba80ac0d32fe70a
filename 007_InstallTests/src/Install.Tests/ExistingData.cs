/*
 * Holds the configuration and license parts of a previously installed module and runs detection on
 * both with the same folder and package info, skipping any null part.
 */
using Garvanex.Infrastructure.Setup;

namespace Install.Tests
{
    /// <summary>
    /// This class represents state of generic previously installed VMS module.
    /// </summary>
    /// <see cref="CmsExistingData" />
    public class ExistingData
    {
        /// <summary>
        /// Protected, so only subclasses such as CmsExistingData create instances and supply the
        /// parts.
        /// </summary>
        protected ExistingData()
        {
        }

        public ExistingConfiguration Configuration { get; protected set; }
        public ExistingLicense License { get; protected set; }

        public void Detect(string programDataFolder, PackageInfo info)
        {
            if (Configuration != null)
            {
                Configuration.Detect(programDataFolder, info);
            }

            if (License != null)
            {
                License.Detect(programDataFolder, info);
            }
        }
    }
}
