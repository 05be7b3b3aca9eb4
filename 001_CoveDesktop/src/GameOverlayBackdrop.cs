/*
 * Provides a dim, semi-transparent layer over the game area that never takes activation, and turns
 * a left click on it into the supplied dismiss callback.
 */
namespace Cove.Desktop;

using System;
using System.Drawing;
using System.Windows.Forms;

internal sealed class GameOverlayBackdrop : GameOverlayWindow
{
	private const int PopupStyle = unchecked((int)0x80000000);
	private const int AppWindowStyle = 0x40000;
	private const int ToolWindowStyle = 0x80;
	private const int NoActivateStyle = 0x8000000;
	private const int MouseActivateMessage = 0x21;
	private const int NoActivate = 3;

	internal GameOverlayBackdrop(Rectangle area, Action dismiss)
	{
		Text = "Cove overlay backdrop";
		AutoScaleMode = AutoScaleMode.None;
		FormBorderStyle = FormBorderStyle.None;
		StartPosition = FormStartPosition.Manual;
		ShowInTaskbar = false;
		TopMost = true;
		BackColor = Color.FromArgb(19, 17, 16);
		Opacity = 0.52;
		Bounds = area;
		MouseDown += (_, e) =>
		{
			// Dismiss is queued with BeginInvoke so it runs after the mouse event has finished.
			if (e.Button == MouseButtons.Left) BeginInvoke(dismiss);
		};
	}

	protected override bool ShowWithoutActivation => true;

	/// <summary>
	/// Shared with the panel. Adds the popup style and swaps the app-window bit for the tool-window
	/// bit, which keeps the window out of the taskbar.
	/// </summary>
	internal static CreateParams ToolWindow(CreateParams parameters)
	{
		parameters.Style |= PopupStyle;
		parameters.ExStyle = (parameters.ExStyle & ~AppWindowStyle) | ToolWindowStyle;
		return parameters;
	}

	protected override CreateParams CreateParams
	{
		get
		{
			var parameters = ToolWindow(base.CreateParams);
			parameters.ExStyle |= NoActivateStyle;
			return parameters;
		}
	}

	protected override void WndProc(ref Message m)
	{
		// Answering the mouse-activate message with NoActivate lets clicks reach the window
		// without activating it, so focus stays where it was.
		if (m.Msg == MouseActivateMessage)
		{
			m.Result = new IntPtr(NoActivate);
			return;
		}

		base.WndProc(ref m);
	}
}
