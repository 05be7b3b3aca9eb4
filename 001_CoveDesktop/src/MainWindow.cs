/*
 * Hosts the Cove web app in a WebView2 control and keeps a native launch screen over it until the
 * page reports that its own launch splash is finished. Each navigation id is recorded in
 * `navigation`, and `loadedDocument` marks that id's document as loaded; events and async results
 * for any other id or an old core are dropped. Web messages from Cove pages are routed by shape.
 * JSON objects go to the overlay or screen share, and strings go to taskbar, downloads, updates,
 * preferences, game lookup or push-to-talk. WndProc feeds hotkeys, taskbar, DPI, theme, suspend
 * and the system-menu update command to the same helpers. Any open failure, reload failure or
 * engine crash sets `needsNewBrowser`, so the next retry through OpenAsync rebuilds the control.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Cove.Desktop {
    sealed class MainWindow : CoveFrame {
        // The page must become paintable while Cove's native launch screen remains visible.
        private readonly LaunchSurface status;
        /// <summary>
        /// Holds both the browser and the launch surface; the surface is kept in front so it covers
        /// the browser until RevealDocument hides it.
        /// </summary>
        private readonly Panel contentSurface = new Panel { Dock = DockStyle.Fill };
        internal Panel ContentSurface => contentSurface;
        private WebView2 browser;
        /// <summary>
        /// NavigationStarting overwrites this with each accepted Cove address, so a retry reopens
        /// the last page rather than the start address.
        /// </summary>
        private Uri requested;
        /// <summary>
        /// Starts true so the first OpenAsync builds the control; failures set it again so the next
        /// open disposes and recreates the browser.
        /// </summary>
        private bool needsNewBrowser = true;
        /// <summary>
        /// Id of the latest started navigation; every load, readiness and completion event compares
        /// against it.
        /// </summary>
        private ulong navigation;
        /// <summary>
        /// Guards OpenAsync against re-entry while it awaits initialization; QueueRefresh also
        /// ignores requests while it is set.
        /// </summary>
        private bool starting;
        private bool closing;
        private bool readingGame;
        /// <summary>
        /// Restarted at the start of each game read, so ReplyWithGame can drop requests that arrive
        /// within 1500 ms of the previous one.
        /// </summary>
        private readonly Stopwatch lastGameRead = new Stopwatch();
        private bool refreshQueued;
        /// <summary>
        /// True while a retryable status is shown; it blocks RevealDocument and makes a refresh go
        /// through OpenAsync instead of Reload.
        /// </summary>
        private bool navigationFailed;
        /// <summary>
        /// Set only when DOMContentLoaded or NavigationCompleted arrive for the current navigation
        /// id, and cleared when a new navigation starts.
        /// </summary>
        private ulong? loadedDocument;
        /// <summary>
        /// Marks that the timeout status is showing, which lets CheckPageReady still treat the page
        /// as active despite navigationFailed so a late handoff can reveal it.
        /// </summary>
        private bool startupTimedOut;
        /// <summary>
        /// Started by CheckPageReady while the page splash is still waiting; its tick re-checks
        /// once with timedOut set.
        /// </summary>
        private readonly Timer handoffTimeout = new Timer { Interval = 30000 };
        private readonly PushToTalkShortcut pushToTalk;
        private NativeScreenShare screenShare;
        private DesktopDownloads downloads;
        private readonly GraphicsPreference graphics = new GraphicsPreference();
        private readonly DesktopUpdates updates;
        private readonly WindowBar windowBar;
        private readonly TaskbarCalls taskbarCalls;
        private readonly GameOverlay overlay;
        /// <summary>
        /// Matches control characters plus Unicode direction marks, line and paragraph separators,
        /// embeddings, overrides and isolates; SetDocumentTitle replaces each match with a space.
        /// </summary>
        private static readonly Regex TitleControls = new Regex(@"[\p{Cc}\u061c\u200e\u200f\u2028-\u202e\u2066-\u2069]", RegexOptions.CultureInvariant);
        /// <summary>
        /// WndProc masks the command with 0xFFF0 because the low four bits of system commands are
        /// reserved; this value has them clear, so 0x1250 &amp; 0xFFF0 still equals 0x1250.
        /// </summary>
        private const int CheckUpdatesCommand = 0x1250;

        /// <summary>
        /// With revert false, returns the window's own menu so items can be appended to it.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr window, bool revert);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool AppendMenu(
            IntPtr menu, uint flags, UIntPtr command, string text);
        /// <summary>
        /// Yields an empty rectangle while windowBar is still null, which it is until the
        /// constructor assigns it.
        /// </summary>
        protected override Rectangle CaptionBounds => windowBar?.Bounds ?? Rectangle.Empty;
        internal MainWindow(Uri start) {
            requested = start;
            // The overlay gets a lazy accessor for the current browser's environment, which stays
            // null until initialization. It also gets a sender that posts JSON only while the page
            // is a workspace.
            overlay = new GameOverlay(
                this,
                () => browser?.CoreWebView2?.Environment,
                message => {
                    try {
                        CoreWebView2 active = browser?.CoreWebView2;
                        if (!closing && active != null && CoveLinks.IsWorkspace(active.Source)) active.PostWebMessageAsJson(message);
                    } catch (InvalidOperationException) {
                        // Shutdown can race native control disposal; forwarding is safe to skip.
                    } catch (COMException) {
                        // Navigation or WebView2 shutdown can invalidate the core while the bridge message is racing.
                    }
                });
            // Taskbar actions go back as plain strings. They use the same IsWorkspace check with
            // its second argument set that gates incoming cove:taskbar messages and SourceChanged
            // clearing.
            taskbarCalls = new TaskbarCalls(action => {
                CoreWebView2 core = browser?.CoreWebView2;
                try {
                    if (!closing && core != null && CoveLinks.IsWorkspace(core.Source, true)) core.PostWebMessageAsString(action);
                } catch (InvalidOperationException) {
                    // Shutdown can race native control disposal; forwarding is safe to skip.
                } catch (COMException) {
                    // Navigation or WebView2 shutdown can invalidate the core while the bridge message is racing.
                }
            });
            // Push-to-talk forwards to any Cove page that TryCove accepts, not only workspaces.
            pushToTalk = new PushToTalkShortcut(message => {
                if (closing) return;
                try {
                    CoreWebView2 active = browser?.CoreWebView2;
                    if (active != null && CoveLinks.TryCove(active.Source, out _)) active.PostWebMessageAsString(message);
                } catch (InvalidOperationException) {
                    // Shutdown can race native Control disposal; forwarding is safe to skip.
                } catch (COMException) {
                    // Navigation or WebView2 shutdown can invalidate the core while we forward input.
                }
            });
            Text = "Cove";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // WinForms applies its default 96-DPI layout before per-monitor-aware shaping; keep logical units stable at 100%, 150% and 200%.
            AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96, 96);
            StartPosition = FormStartPosition.CenterScreen;
            // Keep a landscape launch shape while still allowing narrow windows; the larger
            // size remains the first-run default but no longer becomes the smallest usable window.
            MinimumSize = new Size(380, 450);
            // Uses the working area of the monitor under the cursor, so a 1024×768 work area
            // yields a 1024×768 window instead of 1200×820.
            Rectangle workArea = Screen.FromPoint(Cursor.Position).WorkingArea;
            Size = new Size(Math.Min(1200, workArea.Width), Math.Min(820, workArea.Height));
            BackColor = Color.FromArgb(36, 33, 32);
            ForeColor = Color.FromArgb(250, 243, 237);
            Font = DesktopFonts.Text(10);
            // Back and forward act only when the current core reports that history allows them,
            // and do nothing before the core exists.
            windowBar = new WindowBar(
                this,
                () => { CoreWebView2 active = browser?.CoreWebView2; if (active?.CanGoBack == true) active.GoBack(); },
                () => { CoreWebView2 active = browser?.CoreWebView2; if (active?.CanGoForward == true) active.GoForward(); });
            Controls.Add(contentSurface);
            Controls.Add(windowBar);
            // The retry button reuses QueueRefresh. The runtime link goes through OpenInBrowser,
            // which still applies the public-link check.
            status = new LaunchSurface(QueueRefresh, () => OpenInBrowser(new Uri("https://developer.microsoft.com/microsoft-edge/webview2/")));
            contentSurface.Controls.Add(status);
            updates = new DesktopUpdates(this);
            updates.AvailabilityChanged += windowBar.SetAvailableUpdate;
            // Menu-bar checks pass the clicked control as the trigger; the system-menu and
            // web-message paths call Check without one.
            windowBar.UpdateRequested += (sender, args) => updates.Check(manual: true, trigger: (Control)sender);
            // Stops first so the timeout fires once per start. It only re-checks when the current
            // navigation's document has loaded.
            handoffTimeout.Tick += async (sender, args) => {
                handoffTimeout.Stop();
                if (loadedDocument == navigation) await CheckPageReady(browser?.CoreWebView2, navigation, true);
            };
            SizeChanged += (sender, args) => status.SyncMotion();
            // The first open starts only after the window is shown, so the launch surface is
            // already visible while WebView2 initializes.
            Shown += async (sender, args) => await OpenAsync();
            // `closing` is set before anything is disposed, so the forwarding callbacks and event
            // handlers that test it stop using helpers that are about to go away.
            FormClosing += (sender, args) => {
                closing = true;
                overlay.Dispose();
                taskbarCalls.Dispose();
                handoffTimeout.Dispose(); updates.Dispose(); downloads?.Dispose(); screenShare?.Dispose(); pushToTalk.Dispose();
            };
        }

        /// <summary>
        /// Runs on every handle creation. It asks the overlay for its configuration, then appends a
        /// separator and the update item to the system menu, skipping both if no menu handle comes
        /// back.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            overlay?.RequestConfiguration();
            IntPtr systemMenu = GetSystemMenu(Handle, false);
            if (systemMenu == IntPtr.Zero) return;
            const uint menuItem = 0x0000, separator = 0x0800;
            AppendMenu(systemMenu, separator, UIntPtr.Zero, null);
            AppendMenu(systemMenu, menuItem, new UIntPtr(CheckUpdatesCommand), "Check for Cove updates…");
        }

        protected override void WndProc(ref Message message) {
            const uint WmHotKey = 0x0312;
            // The overlay hotkey is consumed here, and the taskbar gets first claim on other
            // messages. Both are skipped once closing so disposed helpers are not reached.
            if (!closing && message.Msg == WmHotKey && message.WParam.ToInt64() == GameOverlay.HotkeyId) { overlay?.HandleHotKey(); return; }
            if (!closing && (taskbarCalls?.HandleMessage(message, DeviceDpi) ?? false)) return;
            const uint WmDpiChanged = 0x02E0, WmThemeChanged = 0x001A;
            // The base class handles DPI and theme changes first so DeviceDpi is current before
            // the taskbar resyncs with it.
            if (message.Msg == WmDpiChanged || message.Msg == WmThemeChanged) {
                base.WndProc(ref message);
                if (message.Msg == WmThemeChanged) status?.SyncMotion();
                if (!closing) taskbarCalls?.Sync(message.HWnd, DeviceDpi);
                return;
            }
            const uint WmSystemCommand = 0x0112, WmPowerBroadcast = 0x0218;
            const int PowerSuspend = 4;
            if (message.Msg == WmSystemCommand && (message.WParam.ToInt64() & 0xFFF0) == CheckUpdatesCommand) {
                updates?.Check(manual: true);
                return;
            }
            // Both hotkeys arrive as the same WM_HOTKEY message and are told apart only by their
            // registered ids.
            if (message.Msg == WmHotKey && message.WParam.ToInt64() == PushToTalkShortcut.HotkeyId) {
                pushToTalk?.Press();
                return;
            }
            // On suspend, push-to-talk is released so a held shortcut does not stay pressed. The
            // message still goes to the base handler.
            if (message.Msg == WmPowerBroadcast && message.WParam.ToInt64() == PowerSuspend) pushToTalk?.Release();
            base.WndProc(ref message);
        }
        /// <summary>
        /// Clears overlay and taskbar shell state tied to the old handle before the base class
        /// finishes destroying it.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e) { overlay?.Reset(); taskbarCalls?.ResetShell(); base.OnHandleDestroyed(e); }

        /// <summary>
        /// Strips control and direction characters, then caps the title at 220 UTF-16 units. If
        /// unit 219 is a high surrogate, it cuts at 219 so the pair is not split; a 300-unit title
        /// with a surrogate there ends up 219 units long. A title left empty falls back to "Cove".
        /// </summary>
        private void SetDocumentTitle(string title) {
            title = TitleControls.Replace(title ?? "", " ").Trim();
            if (title.Length > 220) {
                title = title.Substring(0, char.IsHighSurrogate(title[219]) ? 219 : 220);
            }
            Text = title.Length == 0 ? "Cove" : title;
            windowBar.Context(Text);
        }

        /// <summary>
        /// Passes IntPtr.Zero when there is no handle yet, because reading Handle would force the
        /// window handle to be created.
        /// </summary>
        private void ResetDocumentContext() {
            overlay.Reset();
            SetDocumentTitle("Cove");
            taskbarCalls.Clear(IsHandleCreated ? Handle : IntPtr.Zero, DeviceDpi);
        }

        /// <summary>
        /// Catches Ctrl+R while the form has focus; the browser's KeyDown handler covers it when
        /// the WebView has focus.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message message, Keys key) {
            if (key != (Keys.Control | Keys.R)) return base.ProcessCmdKey(ref message, key);
            QueueRefresh();
            return true;
        }

        private void QueueRefresh() {
            // BeginInvoke needs a handle, and the flag coalesces repeated presses into one pending
            // refresh.
            if (refreshQueued || starting || closing || !IsHandleCreated) return;
            refreshQueued = true;
            BeginInvoke(new Action(async () => {
                // Cleared before the work runs so a refresh requested during a slow reopen can
                // queue again.
                refreshQueued = false;
                if (closing) return;
                // A missing core or a failed page reopens through OpenAsync. A Reload that throws
                // marks the browser for rebuild and reopens.
                if (needsNewBrowser || navigationFailed || browser?.CoreWebView2 == null) { await OpenAsync(); return; }
                try { browser.CoreWebView2.Reload(); }
                catch (InvalidOperationException) { needsNewBrowser = true; await OpenAsync(); }
                catch (COMException) { needsNewBrowser = true; await OpenAsync(); }
            }));
        }

        /// <summary>
        /// The retry flag doubles as navigationFailed. A non-retry "connecting" status leaves it
        /// false so the page can still be revealed. Any status also stops the timeout and clears
        /// the timed-out mark.
        /// </summary>
        private void ShowStatus(string title, string detail, bool canRetry, bool runtimeLink = false) {
            if (closing || IsDisposed) return;
            handoffTimeout.Stop();
            startupTimedOut = false;
            navigationFailed = canRetry;
            if (canRetry) ResetDocumentContext();
            status.SetStatus(title, detail, canRetry, runtimeLink);
        }

        /// <summary>
        /// Does nothing after a failure or once the surface is already hidden; otherwise it hides
        /// the surface and hands focus to the browser.
        /// </summary>
        private void RevealDocument() {
            if (closing || navigationFailed || !status.Visible) return;
            handoffTimeout.Stop();
            status.Visible = false;
            browser.Focus();
        }

        /// <summary>
        /// The script yields "true" only while the page's cove-launch element is flagged for
        /// handoff and is neither ready nor in error. Any other result, including a missing
        /// element, reveals the page.
        /// </summary>
        private async Task CheckPageReady(CoreWebView2 core, ulong id, bool timedOut = false) {
            if (!PageStillActive() || core == null) return;
            string handoff;
            try {
                handoff = await core.ExecuteScriptAsync(
                    @"(() => {
                    const splash = document.getElementById('cove-launch');
                    return splash?.dataset.coveLaunchHandoff === '1' &&
                        !splash.classList.contains('is-ready') && !splash.classList.contains('is-error');
                })()");
            } catch (InvalidOperationException) { return; } catch (COMException) { return; }
            // Checked again after the await because a new navigation, a failure or closing can
            // happen while the script runs.
            if (!PageStillActive()) return;
            // Clears both failure flags before revealing, so a page that becomes ready after the
            // timeout status can still be shown.
            if (handoff != "true") { navigationFailed = false; startupTimedOut = false; RevealDocument(); }
            else if (timedOut) { ShowStatus("Cove is taking longer to open", "Try reconnecting to load this page again.", true); startupTimedOut = true; }
            else if (!handoffTimeout.Enabled && !startupTimedOut) handoffTimeout.Start();
            // Requires the same core, a loaded document for this exact id, a visible surface, and
            // no failure other than a startup timeout.
            bool PageStillActive() => !closing && core != null && core == browser?.CoreWebView2 &&
                loadedDocument == navigation && navigation == id && status.Visible && (!navigationFailed || startupTimedOut);
        }

        private async Task OpenAsync() {
            if (starting || closing) return;
            starting = true;
            // Shown as a non-retry status so RevealDocument is not blocked once the new page hands
            // off.
            ShowStatus("Cove", "Connecting to Cove…", false, false);
            try {
                if (needsNewBrowser) {
                    // The old downloads and screen share are disposed with the control they were
                    // built for; ConfigureBrowser creates new ones.
                    if (browser != null) {
                        downloads?.Dispose(); downloads = null;
                        screenShare?.Dispose(); screenShare = null;
                        contentSurface.Controls.Remove(browser);
                        browser.Dispose();
                    }
                    // The default background matches the form color so the control does not flash
                    // a different color before the page paints.
                    browser = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
                    contentSurface.Controls.Add(browser);
                    // The new control is added in front of the surface, so the surface must be
                    // brought back to the top.
                    status.BringToFront();
                    string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Cove", "Desktop", "WebView2");
                    Directory.CreateDirectory(profile);
                    await graphics.InitializeAsync(browser, profile);
                    // If the window started closing during initialization, no handlers are
                    // attached; the finally block still clears `starting`.
                    if (closing) return;
                    ConfigureBrowser(browser.CoreWebView2);
                    needsNewBrowser = false;
                }
                CoreWebView2 core = browser.CoreWebView2;
                // If the core already shows the exact requested URI under an ordinal comparison,
                // it reloads, since navigating to the same address would otherwise be the only way
                // to refresh it.
                if (string.Equals(core.Source, requested.AbsoluteUri, StringComparison.Ordinal)) core.Reload();
                else core.Navigate(requested.AbsoluteUri);
            } catch (WebView2RuntimeNotFoundException) {
                needsNewBrowser = true;
                ShowStatus("WebView2 is required",
                    "Install the Microsoft Edge WebView2 Runtime, then retry.",
                    true, true);
            } catch (UnauthorizedAccessException) {
                needsNewBrowser = true;
                ShowStatus("Cove couldn’t open your profile",
                    "Check that your Windows account can write to its local app data folder.", true);
            } catch (Exception) {
                needsNewBrowser = true;
                ShowStatus("Cove couldn’t open", "Try again. If this continues, update the Microsoft Edge WebView2 Runtime.",
                    true, true);
            } finally { starting = false; }
        }

        /// <summary>
        /// Requires a Cove address whose path is not the root and that is also a workspace.
        /// </summary>
        private static bool CanReadGame(string source) =>
            CoveLinks.TryCove(source, out Uri page) && page.AbsolutePath != "/" &&
                CoveLinks.IsWorkspace(source);

        private async Task ReplyWithGame(CoreWebView2 core, ulong document) {
            // Requests during an in-flight read, or within 1500 ms of the last one, are dropped
            // rather than deferred. For example, a request 1200 ms after the previous read gets no
            // reply.
            if (readingGame || (lastGameRead.IsRunning && lastGameRead.ElapsedMilliseconds < 1500) ||
                !CanReadGame(core.Source)) return;
            readingGame = true;
            lastGameRead.Restart();
            try {
                // Process and registry probes are synchronous; don't let them stall the web message queue.
                var game = await Task.Run(() => {
                    bool steam = SteamGame.TryRead(out int appId, out string steamTitle);
                    try {
                        GameInstall direct = StoreGames.ReadCurrent();
                        // A Steam-launched Ubisoft extension is still a Steam licence; never replace Rainbow Six Siege's
                        // canonical Steam URL with the extension's publisher-owned recommendation.
                        bool steamExtension = direct != null && steam &&
                            (string.Equals(direct.Title, steamTitle, StringComparison.OrdinalIgnoreCase) ||
                             (appId == 359550 && direct.Title == "Rainbow Six Siege"));
                        // A store result wins otherwise; its appId is null.
                        if (direct != null && !steamExtension) return (object)new { title = direct.Title, provider = direct.Provider, appId = (int?)null };
                    } catch (Exception exception) when (StoreGames.Unavailable(exception)) {
                        // A missing or temporarily unreadable store should not hide Steam group fallback.
                    }
                    // With neither source, the reply carries game as null.
                    return steam ? (object)new { title = steamTitle, appId } : null;
                });
                // Re-checks after the background read that the same navigation, the same core and
                // a game-readable page are still current before replying.
                if (!closing && navigation == document && core == browser?.CoreWebView2 &&
                    CanReadGame(core.Source)) core.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(new {
                        type = "cove:game:current", game }));
            } catch (InvalidOperationException) {
                // A closing window can still receive one details request.
            } catch (COMException) {
                // The launcher command disappears if WebView2 stops while the read is in flight.
            } finally { readingGame = false; }
        }

        /// <summary>
        /// Runs once for each newly created core. Handlers compare against browser.CoreWebView2 to
        /// ignore events from a core that has been replaced.
        /// </summary>
        private void ConfigureBrowser(CoreWebView2 core) {
            // Native services are allow-listed by message shape below; page script must not reach the bridge object.
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = true;
            screenShare = new NativeScreenShare(this, core);
            downloads = new DesktopDownloads(browser);
            core.Settings.AreDevToolsEnabled = false;
            // Keep the proof-of-life handoff visible if WebView2 cannot connect to Cove, in addition to
            // failures while the loaded shell is running.
            core.Settings.IsBuiltInErrorPageEnabled = false;
            // Version.ToString(2) appends only major.minor. The extra tokens name the host and
            // each feature listed.
            core.Settings.UserAgent += " CoveDesktop/" + typeof(MainWindow).Assembly.GetName().Version.ToString(2) +
                " CoveLaunchHandoff/1 CoveGraphics/1 CoveSteamGame/1 CoveGameStores/1 CoveTaskbar/1 CoveOverlay/1 CoveAudience/1 CoveOverlayWorkspace/1 CovePassiveOverlay/1";
            core.HistoryChanged += (sender, e) => windowBar.History(core.CanGoBack, core.CanGoForward);
            core.DocumentTitleChanged += (sender, e) => {
                if (!closing && browser?.CoreWebView2 == core && CoveLinks.TryCove(core.Source, out _)) {
                    SetDocumentTitle(core.DocumentTitle);
                }
            };
            core.ContentLoading += (sender, e) => {
                // Only the current navigation's content loading clears title, overlay and taskbar
                // state.
                if (!closing && browser?.CoreWebView2 == core && e.NavigationId == navigation) ResetDocumentContext();
            };
            core.SourceChanged += (sender, e) => {
                // Leaving a workspace resets the overlay. Leaving a page that passes the stricter
                // workspace check clears taskbar calls.
                if (!closing && browser?.CoreWebView2 == core && !CoveLinks.IsWorkspace(core.Source)) overlay.Reset();
                if (!closing && browser?.CoreWebView2 == core && !CoveLinks.IsWorkspace(core.Source, true)) taskbarCalls.Clear(Handle, DeviceDpi);
            };
            browser.KeyDown += (sender, e) => {
                if (e.KeyData != (Keys.Control | Keys.R)) return;
                e.SuppressKeyPress = true;
                QueueRefresh();
            };
            core.WebMessageReceived += async (sender, e) => {
                // Both the sender frame and the top-level page must be Cove; otherwise the message
                // is dropped.
                if (closing || core != browser?.CoreWebView2 || !CoveLinks.TryCove(e.Source, out _) ||
                    !CoveLinks.TryCove(core.Source, out _)) return;
                // The window asks for this when the Cove page is ready and remains visible even if a
                // hidden child page also finishes loading.
                if (e.WebMessageAsJson.StartsWith("{", StringComparison.Ordinal)) {
                    if (CoveLinks.IsWorkspace(e.Source) && CoveLinks.IsWorkspace(core.Source) &&
                        overlay.Receive(e.WebMessageAsJson)) return;
                    screenShare.Receive(e.Source, e.WebMessageAsJson);
                    return;
                }
                try {
                    // Throws ArgumentException when the message is not a string, such as a number
                    // or array, which the catch below discards.
                    string message = e.TryGetWebMessageAsString();
                    if (message.StartsWith("cove:taskbar:", StringComparison.Ordinal)) {
                        if (CoveLinks.IsWorkspace(e.Source, true) && CoveLinks.IsWorkspace(core.Source, true)) taskbarCalls.Receive(message, Handle, DeviceDpi);
                        return;
                    }
                    // Order matters: downloads claims its own commands first, and push-to-talk
                    // receives every string nothing earlier matched.
                    if (message == "cove:launch:ready") await CheckPageReady(core, navigation);
                    else if (message == "cove:launch:painted") return;
                    else if (downloads.Command(message)) return;
                    else if (message == "cove:updates:check") updates.Check(true);
                    else if (message == "cove:startup:read" || message == "cove:startup:on" ||
                             message == "cove:startup:off") StartupPreference.Reply(core, message);
                    else if (message == "cove:graphics:read" || message == "cove:graphics:on" ||
                             message == "cove:graphics:off") graphics.Reply(core, message);
                    else if (message == "cove:game:read" && CanReadGame(e.Source)) await ReplyWithGame(core, navigation);
                    else pushToTalk.Command(Handle, message);
                } catch (ArgumentException) {
                    // Cove's WebView posts one of two shapes; ignore third-party web messages safely.
                }
            };
            browser.AllowExternalDrop = true;
            core.ContextMenuRequested += (sender, e) => {
                CoreWebView2ContextMenuTarget target = e.ContextMenuTarget;
                // With neither an editable target nor a selection, no menu is shown at all.
                if (!target.IsEditable && !target.HasSelection) { e.Handled = true; return; }
                // The native menu does not have access to Cove's signed-in DOM, so avoid presenting
                // page navigation, reload, inspector or generic saving commands from the launcher window.
                for (int index = e.MenuItems.Count - 1; index >= 0; index--) {
                    string name = e.MenuItems[index].Name.ToLowerInvariant();
                    bool text = name == "copy";
                    bool editing = target.IsEditable && (name == "cut" || name == "paste" ||
                        name == "pasteandmatchstyle" || name == "undo" || name == "redo" ||
                        name == "selectall");
                    // downloadimage / saveimageas write a local path chosen by the page;
                    // do not trust Cove JavaScript to choose the filesystem target.
                    if (!text && !editing) e.MenuItems.RemoveAt(index);
                }
                // If filtering leaves nothing, for example an empty editable field exposing no
                // kept items, the empty menu is suppressed.
                e.Handled = e.MenuItems.Count == 0;
            };
            core.NavigationStarting += (sender, e) => {
                // Non-Cove navigations are cancelled before any state changes.
                if (!CoveLinks.TryCove(e.Uri, out Uri address)) { e.Cancel = true; return; }
                screenShare.Navigating(address);
                pushToTalk.Stop();
                handoffTimeout.Stop();
                // Clearing loadedDocument and recording the new id makes readiness checks and the
                // timeout ignore the previous document.
                loadedDocument = null;
                navigation = e.NavigationId;
                overlay.Reset();
                requested = address;
                // The splash remains visible behind the WebView; only a new retry becomes active immediately.
                if (navigationFailed || e.NavigationKind == CoreWebView2NavigationKind.Reload) ShowStatus("Cove", "Connecting to Cove…", false, false);
            };
            core.DOMContentLoaded += async (sender, e) => {
                // Ignore early events from an in-page navigation that could still be cancelled.
                if (e.NavigationId != navigation) return;
                loadedDocument = e.NavigationId;
                SetDocumentTitle(core.DocumentTitle);
                // Readiness may be checked twice per navigation, here and on completion. The timer
                // guard keeps this from starting two waits.
                await CheckPageReady(core, e.NavigationId);
            };
            core.NavigationCompleted += async (sender, e) => {
                if (closing || e.NavigationId != navigation) return;
                // Any failure, or an HTTP status of 400 or above such as 404, shows a retryable
                // status unless the navigation was cancelled.
                if (!e.IsSuccess || e.HttpStatusCode >= 400) {
                    // Some third-party handoffs cancel their original navigation before the destination
                    // document becomes available. The visible WebView is better than a false failure.
                    if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) RevealDocument();
                    else ShowStatus("Cove couldn’t connect", "Check your connection and try again.", true);
                    return;
                }
                loadedDocument = e.NavigationId;
                await CheckPageReady(core, e.NavigationId);
            };
            core.NewWindowRequested += (sender, e) => {
                // Always handled so WebView2 never opens its own popup window. Only user-initiated
                // requests from a Cove frame with an absolute URI are followed.
                e.Handled = true;
                if (e.IsUserInitiated && CoveLinks.TryCove(e.OriginalSourceFrameInfo?.Source, out _) &&
                    Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri destination)) {
                    // Cove destinations replace the current page; public web links open
                    // externally; anything else is dropped.
                    if (CoveLinks.IsCove(destination)) core.Navigate(destination.AbsoluteUri);
                    else if (CoveLinks.IsPublicWebLink(destination)) OpenInBrowser(destination);
                }
            };
            // Do not let Cove bounce through external app confirmations.
            core.LaunchingExternalUriScheme += (sender, e) => e.Cancel = true;
            // Deny embedded page permission prompts instead of presenting browser-only site controls.
            core.PermissionRequested += (sender, e) => {
                // Cove origins keep the default permission state.
                if (!CoveLinks.TryCove(e.Uri, out _)) e.State = CoreWebView2PermissionState.Deny;
            };
            // Every capture request from page script is cancelled here.
            core.ScreenCaptureStarting += (sender, e) => e.Cancel = true;
            core.ProcessFailed += (sender, e) => {
                // Only browser or renderer exits trigger a rebuild; other failure kinds are left
                // alone.
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited ||
                    e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited) {
                    pushToTalk.Stop();
                    screenShare.Reset();
                    needsNewBrowser = true;
                    ShowStatus("Cove needs to reopen", "The web engine stopped. Retry to return to Cove.", true);
                }
            };
        }
        /// <summary>
        /// Ignores anything that is not a public web link. A shell failure to launch a handler
        /// becomes a message box instead of an exception.
        /// </summary>
        private void OpenInBrowser(Uri address) {
            if (!CoveLinks.IsPublicWebLink(address)) return;
            try {
                Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true });
            } catch (System.ComponentModel.Win32Exception) {
                MessageBox.Show(this, "Windows couldn’t open a web browser for this link.", "Cove",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
