using System.Drawing;

namespace Cove.Desktop {
	/// <summary>
	/// Colours are fixed once in the static constructor, and the readonly fields keep every user on
	/// the same values for the life of the process.
	/// </summary>
	internal static class DesktopPalette {
		static DesktopPalette() {
			Color base0 = Color.FromArgb(40, 38, 37);
			Color panel = Color.FromArgb(48, 46, 45);
			Color raised = Color.FromArgb(64, 60, 57);
			Color border = Color.FromArgb(84, 78, 74);
			Color text = Color.FromArgb(246, 241, 236);
			Color muted = Color.FromArgb(193, 184, 176);
			Color accent = Color.FromArgb(255, 184, 137);
			Color accent_hover = Color.FromArgb(255, 204, 169);
			Color ink = Color.FromArgb(52, 34, 23);
			Color selected = Color.FromArgb(84, 62, 49);
			Color media = Color.FromArgb(27, 25, 24);
			// All eleven fields are assigned here, so none is left at Color.Empty.
			Canvas = base0;
			Panel = panel;
			Raised = raised;
			Border = border;
			Text = text;
			Muted = muted;
			Accent = accent;
			AccentHover = accent_hover;
			ActionInk = ink;
			Selected = selected;
			Media = media;
		}

		internal static readonly Color Canvas;
		internal static readonly Color Panel;
		internal static readonly Color Raised;
		internal static readonly Color Border;
		internal static readonly Color Text;
		internal static readonly Color Muted;
		internal static readonly Color Accent;
		internal static readonly Color AccentHover;
		internal static readonly Color ActionInk;
		internal static readonly Color Selected;
		internal static readonly Color Media;
	}
}
