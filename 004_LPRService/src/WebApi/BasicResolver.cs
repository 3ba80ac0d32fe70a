/*
 * Builds controllers by exact type match, handing the service only to HtmlController.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using LPRService.Interfaces;

namespace LPRService.WebApi
{
    internal class BasicResolver : IHttpControllerActivator
    {
        private readonly ILPRServiceImpl   _svc;

        [ SuppressMessage( "ReSharper", "RedundantOverridenMember" ) ]
        public
        BasicResolver(ILPRServiceImpl svc)
        {
            _svc        = svc;
        }

        public IHttpController
        Create(HttpRequestMessage request, HttpControllerDescriptor cd, Type ct)
        {
            // Types are compared exactly, so a subclass of a listed controller is not matched.
            if(ct == typeof(HtmlController))
                return new HtmlController(_svc);

            if (ct == typeof(ContentController))
                return new ContentController();

            if (ct == typeof(ErrorController))
                return new ErrorController();

            // Any other controller type gets null, because this activator creates no other
            // controllers.
            return null;
        }
    }
}
