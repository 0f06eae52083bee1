// Stand-in for the two servers OAuthenticator talks to, neither of which can be had here: the program's
// application server, which tells where its sign-in server is, and that OpenID Connect sign-in server.
// It signs in one user for one client with no login form, so the example and the tests can run.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using OAuth;

namespace SignIn
{
    public class SignInServer : IDisposable
    {
        private const string Realm = "Desktop";
        private const string RedirectUri = "urn:ietf:wg:oauth:2.0:oob";
        private const string Endpoints = "/auth/realms/" + Realm + "/protocol/openid-connect/";
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _userName;
        private readonly string _userId;
        private readonly string _clientId;
        private readonly ConcurrentDictionary<string, bool> _refreshTokens = new ConcurrentDictionary<string, bool>();
        private readonly ConcurrentDictionary<string, bool> _codes = new ConcurrentDictionary<string, bool>();

        public string Url { get; }

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            var server = new SignInServer(port, args.Length > 1 ? args[1] : "alice",
                                          args.Length > 2 ? args[2] : "1001", args.Length > 3 ? args[3] : "desktop");
            Console.WriteLine($"Listening on {server.Url}");
            Console.WriteLine($"Refresh token for {server._userName} (client {server._clientId}): {server.IssueRefreshToken()}");
            Thread.Sleep(Timeout.Infinite);
        }

        public SignInServer(int port, string userName, string userId, string clientId)
        {
            _userName = userName;
            _userId = userId;
            _clientId = clientId;
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add($"http://+:{port}/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string IssueRefreshToken()
        {
            var refreshToken = NewSecret();
            _refreshTokens[refreshToken] = true;
            return refreshToken;
        }

        // An unsigned JWT holding the two claims that Token reads, under the names Token gives them.
        public static string AccessToken(string userName, string userId, DateTime expires)
        {
            var claims = new[] { new Claim(ClaimName("UserNameClaim"), userName), new Claim(ClaimName("UserIdClaim"), userId) };
            return new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(claims: claims, expires: expires));
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private static string ClaimName(string field)
        {
            return (string)typeof(Token).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        private static string NewSecret()
        {
            var bytes = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                using (var response = context.Response)
                {
                    Answer(context.Request, response);
                }
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            var site = $"http://{request.Headers["Host"]}";
            var path = request.Url.AbsolutePath;
            var query = request.QueryString;
            if (path == "/auth/oidc/authorise")
            {
                Send(response, 200, "application/json", JsonConvert.SerializeObject(
                    new Dictionary<string, string> { ["auth-server-url"] = $"{site}/auth", ["realm"] = Realm }));
            }
            else if (path == Endpoints + "auth" && query["client_id"] == _clientId
                     && query["response_type"] == "code" && query["redirect_uri"] == RedirectUri)
            {
                var code = NewSecret();
                _codes[code] = true;
                response.Redirect($"{site}{Endpoints}oauth/oob?code={code}");
            }
            else if (path == Endpoints + "oauth/oob")
            {
                Send(response, 200, "text/html", "<html><body>Signed in. This window closes by itself.</body></html>");
            }
            else if (path == Endpoints + "token" && request.HttpMethod == "POST")
            {
                var form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
                if (Grants(form["grant_type"], form["client_id"], form["refresh_token"], form["code"], form["redirect_uri"]))
                {
                    // The reply holds only access_token and refresh_token. OAuth 2.0 also requires
                    // token_type and real servers send expires_in, so client code that reads those
                    // fields finds nothing here.
                    Send(response, 200, "application/json", JsonConvert.SerializeObject(new
                    {
                        access_token = AccessToken(_userName, _userId, DateTime.UtcNow.AddMinutes(5)),
                        refresh_token = IssueRefreshToken()
                    }));
                }
                else
                {
                    Send(response, 400, "application/json", "{\"error\":\"invalid_grant\"}");
                }
            }
            else
            {
                // Any unknown path gets 400 invalid_request here, where a real server answers an
                // unknown path with 404.
                Send(response, 400, "application/json", "{\"error\":\"invalid_request\"}");
            }
        }

        private bool Grants(string grantType, string clientId, string refreshToken, string code, string redirectUri)
        {
            switch (grantType)
            {
                case "refresh_token":
                    return _refreshTokens.ContainsKey(refreshToken ?? "") && clientId == _clientId;
                case "authorization_code":
                    return _codes.TryRemove(code ?? "", out _) && clientId == _clientId && redirectUri == RedirectUri;
                default:
                    return false;
            }
        }

        private static void Send(HttpListenerResponse response, int status, string contentType, string body)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(body);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
