/*
 * Logs the failing request's method and URI with the exception, then renders a generic line and
 * the exception message through the PlainText Razor view from the service. The result replaces the
 * response as a 500 carrying that HTML.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http.Filters;
using LPRService.Interfaces;
using LPRService.Models;
using NLog;

namespace LPRService
{
    /// <summary>A failing action is logged and answered with a 500 page that names the error.</summary>
    public class ControllerExceptionFilter : ExceptionFilterAttribute
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private readonly ILPRServiceImpl _svc_impl;

        public ControllerExceptionFilter(ILPRServiceImpl svc)
        {
            _svc_impl = svc;
        }

        public override void OnException(HttpActionExecutedContext context)
        {
            log.Error(context.Exception, $"{context.Request.Method} {context.Request.RequestUri}");

            IEnumerable<string> lines = new[] { "An internal error has occured", context.Exception.Message };
            var html = _svc_impl.GetRazorService().GetInterface()
                .Run(Views.PlainText.Name, typeof(ViewModel<IEnumerable<string>>), new ViewModel<IEnumerable<string>>(lines));

            context.Response = new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(html) };
            // Set after construction because StringContent defaults to text/plain.
            context.Response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/html");
        }
    }
}
