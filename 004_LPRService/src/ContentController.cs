/*
 * Serves static files embedded in the assembly. The request path is mapped to a manifest resource
 * name, and the resource stream is sent back with a content type chosen from the file extension:
 * SVG, JavaScript, CSS, or a generic binary type for anything else.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Net.Http.Headers;
using System.Reflection;

namespace LPRService
{
	public class ContentController : ApiController
	{
		[HttpGet]
		public HttpResponseMessage Get()
		{
			var filename = this.Request.RequestUri.AbsolutePath;
			// These checks are case-sensitive, so app.JS falls through to the
			// application/octet-stream branch.
			bool isjs = filename.EndsWith(".js");
			bool iscss = filename.EndsWith(".css");
			bool issvg = filename.EndsWith(".svg");

			// Slashes become dots to follow resource naming. For example, /scripts/app.js is
			// looked up as LPRService.Content.scripts.app.js.
			var name = "LPRService.Content" + filename.Replace("/", ".");
			var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);

			if (stream == null)
			{
				// An unknown resource is answered with 204 No Content rather than 404.
				return new HttpResponseMessage(HttpStatusCode.NoContent);
            }
            else if (issvg)
            {                
                var response = new HttpResponseMessage();
                response.Content = new StreamContent(stream);
                response.Content.Headers.ContentType = new MediaTypeHeaderValue("image/svg+xml");
                return response;
            }
            else if (!(isjs || iscss))
            {
                var response = new HttpResponseMessage();
                response.Content = new StreamContent(stream);
                response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                return response;
            }
            else
			{
				var response = new HttpResponseMessage() {Content = new StreamContent(stream)};
				response.Content.Headers.ContentType = new MediaTypeHeaderValue(isjs ? "application/javascript" : "text/css");
				return response;
			}
		}
	}
}
