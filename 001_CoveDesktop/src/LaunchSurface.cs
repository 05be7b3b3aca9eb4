/*
 * Covers the content area with a heading, a wrapping detail line, optional Retry and runtime
 * buttons, and three dots above them. SetStatus sets the text and button visibility, marks the
 * surface as connecting when retry isn't offered, brings it to the front and calls SyncMotion,
 * which starts or stops the timer. Visibility changes call SyncMotion again. Each tick advances a
 * 24-step phase and repaints only the dots, whose place Dots and OnLayout both take from the
 * column's position.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Cove.Desktop
{
    // Cove's native launch screen. It covers the content surface while the page loads and shows
    // why Cove couldn't open, with Retry and the WebView2 runtime link where they help.
    internal sealed class LaunchSurface : UserControl
    {
        private readonly FlowLayoutPanel column = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = DesktopPalette.Canvas
        };
        private readonly SurfaceHeading heading = new SurfaceHeading
        {
            Size = new Size(420, 44),
            Margin = Padding.Empty,
            ForeColor = DesktopPalette.Text,
            UseMnemonic = false
        };
        private readonly SurfaceLabel detail = new SurfaceLabel
        {
            Wrap = true,
            Size = new Size(420, 48),
            Margin = new Padding(0, 4, 0, 10),
            ForeColor = DesktopPalette.Muted,
            TextAlign = ContentAlignment.TopLeft,
            UseMnemonic = false
        };
        private readonly FlowLayoutPanel actions = new FlowLayoutPanel
        {
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = Padding.Empty
        };
        private readonly SurfaceButton retry = new SurfaceButton("Retry", 96) { Primary = true };
        private readonly SurfaceButton runtime = new SurfaceButton("Get WebView2", 140);
        /// <summary>
        /// A 50 ms tick moves the loading dots about 20 steps a second.
        /// </summary>
        private readonly Timer motion = new Timer { Interval = 50 };
        /// <summary>
        /// True only while the last SetStatus had canRetry false; it gates both painting the dots
        /// and running the timer.
        /// </summary>
        private bool connecting;
        /// <summary>
        /// Cycles 0 to 23, and each dot stays lit for 8 ticks: at 50 ms a tick, one dot holds for
        /// 400 ms and a full cycle takes 1.2 s.
        /// </summary>
        private int phase;

        [DllImport("user32.dll")]
        private static extern bool SystemParametersInfo(uint action, uint param, out int value, uint flags);

        internal LaunchSurface(Action retryAction, Action openRuntimePage)
        {
            Name = "CoveLaunchSurface";
            AccessibleRole = AccessibleRole.Pane;
            Dock = DockStyle.Fill;
            BackColor = DesktopPalette.Canvas;
            ForeColor = DesktopPalette.Text;
            Font = DesktopFonts.Text(11.25f);
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
            heading.Font = DesktopFonts.Display(24);
            retry.Click += (sender, e) => retryAction();
            runtime.Click += (sender, e) => openRuntimePage();
            // Invalidating just the dots rectangle keeps each tick from repainting the heading and
            // detail text.
            motion.Tick += (sender, e) => { phase = (phase + 1) % 24; Invalidate(Dots()); };
            actions.Controls.AddRange(new Control[] { retry, runtime });
            column.Controls.AddRange(new Control[] { heading, detail, actions });
            Controls.Add(column);
        }

        internal void SetStatus(string title, string text, bool canRetry, bool runtimeLink)
        {
            // The accessible name and description mirror the visible text, so screen readers
            // announce the same status.
            heading.Text = AccessibleName = title;
            detail.Text = AccessibleDescription = text;
            retry.Visible = canRetry;
            runtime.Visible = runtimeLink;
            // Hiding the panel when neither button shows keeps an empty row out of the auto-sized
            // column.
            actions.Visible = canRetry || runtimeLink;
            // The dots show only while connecting; a retryable failure holds still.
            connecting = !canRetry;
            Visible = true;
            BringToFront();
            SyncMotion();
        }

        /// <summary>
        /// Starts the dots while connecting on a visible surface, and stops them otherwise or when
        /// Windows' "Show animations" setting is off.
        /// </summary>
        internal void SyncMotion()
        {
            // A failed SystemParametersInfo call counts as animation off, and a zero width or
            // height also keeps the timer stopped.
            bool animate = connecting && Visible && Width > 0 && Height > 0 &&
                SystemParametersInfo(0x1042, 0, out int enabled, 0) && enabled != 0;
            if (animate) motion.Start();
            else { motion.Stop(); phase = 0; }
            Invalidate();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            SyncMotion();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            // The top is at least three dot heights, because Dots places its rectangle that far
            // above the column, and a smaller top would push the dots above the control.
            base.OnLayout(e);
            // The column is centred, with room above it for the dots.
            column.Location = new Point(Math.Max(0, (ClientSize.Width - column.Width) / 2),
                Math.Max(Dots().Height * 3, (ClientSize.Height - column.Height) / 2));
        }

        private Rectangle Dots()
        {
            // The dot diameter scales with DPI and never drops below 6 px: at 96 DPI it is 8, at
            // 144 DPI it is 12, giving a 40×8 or 60×12 strip.
            int size = Math.Max(6, 8 * DeviceDpi / 96);
            return new Rectangle(column.Left, column.Top - size * 3, size * 5, size);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!connecting) return;
            Rectangle dots = Dots();
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Three dots, each brightest in turn; without motion they rest at one even tone.
            for (int index = 0; index < 3; index++)
            {
                // phase / 8 gives 0 for phases 0–7, 1 for 8–15 and 2 for 16–23, so exactly one dot
                // is lit while the timer runs.
                bool lit = motion.Enabled && phase / 8 == index;
                using (var brush = new SolidBrush(lit ? DesktopPalette.Accent : DesktopPalette.Border))
                    e.Graphics.FillEllipse(brush, dots.Left + index * dots.Height * 2, dots.Top, dots.Height, dots.Height);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The timer was never added to Controls, so the base disposal of child controls
            // doesn't reach it.
            if (disposing) motion.Dispose();
            base.Dispose(disposing);
        }
    }
}
