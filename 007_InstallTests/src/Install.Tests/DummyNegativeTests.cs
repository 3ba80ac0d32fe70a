/*
 * Supplies two sample pre-checks that both use the same handler. That handler always fails with a
 * fixed warning, so the caller gets a list of tests that never pass.
 */
using System;
using System.Collections.Generic;
using Garvanex.Infrastructure.Annotations;
using Garvanex.Infrastructure.Setup;


namespace Install.Tests
{
    [UsedImplicitly]
    public class DummyNegativeTests : ITestList
    {
        public DummyNegativeTests()
        {
            Tests = new List<ITest>
            {
                // ReSharper disable RedundantAssignment
                new Test
                {
                    Title = "Sample test 1",
                    Action = FailingTest
                },
                // ReSharper restore RedundantAssignment
                new Test
                {
                    Title = "Sample test 2",
                    Action = FailingTest
                }
            };
        }

        public IList<ITest> Tests { get; private set; }

        #region TestHelper methods

        /// <summary>
        /// Ignores the system entirely. Every call sets Passed to false and writes the same
        /// placeholder-bearing warning, so both entries report identical results.
        /// </summary>
        private void FailingTest(Test test)
        {
            test.Message = "Warning: [ProductNameMonitor] minimal requirement test failed! [ProductNameMonitor] cannot be installed on this system.\r\n\r\nPlease make sure the system is installed with:\r\n    - DirectX 10 support\r\n    - Graphics card with at least 256 MB of memory\r\n    - Latest driver version of the graphics card\r\n \r\nYou can install [ProductNameMonitor] later after the above requirements have been met. To do this please go to Control Panel, then to \r\nthe Programs and Features section and select Change for the [ProductName] or run the same installation package.";
            test.Passed = false;
        }

        #endregion

    }
}
