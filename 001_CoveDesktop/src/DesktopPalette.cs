/*
 * Loads bundled font files for this process, falling back to installed system families when a file
 * is missing or unusable. It also holds a fixed palette of opaque colours for the desktop UI.
 * Callers receive new Font instances, sized per call, and those fonts are theirs to dispose.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Cove.Desktop
{
    internal static class DesktopFonts
    {
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern int AddFontResourceEx(string file, uint flags, IntPtr reserved);
        /// <summary>
        /// Registers each font for this process only, not for other applications.
        /// </summary>
        private const uint Private = 0x10;

        /// <summary>
        /// Declared above the three families because static fields initialize in textual order, and
        /// Load needs this collection to exist first.
        /// </summary>
        private static readonly System.Drawing.Text.PrivateFontCollection collection =
            new System.Drawing.Text.PrivateFontCollection();
        private static readonly FontFamily text = Load("CoveText.ttf", "Cove Text");
        private static readonly FontFamily display = Load("CoveDisplay.ttf", "Cove Display");
        private static readonly FontFamily control = Load("CoveControl.ttf", "Cove Control");

        /// <summary>
        /// Returns null when the file is absent, when GDI registration fails, or when no family
        /// with the exact name is found. The collection accumulates files, so earlier families are
        /// searched too.
        /// </summary>
        private static FontFamily Load(string file, string name)
        {
            string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "fonts", file);
            if (!System.IO.File.Exists(path) || AddFontResourceEx(path, Private, IntPtr.Zero) == 0) {
                return null; // The OS UI family remains the installed fallback.
            }
            try {
                collection.AddFontFile(path);
                foreach (FontFamily family in collection.Families) {
                    if (string.Equals(family.Name, name, StringComparison.Ordinal)) return family;
                }
            } catch (ArgumentException) {
            }
            return null;
        }
        internal static Font Text(float points)
        {
            return text != null ? new Font(text, points) : new Font("Segoe UI", points);
        }

        internal static Font Display(float points)
        {
            return display != null ? new Font(display, points) : new Font("Segoe UI Semibold", points);
        }

        /// <summary>
        /// The action font always uses a fixed 10.5-point size.
        /// </summary>
        internal static Font Action()
        {
            return control != null ? new Font(control, 10.5f) : new Font("Segoe UI Semibold", 10.5f);
        }
    }

    internal static class DesktopPalette
    {
        /// <summary>
        /// Three-component FromArgb gives fully opaque colours.
        /// </summary>
        internal static readonly Color Canvas = Color.FromArgb(40, 38, 37);
        internal static readonly Color Panel = Color.FromArgb(48, 46, 45);
        internal static readonly Color Raised = Color.FromArgb(64, 60, 57);
        internal static readonly Color Border = Color.FromArgb(84, 78, 74);
        internal static readonly Color Text = Color.FromArgb(246, 241, 236);
        internal static readonly Color Muted = Color.FromArgb(193, 184, 176);
        internal static readonly Color Accent = Color.FromArgb(255, 184, 137);
        internal static readonly Color AccentHover = Color.FromArgb(255, 204, 169);
        internal static readonly Color ActionInk = Color.FromArgb(52, 34, 23);
        internal static readonly Color Selected = Color.FromArgb(84, 62, 49);
        internal static readonly Color Media = Color.FromArgb(27, 25, 24);
    }
}
