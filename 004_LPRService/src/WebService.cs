/*
 * Hosts the Web API on all interfaces at the given port and keeps the server open until Stop. The
 * constructor builds the route table, swaps in the custom controller selector, action selector and
 * activator, and adds an authentication handler holding one user from AppConfig. It then adds
 * authorization and exception filters and opens the server, retrying on a specific startup
 * failure. Update later changes the credentials through the same handler.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using System.Web.Http.SelfHost;
using Ralsavel.Internal.LibCommon;
using LPRService.Interfaces;
using NLog;

namespace LPRService
{
    public class WebService
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private readonly ILPRServiceImpl            _svc_impl;
        private readonly AuthenticationHandler      _auth_handler;
        private readonly HttpSelfHostServer         _server;

        public
        WebService(ILPRServiceImpl svc, ushort port)
        {
            log.Trace(LF.Func);
            _svc_impl               = svc;

            // Specify the URI to listen on.
            var config = new HttpSelfHostConfiguration($"http://0.0.0.0:{port}")
            {
                MaxReceivedMessageSize = 100 * 1024 * 1024,  // 100Mb
                // Mono's listener holds a pool thread for each pending receive: the default (100 per CPU) starves the pool
                MaxConcurrentRequests = 2
            };

            // Setup API/MVC route mapping.
            config.Routes.MapHttpRoute("API", "{controller}/{action}/{option}",                                                                      new { controller = "Html", action = "Index", option = RouteParameter.Optional});
            // Catch-all for paths the API route cannot take, e.g. /a/b/c/d with four segments,
            // which is sent to Error/Handle404.
            config.Routes.MapHttpRoute("Error404", "{*url}",                                                                                         new {controller = "Error", action = "Handle404"});
            
            // Setup Controller dispatcher.
            config.Services.Replace(typeof(IHttpControllerSelector),   new ControllerSelector(_svc_impl, config));
            config.Services.Replace(typeof(IHttpActionSelector),       new ActionSelector());
            config.Services.Replace(typeof(IHttpControllerActivator),  new WebApi.BasicResolver(_svc_impl));


            // Setup authentication handler.
            var ac = Static<AppConfig>.V();

            // Holds exactly one user/password pair taken from AppConfig.
            _auth_handler = new AuthenticationHandler(new Dictionary<string, string> { { ac.HttpUser, ac.HttpPassword } });
            config.MessageHandlers.Add(_auth_handler);

            // Setup filters.
            config.Filters.Add(new AuthorizeAttribute());
            config.Filters.Add(new ControllerExceptionFilter(_svc_impl));

            // Open the HTTP Self-Hosted Server
            // (Mono's channel listener now and then loses its first accept, a NullReferenceException: close, open again)
            for (int attempt = 1; ; attempt++)
            {
            // A fresh server is built on each attempt, since a failed one has been closed.
            _server = new HttpSelfHostServer(config);

            log.Info($"Starting http service on 0.0.0.0:{port}");

            var open = _server.OpenAsync();
            try
            {
                // A faulted open surfaces here as an AggregateException. Attempts 1 to 4 with a
                // NullReferenceException inside are retried, and any other failure, or one on
                // attempt 5, leaves the constructor.
                Task.WaitAll(open);

            if (open.IsFaulted)    
                throw new System.Exception("Connection failure", open.Exception);
                break;
            }
            catch (System.AggregateException e) when (attempt < 5 && e.InnerException is System.NullReferenceException)
            {
                log.Warn(e.InnerException, "Opening the http service failed, once more");
                // The continuation returns the close error as its result, so Wait does not throw
                // if closing fails too.
                _server.CloseAsync().ContinueWith(t => t.Exception).Wait();
            }
            }
        }

        public void
        Update(string old, string username, string password)
        {
            _auth_handler.Update(old, username, password);
        }

        public void
        Stop()
        {
            var close = _server.CloseAsync();
            // Blocks until the server has closed.
            Task.WaitAll(close);
        }
    }
}
