/*
 * Runs a loopback HTTP server that receives the browser callbacks of SAML or OIDC sign-in and
 * passes the result to the handler that registered last. A handler calls Listen with its callback,
 * puts the returned port into the link it sends to the UI through SendLink, and calls Release with
 * the same delegate when done. Only one callback is armed at a time, since registering for one
 * protocol clears the other, and Execute dispatches by path under the same lock. Callbacks run on
 * the thread pool, so the browser gets its page without waiting for token handling.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Client.Service;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Http.Server.Factory;
using Shared.Http.Server.Interfaces;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    public class ExternalAuthenticationHandler : IHttpExecutor
    {
        public const string SamlCallbackPath = "/saml";
        public const string OidcCallbackPath = "/oidc/callback";

        private const string DonePage = "<html><body>Sign-in finished. You can close this window.</body></html>";
        private const string FailedPage = "<html><body>Sign-in failed. You can close this window.</body></html>";

        /// <summary>
        /// Guards the server, port, callbacks and OIDC state, which Listen and Release change while
        /// Execute reads them on the server's request thread.
        /// </summary>
        private readonly object _lock = new object();
        private HttpServer _server;
        private int _port;
        private SamlTokenReceived _samlTokenReceived;
        private AuthCodeReceived _authCodeReceived;
        private string _oidcState;

        public StatusProvider StatusProvider { get; set; }

        /// <summary>
        /// Replaces any OIDC registration; a running server is reused, so retries keep the same
        /// port.
        /// </summary>
        internal int Listen(SamlTokenReceived samlTokenReceived)
        {
            lock (_lock)
            {
                _authCodeReceived = null;
                _oidcState = null;
                _samlTokenReceived = samlTokenReceived;
                return EnsureServer();
            }
        }

        internal int Listen(AuthCodeReceived authCodeReceived, string state)
        {
            lock (_lock)
            {
                _samlTokenReceived = null;
                _authCodeReceived = authCodeReceived;
                _oidcState = state;
                return EnsureServer();
            }
        }

        /// <summary>
        /// Nothing happens unless the delegate is the one currently registered, so a handler whose
        /// registration was already replaced by another cannot stop the server the newer one relies
        /// on.
        /// </summary>
        internal void Release(Delegate callback)
        {
            lock (_lock)
            {
                if (!Equals(callback, _samlTokenReceived) && !Equals(callback, _authCodeReceived))
                {
                    return;
                }

                _samlTokenReceived = null;
                _authCodeReceived = null;
                _oidcState = null;
                // The port is reset with the server, so the next Listen picks a new free port.
                _server?.Dispose();
                _server = null;
                _port = 0;
            }
        }

        internal void SendLink(string url, Guid? liveAppInstance)
        {
            // Failing here, before any waiting starts, gives the caller an error instead of a
            // sign-in nobody can complete.
            var actionCenter = StatusProvider?.ActionCenter;
            if (actionCenter == null)
            {
                Log.Warn("No UI is available to open the sign-in page.");
                throw new ErrorMessageException(DisplayMessages.SamlFailed);
            }

            Log.Info($"Sending sign-in link '{url}' to the UI.");
            actionCenter.SendSamlLink(url, liveAppInstance);
        }

        /// <summary>
        /// For "/oidc/callback?code=a&amp;state=b" the path is "/oidc/callback" and the parameters
        /// are code=a and state=b; for POST, form fields from the body overwrite query parameters
        /// of the same name.
        /// </summary>
        public HttpResponse Execute(HttpRequest request)
        {
            var uri = request.Path.Uri;
            var queryStart = uri.IndexOf('?');
            var path = queryStart < 0 ? uri : uri.Substring(0, queryStart);
            var parameters = ParseParameters(queryStart < 0 ? null : uri.Substring(queryStart + 1));
            if (request.Method == HttpMethod.Post)
            {
                foreach (var parameter in ParseParameters(request.Body))
                {
                    parameters[parameter.Key] = parameter.Value;
                }
            }

            Log.Debug($"Sign-in callback received on '{path}'.");
            lock (_lock)
            {
                // A callback path whose protocol is not currently armed falls through to 404.
                if (path == SamlCallbackPath && _samlTokenReceived != null)
                {
                    return HandleSaml(parameters);
                }

                if (path == OidcCallbackPath && _authCodeReceived != null)
                {
                    return HandleOidc(parameters);
                }
            }

            return CreateResponse(404, "Not Found", FailedPage);
        }

        private HttpResponse HandleSaml(Dictionary<string, string> parameters)
        {
            // The callback runs even when SAMLResponse is missing, so the waiting handler learns
            // the attempt ended; the browser then gets 400.
            parameters.TryGetValue("SAMLResponse", out var token);
            parameters.TryGetValue("username", out var username);
            // The delegate is copied while the lock is held, so the task calls the handler
            // registered at request time even if Release clears the field first.
            var callback = _samlTokenReceived;
            var contract = new SamlTokenContract { Token = token, Username = username };
            Task.Run(() => callback(contract));
            return string.IsNullOrEmpty(token)
                ? CreateResponse(400, "Bad Request", FailedPage)
                : CreateResponse(200, "OK", DonePage);
        }

        private HttpResponse HandleOidc(Dictionary<string, string> parameters)
        {
            parameters.TryGetValue("state", out var state);
            // The state must equal the one given to Listen; on a mismatch the callback is not run,
            // so a request from an earlier attempt cannot complete the current one.
            if (state != _oidcState)
            {
                Log.Warn("OIDC callback with an unexpected state ignored.");
                return CreateResponse(400, "Bad Request", FailedPage);
            }

            parameters.TryGetValue("code", out var code);
            // An error parameter wins over any code, and the handler receives null.
            if (parameters.TryGetValue("error", out var error))
            {
                Log.Warn($"OIDC sign-in failed: '{error}'.");
                code = null;
            }

            var callback = _authCodeReceived;
            Task.Run(() => callback(code));
            return string.IsNullOrEmpty(code)
                ? CreateResponse(400, "Bad Request", FailedPage)
                : CreateResponse(200, "OK", DonePage);
        }

        /// <summary>
        /// Called with the lock held; an existing server returns its stored port.
        /// </summary>
        private int EnsureServer()
        {
            if (_server != null)
            {
                return _port;
            }

            try
            {
                var port = FindFreePort();
                var server = HttpServerFactory.CreateServer(port, this, "ExternalAuthentication");
                server.Start();
                _server = server;
                _port = port;
                Log.Info($"Listening for sign-in callbacks on port {port}.");
                return port;
            }
            catch (Exception e) when (e is SocketException or System.IO.IOException)
            {
                // Socket and IO failures become the user-facing sign-in failure message; other
                // exceptions pass through unchanged.
                Log.Error($"Could not listen for sign-in callbacks: {e.Message}");
                throw new ErrorMessageException(DisplayMessages.SamlFailed);
            }
        }

        /// <summary>
        /// Binding port 0 on loopback lets the OS choose a free port, which is read and released
        /// for the HTTP server to bind next.
        /// </summary>
        private static int FindFreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Empty or null text yields an empty dictionary; a name without '=' gets an empty value
        /// and a repeated name keeps its last value, so "a=1&amp;b&amp;a=2" gives a="2" and b="".
        /// </summary>
        private static Dictionary<string, string> ParseParameters(string text)
        {
            var parameters = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(text))
            {
                return parameters;
            }

            foreach (var pair in text.Trim().Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var separator = pair.IndexOf('=');
                var name = separator < 0 ? pair : pair.Substring(0, separator);
                var value = separator < 0 ? string.Empty : pair.Substring(separator + 1);
                parameters[Decode(name)] = Decode(value);
            }

            return parameters;
        }

        /// <summary>
        /// '+' becomes a space before percent-decoding, so "%2B" still decodes to a literal '+'.
        /// </summary>
        private static string Decode(string value) => Uri.UnescapeDataString(value.Replace('+', ' '));

        private static HttpResponse CreateResponse(int code, string codeText, string body)
        {
            var headers = new HttpHeaderDictionary();
            headers.Add("Content-Type", "text/html; charset=utf-8");
            headers.Add("Connection", "close");
            return new HttpResponse(headers, new HttpResponseCode(code), codeText, body);
        }
    }
}
