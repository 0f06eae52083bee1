/*
 * xUnit tests that run OAuthenticator against one SignInServer, which the StandIn fixture starts
 * on a free loopback port and shares across the class. They check a refresh with an issued token,
 * an unknown token and a silent server, a refresh through a proxy, and the sign-in dialog. The
 * dialog tests arm a Windows Forms timer before the blocking RefreshTokens call. The timer ticks
 * in the dialog's message loop, finds the open AuthForm, raises WebBrowser navigation by
 * reflection, and closes the form if it is still open.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using OAuth;
using SignIn;
using Xunit;

namespace Tests
{
    public class StandIn : IDisposable
    {
        /// <summary>
        /// The assertions rely on this user alice, id 1001 and client Desktop.
        /// </summary>
        public readonly SignInServer Server = new SignInServer(FreePort(), "alice", "1001", "Desktop");

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port, which is read back before the listener stops so
            // the caller can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Nothing listens on this freshly found port, so requests there fail.
        /// </summary>
        public static string UnansweringServer() => $"http://127.0.0.1:{FreePort()}";

        public void Dispose() => Server.Dispose();
    }

    public class OAuthenticatorTests : IClassFixture<StandIn>
    {
        private readonly SignInServer _server;

        public OAuthenticatorTests(StandIn standIn)
        {
            _server = standIn.Server;
        }

        [Fact]
        public void RefreshesOnlyWithAnIssuedTokenFromAnAnsweringServer()
        {
            var issued = _server.IssueRefreshToken();
            var authenticator = new OAuthenticator(_server.Url, "Desktop");
            authenticator.SetTokens(issued, "");
            // With false and zeros no dialog is asked for, and the token was issued, so the
            // refresh succeeds.
            Assert.True(authenticator.RefreshTokens(false, 0, 0, 0, out var canceled));
            Assert.False(canceled);
            authenticator.GetTokens(out var refreshToken, out var accessToken);
            // The server mints a new refresh token on every grant, so the stored one changes.
            Assert.NotEqual(issued, refreshToken);
            Assert.Equal("alice", Token.FromString(accessToken).GetUser());

            // A token the server never issued is refused with invalid_grant. The assertions below
            // require both tokens to stay as set and canceled to stay false.
            authenticator.SetTokens("unknown", "kept");
            Assert.False(authenticator.RefreshTokens(false, 0, 0, 0, out canceled));
            Assert.False(canceled);
            authenticator.GetTokens(out refreshToken, out accessToken);
            Assert.Equal(("unknown", "kept"), (refreshToken, accessToken));

            // A refresh against a server that never answers must return false rather than throw.
            Assert.False(new OAuthenticator(StandIn.UnansweringServer(), "desktop").RefreshTokens(false, 0, 0, 0, out _));
        }

        [Fact]
        public void RefreshesThroughTheProxy()
        {
            var authenticator = new OAuthenticator("http://oauth.invalid", "Desktop");
            authenticator.SetProxy(_server.Url);
            authenticator.SetTokens(_server.IssueRefreshToken(), "");
            Assert.True(authenticator.RefreshTokens(false, 0, 0, 0, out _));
        }

        [Fact]
        public void SignsInWhenTheBrowserLandsOnTheCode()
        {
            var authenticator = new OAuthenticator(_server.Url, "Desktop");
            var display = XOpenDisplay(null);
            var nativeOwner = XCreateSimpleWindow(display, XDefaultRootWindow(display), 0, 0, 100, 100, 0, 0, 0);
            // The timer is armed first because RefreshTokens blocks while the dialog is up. The
            // play fetches the sign-in page, follows the redirect to the oob page carrying the
            // code, and reports that page as navigated.
            PlayBrowser(form => Navigated(form, Landing(SignInPage(form))));
            Assert.True(authenticator.RefreshTokens(true, nativeOwner.ToInt64(), 600, 800, out var canceled));
            // The display is closed only after RefreshTokens returns, so the owner window lives
            // through the whole sign-in.
            XCloseDisplay(display);
            Assert.False(canceled);
            authenticator.GetTokens(out _, out var accessToken);
            Assert.Equal("1001", Token.FromString(accessToken).GetUserId());
        }

        [Fact]
        public void StaysOpenOnOtherPagesAndCancelsWhenClosed()
        {
            var stayedOpen = false;
            var authenticator = new OAuthenticator(_server.Url, "Desktop");
            PlayBrowser(form =>
            {
                Navigated(form, SignInPage(form));
                // This is checked inside the tick, after a navigation to the sign-in page itself,
                // which carries no code, and before PlayBrowser closes the form.
                stayedOpen = Application.OpenForms.OfType<AuthForm>().Contains(form) && form.DialogResult == DialogResult.None;
            });
            // PlayBrowser's Close, with DialogResult still None, ends the dialog, and the test
            // expects false with canceled true.
            Assert.False(authenticator.RefreshTokens(true, 0, 600, 800, out var canceled));
            Assert.True(canceled);
            Assert.True(stayedOpen);
        }

        // A window of this display that isn't Windows Forms', as a native program's is.
        [DllImport("libX11")]
        private static extern IntPtr XOpenDisplay(string name);

        [DllImport("libX11")]
        private static extern IntPtr XDefaultRootWindow(IntPtr display);

        [DllImport("libX11")]
        private static extern IntPtr XCreateSimpleWindow(IntPtr display, IntPtr parent, int x, int y, uint width, uint height,
                                                         uint borderWidth, ulong border, ulong background);

        [DllImport("libX11")]
        private static extern int XCloseDisplay(IntPtr display);

        // Plays the browser engine that Mono lacks once the dialog is open, then closes the dialog as a user would if still open.
        private static void PlayBrowser(Action<AuthForm> play)
        {
            // The timer polls every 100 ms until an AuthForm is open and stops before play, so
            // play runs once.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.OfType<AuthForm>().FirstOrDefault();
                if (form != null)
                {
                    timer.Stop();
                    play(form);
                    // If play led the form to set a DialogResult, the form is left to close
                    // itself.
                    if (form.DialogResult == DialogResult.None)
                    {
                        form.Close();
                    }
                }
            };
            timer.Start();
        }

        // The page the form asks its browser for, which Mono's engine-less WebBrowser doesn't keep.
        private static Uri SignInPage(AuthForm form)
        {
            // Private AuthForm fields are read by name, so renaming one makes GetField return null
            // and this throws at run time.
            string Field(string name) => (string)typeof(AuthForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            // This is the query the stub checks: client_id, response_type=code and the URL-encoded
            // oob redirect URI.
            return new Uri($"{Field("_authUrl")}/protocol/openid-connect/auth?client_id={Field("_clientId")}"
                           + "&response_type=code&redirect_uri=urn%3Aietf%3Awg%3Aoauth%3A2.0%3Aoob");
        }

        private static Uri Landing(Uri page)
        {
            using (var client = new HttpClient())
            {
                // HttpClient follows the 302 from the auth endpoint, so the final request URI is
                // the oob page with ?code=…, where a browser would land.
                return client.GetAsync(page).Result.RequestMessage.RequestUri;
            }
        }

        private static void Navigated(AuthForm form, Uri url)
        {
            // Invoking the protected OnNavigated raises Navigated as a browser engine would, and
            // Single() requires exactly one WebBrowser on the form.
            typeof(WebBrowser).GetMethod("OnNavigated", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form.Controls.OfType<WebBrowser>().Single(), new object[] { new WebBrowserNavigatedEventArgs(url) });
        }
    }
}
