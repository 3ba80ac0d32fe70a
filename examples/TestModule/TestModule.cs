using System;
using System.IO;
using LPRService.Shared;

namespace TestModule
{
    /// <summary>
    /// The example plug-in module: the service loads it from its Modules folder into another AppDomain (hence
    /// MarshalByRefObject), and shows its index page, rendered from its own view Views/Index.cshtml through IRazor.
    /// </summary>
    public class TestModule : MarshalByRefObject, IModule
    {
        private IModuleOwner _owner;

        public override object InitializeLifetimeService() => null;

        public void Start(IModuleOwner owner) => _owner = owner;

        public void Stop() { }

        public string Index() => _owner.GetRazorInterface().Render("TestModule.Views.Index.cshtml", typeof(string), "TestModule");

        public string GetViewTemplate(string name)
        {
            using (var reader = new StreamReader(GetType().Assembly.GetManifestResourceStream("TestModule.Views." + name)))
                return reader.ReadToEnd();
        }

        public void OnPlateTrigger(SimplePlate sp) { }

        public void PostData(string key, string data) { }
    }
}
