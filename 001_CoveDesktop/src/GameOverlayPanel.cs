/*
 * Hosts the overlay's web page in WebView2 over a game area, with a dimming backdrop window as its
 * owner. The form's region starts empty and shows only a loading strip while the page starts. It
 * is later replaced by the rounded rectangles the page reports through UpdateLayout, so only those
 * areas draw and take clicks. InitializeAsync confines the browser to one page served from memory,
 * posts a hello once navigation completes, and accepts page messages only after the page replies
 * with its ready message. A 15 second deadline, a failed navigation or a browser process failure
 * raises LoadFailed.
 */
namespace Cove.Desktop;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class GameOverlayPanel : GameOverlayWindow
{
	private readonly Microsoft.Web.WebView2.WinForms.WebView2 web;
	private readonly FlowLayoutPanel loading;
	private readonly GameOverlayBackdrop backdrop;
	/// <summary>
	/// Started by InitializeAsync and ShowWorkspace. If it fires before being stopped, FailLoad
	/// raises LoadFailed.
	/// </summary>
	private readonly Timer loadDeadline = new() { Interval = 15000 };
	private readonly Action<string> action;
	private readonly Action dismiss;
	/// <summary>
	/// Set once the page answers the hello with its ready message. Deliver, Escape handling and
	/// focus depend on it.
	/// </summary>
	private bool ready;
	private const string Page = "https://cove-overlay.invalid/panel";

	internal event Action LoadFailed;

	/// <summary>
	/// Built once and shared by every panel. Each request wraps the same bytes in a read-only
	/// stream.
	/// </summary>
	private static readonly Lazy<byte[]> document = new(ReadDocument);

	internal GameOverlayPanel(Rectangle area, Action<string> action, Action dismiss)
	{
		this.action = action;
		this.dismiss = dismiss;
		loadDeadline.Tick += (_, _) => FailLoad();
		Text = "Cove game overlay";
		AccessibleName = Text;
		AutoScaleMode = AutoScaleMode.None;
		FormBorderStyle = FormBorderStyle.None;
		ShowInTaskbar = false;
		TopMost = true;
		StartPosition = FormStartPosition.Manual;
		BackColor = DesktopPalette.Canvas;
		Bounds = area;
		// An empty region makes the form draw nothing and receive no clicks until ShowWorkspace or
		// UpdateLayout sets a real shape.
		var empty = new Region();
		empty.MakeEmpty();
		Region = empty;
		backdrop = new GameOverlayBackdrop(area, dismiss);

		// The browser stays disabled until the ready handshake, so it takes no input before then.
		web = new Microsoft.Web.WebView2.WinForms.WebView2
		{
			Dock = DockStyle.Fill,
			Enabled = false,
			DefaultBackgroundColor = BackColor,
			AllowExternalDrop = false
		};
		Controls.Add(web);

		loading = new FlowLayoutPanel
		{
			AutoSize = true,
			WrapContents = false,
			Padding = new Padding(10),
			BackColor = DesktopPalette.Canvas
		};
		loading.Controls.Add(new SurfaceLabel
		{
			Text = "Opening Cove…",
			AutoSize = true,
			ForeColor = DesktopPalette.Text,
			Margin = new Padding(6, 10, 16, 0),
			Font = DesktopFonts.Text(10F)
		});
		var close = new SurfaceButton("Return to game", 128);
		close.Click += (_, _) => dismiss();
		loading.Controls.Add(close);
		Controls.Add(loading);
	}

	/// <summary>
	/// Uses the tool-window styles but, unlike the backdrop, not the no-activate style, so the
	/// panel can take focus.
	/// </summary>
	protected override CreateParams CreateParams => GameOverlayBackdrop.ToolWindow(base.CreateParams);

	internal void ShowWorkspace()
	{
		// The strip sits 18 px from the right edge and 16 px from the top. The region is cut down
		// to the strip, so only it is visible while loading.
		loading.Location = new Point(Math.Max(0, ClientSize.Width - loading.Width - 18), 16);
		loading.Show();
		loading.BringToFront();
		using var path = SurfaceShape.Rounded(loading.Bounds, 12);
		var old = Region;
		Region = new Region(path);
		old?.Dispose();
		// The backdrop starts fully transparent and gets its dim opacity when the first layout
		// arrives. Show(backdrop) makes it the owner, so the panel stays above it.
		backdrop.Opacity = 0;
		backdrop.Show();
		Show(backdrop);
		loadDeadline.Start();
	}

	internal void HideWorkspace()
	{
		Hide();
		backdrop.Hide();
		// Before the handshake the deadline keeps running while hidden, so a page that never loads
		// still fails.
		if (ready) loadDeadline.Stop();
	}

	internal void Follow(Rectangle area)
	{
		if (backdrop.Bounds != area) backdrop.Bounds = area;
		if (Bounds != area) Bounds = area;
	}

