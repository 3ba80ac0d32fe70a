/*
 * Chooses the Web API controller for each request, rewriting route values and then asking the
 * default selector again. While the service reports a non-blank init state, requests are steered
 * to Html/Maintenance. When default selection fails with an HttpResponseException, a path holding
 * a dot is served from an embedded resource under LPRService.Content if one exists. Any other 404
 * goes to Error/Handle404, and other status codes are rethrown.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using LPRService.Interfaces;
using NLog;

namespace LPRService
{
    public class ControllerSelector : DefaultHttpControllerSelector
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Source of the init state checked on every selection.
        /// </summary>
        private readonly ILPRServiceImpl        _svc;

        private bool
        stricmp(string a, string b)
            => string.Compare(a, 0, b, 0, Math.Min(a.Length, b.Length), StringComparison.InvariantCultureIgnoreCase) == 0;

        public
        ControllerSelector(ILPRServiceImpl svc, HttpConfiguration configuration) : base(configuration)
        {
            _svc = svc;
        }
        
        public override HttpControllerDescriptor
        SelectController(HttpRequestMessage request)
        {
            HttpControllerDescriptor    c = null;

            try
            {
                // These are the live route values: changing them below changes what the next
                // base.SelectController call resolves.
                var r = request.GetRouteData().Values;

                c = base.SelectController(request);

                var html_controller = "Html";
                var override_inplace = false;

                // With override_inplace false, the request keeps its route only when the
                // controller is Html or the action is Settings; e.g. Foo/Index becomes
                // Html/Maintenance.
                if (!string.IsNullOrWhiteSpace(_svc.GetInitState()))
                {
                    if ((((string)r["controller"] != html_controller &&
                         (string)r["action"]     != "Settings")      |
                        override_inplace))
                    {
                        r["controller"] = html_controller;
                        r["action"]     = "Maintenance";
                    }

                    // Selects again so the rewritten route values take effect.
                    return base.SelectController(request);
                }

                if (override_inplace)
                {
                    if ((((string)r["controller"] != html_controller &&
                         (string)r["action"] != "PushTags")) )
                    {
                        r["controller"] = html_controller;
                        r["action"]     = "Tags";
                    }
                }

            }
            catch (HttpResponseException e)
            {
                var rd = request.GetRouteData();
                var r = rd.Values;
                    
                if (request.RequestUri.AbsolutePath.Contains("."))
                {
                    // E.g. /css/site.css maps to LPRService.Content.css.site.css.
                    var resourcePath =
                        $"LPRService.Content{request.RequestUri.AbsolutePath.Replace("/", ".")}";

                    if (Assembly.GetExecutingAssembly().GetManifestResourceInfo(resourcePath) != null)
                    {
                        r["controller"] = "Content";
                        r["action"]     = "Get";
                        c = base.SelectController(request);
                        return c;
                    }
                }

                // Failures other than 404 propagate unchanged to the caller.
                if (e.Response.StatusCode != HttpStatusCode.NotFound)
                    throw;

                r["controller"] = "Error";
                r["action"]     = "Handle404";
                c = base.SelectController(request);
            }

            return c;
        }
    }
}
