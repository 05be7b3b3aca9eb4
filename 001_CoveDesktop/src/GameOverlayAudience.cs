/*
 * Shows a small always-on-top pill in the top-left corner of a game window with a drawn icon and
 * how many are watching. Display is called with the game handle and a count. It hides the pill
 * unless that game is the foreground window, the count is positive, and the scaled pill plus its
 * margins fits inside the game area. Otherwise it repositions, reshapes and repaints only what
 * changed.
 */
namespace Cove.Desktop;

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal sealed class GameOverlayAudience : PassiveGameOverlay
{
	private string label;
	private float scale;
	private readonly Font labelFont = DesktopFonts.Text(9.5F);
	private readonly Color accent = Color.FromArgb(255, 181, 127);

	internal GameOverlayAudience()
	{
		Text = "Cove screen share viewers";
		AutoScaleMode = AutoScaleMode.None;
		FormBorderStyle = FormBorderStyle.None;
		StartPosition = FormStartPosition.Manual;
		ShowInTaskbar = false;
		TopMost = true;
		DoubleBuffered = true;
		BackColor = Color.FromArgb(40, 36, 33);
		Opacity = 0.96;
	}

	/// <summary>
	/// Sizes are base units multiplied by the game's scale. At scale 1.5 the margin is 18 px, the
	/// height 48 px and the width 66 px plus the measured text width.
	/// </summary>
	internal void Display(IntPtr game, int count)
	{
		if (game != GameOverlay.GetForegroundWindow() || count <= 0)
		{
			Hide();
			return;
		}

		var area = GameOverlay.Area(game);
		scale = GameOverlay.Scale(game);
		var text = count + " watching";
		var margin = (int)(12 * scale);
		var height = (int)(32 * scale);
		var width = (int)(44 * scale) + TextRenderer.MeasureText(text, labelFont).Width;
		if (area.Width < width + margin * 2 || area.Height < height + margin * 2)
		{
			Hide();
			return;
		}

		var next = new Rectangle(area.Left + margin, area.Top + margin, width, height);
		// The rounded region is rebuilt only when the size changes. The old region is disposed
		// only after the new one has been assigned.
		if (Bounds.Size != next.Size)
		{
			using var path = new GraphicsPath();
			var r = (int)(17 * scale);
			path.AddArc(0, 0, r, r, 180, 90);
			path.AddArc(width - r, 0, r, r, 270, 90);
			path.AddArc(width - r, height - r, r, r, 0, 90);
			path.AddArc(0, height - r, r, r, 90, 90);
			path.CloseFigure();
			var old = Region;
			Region = new Region(path);
			old?.Dispose();
		}

		if (Bounds != next) Bounds = next;
		if (text != label)
		{
			label = text;
			AccessibleName = text;
			Invalidate();
		}

		if (!Visible) Show();
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		var g = e.Graphics;
		var state = g.Save();
		// The icon coordinates are in unscaled units, so the transform applies to them only. It is
		// restored before the text, whose rectangle is already computed in pixels.
		g.ScaleTransform(scale, scale);
		g.SmoothingMode = SmoothingMode.AntiAlias;
		using (var pen = new Pen(accent, 1.65F))
		using (var brush = new SolidBrush(accent))
		{
			g.DrawBezier(pen, 10, 16, 15, 7.6F, 23, 7.6F, 28, 16);
			g.DrawBezier(pen, 10, 16, 15, 24.4F, 23, 24.4F, 28, 16);
			g.FillEllipse(brush, 16.5F, 13.5F, 5, 5);
		}

		g.Restore(state);
		var left = (int)(34 * scale);
		TextRenderer.DrawText(g, label, labelFont,
			new Rectangle(left, 0, ClientSize.Width - left, ClientSize.Height),
			Color.FromArgb(249, 239, 231),
			TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing) labelFont.Dispose();
		base.Dispose(disposing);
	}
}
