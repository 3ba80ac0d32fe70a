// Stand-in for the RazorEngine package (not served): RazorEngine.Configuration.TemplateServiceConfiguration and the
// RazorEngine.Templating service (IRazorEngineService, RazorEngineService.Create, ITemplateManager, ITemplateKey),
// written from the calls of RazorService and ControllerBase. Templates are parsed by System.Web.Razor
// (Microsoft.AspNet.Razor 3.2.6) and compiled by CodeDom (mcs under Mono), once per name and model type.
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Razor;
using System.Web.Razor.Generator;
using Microsoft.CSharp;
using RazorEngine.Configuration;

namespace RazorEngine.Configuration
{
    /// <summary>What a service is created from: the template manager that gives a template's text by its name</summary>
    public class TemplateServiceConfiguration
    {
        public Templating.ITemplateManager TemplateManager { get; set; }
    }
}

namespace RazorEngine.Templating
{
    /// <summary>A template asked for: its name and the type of the model it is compiled for</summary>
    public interface ITemplateKey
    {
        string Name { get; }
        Type ModelType { get; }
    }

    public interface ITemplateManager
    {
        /// <summary>The Razor source of the template the key names</summary>
        string Resolve(ITemplateKey key);
    }

    /// <summary>Template manager that hands the name to a function (e.g. RazorService.ResolveTemplate)</summary>
    public class DelegateTemplateManager : ITemplateManager
    {
        private readonly Func<string, string> _resolve;

        public DelegateTemplateManager(Func<string, string> resolve)
        {
            _resolve = resolve;
        }

        public string Resolve(ITemplateKey key) => _resolve(key.Name);
    }

    public interface IRazorEngineService
    {
        /// <summary>Compile the template for the model type (once; later calls find it cached)</summary>
        void Compile(string name, Type modelType);

        /// <summary>Render the template with the model, then the layouts it names, each around the text before it</summary>
        string Run(string name, Type modelType, object model);
    }

    public class RazorEngineService : IRazorEngineService
    {
        private class TemplateKey : ITemplateKey
        {
            public string Name { get; set; }
            public Type ModelType { get; set; }
        }

        private readonly TemplateServiceConfiguration _config;
        private readonly Dictionary<Tuple<string, Type>, Type> _compiled = new Dictionary<Tuple<string, Type>, Type>();

        private RazorEngineService(TemplateServiceConfiguration config)
        {
            _config = config;
        }

        public static IRazorEngineService Create(TemplateServiceConfiguration config) => new RazorEngineService(config);

        public void Compile(string name, Type modelType) => GetTemplateType(name, modelType);

        public string Run(string name, Type modelType, object model)
        {
            // a layout is compiled for the same model type, gets the same model, view bag and sections, and the text so far as its body
            var sections = new Dictionary<string, Action<TextWriter>>();
            var view_bag = new ExpandoObject();
            string body = null;
            while (name != null)
            {
                var template = (TemplateBase)Activator.CreateInstance(GetTemplateType(name, modelType));
                body = template.Render(model, body, sections, view_bag);
                name = template.Layout;
            }
            return body;
        }

        private Type GetTemplateType(string name, Type modelType)
        {
            lock (_compiled)
            {
                var cache_key = Tuple.Create(name, modelType);
                Type type;
                if (!_compiled.TryGetValue(cache_key, out type))
                    _compiled[cache_key] = type = CompileTemplate(name, modelType,
                        _config.TemplateManager.Resolve(new TemplateKey { Name = name, ModelType = modelType }));
                return type;
            }
        }

        private static Type CompileTemplate(string name, Type modelType, string source)
        {
            var host = new RazorEngineHost(new CSharpRazorCodeLanguage())
            {
                DefaultBaseClass = "global::RazorEngine.Templating.TemplateBase<" + CsName(modelType) + ">",
                DefaultClassName = "Template",
                DefaultNamespace = "RazorEngine.Compiled",
                GeneratedClassContext = new GeneratedClassContext("Execute", "Write", "WriteLiteral", "WriteTo", "WriteLiteralTo",
                    "global::RazorEngine.Templating.HelperResult", "DefineSection")
            };
            foreach (var ns in new[] { "System", "System.Collections.Generic", "System.Linq" })
                host.NamespaceImports.Add(ns);

            GeneratorResults generated;
            using (var reader = new StringReader(source))
                generated = new RazorTemplateEngine(host).GenerateCode(reader);
            if (!generated.Success)
                throw new InvalidOperationException($"Template {name} does not parse: " + string.Join("; ", generated.ParserErrors));

            var parameters = new CompilerParameters { GenerateInMemory = true };
            parameters.ReferencedAssemblies.AddRange(References(modelType).ToArray());
            CompilerResults compiled;
            using (var provider = new CSharpCodeProvider())
                compiled = provider.CompileAssemblyFromDom(parameters, generated.GeneratedCode);
            if (compiled.Errors.HasErrors)
                throw new InvalidOperationException($"Template {name} does not compile:\n" +
                    string.Join("\n", compiled.Errors.Cast<CompilerError>().Where(e => !e.IsWarning)));
            return compiled.CompiledAssembly.GetType("RazorEngine.Compiled.Template");
        }

        /// <summary>The C# name of a type, as the template's base class names its model</summary>
        private static string CsName(Type t)
        {
            if (t == null || !t.IsVisible)
                return "dynamic";
            if (t.IsArray)
                return CsName(t.GetElementType()) + "[" + new string(',', t.GetArrayRank() - 1) + "]";
            if (!t.IsGenericType)
                return "global::" + t.FullName.Replace('+', '.');
            var def = t.GetGenericTypeDefinition().FullName;
            return "global::" + def.Substring(0, def.IndexOf('`')).Replace('+', '.') +
                "<" + string.Join(", ", t.GetGenericArguments().Select(CsName)) + ">";
        }

        /// <summary>The assemblies of the model type, its generic arguments, bases and interfaces, those they reference, and the basics</summary>
        private static IEnumerable<string> References(Type modelType)
        {
            var assemblies = new List<Assembly> { typeof(Uri).Assembly, typeof(Enumerable).Assembly,
                typeof(Microsoft.CSharp.RuntimeBinder.Binder).Assembly, typeof(TemplateBase).Assembly };
            var seen = new HashSet<Type>();
            var todo = new Stack<Type>();
            if (modelType != null)
                todo.Push(modelType);
            while (todo.Count > 0)
            {
                var t = todo.Pop();
                if (!seen.Add(t))
                    continue;
                assemblies.Add(t.Assembly);
                foreach (var r in t.GetInterfaces().Concat(t.GetGenericArguments()).Concat(new[] { t.BaseType, t.GetElementType() }))
                    if (r != null)
                        todo.Push(r);
            }
            assemblies.AddRange(assemblies.ToList().SelectMany(a => a.GetReferencedAssemblies()).Select(TryLoad).Where(a => a != null));
            return assemblies.Where(a => !a.IsDynamic && a.Location != "" && a != typeof(object).Assembly)
                .GroupBy(a => a.GetName().Name).Select(g => g.First().Location);
        }

        private static Assembly TryLoad(AssemblyName name)
        {
            try { return Assembly.Load(name); }
            catch (Exception) { return null; }
        }
    }
}
