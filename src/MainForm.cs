/*
 * Builds the launcher's main window: a red top bar holds navigation, the account button and a
 * status line, and below it a body panel is cleared and refilled for the store, library, news and
 * single-game pages. When the window is first shown, the catalog is fetched on a worker thread.
 * After that the launcher may replace its own executable, and it starts quiet updates of installed
 * games one at a time. A game page's main button installs, updates, stops, plays or opens the
 * browser game, depending on the installer's current job and the local library. Each job's Changed
 * events are marshalled back to the UI thread to repaint that page and chain the next update,
 * while Discord presence follows what is being played.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using static DorleLia.Json;

namespace DorleLia
{
    /// <summary>
    /// Single window whose body panel is swapped between pages; the page and open fields record
    /// which page is showing so that late callbacks can tell whether their page is still there.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// baseUrl is the catalog address up to and including its last slash, so "a/b/catalog.json"
        /// gives "a/b/", and it is handed to Installer.Start for each job.
        /// </summary>
        private readonly string catalogUrl, baseUrl;
        /// <summary>
        /// Stays null until LoadCatalog finishes, which is why handlers reach it through cat?.
        /// </summary>
        private Catalog cat;
        private Btn navStore, navLib, navNews, navDiscord, acct;
        private readonly Panel top = new Panel(), body = new Panel();
        private readonly Label status = new Label();
        /// <summary>
        /// The last list page ("store" or "library"); the Back link and the end of LoadCatalog
        /// return to it, and ShowNews also sets it to "news".
        /// </summary>
        private string page = "store";
        /// <summary>
        /// The game whose detail page is showing, or null; cover callbacks and Refresh compare
        /// against it so they never write into a page the user has left.
        /// </summary>
        private CatalogGame open;
        /// <summary>
        /// A game to launch once its running update job ends without failing.
        /// </summary>
        private CatalogGame playAfter;
        /// <summary>
        /// These four controls are recreated by every ShowGame call and read by Refresh and the job
        /// handlers.
        /// </summary>
        private Label gStatus;
        private ProgressBar gBar;
        private Btn gMain;
        private FlowLayoutPanel gSmall;
        private readonly DiscordPresence rpc = new DiscordPresence();
        /// <summary>
        /// Tri-state shared by all windows: null means the embedded web window has not been tried
        /// yet, otherwise it records whether it worked; one exception in PlayWeb sets it to false
        /// for the rest of the process.
        /// </summary>
        private static bool? webOk;

        public MainForm(string catalog)
        {
            catalogUrl = catalog;
            // If the catalog string has no slash, LastIndexOf returns -1 and baseUrl becomes
            // empty.
            baseUrl = catalog.Substring(0, catalog.LastIndexOf('/') + 1);
            Text = "DorleLia";
            BackColor = T.Bg; ForeColor = T.Text; Font = T.F(10);
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1280, 800); MinimumSize = new Size(980, 640);
            DoubleBuffered = true;
            // If the icon cannot be extracted, the default form icon is kept.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            top.Dock = DockStyle.Top; top.Height = 64; top.BackColor = T.Red;
            var logo = new PictureBox { Image = App.Res("logo.png"), SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(44, 44),
                Location = new Point(14, 10), BackColor = Color.Transparent };
            var brand = new Label { Text = "DORLELIA", Font = T.F(17, FontStyle.Bold | FontStyle.Italic), ForeColor = Color.White,
                AutoSize = true, Location = new Point(62, 15), BackColor = Color.Transparent };
            // Nav buttons sit 110 px apart starting at x = 250; Discord is made 110 wide after
            // creation.
            navStore = NavBtn("STORE", 250, () => Show("store"));
            navLib = NavBtn("LIBRARY", 360, () => Show("library"));
            navNews = NavBtn("NEWS", 470, () => ShowNews());
            // Uses the catalog's Discord link when one is set; before the catalog loads, or when
            // it has none, the built-in invite is opened, and launch errors are ignored.
            navDiscord = NavBtn("DISCORD", 580, () => { try { Process.Start(string.IsNullOrEmpty(cat?.discord) ? "https://discord.gg/INVITE_CODE" : cat.discord); } catch { } });
            navDiscord.Width = 110; navDiscord.BackColor = Color.FromArgb(88, 101, 242);
            navDiscord.FlatAppearance.MouseOverBackColor = Color.FromArgb(71, 82, 196);
            status.AutoSize = false; status.TextAlign = ContentAlignment.MiddleRight;
            status.ForeColor = Color.White; status.Font = T.F(9.5f, FontStyle.Bold);
            status.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // This Left is replaced by LayoutTopBar, which runs right below and again on every
            // resize of the top bar.
            status.Size = new Size(420, 64); status.Location = new Point(top.Width - 440, 0);
            status.BackColor = Color.Transparent;
            acct = new Btn("LOG IN") { Size = new Size(150, 36), BackColor = Color.White, ForeColor = T.Red,
                Anchor = AnchorStyles.Top | AnchorStyles.Right };
            acct.FlatAppearance.BorderSize = 0;
            acct.FlatAppearance.MouseOverBackColor = Color.FromArgb(255, 225, 227);
            acct.Click += (s, e) => AccountClick();
            top.Controls.AddRange(new Control[] { logo, brand, navStore, navLib, navNews, navDiscord, status, acct });
            top.Resize += (s, e) => LayoutTopBar();
            LayoutTopBar();
            // The saved account is loaded before the first paint so the button already shows the
            // stored name, and Idle sets the starting presence.
            Account.Load(); ShowAcct(); Idle();
            // check the stored token against the site once
            Task.Run(() => Account.Check()).ContinueWith(t => BeginInvoke(new Action(ShowAcct)));
            body.Dock = DockStyle.Fill; body.BackColor = T.Bg;
            // Docked controls are laid out from the last added to the first, so top (added last)
            // claims its 64 px first and body fills what remains.
            Controls.Add(body); Controls.Add(top);
            // Loading waits until the window is visible, so the user sees the "Loading" message
            // instead of a blank delay.
            Shown += async (s, e) => await LoadCatalog();
        }

        /// <summary>
        /// A signed-in name is shown upper-cased with a drop-down marker; otherwise the button
        /// reads LOG IN.
        /// </summary>
        private void ShowAcct() { acct.Text = Account.Name != null ? Account.Name.ToUpperInvariant() + "  ▾" : "LOG IN"; }

        private void AccountClick()
        {
            // Logged out opens the log-in dialog; logged in opens a small menu right under the
            // button.
            if (Account.Name == null) { LogInBox(); return; }
            var m = new ContextMenuStrip();
            m.Items.Add("My profile", null, (s, e) => Process.Start("https://dorlelia.example/profile"));
            m.Items.Add("Log out", null, (s, e) => { Account.LogOut(); ShowAcct(); });
            m.Show(acct, new Point(0, acct.Height));
        }

        /// <summary>shows the DorleLia log-in box (same account as the website). Returns true if signed in.</summary>
        private bool LogInBox()
        {
            // The dialog and its controls are disposed by the using block after ShowDialog
            // returns.
            using (var f = new Form())
            {
                f.Text = "Log in to DorleLia"; f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false; f.MinimizeBox = false; f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(400, 290); f.BackColor = T.Bg; f.ForeColor = Color.White;
                f.Font = T.F(10); f.ShowInTaskbar = false;
                var lab = new Label { Text = "Log in with your DorleLia account", Font = T.F(13, FontStyle.Bold), Location = new Point(24, 18), AutoSize = true };
                var lu = new Label { Text = "Username or email", Location = new Point(24, 60), AutoSize = true, ForeColor = T.Muted };
                var u = new TextBox { Location = new Point(24, 82), Width = 352, BackColor = T.Panel, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
                var lp = new Label { Text = "Password", Location = new Point(24, 116), AutoSize = true, ForeColor = T.Muted };
                var pw = new TextBox { Location = new Point(24, 138), Width = 352, UseSystemPasswordChar = true, BackColor = T.Panel, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
                var err = new Label { Location = new Point(24, 170), Size = new Size(352, 36), ForeColor = Color.FromArgb(255, 120, 128) };
                var go = new Btn("LOG IN", true) { Location = new Point(24, 208), Width = 160, Height = 42 };
                var no = new LinkLabel { Text = "No account? Make one free", Location = new Point(200, 222), AutoSize = true, LinkColor = Color.FromArgb(255, 180, 186) };
                no.LinkClicked += (s, e) => Process.Start("https://dorlelia.example/forum");
                // Account.LogIn runs off the UI thread; a null result means success and closes the
                // dialog with OK, and any other string is shown as the error; the button stays
                // disabled while the request runs so it cannot be sent twice.
                go.Click += async (s, e) =>
                {
                    go.Enabled = false; err.Text = "Logging in...";
                    // The login is trimmed, but the password is passed exactly as typed.
                    string login = u.Text.Trim(), p = pw.Text;
                    var r = await Task.Run(() => Account.LogIn(login, p));
                    if (r == null) { f.DialogResult = DialogResult.OK; f.Close(); }
                    else { err.Text = r; go.Enabled = true; }
                };
                // Enter in either text box clicks the log-in button.
                f.AcceptButton = go;
                f.Controls.AddRange(new Control[] { lab, lu, u, lp, pw, err, go, no });
                // Only the successful click handler sets OK, so closing the dialog any other way
                // returns false.
                var ok = f.ShowDialog(this) == DialogResult.OK;
                // The account button is refreshed whether or not the log-in succeeded.
                ShowAcct();
                return ok;
            }
        }

        /// <summary>
        /// Returns true at once when already signed in; otherwise the result depends on the dialog.
        /// </summary>
        private bool NeedLogin() { return Account.Name != null || LogInBox(); }

        private Btn NavBtn(string text, int x, Action go)
        {
            var b = new Btn(text) { Location = new Point(x, 14), Size = new Size(100, 36), BackColor = T.Red,
                Font = T.F(10.5f, FontStyle.Bold), FlatAppearance = { BorderSize = 0, MouseOverBackColor = T.RedDark } };
            b.Click += (s, e) => go();
            return b;
        }

        /// <summary>
        /// Loads the catalog and builds the first page; on failure it puts together an offline
        /// catalog from installed games, leaves the message on screen and skips the self-update and
        /// quiet updates.
        /// </summary>
        private async Task LoadCatalog()
        {
            Msg("Loading the store...");
            try
            {
                // Both the download and the parse run on a worker thread, so an error from either
                // lands in the catch below.
                cat = await Task.Run(() => Ser.Deserialize<Catalog>(Net.GetText(catalogUrl)));
            }
            catch (Exception e)
            {
                Msg("Can't reach dorlelia.example right now.\n" + e.Message + "\n\nInstalled games still work - open Library.", lib: true);
                cat = new Catalog();
                // the Library still lists what is installed, titled from each install's own manifest
                foreach (var i in Lib.Games)
                {
                    string title = null;
                    // A missing or unreadable manifest leaves title null, and the game id is used
                    // as its title.
                    try { title = Manifest.Parse(File.ReadAllText(Path.Combine(i.Value.dir, ".dorlelia", "manifest.json"))).title; } catch { }
                    // Typed "download" so the Library lists it with install controls; with no
                    // version, Outdated is false and no quiet update starts.
                    cat.games.Add(new CatalogGame { id = i.Key, title = title ?? i.Key, type = "download" });
                }
                return;
            }
            // page starts as "store", so the first successful load shows the store.
            Show(page);
            // keep the launcher itself current too
            if (!string.IsNullOrEmpty(cat.launcher) && Newer(cat.launcher, App.Version) && !string.IsNullOrEmpty(cat.launcherUrl))
                SelfUpdate();
            // Starts the first quiet update, if any installed game is behind.
            NextUpdate();
        }

        /// <summary>does this install need pulling to the newest version (only ones already installed)</summary>
        private bool Outdated(CatalogGame g)
        {
            // Any difference from the local version counts, older or newer; a game whose catalog
            // version is empty is never outdated.
            return g.type == "download" && Lib.Has(g.id) && !string.IsNullOrEmpty(g.version) && g.version != Installer.LocalVersion(g.id);
        }

        /// <summary>starts one quiet update at a time (every installed game is checked at launch)</summary>
        private void NextUpdate()
        {
            // Called after the catalog loads and after each successful job, so outdated installs
            // are pulled one after another in catalog order.
            if (cat == null) return;
            if (Installer.Current != null && !Installer.Current.Done) return; // one at a time
            // Outdated is passed as the predicate, so the first installed download game with a
            // differing version is picked.
            var g = cat.games.FirstOrDefault(Outdated);
            if (g != null) StartJob(g, false);
        }

        private static bool Newer(string a, string b)
        {
            // Compares component by component, so "1.10" is newer than "1.9"; a string that
            // Version cannot parse returns false and no update happens.
            try { return new Version(a) > new Version(b); } catch { return false; }
        }

        /// <summary>
        /// Downloads the new launcher, checks it against the optional hash, writes it beside the
        /// running exe as ".new", then renames the running exe to ".old" and moves ".new" into its
        /// place.
        /// </summary>
        private async Task SelfUpdate()
        {
            try
            {
                status.Text = "Updating DorleLia to " + cat.launcher + "...";
                string me = Application.ExecutablePath;
                string fresh = me + ".new", old = me + ".old";
                var bytes = await Task.Run(() => Net.Get(cat.launcherUrl, default(System.Threading.CancellationToken)));
                // With no hash in the catalog, the check is skipped; the expected hash is
                // lower-cased before comparison.
                if (!string.IsNullOrEmpty(cat.launcherSha) && Chunks.Sha(bytes, bytes.Length) != cat.launcherSha.ToLowerInvariant())
                    throw new IOException("update failed its check");
                File.WriteAllBytes(fresh, bytes);
                // A leftover ".old" from an earlier update is removed first so the rename does not
                // hit an existing file.
                if (File.Exists(old)) File.Delete(old);
                File.Move(me, old); File.Move(fresh, me);
                // The new exe is started and this one exits only when no download is running;
                // otherwise the swap takes effect on the next start.
                if (Installer.Current == null || Installer.Current.Done)
                {
                    Process.Start(me); Application.Exit();
                }
                else status.Text = "DorleLia " + cat.launcher + " is ready - it starts next time you open DorleLia";
            }
            catch (Exception e) { status.Text = "Couldn't update DorleLia (" + e.Message + ")"; }
        }

        /// <summary>
        /// Replaces the body with a single centred message, used for the loading and error states.
        /// </summary>
        private void Msg(string text, bool lib = false)
        {
            Clear(body);
            var l = new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
                Font = T.F(13), ForeColor = T.Muted };
            body.Controls.Add(l);
        }

        /// p = store | library
        private void Show(string p)
        {
            // Clearing open makes pending cover callbacks and job repaints for the previous game
            // do nothing.
            page = p; open = null;
            Clear(body);
            navStore.BackColor = p == "store" ? T.RedDark : T.Red;
            navLib.BackColor = p == "library" ? T.RedDark : T.Red;
            navNews.BackColor = T.Red;
            // Store shows every catalog game and Library only those installed locally; with no
            // catalog the list is empty.
            var games = (cat?.games ?? new System.Collections.Generic.List<CatalogGame>()).Where(g => p == "store" || Lib.Has(g.id)).ToList();
            var head = new Label { Text = p == "store" ? "Store" : "Library", Font = T.F(22, FontStyle.Bold), ForeColor = Color.White,
                Dock = DockStyle.Top, Height = 58, Padding = new Padding(26, 14, 0, 0) };
            var sub = new Label { Text = p == "store" ? "Every DorleLia game - free. Download games to play on PC, or play in your browser." :
                    (games.Count == 0 ? "No games installed yet - get one from the Store." : "Your installed games"),
                Font = T.F(10.5f), ForeColor = T.Muted, Dock = DockStyle.Top, Height = 30, Padding = new Padding(28, 0, 0, 0) };
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(18, 6, 18, 18), BackColor = T.Bg };
            // Download games come before browser games; OrderBy is stable, so catalog order is
            // kept within each group.
            foreach (var g in games.OrderBy(x => x.type == "download" ? 0 : 1))
            {
                var tile = new Tile(g);
                tile.Click += (s, e) => ShowGame(g);
                flow.Controls.Add(tile);
            }
            // Added in reverse order of appearance: head, docked last, ends up at the very top,
            // sub below it, and the fill panel takes the rest.
            body.Controls.Add(flow);
            body.Controls.Add(sub);
            body.Controls.Add(head);
        }

        /// takes out and disposes what a panel holds, so a page left behind doesn't keep its windows
        private static void Clear(Control panel)
        {
            // Copied to an array first, because disposing a control removes it from the collection
            // being walked.
            var old = panel.Controls.Cast<Control>().ToArray();
            panel.Controls.Clear();
            foreach (var c in old) c.Dispose();
        }

        private void ShowNews()
        {
            page = "news"; open = null;
            Clear(body);
            navStore.BackColor = T.Red; navLib.BackColor = T.Red; navNews.BackColor = T.RedDark;
            var head = new Label { Text = "Update board", Font = T.F(22, FontStyle.Bold), ForeColor = Color.White,
                Dock = DockStyle.Top, Height = 58, Padding = new Padding(26, 14, 0, 0) };
            var sub = new Label { Text = "Game updates and DorleLia news", Font = T.F(10.5f), ForeColor = T.Muted,
                Dock = DockStyle.Top, Height = 30, Padding = new Padding(28, 0, 0, 0) };
            var box = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, Padding = new Padding(26, 6, 26, 26), BackColor = T.Bg };
            var items = cat?.news ?? new System.Collections.Generic.List<NewsItem>();
            if (items.Count == 0) box.Controls.Add(new Label { Text = "No news right now.", ForeColor = T.Muted, AutoSize = true });
            foreach (var n in items)
            {
                // Each row is at least 600 px wide, otherwise the body width less 90; the width is
                // fixed when the page is built and does not follow later resizes.
                var row = new Panel { Width = Math.Max(600, body.Width - 90), BackColor = T.Panel, Padding = new Padding(18, 12, 18, 14), Margin = new Padding(0, 0, 0, 12) };
                var date = new Label { Text = (n.d ?? "").ToUpperInvariant(), Font = T.F(8.5f, FontStyle.Bold), ForeColor = Color.FromArgb(255, 140, 148), AutoSize = true, Location = new Point(18, 12) };
                // A MaximumSize height of 0 lets the auto-sized label wrap at the row width and
                // grow downward.
                var title = new Label { Text = n.t, Font = T.F(13, FontStyle.Bold), ForeColor = Color.White, AutoSize = true, Location = new Point(18, 30), MaximumSize = new Size(row.Width - 36, 0) };
                var text = new Label { Text = n.x, Font = T.F(10), ForeColor = Color.FromArgb(215, 215, 222), AutoSize = true, MaximumSize = new Size(row.Width - 36, 0) };
                row.Controls.AddRange(new Control[] { date, title, text });
                // Placed after the labels are in the row so the title's wrapped height is known;
                // the row height then follows the body text plus 14 px.
                text.Location = new Point(18, title.Bottom + 6);
                row.Height = text.Bottom + 14;
                // Added last, so it docks against the left edge without moving the absolutely
                // placed labels.
                var stripe = new Panel { BackColor = T.Red, Width = 4, Dock = DockStyle.Left };
                row.Controls.Add(stripe);
                box.Controls.Add(row);
            }
            body.Controls.Add(box);
            body.Controls.Add(sub);
            body.Controls.Add(head);
        }

        private void ShowGame(CatalogGame g)
        {
            open = g;
            Clear(body);
            var art = new PictureBox { Dock = DockStyle.Top, Height = 260, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black };
            // The wide art image falls back to the cover; the callback is ignored if another page
            // has been opened since.
            Covers.Get(string.IsNullOrEmpty(g.art) ? g.cover : g.art, i => { if (open == g) { art.SizeMode = PictureBoxSizeMode.StretchImage; art.Image = Crop(i, art.Width, art.Height); } });
            var pane = new Panel { Dock = DockStyle.Fill, BackColor = T.Bg, Padding = new Padding(30, 18, 30, 18), AutoScroll = true };
            var cover = new PictureBox { Size = new Size(220, 253), Location = new Point(30, 20), SizeMode = PictureBoxSizeMode.StretchImage, BackColor = T.Panel };
            Covers.Get(g.cover, i => { if (open == g) cover.Image = i; });
            var back = new LinkLabel { Text = "< Back", LinkColor = T.Muted, ActiveLinkColor = Color.White,
                Location = new Point(280, 18), AutoSize = true, Font = T.F(10, FontStyle.Bold) };
            // Back returns to whichever list page was last shown.
            back.LinkClicked += (s, e) => Show(page);
            var title = new Label { Text = g.title, Font = T.F(26, FontStyle.Bold), ForeColor = Color.White,
                Location = new Point(276, 40), AutoSize = true };
            var plat = new Label { Text = (g.platforms ?? (g.type == "download" ? "PC" : "WEB BROWSER")) +
                    (string.IsNullOrEmpty(g.rating) ? "" : "   ·   Rated " + g.rating) + "   ·   FREE",
                Font = T.F(9.5f, FontStyle.Bold), ForeColor = Color.FromArgb(255, 180, 186), Location = new Point(280, 92), AutoSize = true };
            var tag = new Label { Text = string.IsNullOrEmpty(g.about) ? g.tagline : g.about, Font = T.F(11), ForeColor = Color.FromArgb(225, 225, 232),
                Location = new Point(280, 120), Size = new Size(640, 70) };
            gMain = new Btn("", true) { Location = new Point(280, 196) };
            gSmall = new FlowLayoutPanel { Location = new Point(512, 202), Size = new Size(560, 40), BackColor = T.Bg, WrapContents = false };
            gBar = new ProgressBar { Location = new Point(280, 256), Size = new Size(620, 10), Visible = false };
            gStatus = new Label { Location = new Point(280, 270), Size = new Size(700, 24), ForeColor = T.Muted, Font = T.F(10) };
            pane.Controls.AddRange(new Control[] { cover, back, title, plat, tag, gMain, gSmall, gBar, gStatus });
            body.Controls.Add(pane);
            body.Controls.Add(art);
            // The handler captures g, so it always acts on the game this page was built for.
            gMain.Click += (s, e) => MainAction(g);
            // Refresh fills in the button text and status for the game's current state.
            Refresh(g);
        }

        /// fills a wide image to w x h, crops to fit and fades the bottom into the page
        private static Image Crop(Image i, int w, int h)
        {
            // A zero or negative size, for example before layout, returns the source image
            // unchanged.
            if (w <= 0 || h <= 0) return i;
            var bmp = new Bitmap(w, h);
            using (var gr = Graphics.FromImage(bmp))
            {
                gr.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // Uses the larger scale so the image covers the whole box: a 1920x1080 image in
                // 800x260 scales by 0.4167 to 800x450 and is drawn at y = -95, which trims the top
                // and bottom.
                float s = Math.Max(w / (float)i.Width, h / (float)i.Height);
                float dw = i.Width * s, dh = i.Height * s;
                gr.DrawImage(i, (w - dw) / 2, (h - dh) / 2, dw, dh);
                // The gradient runs downward from transparent at mid-height to the page colour at
                // the bottom, so the lower half blends into the page.
                using (var fade = new LinearGradientBrush(new Rectangle(0, h / 2, w, h / 2 + 1),
                    Color.FromArgb(0, T.Bg), T.Bg, 90f))
                    gr.FillRectangle(fade, 0, h / 2, w, h / 2 + 1);
            }
            return bmp;
        }

        /// <summary>
        /// Sets the page's buttons in a fixed order of cases: browser game, a running job for this
        /// game, not installed, installed.
        /// </summary>
        private void Refresh(CatalogGame g)
        {
            if (open != g || gMain == null) return; // screen changed or still loading
            Clear(gSmall);
            // Only an unfinished job for this very game counts; another game's job falls through
            // to the other cases.
            var job = Installer.Current != null && Installer.Current.GameId == g.id && !Installer.Current.Done ? Installer.Current : null;
            if (g.type != "download")
            {
                gMain.Text = "PLAY IN BROWSER"; gMain.Enabled = true;
                gStatus.Text = "Opens in your web browser - nothing to install.";
                gBar.Visible = false; return;
            }
            if (job != null)
            {
                gMain.Text = "STOP"; gMain.Enabled = true;
                gBar.Visible = true;
                gBar.Maximum = 1000;
                // Progress from 0 to 1 is scaled to 0–1000 and clamped, so 0.4567 shows as 456.
                gBar.Value = Math.Max(0, Math.Min(1000, (int)(job.Progress * 1000)));
                gStatus.Text = job.Text;
                return;
            }
            gBar.Visible = false;
            if (!Lib.Has(g.id))
            {
                // INSTALL is disabled while any other job is running, matching StartJob's
                // one-at-a-time rule.
                gMain.Text = "INSTALL"; gMain.Enabled = Installer.Current == null || Installer.Current.Done;
                // size is divided by 1024 and shown in GB, so 3584 reads "3.5 GB"; zero or less
                // shows nothing.
                gStatus.Text = g.size > 0 ? $"Download size about {g.size / 1024.0:0.0} GB · installs to {Path.Combine(Lib.GamesDir, g.id)}" : "";
            }
            else
            {
                gMain.Text = Outdated(g) ? "UPDATE + PLAY" : "PLAY"; gMain.Enabled = true;
                gStatus.Text = "Installed · version " + Installer.LocalVersion(g.id) + (Outdated(g) ? "  ·  update " + g.version + " is ready" : "");
                // Both go through StartJob; the second passes verify = true to recheck the
                // installed files.
                Small("Check for update", () => StartJob(g, false));
                Small("Verify files", () => StartJob(g, true));
                Small("Open folder", () => Process.Start("explorer.exe", "\"" + Lib.Games[g.id].dir + "\""));
                Small("Uninstall", () =>
                {
                    if (MessageBox.Show(this, "Uninstall " + g.title + "? You can install it again any time.", "DorleLia",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    Installer.Uninstall(g.id);
                    // Repaints the page so it falls back to the INSTALL state.
                    Refresh(g);
                });
            }
        }

        private void Small(string text, Action a)
        {
            // Extra action buttons for the installed case, placed in gSmall, which Refresh clears
            // first.
            var b = new Btn(text) { Width = 132 };
            b.Click += (s, e) => a();
            gSmall.Controls.Add(b);
        }

        private void MainAction(CatalogGame g)
        {
            // Every path below, including browser play, goes through the log-in check first.
            if (!NeedLogin()) return; // games ask you to log in before downloading or playing
            if (g.type != "download") { PlayWeb(g); return; }
            var job = Installer.Current;
            // Clicking the main button while this game's job runs cancels it; the job's own
            // Changed event then repaints the page.
            if (job != null && !job.Done && job.GameId == g.id) { job.Cancel.Cancel(); return; }
            // Not installed starts an install; outdated starts an update and marks the game to
            // play once it finishes; otherwise it plays straight away.
            if (!Lib.Has(g.id)) StartJob(g, false);
            else if (Outdated(g)) { StartJob(g, false); if (Installer.Current.GameId == g.id) playAfter = g; } // pull the newest version, then play it
            else Play(g);
        }

        /// <summary>
        /// Starts an install, update or verify, refusing while another job is unfinished, and hooks
        /// the job's progress events to the UI.
        /// </summary>
        private void StartJob(CatalogGame g, bool verify)
        {
            if (Installer.Current != null && !Installer.Current.Done)
            {
                MessageBox.Show(this, "Another download is running - wait for it to finish.", "DorleLia"); return;
            }
            // Installer.Current then points at this new job, which Refresh, MainAction and
            // NextUpdate all read.
            var job = Installer.Start(g, baseUrl, verify);
            job.Changed += () =>
            {
                try
                {
                    // Changed can fire on a worker thread, so the handling is posted to the UI
                    // thread; the catch drops events that arrive when posting fails, for example
                    // once the window is gone.
                    BeginInvoke(new Action(() =>
                    {
                        // Read once: the job can end while this runs, and a half-seen end would start
                        // the quiet update again before the version below is set.
                        bool done = job.Done;
                        // The top-bar status mirrors the running job and is cleared when it ends.
                        status.Text = done ? "" : g.title + ": " + job.Text;
                        // The catalog read at start can name another version than the one just
                        // fetched; without this the quiet update would fetch it again forever.
                        if (done && !job.Failed) g.version = Installer.LocalVersion(g.id);
                        Refresh(g);
                        // Only g's own page shows how its job ended; none may be open yet.
                        if (open == g && done) gStatus.Text = job.Text;
                        if (done)
                        {
                            // A stopped or failed job neither plays nor starts again by itself.
                            if (playAfter == g) { playAfter = null; if (!job.Failed) Play(g); }
                            // Only a successful job chains into the next quiet update, so a
                            // stopped or failed one does not restart the cycle.
                            if (!job.Failed) NextUpdate();
                        }
                    }));
                }
                catch { }
            };
            // Repaints at once so the button turns into STOP before the first progress event
            // arrives.
            Refresh(g);
        }

        private void Play(CatalogGame g)
        {
            var exe = Installer.LocalExe(g.id);
            // A missing exe reports the problem on the page instead of trying to start it.
            if (exe == null || !File.Exists(exe)) { gStatus.Text = "Game files are missing - click Verify files to repair."; return; }
            try
            {
                // The game gets a ticket argument made for its id and starts in its own folder,
                // launched directly rather than through the shell.
                var psi = new ProcessStartInfo(exe, "--ds-ticket=" + Ticket.Make(g.id)) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false };
                var p = Process.Start(psi);
                gStatus.Text = "Starting " + g.title + "...";
                // Sets the playing presence and watches the process so presence goes back to idle
                // when it exits.
                Playing(g, p);
            }
            catch (Exception e) { gStatus.Text = "Couldn't start the game: " + e.Message; }
        }

        /// plays the game INSIDE the launcher (embedded web window); opens the site if that's not available
        private void PlayWeb(CatalogGame g)
        {
            // A browser game with no play address does nothing.
            if (string.IsNullOrEmpty(g.play)) return;
            try
            {
                // load the embedded window's pieces the first time - the store appears without waiting
                if (webOk == null) { Embedded.Loader(); webOk = GameWindow.Available(); }
                // When the embedded window works, the game opens inside the launcher and the
                // external paths below are skipped.
                if (webOk == true)
                {
                    var w = new GameWindow(g.title, g.play, Icon);
                    // Closing the embedded window resets the presence to idle.
                    w.FormClosed += (s, e) => Idle();
                    w.Show(); gStatus.Text = "Playing " + g.title; Playing(g, null); return;
                }
            }
            catch { webOk = false; }
            // Looks for msedge.exe under both Program Files folders, 32-bit first, and takes the
            // first that exists.
            var edge = new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) }
                .Select(d => Path.Combine(d, @"Microsoft\Edge\Application\msedge.exe")).FirstOrDefault(File.Exists);
            try
            {
                // normal web browsing - open the game page
                if (edge == null) { Process.Start(g.play); Playing(g, null); return; }
                // its own private Edge window
                var psi = new ProcessStartInfo(edge, "--app=\"" + g.play + "\" --user-data-dir=\"" + Path.Combine(Lib.Root, "web") + "\" --no-first-run --no-default-browser-check --start-maximized")
                { UseShellExecute = false };
                // Opens the game as an app window with a separate profile kept under the library
                // root's "web" folder, so it does not share the user's normal browser profile.
                var p = Process.Start(psi);
                gStatus.Text = "Opening " + g.title + "...";
                Playing(g, p);
            }
            catch (Exception e) { gStatus.Text = "Couldn't open the game: " + e.Message; }
        }

        private void Playing(CatalogGame g, Process p)
        {
            // Start is the current Unix time in seconds, which sets when the presence's elapsed
            // time begins.
            rpc.Set(new DiscordPresence.Activity { Details = "Playing " + g.title,
                State = g.type == "download" ? "on PC · DorleLia" : "on DorleLia", Start = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
            // With no process to watch (embedded window or default browser), presence is reset
            // only by other paths, such as the embedded window closing.
            if (p == null) return;
            // EnableRaisingEvents is needed for Exited to fire; the reset is posted to the UI
            // thread, and errors from either step are ignored.
            try { p.EnableRaisingEvents = true; p.Exited += (s, e) => { try { BeginInvoke(new Action(Idle)); } catch { } }; } catch { }
        }

        /// <summary>what you're doing on Discord when nothing's downloading or running</summary>
        private void Idle()
        {
            // The presence shown when the launcher starts and after a game ends.
            rpc.Set(new DiscordPresence.Activity { Details = "Browsing DorleLia", State = "dorlelia.example" });
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // With an unfinished job, closing needs a Yes; any other answer cancels the close and
            // keeps the download running.
            if (Installer.Current != null && !Installer.Current.Done &&
                MessageBox.Show(this, "A download is still running. Close DorleLia and stop it? (It picks up where it left off next time.)", "DorleLia", MessageBoxButtons.YesNo) != DialogResult.Yes)
            { e.Cancel = true; return; }
            // Cancels the current job, if there is one, before the presence connection is disposed
            // and the form closes.
            Installer.Current?.Cancel.Cancel();
            rpc.Dispose();
            base.OnFormClosing(e);
        }

        private void LayoutTopBar()
        {
            // The account button stays 170 px from the right edge, and the status line is moved to
            // sit to its left whenever the bar is resized.
            acct.Location = new Point(top.Width - 170, 14);
            status.Left = top.Width - 600;
        }
    }
}
