using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

using System.Linq;

using RazorEngine.Templating;

using LPRService.Models;
using LPRService.Interfaces;

using Ralsavel.Internal.LibCommon;

namespace LPRService
{

    /// <summary>
    /// Controller base: provide html rendering, query params access
    /// 
    /// </summary>
    public class ControllerBase : System.Web.Http.ApiController
    {
        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();


        /// <summary>
        /// Allow controllers access controller base query parameters
        /// </summary>
        /// <example>
        /// #login.xml?login=xxx&amp;password=yyy
        /// make both controller_base_params["login"] and controller_base_params["password"] work
        /// </example>
        protected class QueryParams
        {
            private readonly ControllerBase _controller_base;

            public QueryParams(ControllerBase controller_base)
            {
                _controller_base = controller_base;
            }

            public string this[string key]
            {
                get
                {
                    // Key comparison is case-sensitive. A repeated key yields its first value, so
                    // "?a=1&a=2" gives "1". A missing key gives "" and never null.
                    return _controller_base.Request
                        .GetQueryNameValuePairs()
                            .Where(kvp => kvp.Key == key)
                                .Select(kvp => kvp.Value)
                                    .FirstOrDefault() ?? "";
                }
            }
        }

        protected readonly QueryParams QueryParameters;

        private ILPRServiceImpl _svc_impl;



        /// <summary>Mime type</summary>
        protected enum MimeType
        {
            /// <summary>
            /// Numbering starts at 1, so default(MimeType) is not a member and falls to the default
            /// branch of MimeTypeToString.
            /// </summary>
            Html = 1,
            Json,
            Text,
            Csv
        }

        /// <summary>
        /// Convert mime type to string
        /// </summary>
        /// <param name="mt">mime type</param>
        /// <returns>mime type as string</returns>
        protected static string MimeTypeToString(MimeType mt)
        {
            switch (mt)
            {
                case MimeType.Html:
                    return "text/html";
                case MimeType.Csv:
                    return "text/csv";
                case MimeType.Text:
                    return "text/plain";
                case MimeType.Json:
                    return "application/json";
                default:
                    return "";
            }
        }

        public ControllerBase(ILPRServiceImpl svc)
        {
            _svc_impl = svc;

            // QueryParams reads Request each time it is indexed, so it only works once a request
            // is attached, inside an action.
            QueryParameters = new QueryParams(this);
        }

        /// <summary>
        /// Check if API client call '#setup.xml'
        /// Useful with non-authorization controller method entry point
        /// </summary>
        /// <returns>true if '#setup.xml' suffix is part of request from client</returns>
        /// <seealso cref="System.Web.Http.AuthorizeAttribute"/>
        protected bool IsSetup()
        {
            // A missing or blank route value means the request is not a setup call.
            if (!this.RequestContext.RouteData.Values.ContainsKey("SomeCustomInfo"))
            {
                return false;
            }

            var sci = this.RequestContext.RouteData.Values["SomeCustomInfo"].ToString(); 

            if (  String.IsNullOrWhiteSpace( sci ))
            {
                return false;
            }

            // Only the first five characters are compared, ignoring case. "setup", "Setup.xml" and
            // "SETUPX" match, while "set" does not.
            return String.Compare(sci, 0, "setup", 0, 5, StringComparison.InvariantCultureIgnoreCase) == 0;
        }



        /// <summary>
        /// Create ViewModel instance which store the layout/view model pair
        /// </summary>
        /// <typeparam name="T">Type of layout model object</typeparam>
        /// <param name="model">Model instance</param>
        /// <returns>ViewModele object(required to render view template)</returns>
        protected ViewModel<T> CreateViewModel<T>(T model)
            
        {
            Static<AppConfig>.V();

            // Every page built through here gets the same layout, and receives ModelState so the
            // view can show validation errors.
            return new ViewModel<T>(model)
                {
                    Layout = "LPRService.Views.Layout.cshtml",
                    ModelState = base.ModelState
                };
        }

        /// <summary>
        /// Create HttpResponseMessage instance with NoStore etc suitable for Ajax requests
        /// </summary>
        /// <returns>HttpResponseMessage</returns>
        static HttpResponseMessage CreateHttpResponse()
        {
            var resp = new HttpResponseMessage();
            //
            // Control caching
            //
            resp.Headers.CacheControl = new CacheControlHeaderValue()
            {
                NoStore = true,
                NoCache = true,
                MustRevalidate = true
            };

            return resp;
        }