	internal void UpdateLayout(Dictionary<string, object> data)
	{
		// Requires positive width and height plus 1 to 32 rectangles. Anything else leaves the
		// current region unchanged.
		if (!Number(data, "width", out var sourceWidth) || sourceWidth < 1 ||
			!Number(data, "height", out var sourceHeight) || sourceHeight < 1 ||
			!data.TryGetValue("rects", out var raw) || raw is not object[] rects || rects.Length == 0 || rects.Length > 32)
		{
			return;
		}

		// Page units map to client pixels per axis: a 1920 px client and a page width of 960 give
		// scaleX 2. Ratios outside 0.1 to 10 are ignored.
		var scaleX = ClientSize.Width / sourceWidth;
		var scaleY = ClientSize.Height / sourceHeight;
		if (scaleX < 0.1F || scaleX > 10 || scaleY < 0.1F || scaleY > 10) return;
		var interactive = new Region();
		try
		{
			interactive.MakeEmpty();
			var any = false;
			foreach (var item in rects)
			{
				// One malformed rectangle aborts the whole update. The finally block disposes the
				// partly built region, and the old region stays.
				if (item is not Dictionary<string, object> rect ||
					!Number(rect, "x", out var x) || !Number(rect, "y", out var y) ||
					!Number(rect, "w", out var width) || !Number(rect, "h", out var height) ||
					!Number(rect, "r", out var radius)) return;
				if (width <= 0 || height <= 0 || radius < 0) return;
				// Edges round outward. With scaleX 2, x 10 and w 100.4, the left edge is 20 and
				// the right is ceil(220.8) = 221.
				var bounds = RectangleF.FromLTRB(
					(float)Math.Floor(x * scaleX),
					(float)Math.Floor(y * scaleY),
					(float)Math.Ceiling((x + width) * scaleX),
					(float)Math.Ceiling((y + height) * scaleY));
				// Rectangles entirely outside the client area are skipped. If none remain, the
				// update is dropped.
				if (!bounds.IntersectsWith(ClientRectangle)) continue;
				any = true;
				// The corner diameter is twice the scaled radius, capped at the shorter side.
				// Under one pixel, a plain rectangle is used instead.
				var diameter = Math.Min(2 * radius * Math.Min(scaleX, scaleY), Math.Min(bounds.Width, bounds.Height));
				if (diameter < 1)
				{
					interactive.Union(bounds);
					continue;
				}

				using var path = new GraphicsPath();
				path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
				path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
				path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
				path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
				path.CloseFigure();
				interactive.Union(path);
			}

			if (!any) return;
			interactive.Intersect(ClientRectangle);
			var old = Region;
			Region = interactive;
			// Clearing the local hands the region to the form, so the finally block does not
			// dispose it.
			interactive = null;
			old?.Dispose();
			// The first accepted layout ends loading: the deadline stops, the strip hides and the
			// backdrop gets its dim opacity.
			if (loading.Visible)
			{
				loadDeadline.Stop();
				loading.Hide();
				backdrop.Opacity = 0.52;
				if (IsForeground && ready) web.Focus();
			}
		}
		finally
		{
			interactive?.Dispose();
		}
	}

	private static bool Number(Dictionary<string, object> source, string key, out float result)
	{
		result = 0;
		// Only boxed int, long, decimal or double values count as numbers. A magnitude above
		// 131072 is rejected, although result is still set.
		if (!source.TryGetValue(key, out var raw) || raw is not (int or long or decimal or double)) return false;
		result = Convert.ToSingle(raw);
		return Math.Abs(result) <= 131072;
	}

	internal bool IsForeground => IsHandleCreated && GameOverlay.GetForegroundWindow() == Handle;

	private static byte[] ReadDocument()
	{
		using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Cove.GameOverlay.html");
		using var reader = new StreamReader(stream);
		var source = reader.ReadToEnd();
		var fonts = new StringBuilder();
		foreach (var (family, file) in new[] { ("Cove", "CoveText.ttf"), ("CoveDisplay", "CoveDisplay.ttf") })
		{
			var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fonts", file);
			if (File.Exists(path))
				fonts.Append("@font-face{font-family:").Append(family)
					.Append(";src:url(data:font/ttf;base64,").Append(Convert.ToBase64String(File.ReadAllBytes(path)))
					.Append(") format('truetype')}");
		}

		source = source.Replace("/* COVE_FONT */", fonts.ToString());
		return Encoding.UTF8.GetBytes(source);
	}

