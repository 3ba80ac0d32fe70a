/*
 * Declares a single installer pre-check that runs InstallerOSTest and records either OK or an
 * incompatible-Windows message in the Test it is given.
 */
using System.Collections.Generic;
using Garvanex.Infrastructure.Annotations;
using Garvanex.Infrastructure.Common;
using Garvanex.Infrastructure.Setup;
using Install.Tests.Compatibility;

namespace Install.Tests
{
    [UsedImplicitly]
    public class CmsPackageCompatibilityTests : ITestList
    {
        public CmsPackageCompatibilityTests()
        {
            Tests = new List<ITest>
            {
                new Test
                {
                    Title = "CmsPackageCompatibilityTest",
                    Action = CmsPackageCompatibilityTest
                }
            };
        }

        public IList<ITest> Tests { get; private set; }

        #region TestHelper methods

        /// <summary>
        /// There is no try/catch, so an exception from InstallerOSTest leaves Message and Passed
        /// unchanged and reaches whoever invoked the test's Run.
        /// </summary>
        private void CmsPackageCompatibilityTest(Test test)
        {
            if (new InstallerOSTest().PerformTest())
            {
                test.Message = "OK";
                test.Passed = true;
            }
            else
            {
                test.Message = "Detected Microsoft Windows version is not compatible with the [ProductName]. Please refer to [ProductName] User manual for supported Microsoft Windows versions.";
                test.Passed = false;
            }
        }

        #endregion
    }
}
