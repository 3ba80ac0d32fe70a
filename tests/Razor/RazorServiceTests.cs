/*
 * Tests RazorService against templates held in memory. They cover a service view rendered with its
 * layout, ViewBag title, section and HTML encoding, and a module view found by splitting its name
 * into module and resource. They also check that names fitting neither form are refused.
 * TestResources records every template name requested, which shows when each template is compiled
 * and that it is compiled only once.
 */
using System;
using System.Collections.Generic;
using LPRService;
using LPRService.Shared;
using Xunit;

namespace Program.Tests.Razor
{
    /// <summary>Model shaped like the service's ViewModel&lt;T&gt;: the value and the layout the view renders in</summary>
    public class PageModel<T>
    {
        public T Value { get; set; }
        /// <summary>
        /// Default layout name; it matches the key under which the first test stores the layout
        /// template.
        /// </summary>
        public string Layout { get; set; } = "LPRService.Views.Layout.cshtml";
    }

    /// <summary>Templates by name, recording each name asked for</summary>
    public class TestResources : IResourceProvider
    {
        public readonly Dictionary<string, string> Views = new Dictionary<string, string>();
        public readonly List<string> Asked = new List<string>();

        public string GetViewTemplate(string name)
        {
            Asked.Add(name);
            // An unregistered name throws from the dictionary indexer, so a test must register
            // every template it renders.
            return Views[name];
        }

        public string GetModuleViewTemplate(string module_name, string resource_name)
        {
            // Module templates are keyed as module name, a bar, then resource name, for example
            // "SomeModule|Page.cshtml".
            Asked.Add(module_name + "|" + resource_name);
            return Views[module_name + "|" + resource_name];
        }
    }

    public class RazorServiceTests
    {
        [Fact]
        public void ServiceViewRendersWithModelAndLayoutEncodingAllButRaw()
        {
            var resources = new TestResources();
            resources.Views["LPRService.Views.Layout.cshtml"] =
                "<html><title>@ViewBag.Title</title>@RenderBody()@RenderSection(\"foot\", false)</html>";
            // The view sets its layout and title, writes each value as text and inside attributes,
            // and adds raw markup and a footer section.
            resources.Views["LPRService.Views.Plates.cshtml"] =
                "@{ Layout = Model.Layout; ViewBag.Title = \"P&Q\"; }" +
                "@foreach (var p in Model.Value) {<a href=\"/d/@p\" class=\"@(p == \"<b>\" ? null : \"x\")\">@p</a>}" +
                "@Raw(\"<hr/>\")@section foot {<i>@Model.Value.Count</i>}";
            var views = new[] { new ViewInfo("LPRService.Views.Plates.cshtml", typeof(PageModel<List<string>>)) };

            var razor = new RazorService(resources, views);
            Assert.Equal(new[] { "LPRService.Views.Plates.cshtml" }, resources.Asked);   // compiled at start

            var model = new PageModel<List<string>> { Value = new List<string> { "AB12", "<b>" } };
            var html = razor.GetInterface().Run("LPRService.Views.Plates.cshtml", typeof(PageModel<List<string>>), model);

            // "&" in the title and "<b>" in the text and href are encoded, while Raw's "<hr/>" is
            // not. The class attribute is dropped where its value is null, and the section shows
            // the count 2.
            Assert.Equal("<html><title>P&amp;Q</title>" +
                "<a href=\"/d/AB12\" class=\"x\">AB12</a><a href=\"/d/&lt;b&gt;\">&lt;b&gt;</a><hr/><i>2</i></html>", html);
            model.Value.Add("C");
            razor.GetInterface().Run("LPRService.Views.Plates.cshtml", typeof(PageModel<List<string>>), model);
            // The layout was fetched on the first render, and neither template was fetched again
            // on the second.
            Assert.Equal(new[] { "LPRService.Views.Plates.cshtml", "LPRService.Views.Layout.cshtml" }, resources.Asked);   // each compiled once
        }

        [Fact]
        public void ModuleViewResolvesThroughTheModuleAndRendersThroughIRazor()
        {
            var resources = new TestResources();
            resources.Views["SomeModule|Page.cshtml"] = "@helper Cell(int n) {<td>@n</td>}<tr>@Cell(Model.Value)</tr>";
            IRazor razor = new RazorService(resources, new ViewInfo[0]);

            // "SomeModule.Views.Page.cshtml" is looked up as module SomeModule, resource
            // Page.cshtml.
            razor.CompileEngineTemplate("SomeModule.Views.Page.cshtml", typeof(PageModel<int>));
            var html = razor.Render("SomeModule.Views.Page.cshtml", typeof(PageModel<int>), new PageModel<int> { Value = 7 });

            Assert.Equal("<tr><td>7</td></tr>", html);
            Assert.Equal(new[] { "SomeModule|Page.cshtml" }, resources.Asked);
        }

        [Fact]
        public void NameNotModuleViewsRestIsRefused()
        {
            IRazor razor = new RazorService(new TestResources(), new ViewInfo[0]);
            var model = new PageModel<int>();

            // Neither name has the module, Views, rest form: the first has no module part, and the
            // second has Pages where Views should be.
            Assert.Throws<ArgumentOutOfRangeException>(() => razor.Render("Layout_Alt.cshtml", typeof(PageModel<int>), model));
            Assert.Throws<ArgumentOutOfRangeException>(() => razor.Render("SomeModule.Pages.X.cshtml", typeof(PageModel<int>), model));
        }
    }
}
