/*
 * Shows a rounded badge in the bottom-left corner of the game area, with a call name and a status
 * line beneath it. Display recomputes the scaled placement on every call and hides the badge when
 * it cannot fit. It rebuilds the region or repaints only when the size or text changes. It does
 * not check which window is in the foreground.
 */
namespace Cove.Desktop;

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal sealed class GameOverlayCallBadge : PassiveGameOverlay
{
	private string callName;
	private string status;
	private float scale;
	private readonly Font heading = DesktopFonts.Display(10.5F);
	private readonly Font detail = DesktopFonts.Text(9F);

	internal GameOverlayCallBadge()
	{
		Text = "Cove call status";
		AutoScaleMode = AutoScaleMode.None;
		FormBorderStyle = FormBorderStyle.None;
		StartPosition = FormStartPosition.Manual;
		ShowInTaskbar = false;
		TopMost = true;
		DoubleBuffered = true;
		BackColor = DesktopPalette.Canvas;
		Opacity = 0.95;
	}

	internal void Display(IntPtr game, string name, string description)
	{
		var area = GameOverlay.Area(game);
		scale = GameOverlay.Scale(game);
		var inset = (int)(14 * scale);
		var height = (int)(53 * scale);
		// Width is capped by the area. At scale 1 in a 200 px wide area it is min(225, 172) = 172;
		// below 90 px the badge is hidden.
		var width = Math.Min((int)(225 * scale), area.Width - inset * 2);
		if (width < 90 || height + inset * 2 > area.Height)
		{
			Hide();
			return;
		}

		var next = new Rectangle(area.Left + inset, area.Bottom - inset - height, width, height);
		if (Size != next.Size)
		{
			using var path = SurfaceShape.Rounded(new Rectangle(Point.Empty, next.Size), (int)(10 * scale));
			var old = Region;
			Region = new Region(path);
			old?.Dispose();
		}

		if (Bounds != next) Bounds = next;
		// Both strings feed the accessible name, so accessibility tools read the name and status
		// together.
		if (callName != name || status != description)
		{
			callName = name;
			status = description;
			AccessibleName = name + ", " + status;
			Invalidate();
		}

		if (!Visible) Show();
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		var x = (int)(13 * scale);
		const TextFormatFlags flags =
			TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
		// Each line ends with an ellipsis when its text is wider than the badge minus its side
		// insets.
		TextRenderer.DrawText(e.Graphics, callName, heading,
			new Rectangle(x, (int)(4 * scale), Width - (x * 2), (int)(24 * scale)), DesktopPalette.Text, flags);
		TextRenderer.DrawText(e.Graphics, status, detail,
			new Rectangle(x, (int)(26 * scale), Width - (x * 2), (int)(20 * scale)), DesktopPalette.Accent, flags);
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			heading.Dispose();
			detail.Dispose();
		}

		base.Dispose(disposing);
	}
}
