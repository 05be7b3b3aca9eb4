/*
 * Shows call controls on the window's taskbar thumbnail, draws a borderless resizable window
 * frame, and draws a custom title bar for it. `TaskbarCalls` takes colon-separated text commands
 * that carry a session GUID and a state bitmask. `Sync` turns that state into five shell thumbnail
 * buttons with freshly drawn icons. A click on one of those buttons comes back as a window command
 * and is reported through the `post` callback as a matching action string. `CoveFrame` removes the
 * system caption but keeps native resizing, snapping and maximizing by handling the non-client
 * messages itself. `WindowBar` supplies the navigation buttons, the window controls and a centred
 * title, and passes hit-tests on its empty space to the frame.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Cove.Desktop {
internal sealed partial class TaskbarCalls : IDisposable {
  /// <summary>
  /// Registered message that the shell sends to top-level windows when their taskbar button is
  /// created. `HandleMessage` treats it as the signal to add the buttons again from scratch.
  /// </summary>
  private static readonly int ShellReady = RegisterWindowMessage("TaskbarButtonCreated");
  /// <summary>
  /// Button ids run from `FirstId` to `FirstId + Count - 1`, one per `Button` value. `Actions`,
  /// `Button` and the loops in `Sync` all depend on the same order and count.
  /// </summary>
  private const int FirstId = 17184, Count = 5;
  private static readonly string[] Actions = { "microphone", "audio", "camera", "stop-share", "leave" };
  private enum Button { Microphone, Audio, Camera, StopShare, Leave }
  private readonly Action<string> post;
  private ITaskbarList3 shell;
  /// <summary>
  /// `ready` means the shell has announced the taskbar button. `installed` means
  /// `ThumbBarAddButtons` has succeeded for the current shell object, so later syncs must use
  /// update instead of add.
  /// </summary>
  private bool ready, installed;
  private string session;
  [Flags] private enum State
  {
    /// <summary>
    /// The nine flags add up to 511, which is why `Receive` accepts values from 0 through 511.
    /// </summary>
    MicOn = 1, MicEnabled = 2, CameraOn = 4, CameraEnabled = 8, Sharing = 16,
    LeaveEnabled = 32, CameraVisible = 64, AudioOn = 128, AudioEnabled = 256,
  }
  private State state;
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int RegisterWindowMessage(string name);
  [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr icon);

  internal TaskbarCalls(Action<string> post) { this.post = post; }

  /// <summary>
  /// Accepts "cove:taskbar:clear:&lt;guid&gt;" or "cove:taskbar:state:&lt;guid&gt;:&lt;value&gt;".
  /// The GUID must be in 36-character "D" form. It is then kept and compared as the exact text
  /// received, so a GUID with different letter case counts as a different session. Any malformed
  /// command is silently ignored.
  /// </summary>
  internal void Receive(string command, IntPtr hwnd, int dpi) {
    // A GUID plus the longest prefix and value fits well under 72 characters, so longer input is
    // rejected before it is split.
    if (command.Length > 72) return;
    string[] parts = command.Split(':');
    Guid session;
    if (parts.Length < 4 || parts[0] != "cove" || parts[1] != "taskbar"
        || !Guid.TryParseExact(parts[3], "D", out session)) return;
    if (parts.Length == 4 && parts[2] == "clear") {
      // A clear only takes effect for the session currently shown, so a stale clear from an
      // earlier call cannot hide the buttons of a newer one.
      if (parts[3] == this.session) Clear(hwnd, dpi);
    } else if (parts.Length == 5 && parts[2] == "state"
        && int.TryParse(parts[4], NumberStyles.None, CultureInfo.InvariantCulture, out var value)
        && value >= 0 && value <= 511) {
      // Skips the shell round-trip when nothing would change, but still resyncs if the buttons
      // were never installed.
      if (this.session == parts[3] && (int) state == value && installed) return;
      this.session = parts[3]; state = (State) value; Sync(hwnd, dpi);
    }
  }

  /// <summary>
  /// The thumbnail interface offers no way to remove buttons. Clearing therefore resyncs with no
  /// session, which makes `Visible` false for every button so they are hidden.
  /// </summary>
  internal void Clear(IntPtr hwnd, int dpi) {
    if (session == null) return;
    session = null; state = (State) 0; Sync(hwnd, dpi);
  }
  private bool Has(State flag) { return (state & flag) != 0; }
  /// <summary>
  /// Camera and stop-share appear only when their flags are set. The other three buttons are
  /// visible whenever a session exists.
  /// </summary>
  private bool Visible(Button button) {
    if (session == null) return false;
    return button == Button.Camera ? Has(State.CameraVisible)
      : button == Button.StopShare ? Has(State.Sharing) : true;
  }
  private bool Enabled(Button button) {
    switch (button) {
      case Button.Microphone: return Has(State.MicEnabled);
      case Button.Audio: return Has(State.AudioEnabled);
      case Button.Camera: return Has(State.CameraEnabled);
      case Button.Leave: return Has(State.LeaveEnabled);
      // Stop-share is enabled exactly when it is visible, because both depend on `Sharing`.
      default: return Has(State.Sharing);
    }
  }
  private string Label(Button button) {
    switch (button) {
      case Button.Microphone: return Has(State.MicOn) ? "Mute microphone" : "Unmute microphone";
      case Button.Audio: return Has(State.AudioOn) ? "Mute call audio" : "Restore call audio";
      case Button.Camera: return Has(State.CameraOn) ? "Turn camera off" : "Turn camera on";
      case Button.StopShare: return "Stop screen sharing";
      default: return "Leave call";
    }
  }

  /// <summary>
  /// Returns true when the message belonged to the thumbnail bar, so the caller should not process
  /// it further.
  /// </summary>
  internal bool HandleMessage(Message message, int dpi) {
    // `ResetShell` runs first because a new taskbar button, for example after the shell restarts,
    // has none of the old buttons. It also clears `ready`, so `ready` must be set again after it
    // before `Sync` can add the buttons.
    if (message.Msg == ShellReady) { ResetShell(); ready = true; Sync(message.HWnd, dpi); return true; }
    if (message.Msg != 0x0111) return false;
    long wParam = message.WParam.ToInt64();
    // For a window command, the low word holds the control id and the high word holds the
    // notification code. For example, id 17186 gives index 2, which is the camera button.
    int index = (int) (wParam & 0xffff) - FirstId;
    // 0x1800 is the shell's thumbnail-button click notification. Commands from menus or other
    // controls fall through to the caller unchanged.
    if (((wParam >> 16) & 0xffff) != 0x1800 || index < 0 || index >= Count) return false;
    Button button = (Button) index;
    // The state is checked again, so a click that arrives after the button was hidden or disabled
    // is still consumed but not posted.
    if (installed && Visible(button) && Enabled(button))
      post.Invoke("cove:taskbar:action:" + session + ":" + Actions[index]);
    return true;
  }

  /// <summary>
  /// Does nothing until the shell is ready and the window has a handle. It also does nothing when
  /// there is no session and nothing was ever installed.
  /// </summary>
  internal void Sync(IntPtr hwnd, int dpi) {
    if (!ready || hwnd == IntPtr.Zero || (!installed && session == null)) return;
    var buttons = new ThumbButton[Count];
    try {
      if (shell == null) { shell = (ITaskbarList3) new TaskbarList(); shell.HrInit(); }
      for (int i = 0; i < Count; i++) {
        Button button = (Button) i;
        bool visible = Visible(button);
        // Hidden buttons set only the flags mask (0x8) with the hidden flag (8). Visible ones also
        // set the icon and tooltip masks and use flags 0 for enabled or 1 for disabled.
        buttons[i] = new ThumbButton {
          Mask = visible ? 0xEu : 0x8u, Id = (uint) (FirstId + i),
          Icon = visible ? MakeIcon(button, dpi) : IntPtr.Zero,
          Tip = Label(button), Flags = visible ? (Enabled(button) ? 0u : 1u) : 8u,
        };
      }
      // If `ThumbBarAddButtons` throws, `installed` stays false and the next sync tries to add the
      // buttons again.
      if (installed) shell.ThumbBarUpdateButtons(hwnd, Count, buttons);
      else { shell.ThumbBarAddButtons(hwnd, Count, buttons); installed = true; }
    } catch (COMException) {
    } finally {
      // Icons are created anew on every sync and destroyed here whether or not the shell call
      // succeeded.
      foreach (var button in buttons) if (button.Icon != IntPtr.Zero) DestroyIcon(button.Icon);
    }
  }

  private IntPtr MakeIcon(Button button, int dpi) {
    // Rounds 32 × dpi / 96 to the nearest pixel, with a floor of 16. At 96 dpi, 3120 / 96 gives
    // 32. At 144 dpi, 4656 / 96 gives 48. At 48 dpi, 1584 / 96 gives 16.
    int size = Math.Max(16, (32 * dpi + 48) / 96);
    using (var bitmap = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
    using (var graphics = Graphics.FromImage(bitmap))
    using (var path = new GraphicsPath()) {
      // Every glyph below is drawn on a 24 × 24 grid that this transform scales to the icon size.
      graphics.SmoothingMode = SmoothingMode.AntiAlias; graphics.ScaleTransform(size / 24f, size / 24f);
      bool slashed = false;
      switch (button) {
        case Button.Microphone:
          path.AddArc(9, 3, 6, 6, 180, 180); path.AddArc(9, 9, 6, 6, 0, 180); path.CloseFigure();
          path.StartFigure(); path.AddArc(5.5f, 6, 13, 12, 0, 180); path.StartFigure();
          path.AddLine(12, 18, 12, 21); path.StartFigure(); path.AddLine(9, 21, 15, 21);
          slashed = !Has(State.MicOn); break;
        case Button.Audio:
          path.AddArc(4, 4, 16, 17, 180, 180); path.StartFigure();
          path.AddRectangle(new RectangleF(4, 12.5f, 3.5f, 6)); path.StartFigure();
          path.AddRectangle(new RectangleF(16.5f, 12.5f, 3.5f, 6)); slashed = !Has(State.AudioOn); break;
        case Button.Camera:
          path.AddRectangle(new RectangleF(3.5f, 6.5f, 11.5f, 11));
          path.AddPolygon(new[] { new PointF(15, 10.4f), new PointF(20.5f, 7.5f), new PointF(20.5f, 16.5f), new PointF(15, 13.6f) });
          slashed = !Has(State.CameraOn); break;
        case Button.StopShare:
          path.AddRectangle(new RectangleF(3, 4.5f, 18, 13)); path.AddRectangle(new RectangleF(10, 9, 4, 4));
          path.StartFigure(); path.AddLine(12, 17.5f, 12, 20.5f); path.StartFigure();
          path.AddLine(8, 20.5f, 16, 20.5f); break;
        default:
          // A phone receiver is longer and lower than a hangup glyph.
          // Positive Y is down, so the negative bowl is the visible top.
          path.AddBezier(2.5f, 14, 3, 5, 21, 5, 21.5f, 14); path.AddLine(21.5f, 14, 17.4f, 16.2f);
          path.AddLine(17.4f, 16.2f, 15.9f, 12.6f); path.AddBezier(15.9f, 12.6f, 14, 11.6f, 10, 11.6f, 8.1f, 12.6f);
          path.AddLine(8.1f, 12.6f, 6.6f, 16.2f); path.CloseFigure(); break;
      }
      // Leave is drawn in its own hue and muted states in another. High contrast mode switches to
      // system colours instead.
      Color line = SystemInformation.HighContrast ? SystemColors.WindowText
        : button == Button.Leave ? Color.FromArgb(255, 156, 135) : slashed ? Color.FromArgb(255, 192, 143)
        : Color.FromArgb(255, 241, 218);
      using (var backing = Stroke(SystemInformation.HighContrast ? SystemColors.Window : Color.FromArgb(219, 50, 42, 36), 3.8f))
      using (var pen = Stroke(line, 1.85f)) {
        // Drawing the wide backing stroke first and the thin pen on top gives the glyph an
        // outline, so it stays readable over any thumbnail content. The slash is drawn in the same
        // two passes.
        graphics.DrawPath(backing, path); graphics.DrawPath(pen, path);
        if (slashed) { graphics.DrawLine(backing, 3, 3, 21, 21); graphics.DrawLine(pen, 3, 3, 21, 21); }
      }
      return bitmap.GetHicon();
    }
  }

  /// <summary>
  /// Round caps and joins keep the thin strokes and slashes from ending in square corners.
  /// </summary>
  private static Pen Stroke(Color color, float size) {
    return new Pen(color, size) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
  }
  /// <summary>
  /// Besides releasing the shell object, this clears both flags, so nothing syncs until the next
  /// `ShellReady` and the buttons are then added anew.
  /// </summary>
  internal void ResetShell() {
    installed = false; ready = false;
    if (shell != null) { Marshal.ReleaseComObject(shell); shell = null; }
  }
  public void Dispose() { session = null; ResetShell(); }

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 8)]
  private struct ThumbButton {
    internal uint Mask, Id, Bitmap; internal IntPtr Icon;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] internal string Tip;
    internal uint Flags;
  }

  [ComImport, Guid("EA1AFB91-9E28-4B86-90E9-9E9F8A5EEFAF"),
   InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  private interface ITaskbarList3 {
    void HrInit(); void AddTab(IntPtr hwnd); void DeleteTab(IntPtr hwnd); void ActivateTab(IntPtr hwnd);
    void SetActiveAlt(IntPtr hwnd); void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
    void SetProgressValue(IntPtr hwnd, ulong completed, ulong total); void SetProgressState(IntPtr hwnd, uint flags);
    void RegisterTab(IntPtr tab, IntPtr parent); void UnregisterTab(IntPtr tab); void SetTabOrder(IntPtr tab, IntPtr before);
    void SetTabActive(IntPtr tab, IntPtr parent, uint reserved);
    void ThumbBarAddButtons(IntPtr hwnd, uint count, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), In] ThumbButton[] buttons);
    void ThumbBarUpdateButtons(IntPtr hwnd, uint count, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), In] ThumbButton[] buttons);
  }
}
/// <summary>
/// A form with no system border that puts the resize, system-menu, minimize and maximize styles
/// back. Windows then still offers edge resizing, snapping and minimize/maximize behaviour, while
/// this class reports where the edges and caption are.
/// </summary>
internal abstract class CoveFrame : Form {
  [StructLayout(LayoutKind.Sequential)] private struct Limits {
    public Point Reserved, MaxSize, MaxPosition, MinTrack, MaxTrack;
  }
  [DllImport("user32.dll")] private static extern bool IsZoomed(IntPtr window);
  [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
  [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(
    IntPtr window, int attribute, ref int value, int bytes);
  private const int
    HitTest = 0x0084, CalcSize = 0x0083, MinMaxInfo = 0x0024, ActivateFrame = 0x0086, WindowPositionChanged = 0x0047,
    ThemeChanged = 0x031a, ImmersiveDarkMode = 20, BorderColor = 34;
  private const int
    ResizeFrame = 0x00040000, SystemMenu = 0x00080000, MinimizeBoxStyle = 0x00020000, MaximizeBoxStyle = 0x00010000;
  private int nativeTopInset;
  private bool wasMinimizedOrMaximized;
  private bool restoringBounds;
  /// <summary>
  /// Width of the resize band in pixels, which is 0 when maximized. It is 4 at 96 dpi, 6 at 144
  /// dpi, and never less than 3 otherwise.
  /// </summary>
  internal int Grip { get { return WindowState == FormWindowState.Maximized ? 0 : Math.Max(3, 4 * DeviceDpi / 96); } }
  protected abstract Rectangle CaptionBounds { get; }
  protected CoveFrame() { FormBorderStyle = FormBorderStyle.None; }
  protected override CreateParams CreateParams {
    get { var parameters = base.CreateParams; parameters.Style |= ResizeFrame | SystemMenu | MinimizeBoxStyle | MaximizeBoxStyle; return parameters; }
  }
  protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); ApplyFrameTheme(); }
  private void ApplyFrameTheme() {
    bool contrast = SystemInformation.HighContrast;
    // 1 turns on dark mode. -1 and -2 are the system's "default colour" and "no border colour"
    // values, so high contrast keeps the default border and the normal theme removes the border.
    int darkMode = contrast ? 0 : 1, borderColor = contrast ? -1 : -2;
    DwmSetWindowAttribute(Handle, ImmersiveDarkMode, ref darkMode, 4);
    DwmSetWindowAttribute(Handle, BorderColor, ref borderColor, 4);
  }
  protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified) {
    // When the window comes back from minimized or maximized, the stored normal bounds already
    // include the top inset. This drops a height request that is exactly that much taller, so the
    // window does not grow by the inset on every restore.
    if (restoringBounds && width == Width && height == Height + nativeTopInset) height = Height;
    base.SetBoundsCore(x, y, width, height, specified);
  }
  protected override void WndProc(ref Message m) {
    // Offset 4 is the top edge of the first rectangle in the size-calculation data.
    if (m.Msg == CalcSize && m.LParam != IntPtr.Zero) {
      if (!IsZoomed(m.HWnd)) {
        int original = Marshal.ReadInt32(m.LParam, 4);
        // Let DefWindowProc apply the normal frame inset, then undo it on the
        // top edge only so the other sides keep reliable edges/corners.
        base.WndProc(ref m);
        nativeTopInset = Marshal.ReadInt32(m.LParam, 4) - original;
        Marshal.WriteInt32(m.LParam, 4, original);
      }
      // A zero result keeps the adjusted rectangle as the client area. When maximized, the whole
      // window rectangle becomes client area.
      m.Result = IntPtr.Zero; return;
    }
    if (m.Msg == WindowPositionChanged) {
      // Minimized counts here too, because both minimized and maximized windows are restored
      // through their normal bounds.
      bool zoomed = IsZoomed(m.HWnd) || IsIconic(m.HWnd);
      bool previousRestoring = restoringBounds;
      // Restore uses NORMAL bounds already containing WM_NCCALCSIZE's inset.
      restoringBounds = wasMinimizedOrMaximized && !zoomed;
      wasMinimizedOrMaximized = zoomed;
      // The flag is restored afterwards, so it only affects `SetBoundsCore` calls made while this
      // message is being handled.
      try { base.WndProc(ref m); } finally { restoringBounds = previousRestoring; }
      return;
    }
    if (m.Msg == ActivateFrame && !SystemInformation.HighContrast) {
      // An lParam of -1 tells the default handler not to repaint the non-client area on
      // activation, which would otherwise flash a system frame.
      m.LParam = new IntPtr(-1);
      base.WndProc(ref m); return;
    }
    if (m.Msg == ThemeChanged) {
      base.WndProc(ref m); ApplyFrameTheme(); return;
    }
    if (m.Msg == MinMaxInfo && m.LParam != IntPtr.Zero) {
      base.WndProc(ref m);
      // The structure holds the reserved point, maximized size, maximized position and min/max
      // tracking sizes, in that order, which `Limits` mirrors.
      var limits = (Limits) Marshal.PtrToStructure(m.LParam, typeof(Limits));
      var screen = Screen.FromHandle(m.HWnd);
      var area = screen.WorkingArea;
      // Maximized position is relative to the monitor origin. On a monitor at (1920, 0) with a
      // 40-pixel taskbar on top, this gives (0, 40), so a maximized window leaves the taskbar
      // visible.
      limits.MaxPosition = new Point(area.Left - screen.Bounds.Left, area.Top - screen.Bounds.Top);
      limits.MaxSize = new Point(area.Width, area.Height);
      Marshal.StructureToPtr(limits, m.LParam, false); return;
    }
    if (m.Msg == HitTest) {
      // The point is in screen coordinates, and each half is cast to `short` so positions on
      // monitors left of or above the primary one stay negative.
      long raw = m.LParam.ToInt64(); var client = PointToClient(new Point((short) raw, (short) (raw >> 16)));
      int grip = Grip;
      bool left = client.X < grip, right = client.X >= ClientSize.Width - grip;
      bool top = client.Y < grip, bottom = client.Y >= ClientSize.Height - grip;
      // Uses the standard hit-test codes: 13, 14, 16 and 17 are the corners, 12 and 15 the top and
      // bottom edges, 10 and 11 the left and right edges, 2 is caption and 1 is client. Corners
      // take priority over edges, and edges over the caption.
      int hit = top ? (left ? 13 : right ? 14 : 12) : bottom ? (left ? 16 : right ? 17 : 15)
              : left ? 10 : right ? 11 : CaptionBounds.Contains(client) ? 2 : 1;
      m.Result = new IntPtr(hit); return;
    }
    base.WndProc(ref m);
  }
}

internal sealed class WindowBar : Panel {
  private readonly Form owner;
  private readonly ControlButton back, forward, update, minimize, maximize, close;
  internal event EventHandler UpdateRequested;
  private enum Symbol { Back, Forward, Update, Minimize, Maximize, Close }
  private readonly ToolTip tips = new ToolTip();
  /// <summary>
  /// Title text shown in the bar. `Context` keeps it non-empty, trimmed and at most 180 characters.
  /// </summary>
  private string context = "Cove";
  internal WindowBar(Form owner, Action goBack, Action goForward) {
    this.owner = owner;
    Dock = DockStyle.Top; Height = 33; BackColor = Color.FromArgb(36, 32, 30);
    AccessibleName = "Cove title bar"; Font = DesktopFonts.Text(10f);
    SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
    back = Add(Symbol.Back, "Back", goBack);
    forward = Add(Symbol.Forward, "Forward", goForward);
    // The update button stays hidden until `SetAvailableUpdate` receives a version.
    update = Add(Symbol.Update, "Update Cove", () => UpdateRequested?.Invoke(update, EventArgs.Empty));
    update.Visible = false;
    minimize = Add(Symbol.Minimize, "Minimize", () => owner.WindowState = FormWindowState.Minimized);
    maximize = Add(Symbol.Maximize, "Maximize", () => owner.WindowState = owner.WindowState == FormWindowState.Maximized
      ? FormWindowState.Normal : FormWindowState.Maximized);
    close = Add(Symbol.Close, "Close Cove", owner.Close);
    owner.SizeChanged += (s, e) => SyncMaximize();
    // Both navigation buttons start out disabled until the owner reports history.
    History(false, false);
  }
  private ControlButton Add(Symbol symbol, string name, Action click) {
    var button = new ControlButton(symbol, name);
    button.Click += (s, e) => click();
    tips.SetToolTip(button, name); Controls.Add(button); return button;
  }
  internal void History(bool canBack, bool canForward) {
    back.Enabled = canBack; forward.Enabled = canForward;
  }
  internal void SetAvailableUpdate(Version version) {
    if (version != null) {
      // `ToString(3)` shows major.minor.build and throws if the version has fewer parts.
      update.AccessibleName = "Update Cove to " + version.ToString(3);
      tips.SetToolTip(update, update.AccessibleName);
    }
    update.Visible = version != null; Invalidate();
  }
  internal void Context(string value) {
    // For example, "  Inbox · Cove " becomes "Inbox": it is trimmed first, then the
    // seven-character suffix is removed.
    context = string.IsNullOrWhiteSpace(value) ? "Cove" : value.Trim();
    // Cove already identifies the frame, so drop a trailing " · Cove"
    // instead of showing it twice.
    if (context.EndsWith(" · Cove", StringComparison.Ordinal))
      context = context.Substring(0, context.Length - 7);
    if (context.Length > 180) context = context.Substring(0, 180);
    Invalidate();
  }
  private void SyncMaximize() {
    // The owner's `SizeChanged` can fire before the constructor has created this button.
    if (maximize == null) return;
    maximize.RestoredIcon = owner.WindowState == FormWindowState.Maximized;
    maximize.AccessibleName = maximize.RestoredIcon ? "Restore window" : "Maximize";
    tips.SetToolTip(maximize, maximize.AccessibleName); maximize.Invalidate();
  }
  protected override void OnLayout(LayoutEventArgs e) {
    // `Add` calls `Controls.Add`, which triggers layout before every button field is assigned, so
    // layout waits until the last one (`close`) exists.
    base.OnLayout(e); if (close == null) return;
    int navigation = 32 * DeviceDpi / 96, width = 43 * DeviceDpi / 96;
    // Primary native navigation takes the existing leading edge; controls stay trailing.
    back.SetBounds(0, 0, navigation, Height); forward.SetBounds(navigation, 0, navigation, Height);
    // The update slot is kept even while the button is hidden, so the other controls never shift.
    // For a width of 800 at 96 dpi, the slots start at 628, 671, 714 and 757.
    update.SetBounds(Width - width * 4, 0, width, Height);
    minimize.SetBounds(Width - width * 3, 0, width, Height);
    maximize.SetBounds(Width - width * 2, 0, width, Height);
    close.SetBounds(Width - width, 0, width, Height);
  }
  protected override void OnPaint(PaintEventArgs e) {
    base.OnPaint(e); if (minimize == null) return;
    int left = forward.Right + 8, right = (update.Visible ? update.Left : minimize.Left) - 8;
    int iconSize = 17 * DeviceDpi / 96;
    int textGap = 6 * DeviceDpi / 96;
    // The title is skipped entirely when there is not even room for the icon, the gap and a few
    // characters.
    if (right - left < iconSize + textGap + 12) return;
    // Centre the combined symbol/name in the space left by the navigation
    // and controls.
    var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
      | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
    int available = Math.Min(right - left - iconSize - textGap,
      TextRenderer.MeasureText(e.Graphics, context, Font,
        new Size(int.MaxValue, Height), flags).Width);
    int contextWidth = iconSize + textGap + available;
    // Centres the title across the whole bar, then clamps it between the navigation and the
    // controls. At 96 dpi with a width of 800, `left` is 72, `right` is 663 and a 100-pixel title
    // gives a width of 123, which lands at x = 338.
    int drawX = Math.Max(left, Math.Min((Width - contextWidth) / 2, right - contextWidth));
    if (owner.Icon != null)
      e.Graphics.DrawIcon(owner.Icon, new Rectangle(
        drawX, (Height - iconSize) / 2, iconSize, iconSize));
    TextRenderer.DrawText(e.Graphics, context, Font,
      new Rectangle(drawX + iconSize + textGap, 0, available, Height), ForeColor, flags);
  }
  protected override void WndProc(ref Message m) {
    // Answers the hit-test as transparent, so the frame beneath decides whether the spot is
    // caption or resize edge. That is what lets the bar drag the window.
    if (m.Msg == 0x0084) { m.Result = new IntPtr(-1); return; }
    base.WndProc(ref m);
  }
  protected override void Dispose(bool disposing) {
    // The tooltip component is not a child control, so it has to be disposed here.
    if (disposing) tips.Dispose();
    base.Dispose(disposing);
  }
  private sealed class ControlButton : Button {
    private readonly Symbol symbol;
    private bool hover;
    internal bool RestoredIcon;
    internal ControlButton(Symbol symbol, string label) {
      this.symbol = symbol; AccessibleName = label; UseVisualStyleBackColor = false;
      FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0;
      SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
    }
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
    protected override void OnPaint(PaintEventArgs e) {
      var graphics = e.Graphics;
      // When not hovered, the button fills with the bar's colour so it blends in. Close gets its
      // own warning tint when hovered.
      var background = hover && Enabled ? (symbol == Symbol.Close ? Color.FromArgb(153, 65, 49)
        : Color.FromArgb(68, 57, 50)) : Parent.BackColor;
      graphics.Clear(background);
      graphics.TranslateTransform(Width / 2f, Height / 2f);
      // After centring and scaling, each glyph is drawn in 96-dpi units around (0, 0).
      float dpiScale = DeviceDpi / 96f; graphics.ScaleTransform(dpiScale, dpiScale);
      graphics.SmoothingMode = SmoothingMode.AntiAlias;
      Color line = symbol == Symbol.Update ? DesktopPalette.Accent : Color.FromArgb(242, 229, 218);
      using (var pen = new Pen(Enabled ? line : Color.FromArgb(127, 116, 106), 1.4f)) {
        switch (symbol) {
          case Symbol.Back: case Symbol.Forward: {
            // One arrow shape serves both directions, mirrored by the sign of `direction`.
            int direction = symbol == Symbol.Forward ? 1 : -1;
            graphics.DrawLine(pen, -5 * direction, 0, 5 * direction, 0);
            graphics.DrawLines(pen, new[] {
              new Point(-direction, -5), new Point(5 * direction, 0), new Point(-direction, 5) }); break;
          }
          case Symbol.Update:
            pen.EndCap = pen.StartCap = LineCap.Round; pen.LineJoin = LineJoin.Round;
            graphics.DrawLine(pen, 0, -7, 0, 2);
            graphics.DrawLines(pen, new[] {
              new Point(-4, -1), new Point(0, 3), new Point(4, -1) });
            graphics.DrawLines(pen, new[] {
              new Point(-6, 3), new Point(-6, 6), new Point(6, 6), new Point(6, 3) }); break;
          case Symbol.Minimize:
            graphics.DrawLine(pen, -5, 3, 5, 3); break;
          case Symbol.Maximize:
            // Shows the restore glyph, two overlapping squares, while the owner is maximized, as
            // kept in step by `SyncMaximize`.
            if (RestoredIcon) {
              graphics.DrawLines(pen, new[] { new Point(-2, -5), new Point(5, -5), new Point(5, 2), new Point(3, 2) });
              graphics.DrawRectangle(pen, -5, -2, 7, 7);
            } else graphics.DrawRectangle(pen, -5, -5, 10, 10);
            break;
          case Symbol.Close:
            graphics.DrawLine(pen, -5, -5, 5, 5); graphics.DrawLine(pen, 5, -5, -5, 5); break;
        }
      }
      // The transform is reset first, so the focus rectangle is drawn in device pixels, 3 pixels
      // inside the edges.
      if (Focused && ShowFocusCues) {
        graphics.ResetTransform();
        ControlPaint.DrawFocusRectangle(graphics,
          Rectangle.Inflate(ClientRectangle, -3, -3), Color.Bisque, background);
      }
    }
  }
}
}
