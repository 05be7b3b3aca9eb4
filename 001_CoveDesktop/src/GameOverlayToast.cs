/*
 * Shows a message notification in the top-right corner of the foreground game window for five
 * seconds. It fades in and out when the system's animation setting is on. Display places and
 * reshapes the window and restarts the clock. A 32 ms timer then drives Animate, which adjusts
 * opacity and calls HideToast once time is up or another window comes to the front.
 */
namespace Cove.Desktop;

using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal sealed class GameOverlayToast : PassiveGameOverlay
{
	/// <summary>
	/// Supplied by the caller and compared with target when Display runs and on every tick.
	/// </summary>
	private readonly Func<IntPtr> foregroundWindow;
	private string title;
	private string detail;
	private string key;
	private IntPtr target;
	private bool motion;
	private float scale;
	private readonly Timer timer = new() { Interval = 32 };
	private readonly Stopwatch clock = new();
	private readonly Font titleFont = DesktopFonts.Display(11F);
	private readonly Font detailFont = DesktopFonts.Text(10F);
	private readonly Font keyFont = DesktopFonts.Text(8F);

	internal GameOverlayToast(Func<IntPtr> foregroundWindow)
	{
		this.foregroundWindow = foregroundWindow;
		Text = "Cove message notification";
		AutoScaleMode = AutoScaleMode.None;
		FormBorderStyle = FormBorderStyle.None;
		StartPosition = FormStartPosition.Manual;
		ShowInTaskbar = false;
		TopMost = true;
		DoubleBuffered = true;
		BackColor = Color.FromArgb(44, 40, 38);
		timer.Tick += (_, _) => Animate();
	}

	internal void Display(IntPtr foreground, string sender, string preview, string shortcut)
	{
		// target is stored before the check, so a visible toast whose window is no longer in front
		// is hidden on the next tick.
		target = foreground;
		if (target != foregroundWindow()) return;
		scale = GameOverlay.Scale(target);
		var area = GameOverlay.Area(target);
		var margin = (int)(16 * scale);
		// At scale 1 in a 1000 px wide area, the toast is 338 px wide, 88 px high and 16 px from
		// the top and right. Below 120 px wide it is not shown.
		var width = Math.Min((int)(338 * scale), area.Width - (margin * 2));
		var height = (int)(88 * scale);
		if (width < 120 || height > area.Height - margin) return;
		Bounds = new Rectangle(area.Right - margin - width, area.Top + margin, width, height);
		using (var path = new GraphicsPath())
		{
			var radius = Math.Max(8, (int)(18 * scale));
			path.AddArc(0, 0, radius, radius, 180, 90);
			path.AddArc(width - radius, 0, radius, radius, 270, 90);
			path.AddArc(width - radius, height - radius, radius, radius, 0, 90);
			path.AddArc(0, height - radius, radius, radius, 90, 90);
			path.CloseFigure();
			var old = Region;
			Region = new Region(path);
			old?.Dispose();
		}

		title = sender;
		// Line breaks become spaces because the detail is drawn on a single line.
		detail = preview.Replace('\n', ' ').Replace('\r', ' ');
		key = shortcut;
		// A nonzero system setting turns on fading. A toast that is already showing keeps full
		// opacity instead of fading in again.
		motion = SystemParametersInfo(0x1042, 0, out var motionSetting, 0) && motionSetting != 0;
		Opacity = motion && !Visible ? 0.05 : 0.98;
		// Restarting the clock gives each new message a full five seconds.
		clock.Restart();
		Invalidate();
		if (!Visible) Show();
		timer.Start();
	}

	[DllImport("user32.dll")]
	private static extern bool SystemParametersInfo(uint action, uint param, out int value, uint flags);

	private void Animate()
	{
		var elapsed = clock.ElapsedMilliseconds;
		if (target != foregroundWindow() || elapsed >= 5000)
		{
			HideToast();
			return;
		}

		// Opacity is the smaller of a 160 ms ramp in and a 200 ms ramp out, clamped to 0.05..0.98.
		// At 80 ms it is 0.5; at 4900 ms it is also 0.5.
		if (motion) Opacity = Math.Max(0.05, Math.Min(0.98, Math.Min(elapsed / 160.0, (5000 - elapsed) / 200.0)));
	}

	internal void HideToast()
	{
		timer.Stop();
		clock.Reset();
		Hide();
		title = detail = key = null;
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		var g = e.Graphics;
		var x = (int)(14 * scale);
		var width = ClientSize.Width - x * 2;
		const TextFormatFlags flags =
			TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
		var muted = Color.FromArgb(201, 189, 180);
		var provider = new Rectangle(x, (int)(7 * scale), width, (int)(18 * scale));
		TextRenderer.DrawText(g, "Cove", keyFont, provider, Color.FromArgb(255, 182, 132), flags);
		// The shortcut is drawn right-aligned in the same header row as the name on the left.
		TextRenderer.DrawText(g, key, keyFont, provider, muted, flags | TextFormatFlags.Right);
		TextRenderer.DrawText(g, title, titleFont,
			new Rectangle(x, (int)(27 * scale), width, (int)(23 * scale)), Color.WhiteSmoke, flags);
		TextRenderer.DrawText(g, detail, detailFont,
			new Rectangle(x, (int)(53 * scale), width, (int)(22 * scale)), muted, flags);
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			timer.Dispose();
			titleFont.Dispose();
			detailFont.Dispose();
			keyFont.Dispose();
		}

		base.Dispose(disposing);
	}
}
