/*
 * Runs an in-game overlay for the desktop host. Host JSON messages whose type starts with Prefix
 * arrive through Receive; they configure a global hotkey and a foreground watcher, and carry panel
 * state, call, audience and toast data. A WinEvent hook and a timer both lead to
 * InspectForeground, which asks StoreGames whether the foreground window qualifies, remembers it
 * as the game window and keeps the hotkey bound only while it stays in front. HandleHotKey opens a
 * cached WebView2 panel over the game's client area, which is checked, and panel actions go back
 * through postJson; Reset undoes all of it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Cove.Desktop {
  sealed class GameOverlay : IDisposable {
    /// <summary>
    /// The same id is used for every RegisterHotKey and UnregisterHotKey call, so at most one
    /// overlay shortcut is registered on the owner window at a time.
    /// </summary>
    internal const int HotkeyId = 17231;
    internal const string Prefix = "cove:overlay:";
    const string DefaultShortcut = "ctrl-shift-o";
    const uint ModifierAlt = 0x0001;
    const uint ModifierControl = 0x0002;
    const uint ModifierShift = 0x0004;
    /// <summary>
    /// MOD_NOREPEAT: holding the key down does not send repeated hotkey messages, so one press
    /// toggles the panel once.
    /// </summary>
    const uint ModifierNoRepeat = 0x4000;
    const uint VirtualO = 0x4f;
    /// <summary>
    /// EVENT_SYSTEM_FOREGROUND, used as both the first and last event of the hook range so only
    /// foreground changes are reported.
    /// </summary>
    const uint ForegroundEvent = 3;
    /// <summary>
    /// A window that stays in front is passed to StoreGames again only after this much time since
    /// its last check.
    /// </summary>
    static readonly TimeSpan TrustCheckInterval = TimeSpan.FromSeconds(15);
    /// <summary>
    /// A cached panel is disposed once the game has gone this long without being focused.
    /// </summary>
    static readonly TimeSpan CacheIdle = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Matches the WinEvent callback signature; the instance lives in a field so the delegate stays
    /// reachable while the native hook holds it.
    /// </summary>
    delegate void ForegroundCallback(IntPtr hook, uint kind, IntPtr window, int objectId, int childId, uint thread, uint time);
    [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint vk);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr window, int id);
    [DllImport("user32.dll")] internal static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] internal static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr window);
    [DllImport("user32.dll")] static extern IntPtr SetActiveWindow(IntPtr window);
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] static extern bool IsWindow(IntPtr window);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr window, out WinRect rect);
    [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr window, ref Point point);
    [DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr window);
    [DllImport("user32.dll")] static extern IntPtr SetWinEventHook(uint first, uint last, IntPtr module, ForegroundCallback callback, uint process, uint thread, uint flags);
    [DllImport("user32.dll")] static extern bool UnhookWinEvent(IntPtr hook);
    internal GameOverlay(Form owner, Func<CoreWebView2Environment> environment, Action<string> postJson)
      : this(owner, environment, postJson, GetForegroundWindow) {}

    /// <summary>
    /// The foreground-window function can be supplied, and every focus test in the class goes
    /// through it rather than calling GetForegroundWindow directly.
    /// </summary>
    internal GameOverlay(Form owner, Func<CoreWebView2Environment> environment, Action<string> postJson, Func<IntPtr> foregroundWindow) {
      this.owner = owner;
      this.environment = environment;
      this.postJson = postJson;
      this.foregroundWindow = foregroundWindow;
      // Events from any hook other than the current one are ignored, and the callback only queues
      // a check instead of inspecting straight away.
      foregroundCallback = (hook, kind, window, objectId, childId, thread, time) => {
        if (hook == foregroundHook) QueueForegroundCheck();
      };
      watch.Tick += (s, e) => InspectForeground();
    }

    readonly Form owner;
    readonly Func<CoreWebView2Environment> environment;
    readonly Action<string> postJson;
    readonly Func<IntPtr> foregroundWindow;
    /// <summary>
    /// Decode rejects any string longer than MaxJsonLength before parsing, and the recursion limit
    /// caps nesting depth.
    /// </summary>
    readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024, RecursionLimit = 24 };
    /// <summary>
    /// Fallback poll on the UI thread; InspectForeground switches its interval between 350, 500 and
    /// 2000 ms.
    /// </summary>
    readonly Timer watch = new Timer { Interval = 350 };
    /// <summary>
    /// Runs from the last valid audience message; UpdateAudienceBadge clears the audience after 15
    /// seconds without a refresh.
    /// </summary>
    readonly Stopwatch audienceAge = new Stopwatch();
    readonly ForegroundCallback foregroundCallback;
    IntPtr foregroundHook;
    bool foregroundCheckQueued;
    string shortcut = DefaultShortcut;
    GameOverlayPanel panel, cachedPanel;
    DateTime lastUsed;
    DateTime nextWarmAttempt;
    GameOverlayToast toast;
    GameOverlayAudience audienceBadge;
    GameOverlayCallBadge callBadge;
    int audienceCount;
    string audienceForPanel;
    string callForPanel, activeCallSession, callName, callStatus;
    bool showAudienceBadge, showCallBadge;
    string state;
    bool enabled, notices, checking, binding, disposed, preparing, panelHadFocus;
    bool? available;
    /// <summary>
    /// Reset increments this, so a StoreGames check that was awaiting at that moment throws its
    /// result away.
    /// </summary>
    int generation;
    IntPtr boundHandle;
    /// <summary>
    /// examined is the last foreground window checked, gameWindow the one judged a game, and
    /// returnWindow the window the open panel covers and gives focus back to; each has a matching
    /// pid to catch handles reused by another process.
    /// </summary>
    IntPtr examined, gameWindow, returnWindow;
    uint examinedPid, gamePid, returnPid;
    DateTime checkedAt, retryAt;

    /// <summary>
    /// Merges bursts of hook events: the flag stays set until the posted delegate runs, so many
    /// foreground changes before then cause a single InspectForeground on the owner's message loop.
    /// </summary>
    void QueueForegroundCheck() {
      if (!enabled || disposed || foregroundCheckQueued || !owner.IsHandleCreated) return;
      foregroundCheckQueued = true;
      owner.BeginInvoke((Action)(() => { foregroundCheckQueued = false; InspectForeground(); }));
    }

    internal void RequestConfiguration() {
      postJson("{\"type\":\"cove:overlay:request-config\"}");
    }

    /// <summary>
    /// Converts the client rectangle's two corners to screen coordinates and clips them to the
    /// monitor. Example: a 1920x1080 client at screen 100,50 on a 1920x1080 monitor at 0,0 gives
    /// 100,50 with size 1820x1030. Failure yields Rectangle.Empty, and callers treat a zero width
    /// or height as unusable.
    /// </summary>
    internal static Rectangle Area(IntPtr window) {
      WinRect rect;
      if (!GetClientRect(window, out rect)) return Rectangle.Empty;
      Point upper = new Point(rect.Left, rect.Top), lower = new Point(rect.Right, rect.Bottom);
      if (!ClientToScreen(window, ref upper) || !ClientToScreen(window, ref lower))
        return Rectangle.Empty;
      return Rectangle.Intersect(Screen.FromHandle(window).Bounds, Rectangle.FromLTRB(upper.X, upper.Y, lower.X, lower.Y));
    }

    /// <summary>
    /// 96 DPI is scale 1: 144 DPI gives 1.5. A zero result, or a system without this export, gives
    /// 1.0.
    /// </summary>
    internal static float Scale(IntPtr window) {
      try {
      uint dpi = GetDpiForWindow(window);
      return dpi == 0 ? 1.0f : dpi / 96.0f; }
      catch (EntryPointNotFoundException) { return 1.0f; }
    }

    static uint Pid(IntPtr hwnd) { uint pid; GetWindowThreadProcessId(hwnd, out pid); return pid; }

    /// <summary>
    /// Returns null for null, oversized or malformed input and for JSON that is not an object, such
    /// as an array.
    /// </summary>
    Dictionary<string, object> Decode(string value) {
      if (value == null || value.Length > json.MaxJsonLength) return null;
      try { return json.DeserializeObject(value) as Dictionary<string, object>; }
      catch (ArgumentException) { return null; }
      catch (InvalidOperationException) { return null; }
    }

    static string Field(Dictionary<string, object> data, string key) {
      object value;
      // Non-string values read as null, so a numeric "type" is treated like a missing one.
      return data.TryGetValue(key, out value) ? value as string : null;
    }

    /// <summary>
    /// The ordinal IndexOf skips parsing for messages that cannot match. A known type whose payload
    /// fails its checks breaks to the final return true; only missing, unprefixed or unknown types
    /// return false.
    /// </summary>
    internal bool Receive(string message) {
      if (disposed || message == null || message.IndexOf(Prefix, StringComparison.Ordinal) < 0)
        return false;
      var data = Decode(message);
      string type = data == null ? null : Field(data, "type");
      if (type == null || !type.StartsWith(Prefix, StringComparison.Ordinal))
        return false;
      switch (type.Substring(Prefix.Length)) {
        case "reset": Reset(); return true;
        case "configure": {
          string binding = Field(data, "shortcut");
          object enabled, notices, viewerBadge, callBadge;
          // Only the three listed shortcuts are accepted, and enabled and notices must both be
          // JSON booleans.
          if ((binding != DefaultShortcut && binding != "ctrl-alt-o" && binding != "alt-shift-o") || !data.TryGetValue("enabled", out enabled) || !(enabled is bool) || !data.TryGetValue("notices", out notices) || !(notices is bool)) break;
          bool on = (bool)enabled, notify = (bool)notices;
          // Turning the overlay off is a full Reset, not a partial disable.
          if (!on) { Reset(); break; }
          bool changed = !this.enabled || shortcut != binding;
          this.enabled = true; this.notices = notify;
          // A missing badge key leaves the badge on; a present key that is not true turns it off.
          this.showAudienceBadge = !data.TryGetValue("viewerBadge", out viewerBadge) || viewerBadge is bool && (bool)viewerBadge;
          this.showCallBadge = !data.TryGetValue("callBadge", out callBadge) || callBadge is bool && (bool)callBadge;
          if (!notify) DismissToast();
          // The old registration is released while shortcut still holds the old value, then an
          // open panel is told the new shortcut.
          if (changed) {
            Unbind();
            shortcut = binding;
            if (panel != null) panel.Deliver(Visibility(true));
          }
          // When nothing is bound, Bind(false) registers and immediately releases the key, which
          // only reports whether the shortcut is free; otherwise the current status is resent.
          if (!this.binding) { available = null; Bind(false); }
          else SendShortcutStatus();
          // The hook is installed only once; the timer keeps running alongside it as a fallback.
          if (foregroundHook == IntPtr.Zero) foregroundHook = SetWinEventHook(ForegroundEvent, ForegroundEvent, IntPtr.Zero, foregroundCallback, 0, 0, 0);
          watch.Start();
          InspectForeground();
          return true;
        }
        case "preview":
          // A preview opens only over the host's own window, and only while that window is in
          // front.
          if (!enabled || panel != null || !owner.IsHandleCreated || foregroundWindow() != owner.Handle) break;
          ShowPanel(owner.Handle);
          return true;
        case "state":
          if (!enabled || panel == null) break;
          // Kept so a panel that later reports "ready" can be sent the latest state again.
          state = message;
          panel.Deliver(state);
          return true;
        case "call":
          if (!enabled || message.Length > 64 * 1024) break;
          ReceiveCall(data, message);
          return true;
        case "audience":
          if (!enabled) break;
          ReceiveAudience(data);
          return true;
        case "clear-toast":
          DismissToast();
          return true;
        case "toast": {
          // A toast needs notices on, no open panel and the game focused; the title must be 1–200
          // non-blank characters, and the body up to 512 characters, possibly empty.
          if (!enabled || !notices || panel != null || !GameIsFocused()) break;
          string title = Field(data, "title"), body = Field(data, "body");
          if (string.IsNullOrWhiteSpace(title) || title.Length > 200 || body == null || body.Length > 512) break;
          if (toast == null) toast = new GameOverlayToast(foregroundWindow);
          toast.Display(gameWindow, title, body, ShortcutLabel());
          return true;
        }
        default: return false;
      }
      return true;
    }

    string ShortcutLabel() {
      return shortcut == "ctrl-alt-o" ? "Ctrl + Alt + O"
        : shortcut == "alt-shift-o" ? "Alt + Shift + O" : "Ctrl + Shift + O";
    }

    void SendShortcutStatus() {
      // available serializes as null until a Bind attempt has set it.
      postJson(json.Serialize(new { type = Prefix + "shortcut", available, shortcut }));
    }

    /// <summary>
    /// keep=true holds the registration; keep=false only probes. After a failure, keep calls wait
    /// the 3-second retryAt while probes ignore it. The host hears only when availability changes,
    /// and a call while already bound does nothing.
    /// </summary>
    void Bind(bool keep) {
      if (!enabled || !owner.IsHandleCreated || binding || keep && DateTime.UtcNow < retryAt) return;
      uint extra = shortcut == "ctrl-alt-o" ? ModifierControl | ModifierAlt : shortcut == "alt-shift-o" ? ModifierAlt | ModifierShift : ModifierControl | ModifierShift;
      IntPtr handle = owner.Handle;
      bool result = RegisterHotKey(handle, HotkeyId, ModifierNoRepeat | extra, VirtualO);
      if (result && keep) { boundHandle = handle; binding = true; }
      if (result && !keep) UnregisterHotKey(handle, HotkeyId);
      retryAt = result ? DateTime.MinValue : DateTime.UtcNow.AddSeconds(3);
      if (available != result) { available = result; SendShortcutStatus(); }
    }

    /// <summary>
    /// Clearing retryAt lets the next Bind try at once, even right after a failed attempt.
    /// </summary>
    void Unbind() {
      if (binding) UnregisterHotKey(boundHandle, HotkeyId);
      binding = false; boundHandle = IntPtr.Zero; retryAt = DateTime.MinValue;
    }

    /// <summary>
    /// The window must be foreground, still belong to the process recorded when it was judged a
    /// game, and not be minimized.
    /// </summary>
    bool GameIsFocused() { return gameWindow != IntPtr.Zero && foregroundWindow() == gameWindow && Pid(gameWindow) == gamePid && !IsIconic(gameWindow); }
    bool PanelIsFocused(GameOverlayPanel current) { return current.IsHandleCreated && foregroundWindow() == current.Handle; }

    /// <summary>
    /// An active call needs a 36-character hyphenated GUID that is not all zeros; anything else
    /// clears all call state and sends the panel an inactive message.
    /// </summary>
    void ReceiveCall(Dictionary<string, object> data, string message) {
      string session = Field(data, "session");
      object rawActive;
      bool active = data.TryGetValue("active", out rawActive) && rawActive is bool && (bool)rawActive;
      Guid parsed;
      if (active && session != null && session.Length == 36 && Guid.TryParseExact(session, "D", out parsed) && parsed != Guid.Empty) {
        activeCallSession = session;
        callForPanel = message;
        string rawName = Field(data, "name");
        callName = !string.IsNullOrWhiteSpace(rawName) && rawName.Length <= 100 ? rawName : "Voice call";
        object rawConnected; bool connected = data.TryGetValue("connected", out rawConnected) && rawConnected is bool && (bool)rawConnected;
        object rawMic; bool mic = data.TryGetValue("mic", out rawMic) && rawMic is bool && (bool)rawMic;
        // Example: connected with mic true and pingMs 42 gives "In voice  ·  42 ms". When not
        // connected, the status is "Connecting…" whatever the mic says. A ping outside 0–60000, or
        // one not parsed as an int, is left off.
        callStatus = connected ? mic ? "In voice" : "Mic muted" : "Connecting…";
        object rawPing;
        if (connected && data.TryGetValue("pingMs", out rawPing) && rawPing is int) {
          int pingMs = (int)rawPing;
          if (pingMs >= 0 && pingMs <= 60000) callStatus += "  ·  " + pingMs + " ms";
        }
      } else {
        activeCallSession = null;
        callName = callStatus = null;
        callForPanel = "{\"type\":\"cove:overlay:call\",\"active\":false}";
      }
      if (panel != null) panel.Deliver(callForPanel);
      UpdateCallBadge();
    }

    /// <summary>
    /// Any failed condition hides an existing badge; the badge is created lazily on the first
    /// display.
    /// </summary>
    void UpdateCallBadge() {
      if (!showCallBadge || activeCallSession == null || panel != null || !GameIsFocused()) {
        if (callBadge != null && callBadge.Visible) callBadge.Hide();
        return;
      }
      if (callBadge == null) callBadge = new GameOverlayCallBadge();
      callBadge.Display(gameWindow, callName, callStatus);
    }

    /// <summary>
    /// Resetting the stopwatch stops it, so the 15-second expiry in UpdateAudienceBadge does not
    /// fire again.
    /// </summary>
    void ClearAudience() {
      audienceAge.Reset();
      audienceCount = 0;
      audienceForPanel = null;
      audienceBadge?.Hide();
      if (panel != null) panel.Deliver("{\"type\":\"cove:overlay:audience\",\"sharing\":false}");
    }

    /// <summary>
    /// sharing must be true, and tracking, count and names must all be present with the right
    /// types; otherwise the audience is cleared.
    /// </summary>
    void ReceiveAudience(Dictionary<string, object> data) {
      object rawSharing, rawTracking, rawCount, rawNames;
      if (!data.TryGetValue("sharing", out rawSharing) || !(rawSharing is bool) || !(bool)rawSharing ||
          !data.TryGetValue("tracking", out rawTracking) || !(rawTracking is bool) ||
          !data.TryGetValue("count", out rawCount) || !(rawCount is int) ||
          !data.TryGetValue("names", out rawNames)) {
        ClearAudience();
        return;
      }
      bool tracking = (bool)rawTracking;
      int count = (int)rawCount;
      object[] raw = rawNames as object[];
      // count must be 0–65535, names at most 100 and no more than count, and without tracking
      // count must be 0. Example: tracking false with count 3 clears the audience.
      if (count < 0 || count > 65535 || raw == null || raw.Length > 100 ||
          raw.Length > count || (!tracking && count != 0)) {
        ClearAudience();
        return;
      }
      var names = new List<string>();
      // Names are checked and collected only while a panel is open, since only the panel message
      // uses them; one bad name clears everything.
      if (panel != null) foreach (object rawName in raw) {
        string name = rawName as string;
        if (name == null || name.Length == 0 || name.Length > 100) { ClearAudience(); return; }
        names.Add(name);
      }
      audienceAge.Restart();
      audienceCount = count;
      if (panel != null) {
        string message = json.Serialize(new { type = Prefix + "audience", sharing = true, tracking, count, names });
        // The panel is sent a message only when its serialized text differs from the last one
        // delivered.
        if (audienceForPanel != message) { audienceForPanel = message; panel.Deliver(message); }
      }
      UpdateAudienceBadge();
    }

    void UpdateAudienceBadge() {
      // A stale audience, with no message for 15 seconds, is cleared before the badge is
      // considered.
      if (audienceAge.IsRunning && audienceAge.Elapsed.TotalSeconds >= 15) { ClearAudience(); return; }
      if (!showAudienceBadge || panel != null || audienceCount == 0 || !GameIsFocused()) {
        if (audienceBadge != null && audienceBadge.Visible) audienceBadge.Hide();
        return;
      }
      if (audienceBadge == null) audienceBadge = new GameOverlayAudience();
      audienceBadge.Display(gameWindow, audienceCount);
    }

    /// <summary>
    /// Runs on the UI thread from the timer, queued hook events and configuration. Badges refresh
    /// first, then either the open panel is tracked or the foreground window is checked through
    /// StoreGames.
    /// </summary>
    async void InspectForeground() {
      if (!enabled || disposed) return;
      UpdateAudienceBadge();
      UpdateCallBadge();
      IntPtr active = foregroundWindow();
      // Polls every 350 ms while the panel is open or the game is focused, otherwise every 2000 ms
      // with the hook installed or 500 ms without it.
      int fallback = panel != null || GameIsFocused() ? 350 : foregroundHook != IntPtr.Zero ? 2000 : 500;
      if (watch.Interval != fallback) watch.Interval = fallback;

      if (panel != null) {
        bool focused = PanelIsFocused(panel);
        // The panel closes if its target is gone, minimized or owned by another process. Outside
        // the opening sequence it also closes once it loses focus, if another window is in front
        // or the panel has had focus before; so returning to the game after using the panel closes
        // it.
        if (!IsWindow(returnWindow) || IsIconic(returnWindow) || Pid(returnWindow) != returnPid || (!preparing && !focused && (active != returnWindow || panelHadFocus))) { ClosePanel(false); return; }
        panelHadFocus |= focused;
        Rectangle currentArea = Area(returnWindow);
        if (currentArea.Width <= 0 || currentArea.Height <= 0) { ClosePanel(false); return; }
        panel.Follow(currentArea);
        // Keeps retrying the hotkey registration while the panel is open.
        Bind(true);
        return;
      }

      uint pid = Pid(active);
      // While the game is focused the cache stays fresh; otherwise it is released after CacheIdle.
      if (cachedPanel != null) {
        if (GameIsFocused()) lastUsed = DateTime.UtcNow;
        else if (DateTime.UtcNow - lastUsed >= CacheIdle) ReleasePanel();
      }
      // A new handle or pid forgets the previous game, releases the hotkey and hides the toast
      // before any check.
      bool reused = active == examined && pid == examinedPid;
      if (!reused) {
        Unbind();
        gameWindow = examined = IntPtr.Zero;
        examinedPid = 0;
        DismissToast();
      }
      // Within the recheck interval the earlier verdict stands and only the binding is refreshed.
      if (reused && DateTime.UtcNow - checkedAt < TrustCheckInterval) {
        if (GameIsFocused()) Bind(true);
        return;
      }
      // Only one StoreGames check runs at a time; ticks during it return here.
      if (checking || active == IntPtr.Zero) return;
      checking = true;
      int version = generation;
      bool eligible = false;
      try {
        // The check runs on the thread pool, and the owner window is never eligible. Exceptions
        // that StoreGames.Unavailable accepts leave eligible false, while others propagate.
        if (owner.IsHandleCreated && active != owner.Handle)
          eligible = await Task.Run(() => StoreGames.IsGameWindow(active));
      } catch (Exception failure) when (StoreGames.Unavailable(failure)) {
      } finally { checking = false; }
      // A Reset, a disable or a panel opening during the await discards the result.
      if (!enabled || version != generation || panel != null) return;
      // If the foreground changed meanwhile, the result belongs to a window no longer in front, so
      // a fresh check is queued instead of storing it.
      if (active != foregroundWindow() || Pid(active) != pid) { QueueForegroundCheck(); return; }
      examined = active;
      examinedPid = pid;
      checkedAt = DateTime.UtcNow;
      gameWindow = eligible ? active : IntPtr.Zero;
      gamePid = eligible ? pid : 0U;
      if (eligible) {
        Bind(true);
        UpdateAudienceBadge();
        UpdateCallBadge();
        // A panel is prepared ahead of the first hotkey press, unless one is cached or a failure
        // backoff is in effect.
        if (cachedPanel == null && DateTime.UtcNow >= nextWarmAttempt) {
          Rectangle currentArea = Area(active);
          CoreWebView2Environment warmEnvironment = environment();
          if (warmEnvironment != null && currentArea.Width > 0 && currentArea.Height > 0)
            PreparePanel(currentArea, warmEnvironment);
        }
      } else {
        Unbind();
        DismissToast();
      }
    }

    internal void HandleHotKey() {
      if (!enabled || !binding) return;
      // The hotkey toggles: closing gives focus back only when the panel held it.
      if (panel != null) { ClosePanel(PanelIsFocused(panel)); return; }
      if (GameIsFocused()) ShowPanel(gameWindow);
    }

    string Visibility(bool open) {
      return json.Serialize(new { type = Prefix + "visibility", open, shortcut });
    }

    /// <summary>
    /// An existing cached panel is returned as is. current starts as null so the callbacks can
    /// capture it, and they ignore a panel that is no longer the open one.
    /// </summary>
    GameOverlayPanel PreparePanel(Rectangle area, CoreWebView2Environment env) {
      if (cachedPanel != null) return cachedPanel;
      GameOverlayPanel current = null;
      current = new GameOverlayPanel(area, message => ActionFromPanel(current, message), () => {
        if (panel == current) ClosePanel(true);
      });
      cachedPanel = current;
      lastUsed = DateTime.UtcNow;
      // Shared by LoadFailed and initialization errors. It acts only while this panel is still
      // cached: it closes it if open, disposes it, holds off warming for 30 seconds, and reports
      // the failure if it was showing.
      Action failed = () => {
        if (cachedPanel == current) {
          bool wasOpen = panel == current;
          IntPtr returnTo = returnWindow;
          if (wasOpen) ClosePanel(true);
          ReleasePanel();
          nextWarmAttempt = DateTime.UtcNow.AddSeconds(30);
          if (wasOpen) NotifyPanelFailure(returnTo);
        }
      };
      current.LoadFailed += failed;
      StartRenderer(current, env, failed);
      return cachedPanel;
    }

    /// <summary>
    /// Only the listed exception types are sent to the failure handler; any other escapes this
    /// async void method.
    /// </summary>
    async void StartRenderer(GameOverlayPanel current, CoreWebView2Environment env, Action failed) {
      try {
        await current.InitializeAsync(env);
      } catch (Exception failure) when (failure is InvalidOperationException ||
          failure is COMException || failure is IOException ||
          failure is ArgumentException || failure is OperationCanceledException ||
          failure is Win32Exception) {
        failed();
      }
    }

    void ShowPanel(IntPtr target) {
      CoreWebView2Environment env = environment();
      // The target must still be in front when the hotkey or preview is handled.
      if (panel != null || foregroundWindow() != target) return;
      if (env == null) { NotifyPanelFailure(target); return; }
      Rectangle area = Area(target);
      if (area.Width <= 0 || area.Height <= 0) return;
      // This may be a cached panel that is still initializing; ready-time delivery covers that
      // case.
      GameOverlayPanel current = PreparePanel(area, env);
      if (current == null) { NotifyPanelFailure(target); return; }
      DismissToast();
      audienceBadge?.Hide();
      callBadge?.Hide();
      returnWindow = target;
      returnPid = Pid(target);
      // While preparing is set, InspectForeground skips its focus test, so the panel is not closed
      // before activation takes effect.
      preparing = true;
      panel = current;
      current.Follow(area);
      current.ShowWorkspace();
      current.Activate();
      SetForegroundWindow(current.Handle);
      // Records whether activation actually gave the panel focus, which later decides when losing
      // focus closes it.
      panelHadFocus = PanelIsFocused(current);
      preparing = false;
      Bind(true);
      postJson(Visibility(true));
      DeliverOpeningState(current);
    }

    /// <summary>
    /// Also run when the panel sends "ready", so a panel still loading gets the same set once it
    /// can take it.
    /// </summary>
    void DeliverOpeningState(GameOverlayPanel current) {
      current.Deliver(Visibility(true));
      if (state != null) current.Deliver(state);
      if (audienceForPanel != null) current.Deliver(audienceForPanel);
      if (callForPanel != null) current.Deliver(callForPanel);
    }

    /// <summary>
    /// The host is always told. A toast appears only when the target is the focused game window, so
    /// a failed preview gets none.
    /// </summary>
    void NotifyPanelFailure(IntPtr target) {
      postJson("{\"type\":\"cove:overlay:error\",\"reason\":\"panel\"}");
      if (target != gameWindow || !GameIsFocused()) return;
      if (toast == null) toast = new GameOverlayToast(foregroundWindow);
      toast.Display(target, "Overlay couldn’t open", "Press the shortcut to try again.", ShortcutLabel());
    }

    /// <summary>
    /// Messages from a stale panel or over 96 KiB are dropped. Layout and "ready" are accepted
    /// without focus; every other action needs the panel in front.
    /// </summary>
    void ActionFromPanel(GameOverlayPanel source, string message) {
      if (!enabled || panel != source || message == null || message.Length > 96 * 1024) return;
      var data = Decode(message);
      if (data == null) return;
      string type = Field(data, "type");
      if (type == Prefix + "layout") { source.UpdateLayout(data); return; }
      if (type != Prefix + "action") return;
      string action = Field(data, "action");
      if (action == "ready") { DeliverOpeningState(source); return; }
      if (!PanelIsFocused(source)) return;
      panelHadFocus = true;
      if (action == "close") { ClosePanel(true); return; }
      var forward = new Dictionary<string, object> {
        ["type"] = Prefix + "action", ["action"] = action,
      };
      if (action == "microphone" || action == "audio") {
        // Call controls are forwarded only for the session currently active.
        if (activeCallSession == null || Field(data, "session") != activeCallSession) return;
        forward["session"] = activeCallSession;
      }
      else if (action != "refresh") {
        if (action != "read" && action != "select" && action != "send" && action != "older" && action != "retry") return;
        string key = Field(data, "key");
        // select and retry may omit key; when key is present it must be 1–128 characters.
        if (key == null ? action != "select" && action != "retry" : key.Length == 0 || key.Length > 128) return;
        forward["key"] = key;
        if (action == "send") {
          string body = Field(data, "body"), nonce = Field(data, "nonce");
          // send needs a non-blank body up to 8000 characters and a nonce of 1–128 characters.
          if (string.IsNullOrWhiteSpace(body) || body.Length > 8000 || string.IsNullOrEmpty(nonce) || nonce.Length > 128) return;
          forward["body"] = body;
          forward["nonce"] = nonce;
        } else if (action == "read") {
          string through = Field(data, "through");
          if (string.IsNullOrEmpty(through) || through.Length > 128) return;
          forward["through"] = through;
        }
      }
      postJson(json.Serialize(forward));
    }

    void DismissToast() { if (toast != null) toast.HideToast(); }

    /// <summary>
    /// Hides the panel but keeps it cached and clears the panel-only state. Focus goes back only if
    /// restore is set, the panel had focus, and the old window is still alive, in the same process
    /// and not minimized.
    /// </summary>
    void ClosePanel(bool restore) {
      GameOverlayPanel current = panel;
      if (current == null) return;
      bool focused = PanelIsFocused(current);
      panel = null;
      state = null;
      audienceForPanel = null;
      preparing = false;
      IntPtr previous = returnWindow;
      uint previousPid = returnPid;
      returnWindow = IntPtr.Zero;
      returnPid = 0;
      current.Deliver(Visibility(false));
      bool restoring = restore && focused && IsWindow(previous) && Pid(previous) == previousPid && !IsIconic(previous);
      if (restoring) SetForegroundWindow(previous);
      current.HideWorkspace();
      uint pid;
      // SetActiveWindow is added only when the old window belongs to this thread, as with a
      // preview over the owner.
      if (restoring && GetWindowThreadProcessId(previous, out pid) == GetCurrentThreadId()) SetActiveWindow(previous);
      // The idle time before the cache is released counts from this close.
      lastUsed = DateTime.UtcNow;
      // When called from Reset, enabled is still true at this point, so the host is told as well.
      if (enabled) postJson(Visibility(false));
    }

    void ReleasePanel() {
      GameOverlayPanel current = cachedPanel;
      // The cache field is cleared before disposal, so the failure handler's cachedPanel test no
      // longer matches this panel.
      cachedPanel = null;
      if (current == null) return;
      current.Dispose();
    }

    /// <summary>
    /// Incrementing generation invalidates any pending check. The timer and hook stop before the
    /// panel closes and the state clears, so no inspection reopens anything midway.
    /// </summary>
    internal void Reset() {
      if (disposed) return;
      generation++;
      watch.Stop();
      if (foregroundHook != IntPtr.Zero) UnhookWinEvent(foregroundHook);
      foregroundHook = IntPtr.Zero;
      foregroundCheckQueued = false;
      ClosePanel(true);
      ReleasePanel();
      enabled = notices = false;
      activeCallSession = callForPanel = callName = callStatus = null;
      showCallBadge = false; callBadge?.Dispose(); callBadge = null;
      nextWarmAttempt = DateTime.MinValue;
      ClearAudience();
      showAudienceBadge = false;
      DismissToast(); Unbind();
      available = null;
      state = null;
      gameWindow = examined = IntPtr.Zero; gamePid = examinedPid = 0;
    }

    /// <summary>
    /// Reset already disposed the call badge; the toast, the audience badge and the timer are
    /// disposed here.
    /// </summary>
    public void Dispose() { if (disposed) return; Reset(); disposed = true; watch.Dispose(); toast?.Dispose(); audienceBadge?.Dispose(); }
    /// <summary>
    /// Field order matches the Win32 RECT layout that GetClientRect fills.
    /// </summary>
    struct WinRect { public int Left, Top, Right, Bottom; }
  }

  /// <summary>
  /// Base for the overlay windows: display affinity 0x11 (WDA_EXCLUDEFROMCAPTURE) is set on each
  /// new handle, so it is reapplied if the handle is recreated.
  /// </summary>
  class GameOverlayWindow : Form {
    [DllImport("user32.dll")] static extern bool SetWindowDisplayAffinity(IntPtr window, uint affinity);
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); SetWindowDisplayAffinity(Handle, 0x00000011); }
  }

  class PassiveGameOverlay : GameOverlayWindow {
    protected override bool ShowWithoutActivation { get { return true; } }
    protected override CreateParams CreateParams {
      get {
        // Adds no-activate, layered, tool-window and transparent extended styles, so the window
        // takes no focus, stays off the taskbar and lets mouse input pass through.
        CreateParams p = base.CreateParams; p.ExStyle |= 0x08000000 | 0x00080000 | 0x00000080 | 0x00000020; return p;
      }
    }
    protected override void WndProc(ref Message m) {
      // Answers hit tests with HTTRANSPARENT so clicks reach the window underneath.
      if (m.Msg == 0x0084) { m.Result = new IntPtr(-1); return; }
      // Answers mouse activation with MA_NOACTIVATE so a click never takes focus away from the
      // game.
      if (m.Msg == 0x0021) { m.Result = new IntPtr(3); return; }
      base.WndProc(ref m);
    }
  }
}
