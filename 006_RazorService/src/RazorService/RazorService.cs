/*
 * Wraps a RazorEngine service whose template sources come from ResolveTemplate, which maps dotted
 * view names to resources from the resource provider. The constructor stores the provider and
 * views, creates the engine and then compiles every supplied view, so the engine is ready before
 * any Render call. Instances pass by reference across application domains, and the null lease
 * keeps remoting from expiring them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RazorEngine;
using RazorEngine.Configuration;
using RazorEngine.Templating;
using NLog;
using LPRService.Shared;

namespace LPRService
{
    public class RazorService : MarshalByRefObject, IRazor
    {
        private readonly IResourceProvider _resource_provider;
        private readonly IRazorEngineService _razor_engine;
        private readonly IEnumerable<ViewInfo> _views;

        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public RazorService(IResourceProvider resource_provider, IEnumerable<ViewInfo> views)
        {
            _resource_provider = resource_provider;
            _views = views;
            // The engine calls ResolveTemplate for each name it needs source for, so the provider
            // must already be assigned before compiling starts.
            _razor_engine = RazorEngineService.Create(new TemplateServiceConfiguration { TemplateManager = new DelegateTemplateManager(ResolveTemplate) });
            CompileEngineTemplates();
        }

        /// <summary>
        /// Never expire this object
        /// </summary>
        public override object InitializeLifetimeService() { return null; }

        public IRazorEngineService GetInterface()
        {
            return _razor_engine;
        }

        private string ResolveTemplate(string name)
        {
            var module_parts = name.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            // Names with fewer than three segments, or without "Views" second, throw; the error
            // surfaces from Compile or Run.
            if (module_parts.Length < 3)
                throw new ArgumentOutOfRangeException("name");
            if (module_parts[1] != "Views")
                throw new ArgumentOutOfRangeException("name");

            if (module_parts[0] == "LPRService")
            {
                // this is a template embedded by LPRService
                return _resource_provider.GetViewTemplate(name);
            }
            else
            {
                // this is a template belonging to an external module
                var module_name = module_parts[0];
                // For "Billing.Views.Invoice.Detail" the module is "Billing" and the path is
                // "Invoice.Detail".
                var template_path = string.Join(".", module_parts.Skip(2));
                return _resource_provider.GetModuleViewTemplate(module_name, template_path);
            }
        }

        private void CompileEngineTemplates()
        {
            foreach (var v in _views)
                _razor_engine.Compile(v.Name, v.ModelType);
        }

        public void CompileEngineTemplate(string name, Type type)
        {
            _razor_engine.Compile(name, type);
        }

        public string Render<T>(string name, Type type, T model)
        {
            // The model type should match the type the name was compiled with.
            return _razor_engine.Run(name, type, model);
        }
    }
}