	internal async Task InitializeAsync(Microsoft.Web.WebView2.Core.CoreWebView2Environment environment)
	{
		// Reading the handles forces both native windows to exist before the browser is attached
		// and callbacks use BeginInvoke.
		_ = Handle;
		_ = web.Handle;
		loadDeadline.Start();
		await web.EnsureCoreWebView2Async(environment);
		// The form may have been disposed while the environment was awaited.
		if (IsDisposed || Disposing) return;
		var core = web.CoreWebView2;
		core.Settings.IsWebMessageEnabled = true;
		core.Settings.AreHostObjectsAllowed = false;
		core.Settings.AreDefaultContextMenusEnabled = false;
		core.Settings.AreDefaultScriptDialogsEnabled = false;
		core.Settings.AreBrowserAcceleratorKeysEnabled = false;
		core.Settings.AreDevToolsEnabled = false;
		core.Settings.IsStatusBarEnabled = false;
		core.Settings.IsZoomControlEnabled = false;
		var started = false;
		var loaded = false;
		ulong navigation = 0;
		// Only the first navigation, and only one to Page, is allowed. Its id is kept so
		// NavigationCompleted ignores any other.
		core.NavigationStarting += (_, e) =>
		{
			if (started || !string.Equals(e.Uri, Page, StringComparison.Ordinal))
				e.Cancel = true;
			else
			{
				started = true;
				navigation = e.NavigationId;
			}
		};
		core.FrameNavigationStarting += (_, e) => e.Cancel = true;
		core.NewWindowRequested += (_, e) => e.Handled = true;
		core.PermissionRequested += (_, e) => e.State = Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Deny;
		core.DownloadStarting += (_, e) => e.Cancel = true;
		core.LaunchingExternalUriScheme += (_, e) => e.Cancel = true;
		core.ScreenCaptureStarting += (_, e) => e.Cancel = true;
		// Every request comes through here. The GET for the Page document is answered from memory,
		// font data URIs get no response set, and everything else gets a 403.
		core.AddWebResourceRequestedFilter("*", Microsoft.Web.WebView2.Core.CoreWebView2WebResourceContext.All);
		core.WebResourceRequested += (_, e) =>
		{
			var uri = e.Request.Uri;
			if (uri == Page && e.ResourceContext == Microsoft.Web.WebView2.Core.CoreWebView2WebResourceContext.Document &&
				e.Request.Method == "GET")
			{
				e.Response = environment.CreateWebResourceResponse(
					new MemoryStream(document.Value, false), 200, "OK",
					"Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nReferrer-Policy: no-referrer");
				return;
			}

			if (!uri.StartsWith("data:font/ttf;base64,", StringComparison.Ordinal))
				e.Response = environment.CreateWebResourceResponse(null, 403, "Forbidden", "Cache-Control: no-store");
		};
		core.WebMessageReceived += (_, e) =>
		{
			// Messages are ignored until the page has loaded, and unless both the sender and the
			// current source are Page.
			if (!loaded || IsDisposed || Disposing || e.Source != Page ||
				core.Source != Page) return;
			if (!ready)
			{
				if (e.WebMessageAsJson != "\"cove:overlay:ready\"") return;
				ready = true;
				// While the panel is visible, the deadline keeps running until the first layout
				// hides the loading strip.
				if (!Visible) loadDeadline.Stop();
				web.Enabled = true;
				if (IsForeground) web.Focus();
				action("{\"type\":\"cove:overlay:action\",\"action\":\"ready\"}");
				return;
			}

			var message = e.WebMessageAsJson;
			// Later messages are passed on as raw JSON on a later turn of the UI message loop.
			BeginInvoke(() =>
			{
				if (!IsDisposed && !Disposing) action(message);
			});
		};
		core.ProcessFailed += (_, _) => FailLoad();
		core.NavigationCompleted += (_, e) =>
		{
			// Success marks the page loaded and posts the hello, which the page must answer with
			// its ready message.
			if (IsDisposed || Disposing || e.NavigationId != navigation) return;
			if (!e.IsSuccess || core.Source != Page)
			{
				FailLoad();
				return;
			}
			loaded = true;
			core.PostWebMessageAsString("cove:overlay:hello");
		};
		core.Navigate(Page);
	}

	private void FailLoad()
	{
		// LoadFailed is raised through BeginInvoke, so handlers run after the current callback
		// returns and never after disposal.
		if (IsDisposed || Disposing || !IsHandleCreated) return;
		loadDeadline.Stop();
		BeginInvoke(() =>
		{
			if (!IsDisposed && !Disposing) LoadFailed?.Invoke();
		});
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			loadDeadline.Dispose();
			// Clearing Owner detaches the panel from the backdrop before the backdrop is disposed.
			Owner = null;
			backdrop?.Dispose();
		}

		base.Dispose(disposing);
	}

	internal void Deliver(string message)
	{
		// Messages go out only after the handshake and while the browser still shows Page. The
		// message must already be JSON text.
		if (!ready || IsDisposed || Disposing) return;
		if (web.CoreWebView2?.Source == Page)
		{
			web.CoreWebView2.PostWebMessageAsJson(message);
		}
	}

	protected override void OnFormClosing(FormClosingEventArgs e)
	{
		// A user close such as Alt+F4 is cancelled and turned into dismiss, so the form itself is
		// not closed.
		if (e.CloseReason == CloseReason.UserClosing)
		{
			e.Cancel = true;
			if (IsHandleCreated) BeginInvoke(dismiss);
		}

		base.OnFormClosing(e);
	}

	protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
	{
		// Escape dismisses while loading or before the handshake. Afterwards it goes to normal key
		// handling.
		if (keyData != Keys.Escape || (ready && !loading.Visible)) return base.ProcessCmdKey(ref msg, keyData);
		BeginInvoke(dismiss);
		return true;
	}
}
