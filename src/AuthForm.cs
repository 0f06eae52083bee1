/*
 * Runs an embedded-browser OpenID Connect login and captures the authorization code from the
 * out-of-band redirect. The constructor places the window, turns on a process-wide WinINet cookie
 * suppression that the Closed handler turns off, and opens the realm's auth endpoint. Each
 * navigation is checked for the redirect that carries a code, which ends the dialog with OK. The
 * window starts minimized, and a one-second timer started on Load restores and centres it.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Web;
using System.Drawing;
using OCL_UI;
using OCL_Logging;

namespace OAuth
{
    public class AuthForm : OdlForm
    {
        [DllImport("wininet.dll", EntryPoint = "InternetSetOption")]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption,
                                                     IntPtr lpBuffer, int dwBufferLength);
        private readonly string _authUrl;
        private readonly string _clientId;
        private Timer _timer;
        public string AuthorizationCode { get; private set; } = string.Empty;
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.WebBrowser authWebBrowser;
        
        public AuthForm(string server, string authUrl, string clientId, 
                        IntPtr owner, int width, int height)
        {
            _authUrl = authUrl;
            _clientId = clientId;

            InitializeComponent();

            Text = string.Format("{0} - {1}", Text, server);

            Width = width;
            Height = height;

            // FromHandle gives null for a handle that is not a form in this process, so such an
            // owner falls through to screen centring.
            if (owner != IntPtr.Zero && Form.FromHandle(owner) is Form ownerForm)
            {
                Owner = ownerForm;
                ShowIcon = Owner.ShowIcon;
                Icon = Owner.Icon;
                StartPosition = FormStartPosition.CenterParent;
            }
            else
            {
                ShowIcon = false;
                StartPosition = FormStartPosition.CenterScreen;
            }

            // The Closed handler undoes this, so the suppression lasts only while the form exists.
            SuppressUsingCookies(true);
            Closed += (s, e) =>
            {
                SuppressUsingCookies(false);
            };

            // redirect_uri is the percent-encoded out-of-band URN, which the token request later
            // repeats unencoded.
            authWebBrowser.Navigate(
                $"{_authUrl}/protocol/openid-connect/auth?client_id={_clientId}&response_type=code&redirect_uri=urn%3Aietf%3Awg%3Aoauth%3A2.0%3Aoob");

            _timer = new Timer();
            _timer.Interval = 1000;
            _timer.Tick += new EventHandler(Timer_Tick);
        }

        void Timer_Tick(object sender, EventArgs e)
        {
            // Only the first tick that finds the form minimized restores it and stops the timer.
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
                CenterToParent();
                _timer.Stop();
            }
        }

        private void AuthWebBrowser_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            NameValueCollection query = HttpUtility.ParseQueryString(e.Url.Query);
            var url = e.Url.ToString().ToLower();
            // Lower-casing both sides makes the check case-insensitive; a redirect to the auth URL
            // with an oauth/oob path and the query code=xyz stores xyz.
            if (url.Contains(_authUrl.ToLower()) && url.Contains("oauth/oob") && query.AllKeys.Contains("code"))
            {
                _timer.Stop();
                AuthorizationCode = query["code"];
                DialogResult = DialogResult.OK;
                Close();
            }
        }

         private static void SuppressUsingCookies(bool enabled)
         {
            int suppressCookiePersist = enabled ? 3 : 4;
            var optionPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(suppressCookiePersist));
            Marshal.StructureToPtr(suppressCookiePersist, optionPtr, true /* deleteOld */);

            // A zero handle sets the option for the whole process; the flag only chooses which of
            // two values is passed.
            InternetSetOption(IntPtr.Zero, 81 /* INTERNET_OPTION_SUPPRESS_BEHAVIOR */,
                              optionPtr, Marshal.SizeOf(suppressCookiePersist));
            Marshal.FreeCoTaskMem(optionPtr);
         }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.authWebBrowser = new System.Windows.Forms.WebBrowser();
            this.SuspendLayout();
            // 
            // authWebBrowser
            // 
            this.authWebBrowser.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right));
            this.authWebBrowser.Location = new System.Drawing.Point(0, 32);
            this.authWebBrowser.MinimumSize = new System.Drawing.Size(20, 20);
            this.authWebBrowser.Name = "authWebBrowser";
            this.authWebBrowser.Size = new System.Drawing.Size(584, 729);
            this.authWebBrowser.TabIndex = 0;
            this.authWebBrowser.Navigated += new WebBrowserNavigatedEventHandler(this.AuthWebBrowser_Navigated);
            // 
            // AuthForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(584, 761);
            this.Controls.Add(this.authWebBrowser);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AuthForm";
            this.ShowIcon = false;
            this.Sizable = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Authentication";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Load += new System.EventHandler(this.AuthForm_Load);
            this.ResumeLayout(false);
        }

        private void AuthForm_Load(object sender, EventArgs e)
        {
            _timer.Start();
        }
    }
}
