using Garvanex.Infrastructure.Setup;

namespace Install.Tests
{
    /// <summary>
    /// This class represents state of CMS or Standalone module
    /// </summary>
    public class CmsExistingData : ExistingData
    {

        public CmsExistingData()
        {
            Configuration = new CmsExistingConfiguration();
            License = new CmsExistingLicense();
        }
    }
}
