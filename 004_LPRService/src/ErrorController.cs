/*
 * Answers every request routed to Handle404, whatever its HTTP verb, with status 404 and a
 * text/html body "404".
 */
using System.Net;
using System.Web.Http;

using System.Net.Http;
using System.Net.Http.Headers;

namespace LPRService
{

    public class ErrorController : ApiController
    {
        /// <summary>
        /// These attributes let GET, POST, PUT, DELETE, HEAD, OPTIONS and PATCH all reach this
        /// action.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [HttpPut]
        [HttpDelete]
        [HttpHead]
        [HttpOptions]
        [AcceptVerbs("PATCH")]
        public HttpResponseMessage Handle404()
        {
            var resp = new HttpResponseMessage(HttpStatusCode.NotFound);

            resp.Content = new StringContent("404");
            resp.Content.Headers.ContentType = new MediaTypeHeaderValue("text/html");

            return resp;
        }

      

    }
}
