/*
 * Hosts a web community site in a WebView2 control inside a dark Windows Forms window and keeps it
 * usable when the site can't be reached. Initialize opens a packaged shell zip, configures the
 * browser, injects a bridge script and probes the site. CheckConnection and SetOffline then flip
 * the shared offline flag. While it is set, HandleRequest serves GET requests from the zip and
 * answers everything else with 503. The page and the window exchange JSON web messages: Send
 * pushes commands to the page, and HandleMessage answers the page's requests, using Vault for
 * stored data. After the first successful update check, later checks are skipped; a found release
 * can be installed, which closes the window.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace GarreMex.Desktop
{
    internal sealed class WorkspaceWindow : Form
    {
        /// <summary>
        /// Set only after updates.Install completes, just before Close, so code holding this window
        /// can tell an update-driven close from a normal one.
        /// </summary>
        internal bool UpdateInstalled { get; private set; }
        /// <summary>
        /// Base address of the site. Every same-origin test in Trusted compares scheme, host and
        /// port against it, and relative routes such as lastRoute are resolved against it.
        /// </summary>
        private readonly Uri origin;
        /// <summary>
        /// Folder for per-user data: the WebView2 user data goes under "runtime" and the Vault
        /// under "offline".
        /// </summary>
        private readonly string root;
        private readonly bool local;
        /// <summary>
        /// When set, the window opens unmaximized, the initial navigation never goes to /qa, and no
        /// update lookup ever runs.
        /// </summary>
        private readonly bool smoke;
        private readonly Vault vault;
        private readonly WebView2 web = new WebView2();
        private readonly ToolStrip strip = new ToolStrip();
        private readonly ToolStripLabel status = new ToolStripLabel("Connecting…");
        private readonly ToolStripButton offlineButton = new ToolStripButton("Work offline");
        private readonly ToolStripButton prepareButton = new ToolStripButton("Prepare offline");
        private readonly ToolStripButton queueButton = new ToolStripButton("Saved offline");
        private readonly ToolStripButton updateButton = new ToolStripButton("Update available") { Alignment = ToolStripItemAlignment.Right, Visible = false };
        private readonly WindowsUpdates updates;
        /// <summary>
        /// Release returned by the last successful check; null means none was found and
        /// InstallUpdate does nothing.
        /// </summary>
        private WindowsUpdates.Release newer;
        /// <summary>
        /// Both checkingUpdate and installingUpdate guard their methods against re-entry across
        /// awaits. checkedUpdate is set only after a check returns, so a failed check can run again
        /// later.
        /// </summary>
        private bool checkedUpdate, checkingUpdate, installingUpdate;
        /// <summary>
        /// Fires every 25000 ms, i.e. every 25 seconds, to retry the connection probe while the app
        /// is offline without the user having chosen it.
        /// </summary>
        private readonly Timer retry = new Timer { Interval = 25000 };
        /// <summary>
        /// A redirect is not followed, and a 3xx status is not a success code, so a redirected
        /// probe counts as offline. Any probe taking over 4 seconds cancels with
        /// TaskCanceledException.
        /// </summary>
        private readonly HttpClient probe = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(4) };
        /// <summary>
        /// Raises the serializer limit to 26 * 1024 * 1024 = 27,262,976 characters so large stored
        /// values in web messages can be deserialized.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 26 * 1024 * 1024 };
        /// <summary>
        /// Opened once in Initialize and kept open for the window's life, because HandleRequest
        /// reads entries from it on every offline request. It is released in Dispose.
        /// </summary>
        private ZipArchive shell;
        /// <summary>
        /// forced means the user picked Work offline, which stops both the timer and
        /// CheckConnection from probing. probing prevents overlapping probes. initialized gates
        /// probing until the browser is set up. navigated records a first successful page load.
        /// restoringShell marks a reload already sent to recover from a failed navigation.
        /// </summary>
        private bool offline, forced, probing, initialized, navigated, restoringShell;
        /// <summary>
        /// Last in-site /community address seen by OnNavigationStarting, including query and
        /// fragment. It is the start page and the page reloaded after going offline.
        /// </summary>
        private string lastRoute = "/community/#/login";
        private bool fullScreen;
        /// <summary>
        /// Window placement saved on entering full screen and put back on leaving it.
        /// </summary>
        private Rectangle windowedBounds;
        private FormWindowState windowedState;

        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

        /// <summary>
        /// Applies title-bar attributes once the native handle exists. If setting attribute 20
        /// returns a nonzero HRESULT, the same value is sent with attribute 19 instead. Attribute
        /// 35 is always set to 0, whatever the earlier calls returned.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            int darkMode = 1, blackCaption = 0;
            if (DwmSetWindowAttribute(Handle, 20, ref darkMode, sizeof(int)) != 0)
                DwmSetWindowAttribute(Handle, 19, ref darkMode, sizeof(int));
            DwmSetWindowAttribute(Handle, 35, ref blackCaption, sizeof(int));
        }

        /// <summary>
        /// Makes the toolbar background black and gives hovered and pressed buttons a single flat
        /// color with a contrasting border, instead of the renderer's default gradients.
        /// </summary>
        private sealed class ToolbarColors : ProfessionalColorTable
        {
            public override Color ToolStripGradientBegin { get { return Color.Black; } }
            public override Color ToolStripGradientMiddle { get { return Color.Black; } }
            public override Color ToolStripGradientEnd { get { return Color.Black; } }
            public override Color ButtonSelectedHighlight { get { return Color.FromArgb(50, 43, 51); } }
            public override Color ButtonSelectedGradientBegin { get { return ButtonSelectedHighlight; } }
            public override Color ButtonSelectedGradientEnd { get { return ButtonSelectedHighlight; } }
            public override Color ButtonPressedGradientBegin { get { return ButtonSelectedHighlight; } }
            public override Color ButtonPressedGradientEnd { get { return ButtonSelectedHighlight; } }
            public override Color ButtonSelectedBorder { get { return Color.FromArgb(124, 102, 120); } }
        }

        /// <summary>
        /// Builds the window and toolbar but starts no browser work; that waits for the Shown
        /// event. The three page-related buttons stay disabled until Initialize has finished.
        /// </summary>
        internal WorkspaceWindow(Uri origin, string root, bool local, bool smoke, WindowsUpdates updates)
        {
            this.origin = origin;
            this.root = root;
            this.local = local;
            this.smoke = smoke;
            this.updates = updates;
            vault = new Vault(Path.Combine(root, "offline"));
            Text = local ? "V.U. Community · Local QA" : "V.U. Community";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            BackColor = Color.Black;
            Width = 1240; Height = 830; MinimumSize = new Size(430, 480);
            StartPosition = FormStartPosition.CenterScreen;
            // Smoke runs keep the 1240 by 830 centered size; normal runs open maximized.
            if (!smoke) WindowState = FormWindowState.Maximized;
            strip.GripStyle = ToolStripGripStyle.Hidden;
            strip.Padding = new Padding(8, 2, 8, 2);
            strip.BackColor = Color.Black;
            strip.ForeColor = Color.WhiteSmoke;
            strip.Renderer = new ToolStripProfessionalRenderer(new ToolbarColors());
            strip.Items.AddRange(new ToolStripItem[] { status, new ToolStripSeparator(), offlineButton, prepareButton, queueButton, updateButton });
            updateButton.Overflow = ToolStripItemOverflow.Never;
            updateButton.Click += async (s, e) => await InstallUpdate();
            // One button does both jobs. When offline it clears forced first, because
            // CheckConnection refuses to probe while forced is set. When online it sets forced
            // before switching, so the retry timer won't bring the app back online on its own.
            offlineButton.Click += async (s, e) => {
                if (offline) { forced = false; await CheckConnection(true); }
                else { forced = true; SetOffline(true); }
            };
            prepareButton.Click += (s, e) => Send(new { command = "prepare" });
            queueButton.Click += (s, e) => Send(new { command = "outbox" });
            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = Color.Black;
            // The web view is added before the strip. WinForms docks the last-added control first,
            // so the strip takes the top edge and the web view fills the rest.
            Controls.Add(web);
            Controls.Add(strip);
            prepareButton.Enabled = offlineButton.Enabled = queueButton.Enabled = false;
            // The timer ticks throughout, but a probe only runs when the app is offline, the user
            // did not force it, and the window isn't minimized.
            retry.Tick += async (s, e) => {
                if (offline && !forced && WindowState != FormWindowState.Minimized) await CheckConnection(false);
            };
            Shown += async (s, e) => await Initialize();
            // Minimizing hides and suspends the browser. Suspend can throw if the browser is busy
            // or gone, and those errors are ignored. If the window was restored while the suspend
            // was awaited, the browser is resumed at once. A later non-minimized resize resumes
            // and shows it again.
            Resize += async (s, e) => {
                if (web.CoreWebView2 == null) return;
                if (WindowState == FormWindowState.Minimized)
                {
                    web.Visible = false;
                    try { await web.CoreWebView2.TrySuspendAsync(); }
                    catch (InvalidOperationException) { }
                    catch (COMException) { }
                    if (WindowState != FormWindowState.Minimized && !IsDisposed) web.CoreWebView2.Resume();
                }
                else if (!web.Visible) { web.CoreWebView2.Resume(); web.Visible = true; }
            };
        }

        /// <summary>
        /// F11 is always consumed. Bit 30 of the key message's LParam is set for auto-repeated key
        /// presses, so holding F11 toggles full screen only once.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message message, Keys keyData)
        {
            if (keyData == Keys.F11)
            {
                if ((message.LParam.ToInt64() & (1 << 30)) == 0) ToggleFullScreen();
                return true;
            }
            return base.ProcessCmdKey(ref message, keyData);
        }

        /// <summary>
        /// Entering full screen stores the current state and, for a maximized window,
        /// RestoreBounds, so leaving returns to the right normal size. The state is forced to
        /// Normal before the screen-sized Bounds are applied. Leaving sets the bounds first and
        /// then the saved state, so a previously maximized window maximizes again.
        /// </summary>
        private void ToggleFullScreen()
        {
            if (fullScreen)
            {
                TopMost = false;
                FormBorderStyle = FormBorderStyle.Sizable;
                Bounds = windowedBounds;
                WindowState = windowedState;
            }
            else
            {
                var screen = Screen.FromControl(this);
                windowedState = WindowState;
                windowedBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                Bounds = screen.Bounds;
                TopMost = true;
            }
            fullScreen = !fullScreen;
        }

        /// <summary>
        /// The order of steps matters. Handlers and the request filter are registered before any
        /// navigation. initialized is set before the first probe, because CheckConnection returns
        /// at once until then. The first probe finishes before navigation, so the start page is
        /// chosen with a known offline state. A missing WebView2 runtime shows install
        /// instructions; any other failure is reported in the status label.
        /// </summary>
        private async Task Initialize()
        {
            try
            {
                shell = ZipFile.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "community-shell.zip"));
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(root, "runtime"));
                await web.EnsureCoreWebView2Async(environment);
                CoreWebView2 core = web.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreHostObjectsAllowed = false;
                core.NavigationStarting += OnNavigationStarting;
                // Every popup is suppressed. When online, a same-origin target opens in this view
                // and any other absolute URL goes to OpenExternal. When offline, the popup is
                // dropped.
                core.NewWindowRequested += (s, e) => {
                    e.Handled = true; Uri requested;
                    if (!offline && Uri.TryCreate(e.Uri, UriKind.Absolute, out requested))
                    {
                        if (Trusted(requested)) { core.Navigate(requested.AbsoluteUri); }
                        else OpenExternal(requested);
                    }
                };
                core.PermissionRequested += delegate (object s, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
                core.WebMessageReceived += HandleMessage;
                // The "*" filter over all contexts and sources routes every request through
                // HandleRequest, which only acts while offline.
                core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
                core.WebResourceRequested += HandleRequest;
                core.NavigationCompleted += OnNavigationCompleted;
                string bridge = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "offline-bridge.js"), Encoding.UTF8);
                await core.AddScriptToExecuteOnDocumentCreatedAsync("const vuDesktopOrigin=" + json.Serialize(origin.GetLeftPart(UriPartial.Authority)) + ";\n" + bridge);
                initialized = true;
                await CheckConnection(false);
                retry.Start();
                offlineButton.Enabled = queueButton.Enabled = true;
                prepareButton.Enabled = !offline;
                // A path starting with "/" replaces any path in origin. A local build that is
                // online and not a smoke run opens /qa; every other start opens lastRoute, which
                // is /community/#/login before any navigation.
                core.Navigate(new Uri(origin, local && !offline && !smoke ? "/qa" : lastRoute).AbsoluteUri);
                // Deferred with BeginInvoke so the update prompt, which may be modal, doesn't
                // block the rest of startup.
                if (!smoke && !offline) BeginInvoke(new Action(async () => await LookForUpdate()));
            }
            catch (WebView2RuntimeNotFoundException)
            {
                status.Text = "Microsoft Edge WebView2 Runtime is required.";
                MessageBox.Show(this, "Install Microsoft Edge WebView2 Runtime from Microsoft, then reopen V.U. Community.", "V.U. Community", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception error) { status.Text = "Could not start the app. " + error.Message; }
        }

        /// <summary>
        /// Finding a release makes the toolbar button visible and then offers a modal prompt.
        /// Choosing Download now goes straight to InstallUpdate. The listed network, data, format
        /// and crypto errors end the check silently without setting checkedUpdate, so it can run
        /// again when the app next comes online. Any other exception is rethrown.
        /// </summary>
        private async Task LookForUpdate()
        {
            if (checkedUpdate || checkingUpdate || offline || IsDisposed || smoke) return;
            checkingUpdate = true;
            try
            {
                newer = await updates.Check();
                checkedUpdate = true;
                if (newer == null || IsDisposed) return;
                updateButton.Visible = true;
                updateButton.ToolTipText = "Download V.U. Community " + newer.version;
                using (Form prompt = new Form())
                {
                    prompt.Text = "V.U. Community update";
                    prompt.StartPosition = FormStartPosition.CenterParent;
                    prompt.FormBorderStyle = FormBorderStyle.FixedDialog;
                    prompt.ClientSize = new Size(385, 140);
                    prompt.MinimizeBox = prompt.MaximizeBox = prompt.ShowInTaskbar = false;
                    Label message = new Label { AutoSize = false, Left = 18, Top = 18, Width = 349, Height = 58, Text = "V.U. Community " + newer.version + " is ready. The app reopens after applying the update." };
                    Button later = new Button { Text = "Later", DialogResult = DialogResult.Cancel, Left = 176, Top = 92, Width = 76 };
                    Button install = new Button { Text = "Download now", DialogResult = DialogResult.OK, Left = 260, Top = 92, Width = 108 };
                    prompt.Controls.AddRange(new Control[] { message, later, install });
                    prompt.CancelButton = later;
                    prompt.AcceptButton = install;
                    if (prompt.ShowDialog(this) == DialogResult.OK) await InstallUpdate();
                }
            }
            catch (Exception error)
            {
                if (error is IOException || error is InvalidDataException || error is HttpRequestException
                    || error is TaskCanceledException || error is FormatException || error is ArgumentException
                    || error is InvalidOperationException || error is System.Security.Cryptography.CryptographicException) return;
                throw;
            }
            finally { checkingUpdate = false; }
        }

        /// <summary>
        /// The button is disabled during the download so clicks can't overlap. A successful install
        /// closes the window. A failure shows the error message and puts the button back so the
        /// user can retry.
        /// </summary>
        private async Task InstallUpdate()
        {
            if (newer == null || installingUpdate) return;
            if (offline) { MessageBox.Show(this, "Reconnect to download the update.", "V.U. Community"); return; }
            installingUpdate = true;
            updateButton.Enabled = false;
            updateButton.Text = "Downloading…";
            try
            {
                await updates.Install(newer);
                UpdateInstalled = true;
                Close();
            }
            catch (Exception error)
            {
                if (!IsDisposed) MessageBox.Show(this, "The update could not be applied. You can retry from Update available.\r\n" + error.Message, "V.U. Community");
            }
            finally
            {
                installingUpdate = false;
                if (!IsDisposed) { updateButton.Enabled = true; updateButton.Text = "Update available"; }
            }
        }

        /// <summary>
        /// A success marks the first load and ends any recovery. A failure is ignored if recovery
        /// is already running, if it was a cancellation, or, while online, if it isn't a
        /// connection-type error. While online, a connection failure triggers a probe. Only if the
        /// app is offline afterwards, and no other handler started recovery during the await, is
        /// lastRoute reloaded once. That reload is served from the shell zip by HandleRequest.
        /// </summary>
        private async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess) { navigated = true; restoringShell = false; return; }
            if (restoringShell || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled || (!offline && !IsConnectionFailure(e.WebErrorStatus))) return;
            if (!offline) await CheckConnection(false);
            if (!offline || restoringShell) return;
            restoringShell = true;
            web.CoreWebView2.Navigate(new Uri(origin, lastRoute).AbsoluteUri);
        }

        private static bool IsConnectionFailure(CoreWebView2WebErrorStatus error)
        {
            return error == CoreWebView2WebErrorStatus.Disconnected || error == CoreWebView2WebErrorStatus.CannotConnect
                || error == CoreWebView2WebErrorStatus.HostNameNotResolved || error == CoreWebView2WebErrorStatus.Timeout;
        }

        private async Task CheckConnection(bool report)
        {
            // While forced is set no probe runs, so the Reconnect click clears forced before
            // calling this. A call made during a running probe returns at once without a result,
            // and a probe that finishes after Work offline was clicked leaves the app offline.
            if (!initialized || probing || forced) return;
            probing = true;
            try
            {
                // Only the response headers are awaited. The site counts as available only with a
                // success status and an application/json media type, so an HTML error or login
                // page answered with 200 still counts as offline.
                using (HttpResponseMessage response = await probe.GetAsync(new Uri(origin, "/api/community/session"), HttpCompletionOption.ResponseHeadersRead))
                {
                    System.Net.Http.Headers.MediaTypeHeaderValue content = response.Content.Headers.ContentType;
                    // forced is checked again here, because the user may have chosen Work offline
                    // while the request was in flight.
                    bool available = !forced && response.IsSuccessStatusCode && content != null && content.MediaType == "application/json";
                    SetOffline(!available);
                    if (report && available) Send(new { command = "sync" });
                    if (report && !available) status.Text = "Offline · the site is unavailable";
                }
            }
            catch (HttpRequestException) { SetOffline(true); if (report) status.Text = "Offline · the site is unreachable"; }
            catch (TaskCanceledException) { SetOffline(true); if (report) status.Text = "Offline · connection timed out"; }
            finally { probing = false; }
        }

        /// <summary>
        /// Calling it with an unchanged value still refreshes the button text and the prepare
        /// button. Before the first successful navigation it also rewrites the status text. The
        /// page is told only about real changes. A change back to online after a navigation queues
        /// an update lookup.
        /// </summary>
        private void SetOffline(bool value)
        {
            bool changed = value != offline;
            offline = value;
            offlineButton.Text = offline ? "Reconnect" : "Work offline";
            prepareButton.Enabled = !offline && initialized;
            if (changed || !navigated) status.Text = offline ? "Offline · saved work stays here" : "Online";
            if (changed) Send(new { command = "connection", offline = value });
            if (changed && !value && navigated && !smoke && !IsDisposed) BeginInvoke(new Action(async () => await LookForUpdate()));
        }

        private bool Trusted(Uri uri) { return uri != null && uri.Scheme == origin.Scheme && uri.Host == origin.Host && uri.Port == origin.Port && string.IsNullOrEmpty(uri.UserInfo); }

        /// <summary>
        /// Only https addresses are handed to the shell's default handler. A Win32Exception from
        /// starting it is ignored.
        /// </summary>
        private static void OpenExternal(Uri url)
        {
            if (url == null || url.Scheme != Uri.UriSchemeHttps) return;
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true }); }
            catch (System.ComponentModel.Win32Exception) { }
        }

        /// <summary>
        /// Any navigation that fails the Trusted check, or isn't an absolute URL, is cancelled. It
        /// is opened externally only when the user started it and the app is online. In-site
        /// navigations under /community update lastRoute, which is where the app reopens after an
        /// offline switch.
        /// </summary>
        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Uri uri;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) || !Trusted(uri))
            {
                e.Cancel = true;
                if (e.IsUserInitiated && !offline) OpenExternal(uri);
            }
            else if (uri.AbsolutePath.StartsWith("/community")) lastRoute = uri.PathAndQuery + uri.Fragment;
        }

        /// <summary>
        /// Returns immediately while online, so requests go to the network. While offline, a
        /// same-origin GET whose path has an allowed type and no '%' or ".." is looked up by exact
        /// entry name in the shell zip. For example, /community/app.js maps to entry
        /// community/app.js. Anything not served that way gets a 503: document loads receive a
        /// short HTML page and other requests an empty body.
        /// </summary>
        private void HandleRequest(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            if (!offline) return;
            Uri uri;
            if (e.Request.Method == "GET" && Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out uri) && Trusted(uri))
            {
                string path = uri.AbsolutePath.TrimStart('/');
                if (path == "community" || path == "community/") path = "community/index.html";
                string type = AssetType(path);
                ZipArchiveEntry entry = type == null || path.IndexOf('%') >= 0 || path.IndexOf("..", StringComparison.Ordinal) >= 0 ? null : shell.GetEntry(path);
                if (entry != null)
                {
                    // The entry is copied into memory and rewound so the response stream starts at
                    // byte 0 and doesn't depend on the zip entry stream staying open.
                    MemoryStream content = new MemoryStream();
                    using (Stream input = entry.Open()) input.CopyTo(content);
                    content.Position = 0;
                    e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(content, 200, "OK", "Content-Type: " + type + "\r\n" + "Cache-Control: no-store\r\nX-Content-Type-Options: nosniff");
                    return;
                }
            }
            if (e.ResourceContext == CoreWebView2WebResourceContext.Document)
            {
                MemoryStream content = new MemoryStream(Encoding.UTF8.GetBytes("<!doctype html><title>V.U. Community</title><h1>Page unavailable offline</h1><p>Use Reconnect in the app toolbar.</p>"));
                e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(content, 503, "Offline", "Content-Type: text/html; charset=utf-8");
            }
            else e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(null, 503, "Offline", "Cache-Control: no-store");
        }

        /// <summary>
        /// Decides both the Content-Type and whether a path may be served at all; null blocks it.
        /// The only HTML allowed is community/index.html. Matching is case-sensitive, so "logo.PNG"
        /// returns null.
        /// </summary>
        private static string AssetType(string path)
        {
            switch (Path.GetExtension(path))
            {
                case ".html": return path == "community/index.html" ? "text/html; charset=utf-8" : null;
                case ".js": case ".mjs": return "text/javascript; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".json": return "application/json; charset=utf-8";
                case ".woff2": return "font/woff2";
                case ".svg": return "image/svg+xml";
                case ".webp": return "image/webp";
                case ".png": return "image/png";
                case ".jpg": return "image/jpeg";
                case ".ico": return "image/x-icon";
                default: return null;
            }
        }

        /// <summary>
        /// Drops the message if the window is disposed, the browser isn't ready, or the current
        /// page fails the Trusted check, so messages reach only same-origin pages.
        /// </summary>
        private void Send(object message)
        {
            if (IsDisposed || web.CoreWebView2 == null) return;
            Uri source;
            if (!Uri.TryCreate(web.CoreWebView2.Source, UriKind.Absolute, out source) || !Trusted(source)) return;
            web.CoreWebView2.PostWebMessageAsJson(json.Serialize(message));
        }

        /// <summary>
        /// The switch runs the command and then replies with the id and the result, or null, but
        /// only when the message carried a non-empty id. Unknown or missing commands get no reply.
        /// Vault calls run on the thread pool. Storage-related errors become an error reply;
        /// anything else propagates.
        /// </summary>
        private async void HandleMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Only the shipped community page may use desktop privileges.
            Uri uri;
            // e.Source carries no fragment, so only the page loaded at the path /community or
            // /community/ passes, whatever hash route it shows.
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out uri) || !Trusted(uri) || (uri.AbsolutePath != "/community" && uri.AbsolutePath != "/community/")) return;
            System.Collections.Generic.Dictionary<string, object> message;
            try { message = json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(e.WebMessageAsJson); }
            catch (ArgumentException) { return; }
            catch (InvalidOperationException) { return; }
            string id = TextValue(message, "id");
            string command = TextValue(message, "command");
            try
            {
                object reply = null;
                switch (command)
                {
                    case "read": reply = await Task.Run(() => vault.Read(TextValue(message, "key"))); break;
                    case "write": await Task.Run(() => vault.Write(TextValue(message, "key"), TextValue(message, "value"))); break;
                    // Probes before answering so the page gets a fresh state. If a probe is
                    // already running, CheckConnection returns at once and the reply carries the
                    // current flag.
                    case "unreachable": await CheckConnection(false); reply = new { offline = offline }; break;
                    case "mode": reply = new { offline = offline }; break;
                    case "status":
                        // A missing or non-string text clears the label. Longer text is cut to 140
                        // characters; a 200-character message shows its first 140.
                        string text = TextValue(message, "text") ?? ""; status.Text = text.Length <= 140 ? text : text.Substring(0, 140); break;
                    case "fullscreen": ToggleFullScreen(); break;
                    default: return;
                }
                if (!string.IsNullOrEmpty(id)) Send(new { id, result = reply });
            }
            catch (Exception error)
            {
                if (error is ArgumentException || error is IOException || error is UnauthorizedAccessException || error is System.Security.Cryptography.CryptographicException)
                { if (!string.IsNullOrEmpty(id)) Send(new { id, error = "Windows could not access offline storage." }); }
                else throw;
            }
        }

        /// <summary>
        /// Returns null when the message or key is missing or the value isn't a string, so a
        /// numeric id or command is treated as absent.
        /// </summary>
        private static string TextValue(System.Collections.Generic.Dictionary<string, object> message, string key)
        {
            object value;
            if (message == null || !message.TryGetValue(key, out value)) return null;
            return value as string;
        }

        protected override void Dispose(bool disposing)
        {
            // The timer, the probe client and the shell zip aren't child controls, so they are
            // released here. The web view and toolbar are disposed by the base class.
            if (disposing) { retry.Dispose(); probe.Dispose(); if (shell != null) shell.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