        /// <summary>create redirect response</summary>
        /// <param name="redirectionUrl">redirection URL</param>
        /// <returns>HttpResponseMessage</returns>
        public static HttpResponseMessage CreateRedirectResponse(string redirectionUrl)
        {
            var resp = CreateHttpResponse();

            // The Location is built as a relative Uri, so an absolute redirectionUrl makes this
            // throw UriFormatException.
            resp.StatusCode = HttpStatusCode.MovedPermanently;

            resp.Headers.Location = new Uri(redirectionUrl, UriKind.Relative);

            return resp;
        }

        /// <summary>
        /// Create HttpResponse using provided text and mime type
        /// </summary>
        /// <param name="responseText">Content text for HttpResponse</param>
        /// <param name="mt">Content mime type</param>
        /// <returns>HttpResponseMessage</returns>
        protected static HttpResponseMessage CreateHtmlResponse(string responseText, MimeType mt = MimeType.Html)
        {
            var resp = CreateHttpResponse();

            resp.Content = new StringContent(responseText);
            // The content type set by StringContent is replaced by the one chosen through mt.
            resp.Content.Headers.ContentType = new MediaTypeHeaderValue(MimeTypeToString(mt));

            return resp;
        }

        /// <summary>
        /// Create HttpResponse using Razor for compile layout/mdel/template 
        /// set mime type to text/html
        /// </summary>
        /// <typeparam name="T">Type of layout model object</typeparam>
        /// <param name="template">Type used for iniitalisation inputd for render. Make possible to user @inherits from razor code</param>
        /// <param name="fn_create_model"></param>
        /// <returns>HttpResponseMessage</returns>
        /// <seealso cref="Views.Compiled"/>
        protected HttpResponseMessage CreateHtmlResponse<T>(string template, Func<T> fn_create_model)
        {
            var razor_svc = _svc_impl.GetRazorService().GetInterface();

            // The model factory runs once, after the Razor service has been obtained.
            var model = CreateViewModel<T>(fn_create_model());

            // Templates are compiled against the ViewModel wrapper, so the wrapper type is passed
            // and not T.
            string html = razor_svc.Run(template, typeof(ViewModel<T>), model);

            return CreateHtmlResponse(html);
        }
        /// <summary>
        /// Create HttpResponse using Razor for compile layout/mdel/template 
        /// set mime type to text/html
        /// </summary>
        /// <typeparam name="T">Type of layout model object</typeparam>
        /// <param name="template">Type used for iniitalisation inputd for render. Make possible to user @inherits from razor code</param>
        /// <param name="model">T model. Instance will be warped into ViewModel</param>
        /// <returns>HttpResponseMessage</returns>
        /// <seealso cref="Views.Compiled"/>
        protected HttpResponseMessage CreateHtmlResponse<T>(string template, T model)
        {
            var view_model = CreateViewModel<T>(model);

            var svc = _svc_impl.GetRazorService().GetInterface();
            string html = svc.Run(template, typeof(ViewModel<T>), view_model);

            return CreateHtmlResponse(html);
        }

        /// <summary>overloaded. for unspecified model</summary>
        /// <param name="model">model</param>
        /// <returns>HttpResponseMessage</returns>
        protected HttpResponseMessage CreateHtmlResponse(System.Collections.Generic.IEnumerable<string> model)
        {
            var view_model = CreateViewModel(model);

            var svc = _svc_impl.GetRazorService().GetInterface();

            // Lists of strings always render through the PlainText template.
            string html = svc.Run(global::Views.PlainText.Name, typeof(ViewModel<System.Collections.Generic.IEnumerable<string>>), view_model);

            return CreateHtmlResponse(html);
        }

        /// <summary>
        /// overloaded. for specified template style and model
        /// </summary>
        /// <typeparam name="T">type of model</typeparam>
        /// <param name="template">template style name</param>
        /// <param name="model">model</param>
        /// <returns>HttpResponseMessage</returns>
        protected HttpResponseMessage CreateHtmlResponse<T>(string template, ViewModel<T> model)
        {
            // The caller's ViewModel is used as given. Unlike the other overloads, its Layout and
            // ModelState are not set here.
            var svc = _svc_impl.GetRazorService().GetInterface();
            string html = svc.Run(template, typeof(ViewModel<T>), model);

            return CreateHtmlResponse(html);
        }


    }
}
