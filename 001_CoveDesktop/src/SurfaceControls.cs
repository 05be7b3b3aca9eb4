/*
 * Custom-painted WinForms controls: a rounded button, a label and a heading, with shared helpers
 * for rounded outlines and text. SurfaceButton and SurfaceLabel draw their text through
 * SurfaceText, and SurfaceButton builds its face and focus ring from SurfaceShape. SurfaceHeading
 * draws with GDI directly so it can apply negative letter spacing. Colours and fonts come from
 * DesktopPalette and DesktopFonts.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Cove.Desktop
{
    internal static class SurfaceShape
    {
        /// <summary>
        /// The diameter is clamped between 1 and the shorter side: radius 8 on a 36-pixel-high rect
        /// gives 16, and radius 30 on a 20×10 rect gives 10. The corner arcs run clockwise from
        /// top-left, and CloseFigure joins them with straight edges. The caller disposes the path.
        /// </summary>
        internal static GraphicsPath Rounded(Rectangle rect, int radius)
        {
            var path = new GraphicsPath();
            int diameter = Math.Max(1, Math.Min(radius * 2, Math.Min(rect.Width, rect.Height)));
            path.AddArc(rect.Left, rect.Top, diameter, diameter, 180f, 90f);
            path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270f, 90f);
            path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0f, 90f);
            path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90f, 90f);
            path.CloseFigure();
            return path;
        }
    }

    // Rounded flat command button; the painted face is inset inside its 36-pixel hit area.
    internal sealed class SurfaceButton : Button
    {
        private bool hovered;
        /// <summary>
        /// Active and Primary are read only in OnPaint, so a change shows on the next repaint.
        /// </summary>
        internal bool Active, Primary;
        private static readonly Color Accent = DesktopPalette.Accent, Selected = DesktopPalette.Selected,
            TileHover = DesktopPalette.Raised, Tile = DesktopPalette.Panel, Muted = DesktopPalette.Muted,
            Ink = DesktopPalette.Text;
        internal SurfaceButton(string title, int width)
        {
            Text = AccessibleName = title;
            Font = DesktopFonts.Action();
            Size = new Size(width, 36);
            Margin = new Padding(0, 3, 6, 3);
            FlatStyle = FlatStyle.Flat;
            UseVisualStyleBackColor = false;
            Cursor = Cursors.Hand;
        }
        /// <summary>
        /// hovered only changes the fill, so each transition invalidates the button to repaint it.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hovered = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hovered = false; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            // Clearing to the parent's colour fills the corners outside the rounded face.
            graphics.Clear(Parent?.BackColor ?? DesktopPalette.Canvas);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle rect = Rectangle.Inflate(ClientRectangle, -2, -2);
            using (GraphicsPath path = SurfaceShape.Rounded(rect, 8))
            using (var brush = new SolidBrush(Primary && Enabled ? (hovered ? DesktopPalette.AccentHover : Accent) :
                                              Active ? Selected : (hovered && Enabled ? TileHover : Tile)))
            {
                graphics.FillPath(brush, path);
                if (Active) using (Pen pen = new Pen(Accent, 1.5f)) graphics.DrawPath(pen, path);
            }
            // The focus ring sits 1 pixel in, just outside the face inset by 2 pixels. It shows
            // only when the button has focus and focus cues are on.
            if (Focused && ShowFocusCues) using (GraphicsPath ring = SurfaceShape.Rounded(
                Rectangle.Inflate(ClientRectangle, -1, -1), 9))
                using (Pen pen = new Pen(DesktopPalette.Text, 2f)) graphics.DrawPath(pen, ring);
            // Text ink is muted when disabled, ActionInk on a Primary button, and the normal text
            // colour otherwise.
            SurfaceText.Draw(graphics, Text, Font, rect, Enabled ? (Primary ? DesktopPalette.ActionInk : Ink) : Muted,
                             StringAlignment.Center, StringAlignment.Center);
        }
    }

    internal static class SurfaceText
    {
        internal static void Draw(Graphics graphics, string text, Font font, Rectangle bounds, Color ink,
                                  StringAlignment align = StringAlignment.Near,
                                  StringAlignment vertical = StringAlignment.Center, bool wrap = false)
        {
            // Does nothing for empty bounds or empty text. Text that doesn't fit is cut with an
            // ellipsis, and without wrap it stays on one line.
            if (bounds.Width <= 0 || bounds.Height <= 0 || string.IsNullOrEmpty(text)) return;
            using (var format = (StringFormat)StringFormat.GenericTypographic.Clone())
            using (var brush = new SolidBrush(ink))
            {
                format.Alignment = align;
                format.LineAlignment = vertical;
                format.Trimming = StringTrimming.EllipsisCharacter;
                format.FormatFlags = wrap ? 0 : StringFormatFlags.NoWrap;
                // Text is drawn with grayscale antialiasing; the caller's hint is restored afterwards.
                var hint = graphics.TextRenderingHint;
                try
                {
                    graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                    graphics.DrawString(text, font, brush, bounds, format);
                }
                finally { graphics.TextRenderingHint = hint; }
            }
        }
    }

    // Label whose text is drawn through SurfaceText, optionally wrapped.
    internal sealed class SurfaceLabel : Label
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            // Only MiddleCenter centres horizontally; every other TextAlign, right-aligned ones
            // included, draws left-aligned. Vertically, TopLeft draws at the top, BottomLeft at
            // the bottom, and all others are centred.
            StringAlignment hAlign = TextAlign == ContentAlignment.MiddleCenter ? StringAlignment.Center :
                StringAlignment.Near;
            StringAlignment vAlign = TextAlign == ContentAlignment.TopLeft ? StringAlignment.Near :
                TextAlign == ContentAlignment.BottomLeft ? StringAlignment.Far : StringAlignment.Center;
            SurfaceText.Draw(e.Graphics, Text, Font, ClientRectangle, ForeColor, hAlign, vAlign, Wrap);
        }
        /// <summary>
        /// Wrap defaults to false, which gives single-line text.
        /// </summary>
        internal bool Wrap { get; set; }
    }

    // Heading drawn with GDI using -0.05 em letter spacing converted to device pixels.
    internal sealed class SurfaceHeading : Label
    {
        [StructLayout(LayoutKind.Sequential)] private struct Rect { public int Left, Top, Right, Bottom; }
        [DllImport("gdi32.dll")] private static extern int SaveDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern bool RestoreDC(IntPtr dc, int saved);
        [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")] private static extern int SetTextCharacterExtra(IntPtr dc, int extra);
        [DllImport("gdi32.dll")] private static extern int SetTextColor(IntPtr dc, int color);
        [DllImport("gdi32.dll")] private static extern int SetBkMode(IntPtr dc, int mode);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int DrawText(IntPtr dc,
            string text, int count, ref Rect bounds, uint flags);
        protected override void OnPaint(PaintEventArgs e)
        {
            var bounds = new Rect { Right = ClientSize.Width, Bottom = ClientSize.Height };
            // Spacing is -5% of the em size in device pixels. A 24-point font at 96 DPI gives
            // -0.05 × 24 × 96 / 72 = -1.6, rounded to -2.
            int extra = (int)Math.Round(-0.05d * Font.SizeInPoints * e.Graphics.DpiX / 72d);
            // ToHfont creates a GDI font that this method owns and deletes in finally.
            IntPtr font = Font.ToHfont(), dc = e.Graphics.GetHdc();
            // SaveDC records the device context state, so RestoreDC undoes the font, spacing,
            // colour and background settings before the handle goes back to Graphics. Because
            // RestoreDC runs first, the created font is no longer selected when DeleteObject frees
            // it.
            int saved = SaveDC(dc);
            try
            {
                SelectObject(dc, font); SetTextCharacterExtra(dc, extra); SetBkMode(dc, 1);
                SetTextColor(dc, ColorTranslator.ToWin32(ForeColor));
                DrawText(dc, Text, Text.Length, ref bounds, 0x8824);
            }
            finally { RestoreDC(dc, saved); e.Graphics.ReleaseHdc(dc); DeleteObject(font); }
        }
    }
}
