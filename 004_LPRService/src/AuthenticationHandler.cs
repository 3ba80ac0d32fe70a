/*
 * Checks each request's Basic credentials against an in-memory user table before handing the
 * request to the inner handlers. After they answer, it adds a Basic challenge to any 401. Update
 * can change the table while requests are being checked, so both use one lock.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Ralsavel.Internal.LibCommon;
using NLog;

namespace LPRService
{
    /// <summary>
    /// HTTP basic authentication: a request with a known user and its password gets that user as its principal,
    /// which the global AuthorizeAttribute requires; a 401 answer asks the browser for credentials.
    /// </summary>
    public class AuthenticationHandler : DelegatingHandler
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private readonly Dictionary<string, string> _users;
        private readonly object _sync = new object();

        public AuthenticationHandler(Dictionary<string, string> user_to_password)
        {
            // The handler keeps its own copy, so later changes to the caller's dictionary do not
            // change the users.
            _users = new Dictionary<string, string>(user_to_password);
        }

        public void Update(string old, string username, string password)
        {
            log.Trace(LF.Func);

            lock (_sync)
            {
                // A non-null old name renames a user by removing the old entry first; the indexer
                // adds a new name or overwrites an existing password.
                if (old != null)
                    _users.Remove(old);
                _users[username] = password;
            }
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var user = Authenticate(request.Headers.Authorization);
            if (user != null)
            {
                var principal = new GenericPrincipal(new GenericIdentity(user, "Basic"), new string[0]);
                // The principal is set both on the thread and in the request context.
                Thread.CurrentPrincipal = principal;
                request.GetRequestContext().Principal = principal;
            }
            else
                request.GetRequestContext().Principal = null; // not the principal a pool thread kept from an earlier request

            var response = await base.SendAsync(request, token);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                response.Headers.WwwAuthenticate.Add(new AuthenticationHeaderValue("Basic", $"realm=\"{ProductInfo.ProductName}\""));
            return response;
        }

        private string Authenticate(AuthenticationHeaderValue auth)
        {
            // Only the exact, case-sensitive scheme "Basic" with a non-empty parameter is checked;
            // anything else counts as no user.
            if (auth == null || auth.Scheme != "Basic" || string.IsNullOrEmpty(auth.Parameter))
                return null;

            string credentials;
            try
            {
                credentials = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Parameter));
            }
            catch (FormatException)
            {
                // Invalid base64 counts as no user rather than an error.
                return null;
            }

            // Splits at the first colon, so a password may contain colons; for example, "ann:a:b"
            // gives user "ann" and password "a:b".
            var colon = credentials.IndexOf(':');
            if (colon < 0)
                return null;

            var user = credentials.Substring(0, colon);
            lock (_sync)
                return _users.TryGetValue(user, out var password) && password == credentials.Substring(colon + 1) ? user : null;
        }
    }
}
