using System;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DorleLia
{
    /// <summary>
    /// Runs a game's web build inside the launcher instead of in a browser, using WebView2.
    /// F11 toggles fullscreen, and links that would open a new window go to the default browser.
    /// </summary>
    public class GameWindow : Form
    {
        /// <summary>Whether this machine has a WebView2 runtime at all.</summary>
        public static bool Available()
        {
            // Any exception, for example no runtime installed, counts as unavailable.
            try { return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()); }
            catch { return false; }
        }

        /// <summary>
        /// Created by the first window's Load and reused by every later one. Its user data, cookies
        /// and localStorage included, lives under Lib.Root\web.
        /// </summary>
        static CoreWebView2Environment env;            // one environment shared by every game window
        readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.Black };
        readonly string url;

        public GameWindow(string title, string url, Icon icon)
        {
            this.url = url;
            Text = title + "  ·  DorleLia";
            Icon = icon;
            BackColor = Color.Black;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1400, 860);
            WindowState = FormWindowState.Maximized;   // maximised, not fullscreen: still a window with its own close button
            KeyPreview = true;                         // so F11 reaches the form

            Controls.Add(web);
            Load += async delegate
            {
                try
                {
                    if (env == null)
                        env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Lib.Root, "web"));
                    await web.EnsureCoreWebView2Async(env);
                    var c = web.CoreWebView2;

                    c.Settings.AreDevToolsEnabled = false;       // this is a game window, not a browser
                    c.Settings.IsStatusBarEnabled = false;       // otherwise hovering a link pops the URL over the game
                    c.Settings.AreBrowserAcceleratorKeysEnabled = true;
                    c.Settings.IsGeneralAutofillEnabled = false;
                    c.Settings.IsPasswordAutosaveEnabled = false;

                    // Anything that would normally open a new window gets handed to the real
                    // browser instead, so a game can never spawn a window we didn't mean it to have.
                    c.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e)
                    {
                        // Handled with no new window given means WebView2 opens nothing. Only
                        // absolute http and https links reach the browser; other schemes are
                        // dropped.
                        e.Handled = true;
                        Uri target;
                        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out target) && (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps))
                            try { Process.Start(e.Uri); } catch { }
                    };

                    // The page entering/leaving fullscreen takes the whole window with it, the way
                    // a real one would. F11 does the same through Full().
                    c.ContainsFullScreenElementChanged += delegate { Full(c.ContainsFullScreenElement); };

                    // Hand the signed-in account's token to pages on dorlelia.com through
                    // localStorage, or clear it there when nobody is signed in.
                    string acct = Account.Token == null ? "null" : Json.Ser.Serialize(Account.Token);
                    // Serializing the token makes it a quoted, escaped JS string. The regex takes
                    // dorlelia.com and its subdomains. The token is read once when the window
                    // loads, so signing in or out later doesn't change what this window's pages
                    // get.
                    await c.AddScriptToExecuteOnDocumentCreatedAsync(
                        "try{if(/(^|\\.)dorlelia\\.com$/.test(location.hostname)){var t=" + acct + ";if(t)localStorage.setItem('dsToken',t);else localStorage.removeItem('dsToken');}}catch(e){}");

                    web.Source = new Uri(url);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "This game couldn't open here: " + ex.Message, "DorleLia");
                    // Closes instead of leaving a blank window open.
                    Close();
                }
            };

            // F11 toggles fullscreen, caught on the form and on the web control itself.
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.F11) { Full(!full); e.Handled = true; } };
            web.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.F11) Full(!full); };
        }

        bool full;
        FormWindowState before;
        void Full(bool on)
        {
            // Setting the current state again does nothing, so the page's event and F11 can't undo
            // each other.
            if (on == full) return;
            full = on;
            if (on)
            {
                // Kept so leaving fullscreen returns to maximised or normal as before.
                before = WindowState;
                FormBorderStyle = FormBorderStyle.None;
                // Dropping to Normal first forces a fresh maximise without a border; setting
                // Maximized when already maximised would change nothing.
                WindowState = FormWindowState.Normal;
                WindowState = FormWindowState.Maximized;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                WindowState = before;
            }
        }
    }
}
