/*
 * Checks module loading, data forwarding, plate dispatch and module shutdown through the shared
 * service fixture. ProbeModule writes one line to a notes file for each call it gets, so the tests
 * read that file to see which calls arrived and in what order. The constructor points the probe at
 * a fresh temporary file, which makes the first line of every test's notes that setup call. Tests
 * that stop or reconfigure the service start it again in finally, so the shared fixture is left
 * running for the next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Program.Tests.Service;
using Xunit;

namespace Program.Tests.Modules
{
    /// <summary>
    /// The service's modules: the fixture's service loads TestModule (examples/) and ProbeModule (a module of the tests,
    /// which notes the calls it gets in a file) from the folder Modules beside LPRService.exe.
    /// </summary>
    [Collection("Service")]
    public class ModuleTests : IDisposable
    {
        private readonly ServiceFixture _f;
        private readonly string _notes = Path.GetTempFileName();

        public ModuleTests(ServiceFixture f)
        {
            _f = f;
            // ProbeModule writes nothing until it is given a file, and it writes this call's own
            // line too. That makes Notes()[0] the setup line and puts each test's first note at
            // index 1.
            _f.Service.ForwardPostDataToModule("ProbeModule", "file", _notes);
        }

        public void Dispose() => File.Delete(_notes);

        string[] Notes() => File.ReadAllLines(_notes);

        void Restart()
        {
            _f.Service.Stop();
            _f.Service.Start();
        }

        [Fact]
        public void TestModuleLoadsStartsAndShowsItsIndexPageFromItsOwnView()
        {
            var response = _f.Get("/html/GetModuleIndex");
            var page = _f.Text(response);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("<h1>TestModule</h1>", page);
            Assert.Contains("<nav>", page);
        }

        [Fact]
        public void PostDataForwardedToAModuleReachesIt()
        {
            _f.Service.ForwardPostDataToModule("ProbeModule", "key", "some data");

            // Both calls are noted in order: first the constructor's file line, then this key and
            // data.
            Assert.Equal(new[] { "PostData file " + _notes, "PostData key some data" }, Notes());
        }

        [Fact]
        public void APlateDispatchedByTheServiceReachesEveryModule()
        {
            var time = new DateTime(2026, 12, 10, 14, 30, 5);
            _f.Service.DispatchToModules(new SimplePlate { Text = "AB 123", NormalizedText = "AB123", ChanelId = 7, Time = time });

            // The probe writes the plate's text, normalized text, channel and time in sortable "s"
            // format, which is the line compared here.
            Assert.Equal("OnPlateTrigger AB 123 AB123 7 2026-12-10T14:30:05", Notes()[1]);
        }

        [Fact]
        public void AnEventAModuleTriggersGoesToTheEngine()
        {
            // There is nothing to assert: the test passes if forwarding an event, which the probe
            // passes to its owner's TriggerEvent, throws no exception.
            _f.Service.ForwardPostDataToModule("ProbeModule", "event", "AB123");
        }

        [Fact]
        public void AModuleNotLoadedIsAnError()
        {
            Assert.Throws<KeyNotFoundException>(() => _f.Service.ForwardPostDataToModule("NoSuchModule", "key", "data"));
            Assert.Throws<KeyNotFoundException>(() => _f.Service.GetModuleIndexEmbedded("NoSuchModule"));
        }

        [Fact]
        public void TheServiceStopsItsModulesWhenItStops()
        {
            try
            {
                _f.Service.Stop();
                // Stopping the service calls each module's Stop, and once stopped the module can
                // no longer be looked up.
                Assert.Equal("Stop", Notes()[1]);
                Assert.Throws<KeyNotFoundException>(() => _f.Service.GetModuleIndexEmbedded("ProbeModule"));
            }
            finally
            {
                _f.Service.Start();
            }
            // After the restart a new probe instance has no file, so it is given one again. Its
            // line goes to index 2 because the notes file kept the lines written before.
            _f.Service.ForwardPostDataToModule("ProbeModule", "file", _notes);
            Assert.Equal("PostData file " + _notes, Notes()[2]);
        }

        [Fact]
        public void DisabledModulesAreNotLoadedAndTheirPageNamesTheError()
        {
            try
            {
                _f.Config.ModulesEnabled = false;
                // The restart is needed because the module setting is read only at start; finally
                // turns modules back on and restarts the service.
                Restart();
                var response = _f.Get("/html/GetModuleIndex");
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
                Assert.Contains("Module TestModule is not loaded", _f.Text(response));
            }
            finally
            {
                _f.Config.ModulesEnabled = true;
                Restart();
            }
        }
    }
}
