/*
 * Pairs each web view with the manifest name of its template and the ViewModel<T> type it is
 * compiled for. All finds every public static ViewInfo field of Views by reflection, so a new view
 * needs only a new field. Compiled keeps the views whose resource EmbeddedResourceProvider.Exists
 * finds, and GetViewTemplate reads the same resource name back as text.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using LPRService;
using LPRService.Database;
using LPRService.Interop;
using LPRService.Models;
using LPRService.Shared;

/// <summary>
/// The web UI's Razor views (embedded resources LPRService.Views.*) with the model type each one is rendered with;
/// RazorService compiles them at start.
/// </summary>
public static class Views
{
    public static readonly ViewInfo Index = V<LicenseInfo>("Index");
    public static readonly ViewInfo PlainText = V<IEnumerable<string>>("PlainText");
    public static readonly ViewInfo Settings = V<AppConfig.SimpleConfig>("Settings");
    public static readonly ViewInfo ConfigHelp = V<object>("ConfigHelp");
    public static readonly ViewInfo Servers = V<IEnumerable<ServerConfig>>("Servers");
    public static readonly ViewInfo AddServer = V<ServerConfig>("AddServer");
    public static readonly ViewInfo Channels = V<List<SimpleChannel>>("Channels");
    public static readonly ViewInfo AddChannel = V<ChannelConfig>("AddChannel");
    public static readonly ViewInfo EditChannelForm = V<ChannelConfig>("EditChannelForm");
    public static readonly ViewInfo Tags = V<TagsViewData>("Tags");
    public static readonly ViewInfo Tags2 = V<object>("Tags2");
    public static readonly ViewInfo Results = V<ResultsData>("Results");
    public static readonly ViewInfo Details = V<InteropPlate>("Details");
    public static readonly ViewInfo OnlineActivation = V<LicenseInfo>("OnlineActivation");
    public static readonly ViewInfo OfflineActivation = V<LicenseInfo>("OfflineActivation");
    public static readonly ViewInfo EmbeddedHtml = V<EmbeddedHtml>("EmbeddedHtml");

    /// <summary>
    /// Lazy: the reflection runs again on each enumeration, and GetFields promises no particular
    /// order, so the sequence need not follow declaration order. Fields of any other type are
    /// skipped.
    /// </summary>
    public static IEnumerable<ViewInfo> All => typeof(Views).GetFields(BindingFlags.Public | BindingFlags.Static)
        .Where(f => f.FieldType == typeof(ViewInfo)).Select(f => (ViewInfo)f.GetValue(null));

    /// <summary>The views whose template is embedded: the ones compiled at start.</summary>
    public static IEnumerable<ViewInfo> Compiled => All.Where(v => EmbeddedResourceProvider.Exists(v.Name)).ToList();

    /// <summary>
    /// For example, V&lt;LicenseInfo&gt;("Index") gives the resource name
    /// LPRService.Views.Index.cshtml and the model type ViewModel&lt;LicenseInfo&gt;, so a template
    /// is compiled against the wrapper, not against T itself.
    /// </summary>
    static ViewInfo V<T>(string name) => new ViewInfo($"LPRService.Views.{name}.cshtml", typeof(ViewModel<T>));
}

namespace LPRService
{
    /// <summary>Templates of the views embedded in this assembly; modules have none here.</summary>
    public class EmbeddedResourceProvider : IResourceProvider
    {
        public static bool Exists(string name) => typeof(EmbeddedResourceProvider).Assembly.GetManifestResourceInfo(name) != null;

        public string GetViewTemplate(string name)
        {
            using (var stream = typeof(EmbeddedResourceProvider).Assembly.GetManifestResourceStream(name))
            {
                // GetManifestResourceStream gives null for an unknown name; turning that into
                // FileNotFoundException carries the name in its FileName.
                if (stream == null)
                    throw new FileNotFoundException("No such view", name);
                using (var reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }

        public string GetModuleViewTemplate(string module_name, string resource_name)
        {
            // Throws for every module name; resource_name goes into the exception's FileName.
            throw new FileNotFoundException($"Module {module_name} has no views", resource_name);
        }
    }
}
