/*
 * Obtains and refreshes OpenID Connect tokens for one server and client id, keeping the latest
 * refresh and access tokens in memory. RefreshTokens builds an HttpClient for each call and
 * resolves the realm URL once by asking the server. It then tries the refresh-token grant and, if
 * that fails and login is allowed, opens AuthForm to get an authorization code and exchanges it.
 * Both grants go through PostRefresh, the only method that overwrites the stored tokens after a
 * response. Callers keep tokens between runs through GetTokens and SetTokens.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Windows.Forms;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;

namespace OAuth
{
    public class OAuthenticator
    { 
        private readonly ILog _log;
        private readonly string _server;
        private readonly string _clientId;
        
        private string _proxyServer;
        private string _authUrl;

        private string _refreshToken = "";
        private string _accessToken = "";

        public OAuthenticator(string server, string clientId, ILog logger = null)
        {
            _log = logger ?? new DefaultLog();
            _log.Info($"OAuthenticator(): server={server}, clientId={clientId}");

            _server = server;
            _clientId = clientId;

            // This sets the protocols for the whole process, not just this instance, each time an
            // instance is constructed.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                   | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        public void SetProxy(string proxyServer)
        {
            _proxyServer = proxyServer;
        }

        public void GetTokens(out string refreshToken, out string accessToken)
        {
            refreshToken = _refreshToken;
            accessToken = _accessToken;
        }

        public void SetTokens(string refreshToken, string accessToken)
        {
            _refreshToken = refreshToken;
            _accessToken = accessToken;
        }

        /// <summary>
        /// Returns true only when one of the grants produced tokens. canceled becomes true only
        /// when the login dialog closes without OK; any exception is logged and yields false with
        /// canceled left false.
        /// </summary>
        public bool RefreshTokens(bool loginIfNeeded, long ownerWindow, int width, int height, out bool canceled, bool winForms = false)
        {
            canceled = false;
            try
            {
                _log.Info($"RefreshTokens(): loginIfNeeded={loginIfNeeded}, ownerWindow={ownerWindow}, width={width}, height={height}");

                HttpClientHandler handler = new HttpClientHandler();
                // An empty proxy setting turns proxying off entirely rather than using a system
                // proxy.
                if (!String.IsNullOrEmpty(_proxyServer))
                {
                    handler.Proxy = new WebProxy(_proxyServer);
                    _log.Info($"RefreshTokens(): configuring proxy, proxyServer={_proxyServer}");
                }
                else
                {
                    handler.UseProxy = false;
                }
                using (HttpClient client = new HttpClient(handler))
                {
                    // The realm URL is fetched once per instance and then reused; a failure here
                    // throws into the outer catch.
                    if (string.IsNullOrEmpty(_authUrl))
                    {
                        _authUrl = GetAuthUrl(client);
                    }
                    // With no stored refresh token this posts an empty one; if the server rejects
                    // it, PostRefresh returns false and the login path runs.
                    bool refreshed = RefreshTokensUsingRefreshToken(client);
                    if (!refreshed && loginIfNeeded)
                    {
                        refreshed = RefreshTokensUsingAuthCode(client, ownerWindow, width, height, out canceled, winForms);
                    }
                    return refreshed;
                }
            }
            catch (Exception e)
            {
                _log.Error($"RefreshTokens(): Exception occured, message={e.Message}");
            }
            return false;
        }

        private string GetAuthUrl(HttpClient client)
        {
            _log.Info("GetAuthUrl()");

            // Blocks on Result; a non-success status throws.
            HttpResponseMessage response = client.GetAsync(string.Format("{0}/auth/oidc/authorise", _server)).Result;

            response.EnsureSuccessStatusCode();

            dynamic settings = JsonConvert.DeserializeObject(response.Content.ReadAsStringAsync().Result);
            // The JSON's auth-server-url and realm combine, for example A and R, into A/realms/R,
            // the base for the auth and token endpoints.
            var authServerUrl = settings.Value<string>("auth-server-url");
            var realm = settings.Value<string>("realm");
            string authUrl = String.Format("{0}/realms/{1}", authServerUrl, realm);
            _log.Info($"GetAuthServerUrl(): authUrl={authUrl}");

            return authUrl;
        }
        
        private bool RefreshTokensUsingRefreshToken(HttpClient client)
        {
            _log.Info($"RefreshTokensUsingRefreshToken()");

            var keyValues = new List<KeyValuePair<string, string>>();
            keyValues.Add(new KeyValuePair<string, string>("client_id", _clientId));
            keyValues.Add(new KeyValuePair<string, string>("grant_type", "refresh_token"));
            keyValues.Add(new KeyValuePair<string, string>("refresh_token", _refreshToken));

            return PostRefresh(client, keyValues);
        }

        private bool RefreshTokensUsingAuthCode(HttpClient client, long ownerWindow, int width, int height, out bool canceled, bool winForms = false)
        {
            _log.Info($"RefreshTokensUsingAuthCode(): ownerWindow={ownerWindow}, width={width}, height={height}");

            var keyValues = new List<KeyValuePair<string, string>>();
            keyValues.Add(new KeyValuePair<string, string>("client_id", _clientId));
            keyValues.Add(new KeyValuePair<string, string>("grant_type", "authorization_code"));
            // Must equal the redirect_uri that AuthForm sent to the auth endpoint, as the code
            // exchange requires.
            keyValues.Add(new KeyValuePair<string, string>("redirect_uri", "urn:ietf:wg:oauth:2.0:oob"));

            AuthForm authForm = new AuthForm(_server, _authUrl, _clientId, new IntPtr(ownerWindow), width, height);

            // ShowDialog blocks until AuthForm closes; only OK means a code was captured.
            if (authForm.ShowDialog() == DialogResult.OK)
            {
                _log.Info("RefreshTokensUsingAuthCode(): got authorization code (WinForms)");
                keyValues.Add(new KeyValuePair<string, string>("code", authForm.AuthorizationCode));
                canceled = false;
                return PostRefresh(client, keyValues);
            }
            canceled = true;
            return false;
        }

        /// <summary>
        /// Returns true only after the token endpoint answers with success and parseable JSON, and
        /// then both stored tokens are replaced. Non-JSON bodies and any other exception, including
        /// HTTP errors, are logged at Info level and return false.
        /// </summary>
        private bool PostRefresh(HttpClient client, List<KeyValuePair<string, string>> keyValues)
        {
            try
            {
                _log.Info("PostRefresh()");

                var formContent = new FormUrlEncodedContent(keyValues);
                HttpResponseMessage response = client.PostAsync(string.Format("{0}/protocol/openid-connect/token", _authUrl), formContent).Result;
                response.EnsureSuccessStatusCode();

                string responseContent = response.Content.ReadAsStringAsync().Result;
                try
                {
                    dynamic refreshTokens = JsonConvert.DeserializeObject(responseContent);
                    _refreshToken = refreshTokens.refresh_token;
                    _accessToken = refreshTokens.access_token;
                    return true;
                }
                catch (JsonReaderException e)
                {
                    _log.Info($"PostRefresh(): coudn't parse json, json = {responseContent}, message={e.Message}");
                }
            }
            catch (Exception e)
            {
                _log.Info($"PostRefresh(): Exception occured, message={e.Message}");
            }
            return false;
        }
    }
}
