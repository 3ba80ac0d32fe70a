/*
 * Declares one installer pre-check that runs CPUCheck and reports either OK or a CPU-requirements
 * message through the Test passed to it.
 */
using System;
using System.Collections.Generic;
using Garvanex.Infrastructure.Annotations;
using Garvanex.Infrastructure.Setup;
using Install.Tests.Compatibility;

namespace Install.Tests
{
    [UsedImplicitly]
    public class LPRPackageCompatibilityTests : ITestList
    {
        public LPRPackageCompatibilityTests()
        {
            Tests = new List<ITest>
            {
                new Test
                {
                    Title = "LPRPackageCompatibilityTest",
                    Action = LPRPackageCompatibilityTest
                }
            };
        }

        public IList<ITest> Tests { get; private set; }

        #region TestHelper methods

        /// <summary>
        /// Success returns early, so falling through means CPUCheck returned false. Exceptions from
        /// CPUCheck are not caught here and reach the caller of Run.
        /// </summary>
        private void LPRPackageCompatibilityTest(Test test)
        {

            // Test CPU Model
            if (new CPUCheck().PerformTest())
            {
                test.Message = "OK";
                test.Passed = true;
                return;
            }
         
            test.Message = "Sorry, it appears that system CPU does not match minimum system requirements, please refer to user manual for additional information.";
            test.Passed = false;
            return;

        }

        #endregion
    }
}
