using Garvanex.Infrastructure.Setup;


namespace Install.Tests
{
    /// <summary>
    /// This class represents state of generic previously installed VMS module.
    /// </summary>
    /// <see cref="CmsExistingData" />
    public class ExistingLicense
    {
        public string Caption { get; protected set; }
        public string Info { get; protected set; }
        public bool IsDetected { get; protected set; }
        public bool IsValid { get; protected set; }

        public virtual void Detect(string licenseFolder, PackageInfo info)
        {
        }
    }
}
