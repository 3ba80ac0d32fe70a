namespace LPRService
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Ralsavel.Internal.LibCommon;
    using Shared;

    /// <summary>
    /// The service's plug-in modules: each assembly in the folder "Modules" beside LPRService.exe that holds a public IModule
    /// (a MarshalByRefObject) is loaded through Proxy into the modules' AppDomain and started with the service as its owner.
    /// A module is named by its assembly's file name; its views are the templates "&lt;name&gt;.Views.*".
    /// </summary>
    public partial class LPRService : IModuleOwner, IResourceProvider
    {
        public const string ModulesFolder = "Modules";

        private readonly Dictionary<string, IModule> _modules = new Dictionary<string, IModule>();
        private AppDomain _modules_domain;

        /// <summary>Never expire this object: modules in the other AppDomain hold it as their owner</summary>
        public override object InitializeLifetimeService() => null;

        private void StartModules()
        {
            log.Trace(LF.Func);
            var base_path = Path.GetDirectoryName(typeof(LPRService).Assembly.Location);
            var modules_path = Path.Combine(base_path, ModulesFolder);
            if (!Static<AppConfig>.V().ModulesEnabled || !Directory.Exists(modules_path))
                return;

            // PrivateBinPath is relative to ApplicationBase, so the Modules folder becomes a
            // probing path and a module's own dependencies can be resolved from there.
            _modules_domain = AppDomain.CreateDomain(ModulesFolder, null, new AppDomainSetup { ApplicationBase = base_path, PrivateBinPath = ModulesFolder });
            // Proxy is created inside the new domain, so the assemblies it loads go into that
            // domain and are dropped when it is unloaded.
            var proxy = (Proxy)_modules_domain.CreateInstanceAndUnwrap(typeof(Proxy).Assembly.FullName, typeof(Proxy).FullName);
            foreach (var path in Directory.GetFiles(modules_path, "*.dll"))
            {
                var name = Path.GetFileNameWithoutExtension(path);
                try
                {
                    // Null means the assembly holds no module; it is skipped without a log line.
                    var module = proxy.CreatePluginInstance(path);
                    if (module == null)
                        continue;
                    // The module is registered before Start, so calls it makes on its owner during
                    // Start can already find it by name.
                    lock (_modules)
                        _modules[name] = module;
                    module.Start(this);
                    log.Info($"Module {name} started");
                }
                catch (Exception e)
                {
                    log.Error(e, $"Module {name} not started");
                    // A module whose load or Start threw is removed again, so it gets no plates
                    // and cannot be looked up.
                    lock (_modules)
                        _modules.Remove(name);
                }
            }
        }

        private void StopModules()
        {
            log.Trace(LF.Func);
            IModule[] modules;
            lock (_modules)
            {
                // Take a snapshot and clear under the lock, then stop outside it, so a slow Stop
                // or a call back into the owner does not hold the lock.
                modules = _modules.Values.ToArray();
                _modules.Clear();
            }
            foreach (var module in modules)
            {
                try { module.Stop(); }
                catch (Exception e) { log.Error(e, "Module not stopped"); }
            }
            // The domain is unloaded only after every module's Stop has returned, since those
            // calls run in that domain.
            if (_modules_domain != null)
                AppDomain.Unload(_modules_domain);
            _modules_domain = null;
        }

        private IModule GetModule(string mn)
        {
            lock (_modules)
            {
                IModule module;
                if (!_modules.TryGetValue(mn, out module))
                    throw new KeyNotFoundException($"Module {mn} is not loaded");
                return module;
            }
        }

        public void DispatchToModules(SimplePlate sp)
        {
            log.Trace(LF.Func);
            IModule[] modules;
            // Work on a snapshot so registration changes cannot break the loop; a module that
            // throws does not keep the plate from the others.
            lock (_modules)
                modules = _modules.Values.ToArray();
            foreach (var module in modules)
            {
                try { module.OnPlateTrigger(sp); }
                catch (Exception e) { log.Error(e, "Module failed on a plate"); }
            }
        }

        public string GetModuleIndexEmbedded(string mn) => GetModule(mn).Index();

        public void ForwardPostDataToModule(string mn, string key, string data)
        {
            log.Trace(LF.Func);
            GetModule(mn).PostData(key, data);
        }

        /// <summary>The event (a proxy of the module's AppDomain, which Json.NET's compiled getters cannot read) goes to the engine as a local copy</summary>
        public void TriggerEvent(IntPtr engine, ExternalEventTriggerConfig eetc) => Interop.ServerMonitor.TriggerExternalEvent(engine,
            new ExternalEventTriggerConfig { Text = eetc.Text, NormText = eetc.NormText, Time = eetc.Time, Tags = eetc.Tags, Thumbnail = eetc.Thumbnail });

        public IRazor GetRazorInterface() => _razor;

        public string GetViewTemplate(string name) => new EmbeddedResourceProvider().GetViewTemplate(name);

        public string GetModuleViewTemplate(string module_name, string resource_name) => GetModule(module_name).GetViewTemplate(resource_name);
    }
}
