/*
 * Holds the desktop UI's shared colour set as static read-only values. The static constructor
 * assigns them once, so every reader gets the same values.
 */
using System.Drawing;

namespace Cove.Desktop {
	internal static class DesktopPalette {
		/// <summary>
		/// FromArgb with three arguments gives fully opaque colours. AccentHover is lighter than
		/// Accent in each channel.
		/// </summary>
		static DesktopPalette() {
			Canvas = Color.FromArgb(40, 38, 37);
			Panel = Color.FromArgb(48, 46, 45);
			Raised = Color.FromArgb(64, 60, 57);
			Border = Color.FromArgb(84, 78, 74);
			Text = Color.FromArgb(246, 241, 236);
			Muted = Color.FromArgb(193, 184, 176);
			Accent = Color.FromArgb(255, 184, 137);
			AccentHover = Color.FromArgb(255, 204, 169);
			ActionInk = Color.FromArgb(52, 34, 23);
			Selected = Color.FromArgb(84, 62, 49);
			Media = Color.FromArgb(27, 25, 24);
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
