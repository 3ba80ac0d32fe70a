/*
 * Registers two installer pre-checks as Test entries whose Action delegates run the client
 * hardware check and the client OS check. Each check reports by writing into the Test object it is
 * given, through Message and Passed, rather than by returning a value or throwing. The caller
 * reads those two properties after running a test.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using Garvanex.Infrastructure.Annotations;
using Garvanex.Infrastructure.Common;
using Garvanex.Infrastructure.Setup;
using InstallHelpers;
using Install.Tests.Compatibility;
using System.Windows;
using System.Runtime.CompilerServices;
using System.Collections;

namespace Install.Tests
{
    [UsedImplicitly]
    public class ClientCompatibilityTests : ITestList
    {
        public ClientCompatibilityTests()
        {
            // The list is built only here, and the setter is private, so the set of tests cannot
            // change after construction.
            Tests = new List<ITest>
            {
                new Test
                {
                    Title = "ClientComptibilityTest",
                    Action = ClientCompatibilityTest
                },
                new Test
                {
                    Title = "OSComptibilityTest",
                    Action = OSCompatibilityTest
                }
            };
        }

        public IList<ITest> Tests { get; private set; }

        #region TestHelper methods

        /// <summary>
        /// Turns the boolean from ClientTest into a result: OK on success, otherwise a warning
        /// whose bracketed placeholders are written into Message unchanged.
        /// </summary>
        private void ClientCompatibilityTest(Test test)
        {
            try
            {

                if (new ClientTest().PerformTest())
                {
                    test.Message = "OK";
                    test.Passed = true;
                }
                else
                {
                    test.Message = "Warning: [InstallFeaturesCsmName] minimal requirement test failed! [InstallFeaturesCsmName] cannot be installed on this system.\r\n\r\nPlease make sure the system is installed with:\r\n    - DirectX 10 support\r\n    - Graphics card with at least 256 MB of memory\r\n    - Latest driver version of the graphics card\r\n \r\nYou can install [InstallFeaturesCsmName] later after the above requirements have been met. To do this please go to Control Panel, then to \r\nthe Programs and Features section and select Change for the [ProductName] or run the same installation package.";
                    test.Passed = false;
                }
            }
            catch (Exception e)
            {
                // An exception does not fail the check. Passed is set to true and only the message
                // carries the exception text, so installation can continue.
                test.Message = $"Installation wizard was unable to perform pre-requirement test.Exception message: {e.Message}";
                test.Passed = true;
            }

        }

        private void OSCompatibilityTest(Test test)
        {

            try
            {
                if (new ClientOSTest().PerformTest())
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
            catch (Exception e)
            {
                // Unlike the hardware check, this puts only the raw exception message in Message,
                // and it still marks the test passed.
                test.Message = e.Message;
                test.Passed = true;
            }
        }

        #endregion
    }
}
