/*
 * Builds an in-window share picker that covers a host control, lists capture sources by category
 * as selectable cards with live previews, and reports what the user chose. Present attaches it to
 * a content control, disables that control's WebView2 child and opens the first category that has
 * sources. SelectKind rebuilds the cards, ArrangeCards lays them out, and SchedulePreviews merges
 * scroll, resize and move notifications into one deferred pass that either registers DWM
 * thumbnails for application windows or grabs scaled bitmaps of displays. Close detaches
 * everything, restores the workspace and raises Finished before disposing, so handlers read
 * Chosen, Resolution, FrameRate and IncludeAudio from within Finished.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Cove.Desktop
{
    /// <summary>
    /// The share picker: a takeover for the page's content area. The page behind it is
    /// made unreachable while it is open.
    /// </summary>
    internal sealed class CapturePicker : UserControl
    {
        /// <summary>
        /// Static copies of the palette so the nested AudioToggle and SourceCard classes can paint
        /// with the same colours.
        /// </summary>
        private static readonly Color Canvas = DesktopPalette.Canvas;
        private static readonly Color Tile = DesktopPalette.Panel;
        private static readonly Color TileHover = DesktopPalette.Raised;
        private static readonly Color Selected = DesktopPalette.Selected;
        private static readonly Color Ink = DesktopPalette.Text;
        private static readonly Color Muted = DesktopPalette.Muted;
        private static readonly Color Accent = DesktopPalette.Accent;
        private static readonly Color PreviewBase = DesktopPalette.Media;
        private readonly SurfaceButton applications;
        private readonly SurfaceButton displays;
        private readonly SurfaceButton devices;
        /// <summary>
        /// The gallery only scrolls; the sheet inside it is sized by ArrangeCards to the full card
        /// grid, which sets the scroll range.
        /// </summary>
        private readonly Panel gallery = new Panel { AutoScroll = true };
        private readonly Panel sheet = new Panel();
        /// <summary>
        /// Shown only when the current category produced no cards; its text is set per category in
        /// SelectKind.
        /// </summary>
        private readonly Label empty = new SurfaceLabel { Wrap = true };
        private readonly AudioToggle audio = new AudioToggle();
        /// <summary>
        /// Read once at construction; it gates both IncludeAudio and whether SelectCard may enable
        /// the toggle.
        /// </summary>
        private readonly bool audioSupported = CaptureNative.CanCaptureAudio();
        private readonly SurfaceButton confirm;
        /// <summary>
        /// The quality fields stay null when the picker is not opened with startInPicker, and
        /// ArrangeQuality is only hooked up in that case.
        /// </summary>
        private readonly Panel qualityControls;
        private readonly Control resolutionChoices;
        private readonly Control rateChoices;
        private readonly RowStyle qualityRow;
        /// <summary>
        /// Holds the cards of the current category only, in the order of sources; list position
        /// drives arrow-key navigation in SourceCard.
        /// </summary>
        private readonly System.Collections.Generic.List<SourceCard> cards = new System.Collections.Generic.List<SourceCard>();
        private readonly System.Collections.Generic.List<CaptureSource> sources;
        /// <summary>
        /// True while a deferred preview pass is queued, so repeated scroll or resize events do not
        /// queue more than one.
        /// </summary>
        private bool layoutPending;
        /// <summary>
        /// Set once by Close or Dispose; every deferred or event-driven path checks it before
        /// touching controls.
        /// </summary>
        private bool closed;
        /// <summary>
        /// Remembers whether the WebView2 was enabled before Present disabled it, so Detach
        /// re-enables it only in that case.
        /// </summary>
        private bool restoreWorkspace;
        /// <summary>
        /// Recomputed by ArrangeCards; SourceCard uses it as the step for Up and Down.
        /// </summary>
        private int columnCount = 2;
        private Control surface;
        private Control workspace;
        private Form owner;
        /// <summary>
        /// Zero until the first SelectKind call, which guarantees that call always runs and lets
        /// ArrangeCards skip layout before any category is shown.
        /// </summary>
        private int sourceKind;
        private SourceCard selection;

        /// <summary>
        /// Remains null after Cancel, Escape or disposal; only the confirm button assigns it.
        /// </summary>
        internal CaptureSource Chosen { get; private set; }
        /// <summary>
        /// Always false when audio capture is unsupported, whatever state the toggle is in.
        /// </summary>
        internal bool IncludeAudio => audioSupported && audio.Checked;
        internal int Resolution { get; private set; }
        internal int FrameRate { get; private set; }
        /// <summary>Raised after the picker has removed itself and restored the workspace.</summary>
        internal event EventHandler Finished;

        /// <summary>
        /// Height 0 stands for the source resolution. The constructor builds a six-row layout whose
        /// quality row exists only when startInPicker is true.
        /// </summary>
        internal CapturePicker(System.Collections.Generic.List<CaptureSource> available, int height, int frameRate, bool startInPicker, bool plus, string roomName)
        {
            sources = available;
            // When the picker opens without plus, the source resolution and 60 fps buttons are
            // locked, so those defaults are moved to unlocked values: height 0 becomes 1080 and 60
            // fps becomes 30, while for example 720 and 15 pass through unchanged.
            Resolution = startInPicker && !plus && height == 0 ? 1080 : height;
            FrameRate = startInPicker && !plus && frameRate == 60 ? 30 : frameRate;
            Name = "CoveSharePicker";
            AccessibleName = "Choose what to share";
            AccessibleRole = AccessibleRole.Pane;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            Font = DesktopFonts.Text(11.25F);
            BackColor = Canvas;
            ForeColor = Ink;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
            ClientSize = new Size(900, 680);
            Padding = new Padding(22, 14, 22, 16);

            // Rows from top to bottom hold the title, the category buttons, the gallery (which
            // takes the remaining height), the quality row, the audio toggle and the footer.
            TableLayoutPanel content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Margin = Padding.Empty, Padding = Padding.Empty };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 47));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Kept as a field so ArrangeQuality can double its height when the two groups stack; a
            // height of 0 collapses the row when there are no quality controls.
            qualityRow = new RowStyle(SizeType.Absolute, startInPicker ? 62 : 0);
            content.RowStyles.Add(qualityRow);
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            Controls.Add(content);

            SurfaceHeading title = new SurfaceHeading {
                Text = startInPicker && !string.IsNullOrWhiteSpace(roomName) ? "Share with " + roomName : "Share your screen",
                Font = DesktopFonts.Display(18F),
                AutoEllipsis = true,
                UseMnemonic = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Dock = DockStyle.Fill,
                Margin = Padding.Empty
            };
            content.Controls.Add(title, 0, 0);
            TableLayoutPanel categories = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, ColumnCount = 3, RowCount = 1, TabIndex = 0 };
            for (int i = 0; i < 3; i++) categories.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333333F));
            applications = new SurfaceButton("Applications", 125);
            displays = new SurfaceButton("Entire screen", 127);
            devices = new SurfaceButton("Devices", 115);
            applications.Dock = displays.Dock = devices.Dock = DockStyle.Fill;
            applications.Margin = new Padding(0, 3, 3, 6);
            displays.Margin = new Padding(3, 3, 3, 6);
            devices.Margin = new Padding(3, 3, 0, 6);
            categories.Controls.Add(applications, 0, 0);
            categories.Controls.Add(displays, 1, 0);
            categories.Controls.Add(devices, 2, 0);
            // The kind numbers match CaptureSource.Kind: 1 is application windows, 2 is displays
            // and 3 is video devices.
            applications.Click += (sender, e) => SelectKind(1);
            displays.Click += (sender, e) => SelectKind(2);
            devices.Click += (sender, e) => SelectKind(3);
            content.Controls.Add(categories, 0, 1);

            gallery.Dock = DockStyle.Fill;
            gallery.Margin = Padding.Empty;
            gallery.AccessibleName = "Available sources";
            gallery.TabIndex = 1;
            sheet.Location = Point.Empty;
            gallery.Controls.Add(sheet);
            empty.ForeColor = Muted;
            empty.AutoSize = false;
            empty.Dock = DockStyle.Fill;
            empty.TextAlign = ContentAlignment.MiddleCenter;
            sheet.Controls.Add(empty);
            content.Controls.Add(gallery, 0, 2);
            // A gallery resize re-lays out the cards, which queues a preview pass. Scrolling,
            // wheel and position changes move the cards on screen, so DWM thumbnail placement has
            // to be recomputed.
            gallery.Resize += (sender, e) => ArrangeCards();
            gallery.Scroll += (sender, e) => SchedulePreviews();
            gallery.MouseWheel += (sender, e) => SchedulePreviews();
            sheet.LocationChanged += (sender, e) => SchedulePreviews();
            LocationChanged += (sender, e) => SchedulePreviews();

            if (startInPicker)
            {
                qualityControls = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, TabIndex = 2 };
                // The 0 entry is the source-resolution choice; the values must use the same
                // encoding as Resolution and FrameRate so the matching button starts active.
                resolutionChoices = QualityGroup("Resolution", new[] { 480, 720, 1080, 0 }, true, plus);
                rateChoices = QualityGroup("Frame rate", new[] { 15, 30, 60 }, false, plus);
                rateChoices.TabIndex = 1;
                qualityControls.Controls.Add(resolutionChoices);
                qualityControls.Controls.Add(rateChoices);
                content.Controls.Add(qualityControls, 0, 3);
                qualityControls.Resize += (sender, e) => ArrangeQuality();
                // Runs once straight away; it returns early while the panel still has zero width
                // and lays out again on the first Resize.
                ArrangeQuality();
            }

            audio.Text = "Include audio";
            audio.AccessibleName = "Include audio";
            audio.Anchor = AnchorStyles.Left;
            audio.Margin = Padding.Empty;
            audio.ForeColor = Ink;
            audio.FlatStyle = FlatStyle.Flat;
            audio.TabIndex = 3;
            content.Controls.Add(audio, 0, 4);

            TableLayoutPanel footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty, TabIndex = 4 };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            SurfaceLabel quality = new SurfaceLabel();
            // In the picker this is the plus notice, or empty when plus is true. Otherwise it
            // summarises the fixed settings, e.g. height 720 at 30 fps reads "720p  ·  30 fps" and
            // height 0 reads "Source  ·  30 fps".
            quality.Text = startInPicker ? (plus ? "" : "Source and 60 fps require Cove Plus.") : (height == 0 ? "Source" : height.ToString() + "p") + "  ·  " + frameRate.ToString() + " fps";
            quality.ForeColor = Muted;
            quality.Dock = DockStyle.Fill;
            quality.TextAlign = ContentAlignment.MiddleLeft;
            quality.AutoEllipsis = true;
            footer.Controls.Add(quality, 0, 0);
            SurfaceButton cancel = new SurfaceButton("Cancel", 80);
            // Starts disabled; SelectCard enables it, and every SelectKind disables it again.
            confirm = new SurfaceButton(startInPicker ? "Start sharing" : "Use source", startInPicker ? 114 : 104) { Primary = true, Enabled = false };
            cancel.Anchor = confirm.Anchor = AnchorStyles.Right;
            cancel.Click += (sender, e) => Close();
            // Chosen is set before Close so that Finished handlers already see it.
            confirm.Click += (sender, e) => { if (selection == null) return; Chosen = selection.Source; Close(); };
            footer.Controls.Add(cancel, 1, 0);
            footer.Controls.Add(confirm, 2, 0);
            content.Controls.Add(footer, 0, 5);
        }

        /// <summary>
        /// Builds a two-row group: the title spans every column, and below it there is one button
        /// per value. Without plus, the source resolution (0) and 60 fps buttons are disabled.
        /// Clicking a button writes Resolution or FrameRate and moves the Active mark among the
        /// enabled buttons.
        /// </summary>
        private Control QualityGroup(string title, int[] values, bool resolution, bool plus)
        {
            TableLayoutPanel group = new TableLayoutPanel { ColumnCount = values.Length, RowCount = 2, AccessibleName = title, AccessibleRole = AccessibleRole.Grouping, Margin = Padding.Empty, Padding = Padding.Empty };
            group.RowStyles.Add(new RowStyle(SizeType.Percent, 36));
            group.RowStyles.Add(new RowStyle(SizeType.Percent, 64));
            SurfaceLabel label = new SurfaceLabel { Text = title, Font = DesktopFonts.Action(), ForeColor = Ink, Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft, Margin = new Padding(2, 0, 0, 0) };
            group.Controls.Add(label, 0, 0);
            group.SetColumnSpan(label, values.Length);
            foreach (int value in values)
            {
                // One equal column per value; four resolution choices get 25% each, three frame
                // rates about 33% each.
                group.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / values.Length));
                string text = resolution ? (value == 0 ? "Source" : value.ToString() + "p") : value.ToString() + " fps";
                // The constructor has already moved locked defaults to other values, so a locked
                // button never starts out as Active.
                bool locked = !plus && (resolution ? value == 0 : value == 60);
                SurfaceButton choice = new SurfaceButton(text, 64) {
                    Dock = DockStyle.Fill,
                    Enabled = !locked,
                    Active = value == (resolution ? Resolution : FrameRate),
                    Margin = new Padding(0, 2, 2, 1)
                };
                choice.AccessibleDescription = locked ? "Requires Cove Plus" : choice.Active ? "Selected" : null;
                choice.Click += (sender, e) => {
                    if (resolution) Resolution = value; else FrameRate = value;
                    foreach (Control item in group.Controls)
                    {
                        SurfaceButton button = item as SurfaceButton;
                        // Skips the title label and the locked buttons, so only selectable buttons
                        // have their Active state rewritten.
                        if (button == null || !button.Enabled) continue;
                        button.Active = button == choice;
                        button.AccessibleDescription = button.Active ? "Selected" : null;
                        button.Invalidate();
                    }
                };
                // The title label is the first control in the group, so Count - 1 places the first
                // button in column 0, the second in column 1, and so on.
                group.Controls.Add(choice, group.Controls.Count - 1, 1);
            }
            return group;
        }

        /// <summary>
        /// Places the resolution and frame-rate groups side by side, or stacks them when the panel
        /// is narrow, and sizes the quality row to match.
        /// </summary>
        private void ArrangeQuality()
        {
            int width = qualityControls.ClientSize.Width;
            if (width <= 0) return;
            // Below 560 logical pixels the groups stack and the row height doubles to two 60-pixel
            // rows.
            bool stacked = width < Px(560);
            int row = Px(60), gap = Px(12), height = stacked ? row * 2 : row;
            if (qualityRow.Height != height) qualityRow.Height = height;
            // Side by side, the resolution group gets 4/7 of the width left after the gap. At 96
            // DPI a 700-pixel panel gives (700-12)*4/7 = 393, so the frame-rate group starts at
            // 405 and is 295 wide.
            int firstWidth = stacked ? width : (width - gap) * 4 / 7;
            resolutionChoices.SetBounds(0, 0, firstWidth, row);
            rateChoices.SetBounds(stacked ? 0 : firstWidth + gap, stacked ? row : 0, stacked ? width : width - firstWidth - gap, row);
        }

        /// <summary>
        /// Converts a 96-DPI logical size to device pixels for the current monitor, e.g. 60 becomes
        /// 90 at 144 DPI.
        /// </summary>
        private int Px(int logical)
        {
            return (int)Math.Round(logical * DeviceDpi / 96.0);
        }

        /// <summary>
        /// Throws if the content control is not inside a form, because DWM thumbnails are drawn
        /// into the owner window and moves of that window are tracked.
        /// </summary>
        internal void Present(Control content)
        {
            surface = content;
            owner = content.FindForm();
            if (owner == null) throw new InvalidOperationException("The workspace has no host window.");
            // Only the first WebView2 among the direct children is disabled, which keeps the page
            // behind the picker from taking input.
            foreach (Control control in content.Controls)
                if (control is Microsoft.Web.WebView2.WinForms.WebView2)
                {
                    workspace = control;
                    restoreWorkspace = control.Enabled;
                    control.Enabled = false;
                    break;
                }
            content.Controls.Add(this);
            BringToFront();
            content.ClientSizeChanged += Reposition;
            owner.LocationChanged += OwnerMoved;
            Reposition(this, EventArgs.Empty);
            // Opens application windows if any exist, otherwise displays, otherwise devices, even
            // when no devices exist either.
            SelectKind(sources.Exists(item => item.Kind == 1) ? 1 : sources.Exists(item => item.Kind == 2) ? 2 : 3);
            // SelectKind focuses the first card when there is one; when there is none, focus goes
            // to the first category button instead.
            if (cards.Count == 0) applications.Focus();
        }

        /// <summary>
        /// Centres the picker in the host, capped at 900x680 logical pixels with a smaller margin
        /// on narrow hosts. At 96 DPI an 800x600 host gets a 16-pixel margin and bounds (16, 16,
        /// 768, 568).
        /// </summary>
        private void Reposition(object sender, EventArgs e)
        {
            if (closed || surface == null) return;
            Size area = surface.ClientSize;
            int margin = Px(area.Width < Px(550) ? 6 : 16);
            int width = Math.Max(1, Math.Min(Px(900), area.Width - 2 * margin));
            int height = Math.Max(1, Math.Min(Px(680), area.Height - 2 * margin));
            SetBounds((area.Width - width) / 2, (area.Height - height) / 2, width, height);
            // The old region is held so it can be disposed after the rounded replacement is
            // assigned.
            Region shape = Region;
            using (System.Drawing.Drawing2D.GraphicsPath path = SurfaceShape.Rounded(ClientRectangle, Px(15)))
                Region = new Region(path);
            shape?.Dispose();
            // New bounds move every card on screen, so thumbnail placement needs refreshing.
            SchedulePreviews();
        }

        /// <summary>
        /// Moving the owner window changes the screen rectangles that UpdatePreview compares, so a
        /// pass is queued.
        /// </summary>
        private void OwnerMoved(object sender, EventArgs e) { SchedulePreviews(); }

        protected override void OnDpiChangedAfterParent(EventArgs e)
        {
            base.OnDpiChangedAfterParent(e);
            Reposition(this, e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The border is inset by one pixel inside the rounded region; tiny sizes are skipped
            // so the inflated rectangle stays valid.
            if (Width < 4 || Height < 4) return;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (System.Drawing.Drawing2D.GraphicsPath path = SurfaceShape.Rounded(Rectangle.Inflate(ClientRectangle, -1, -1), Px(14)))
            using (Pen pen = new Pen(DesktopPalette.Border))
                e.Graphics.DrawPath(pen, path);
        }

        /// <summary>
        /// Escape cancels. Tab and Shift+Tab cycle focus with wrapping, starting from the focused
        /// descendant. Enter clicks the focused button, which includes source cards, and is
        /// consumed even when no button has focus.
        /// </summary>
        protected override bool ProcessDialogKey(Keys key)
        {
            if (key == Keys.Escape) { Close(); return true; }
            if (key == Keys.Tab || key == (Keys.Tab | Keys.Shift))
            {
                SelectNextControl(FindFocused(this), key == Keys.Tab, true, true, true);
                return true;
            }
            if (key == Keys.Return)
            {
                (FindFocused(this) as Button)?.PerformClick();
                return true;
            }
            return base.ProcessDialogKey(key);
        }

        /// <summary>
        /// Depth-first search through ContainsFocus for the control that actually holds focus;
        /// returns null when focus is outside the picker.
        /// </summary>
        private static Control FindFocused(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                if (child.Focused) return child;
                if (child.ContainsFocus) return FindFocused(child);
            }
            return null;
        }

        /// <summary>
        /// Safe to call twice because of the closed flag. Dispose sits in finally, so the picker is
        /// torn down even if a Finished handler throws.
        /// </summary>
        internal void Close()
        {
            if (closed) return;
            closed = true;
            try
            {
                Detach();
                Finished?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                Dispose();
            }
        }

        /// <summary>
        /// Does nothing if the picker was never presented or was already detached. Otherwise it
        /// unhooks events, frees every card's preview, restores the workspace and removes the
        /// picker from its host.
        /// </summary>
        private void Detach()
        {
            if (surface == null) return;
            surface.ClientSizeChanged -= Reposition;
            owner.LocationChanged -= OwnerMoved;
            foreach (SourceCard card in cards) card.ReleasePreview();
            if (workspace != null && !workspace.IsDisposed && restoreWorkspace)
            {
                workspace.Enabled = true;
                // Focus is handed back to the page only while the window still holds focus and is
                // not being torn down.
                if (!owner.Disposing && owner.ContainsFocus) workspace.Focus();
            }
            surface.Controls.Remove(this);
            // A null surface makes later Detach calls, Reposition and any queued preview pass exit
            // early.
            surface = workspace = null;
        }

        protected override void Dispose(bool disposing)
        {
            // Covers disposal without Close, such as the host being disposed: handlers are still
            // removed and the workspace restored, but Finished is not raised on this path.
            if (disposing && surface != null) { closed = true; Detach(); }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Switches the category shown. Repeating the current kind does nothing. Otherwise it
        /// clears the selection, resets and relabels the audio toggle, replaces all cards with the
        /// sources of that kind, and focuses the first one.
        /// </summary>
        private void SelectKind(int kind)
        {
            if (sourceKind == kind) return;
            sourceKind = kind;
            applications.Active = kind == 1;
            displays.Active = kind == 2;
            devices.Active = kind == 3;
            applications.Invalidate();
            displays.Invalidate();
            devices.Invalidate();
            selection = null;
            confirm.Enabled = false;
            audio.Checked = false;
            audio.Enabled = false;
            // Devices never offer audio, so the toggle is hidden for kind 3 and disabled for every
            // kind until a card is chosen.
            audio.Visible = kind != 3;
            audio.Text = !audioSupported ? "Playback audio unavailable on this device" : kind == 2 ? "Include system audio" : "Include this app’s audio";
            sheet.SuspendLayout();
            // Disposing a card also releases its thumbnail or snapshot through SourceCard.Dispose.
            foreach (SourceCard card in cards) card.Dispose();
            cards.Clear();
            // Resets scrolling so the new category starts at the top.
            gallery.AutoScrollPosition = Point.Empty;
            foreach (CaptureSource source in sources)
                if (source.Kind == kind)
                {
                    SourceCard card = new SourceCard(this, source);
                    card.TabIndex = cards.Count;
                    cards.Add(card);
                    sheet.Controls.Add(card);
                }
            empty.Visible = cards.Count == 0;
            empty.Text = kind == 2 ? "No displays available." : kind == 1 ? "No application windows available." : "Connect a camera or capture card, then reopen the selector.";
            // Layout is not performed here because ArrangeCards sets every card's bounds right
            // after.
            sheet.ResumeLayout(false);
            ArrangeCards();
            // Focusing the card triggers SourceCard.OnEnter, which queues the first preview pass.
            if (cards.Count > 0) cards[0].Focus();
        }

        /// <summary>
        /// Clicking the card that is already selected changes nothing, including the audio state. A
        /// new selection enables confirm and resets audio to unchecked, enabled only for supported
        /// non-device sources.
        /// </summary>
        private void SelectCard(SourceCard card)
        {
            if (selection == card) return;
            if (selection != null)
            {
                selection.IsChosen = false;
                selection.Invalidate();
            }
            selection = card;
            card.IsChosen = true;
            card.Invalidate();
            confirm.Enabled = true;
            audio.Enabled = audioSupported && card.Source.Kind != 3;
            audio.Checked = false;
        }

        /// <summary>
        /// Lays the cards out in one or two columns, with the card height derived from a 16:9
        /// preview plus a name strip. At 96 DPI, a 600-pixel gallery and a 17-pixel scroll bar give
        /// 2 columns, availableWidth 581, card width (581-10)/2 = 285 and height (285-14)*9/16+45 =
        /// 197. Five cards fill three rows, and the third card sits at (0, 207).
        /// </summary>
        private void ArrangeCards()
        {
            if (sourceKind == 0 || gallery.ClientSize.Width < 2) return;
            columnCount = gallery.ClientSize.Width >= Px(440) ? 2 : 1;
            int gutter = Px(10);
            int rows = (cards.Count + columnCount - 1) / columnCount;
            // Scroll-bar width is always reserved, so the columns do not change width when the bar
            // appears.
            int availableWidth = Math.Max(2, gallery.Width - SystemInformation.VerticalScrollBarWidth - Px(2));
            int width = Math.Max(2, (availableWidth - (columnCount - 1) * gutter) / columnCount);
            int height = (width - Px(14)) * 9 / 16 + Px(45);
            // The sheet is at least as tall as the gallery, so the empty-state label fills and
            // centres in the visible area.
            int canvasHeight = Math.Max(gallery.ClientSize.Height, rows * height + Math.Max(0, rows - 1) * gutter);
            sheet.SuspendLayout();
            sheet.Size = new Size(availableWidth, canvasHeight);
            if (cards.Count == 0) empty.Bounds = sheet.ClientRectangle;
            for (int i = 0; i < cards.Count; i++)
                cards[i].SetBounds((i % columnCount) * (width + gutter), (i / columnCount) * (height + gutter), width, height);
            sheet.ResumeLayout(false);
            SchedulePreviews();
        }

        /// <summary>
        /// Scales size uniformly to fit inside rect and centres it. For rect 320x180 and size
        /// 1280x1024 the scale is 0.17578125, giving 225x180 at x offset 47. Callers pass only
        /// positive sizes.
        /// </summary>
        private static Rectangle Fit(Rectangle rect, Size size)
        {
            double scale = Math.Min((double)rect.Width / size.Width, (double)rect.Height / size.Height);
            int width = Math.Max(1, (int)(size.Width * scale)), height = Math.Max(1, (int)(size.Height * scale));
            return new Rectangle(rect.X + (rect.Width - width) / 2, rect.Y + (rect.Height - height) / 2, width, height);
        }

        /// <summary>
        /// Queues at most one preview pass at a time through BeginInvoke, which requires a window
        /// handle. The deferred body re-checks the picker's state because it may have closed in
        /// between.
        /// </summary>
        private void SchedulePreviews()
        {
            if (closed || layoutPending || IsDisposed || Disposing || !IsHandleCreated) return;
            layoutPending = true;
            BeginInvoke(new Action(() => {
                layoutPending = false;
                if (closed || IsDisposed || Disposing || surface == null || !Visible) return;
                // The gallery's visible area in screen coordinates is what every card's preview is
                // tested and clipped against.
                Rectangle visible = gallery.RectangleToScreen(gallery.ClientRectangle);
                foreach (SourceCard card in cards) UpdatePreview(card, visible);
            }));
        }

        /// <summary>
        /// Brings one card's preview in line with its on-screen position. Device cards paint an
        /// icon instead. Cards scrolled out of view release their preview and retry when they
        /// return, because ReleasePreview clears PreviewAttempted.
        /// </summary>
        private void UpdatePreview(SourceCard card, Rectangle visible)
        {
            if (card.Source.Kind == 3) return;
            Rectangle rect = card.RectangleToScreen(card.Preview);
            if (!visible.IntersectsWith(rect))
            {
                if (card.PreviewAttempted) { card.ReleasePreview(); card.Invalidate(); }
                return;
            }
            // Each visible card makes one attempt: a window source registers a DWM thumbnail into
            // the owner window, and a display takes a scaled snapshot. A failure leaves the card
            // in its unavailable state until it is released.
            if (!card.PreviewAttempted)
            {
                card.PreviewAttempted = true;
                if (card.Source.Kind == 1)
                {
                    if (owner != null && DwmRegisterThumbnail(owner.Handle, card.Source.Handle, out IntPtr value) == 0)
                        card.Thumbnail = value;
                }
                else
                {
                    try { card.Snapshot = MonitorImage(card.Source); } catch (ExternalException) { /* Paint the unavailable state. */ }
                }
                card.Invalidate();
            }
            // Snapshots are painted by the card itself; only DWM thumbnails need positioning here.
            if (card.Thumbnail == IntPtr.Zero) return;
            Size source;
            if (DwmQueryThumbnailSourceSize(card.Thumbnail, out source) != 0 || source.Width <= 0 || source.Height <= 0)
                return;
            // DWM draws thumbnails over the owner window without gallery clipping, so the fitted
            // rectangle is cut to the visible area by hand.
            Rectangle fit = Fit(rect, source), show = Rectangle.Intersect(fit, visible);
            // Visible is false when the fitted rectangle lies completely outside the gallery,
            // which hides the thumbnail.
            DwmThumb properties = new DwmThumb { Flags = 15, Opacity = 255, Visible = !show.IsEmpty };
            if (!show.IsEmpty)
            {
                Rectangle clipped = owner.RectangleToClient(show);
                properties.Dest = new Rect { Left = clipped.Left, Top = clipped.Top, Right = clipped.Right, Bottom = clipped.Bottom };
                // The clipped part is mapped back into source pixels proportionally. With fit 200
                // wide, a source 1000 wide, and show starting 50 pixels right of fit, the source
                // left edge is 50*1000/200 = 250.
                properties.Source = new Rect { Left = (show.Left - fit.Left) * source.Width / fit.Width, Top = (show.Top - fit.Top) * source.Height / fit.Height, Right = (show.Right - fit.Left) * source.Width / fit.Width, Bottom = (show.Bottom - fit.Top) * source.Height / fit.Height };
            }
            DwmUpdateThumbnailProperties(card.Thumbnail, ref properties);
        }

        /// <summary>
        /// Copies one monitor's area of the screen into a bitmap at most 640 pixels wide with the
        /// same aspect ratio, so 2560x1440 gives 640x360 and narrower monitors are not upscaled.
        /// Returns null on any failure. On success the caller owns the bitmap; the card disposes it
        /// in ReleasePreview.
        /// </summary>
        private static Bitmap MonitorImage(CaptureSource source)
        {
            // GetMonitorInfo requires the size field to be set before the call.
            MonitorInfo info = new MonitorInfo { Size = Marshal.SizeOf(typeof(MonitorInfo)) };
            if (!GetMonitorInfo(source.Handle, ref info)) return null;
            Rect monitor = info.Monitor;
            int sourceWidth = monitor.Right - monitor.Left, sourceHeight = monitor.Bottom - monitor.Top;
            if (sourceWidth < 1 || sourceHeight < 1) return null;
            int width = Math.Min(640, sourceWidth), height = Math.Max(1, (int)((double)width * sourceHeight / sourceWidth));
            Bitmap image = new Bitmap(width, height);
            IntPtr desktop = GetDC(IntPtr.Zero);
            if (desktop == IntPtr.Zero) { image.Dispose(); return null; }
            bool copied = false;
            try
            {
                using (Graphics graphics = Graphics.FromImage(image))
                {
                    IntPtr destination = graphics.GetHdc();
                    try
                    {
                        SetStretchBltMode(destination, 4);
                        copied = StretchBlt(destination, 0, 0, width, height, desktop, monitor.Left, monitor.Top, sourceWidth, sourceHeight, 0x00CC0020);
                    }
                    finally { graphics.ReleaseHdc(destination); }
                }
                return copied ? image : null;
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, desktop);
                // The bitmap is disposed here only when the copy failed; a copied bitmap has
                // already been returned to the caller.
                if (!copied) image.Dispose();
            }
        }

        /// <summary>
        /// These layouts are passed directly to native calls, so the field order and types must not
        /// change.
        /// </summary>
        private struct Rect { public int Left, Top, Right, Bottom; }
        private struct MonitorInfo { public int Size; public Rect Monitor, Work; public uint Flags; }
        private struct DwmThumb { public uint Flags; public Rect Dest, Source; public byte Opacity; [MarshalAs(UnmanagedType.Bool)] public bool Visible, ClientOnly; }

        /// <summary>
        /// A checkbox painted as a sliding switch followed by its label; the text is drawn muted
        /// while the toggle is disabled.
        /// </summary>
        private sealed class AudioToggle : CheckBox
        {
            internal AudioToggle()
            {
                AutoSize = false;
                Size = new Size(330, 32);
                SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics graphics = e.Graphics;
                graphics.Clear(Canvas);
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The track scales with DPI but is never under 16 pixels: 96 DPI gives a 19-pixel
                // track that is 38 wide.
                int track = Math.Max(16, DeviceDpi / 5), width = track * 2;
                Rectangle trackRect = new Rectangle(2, (Height - track) / 2, width, track);
                using (System.Drawing.Drawing2D.GraphicsPath path = SurfaceShape.Rounded(trackRect, track / 2))
                using (SolidBrush brush = new SolidBrush(Checked ? Accent : TileHover))
                    graphics.FillPath(brush, path);
                int inset = Math.Max(2, track / 7);
                using (SolidBrush brush = new SolidBrush(Checked ? PreviewBase : Muted))
                    graphics.FillEllipse(brush, Checked ? trackRect.Right - track + inset : trackRect.Left + inset, trackRect.Top + inset, track - inset * 2, track - inset * 2);
                Rectangle textRect = new Rectangle(trackRect.Right + 8, 0, Math.Max(1, Width - trackRect.Right - 8), Height);
                SurfaceText.Draw(graphics, Text, Font, textRect, Enabled ? Ink : Muted, StringAlignment.Near, StringAlignment.Center, false);
                if (Focused && ShowFocusCues)
                    ControlPaint.DrawFocusRectangle(graphics, Rectangle.Inflate(ClientRectangle, -1, -1), Ink, Canvas);
            }
        }

        /// <summary>
        /// A Button subclass, so each card takes focus, Tab order, Enter and click while painting
        /// itself fully. The picker manages its preview state: the DWM thumbnail handle, the owned
        /// snapshot, and whether an attempt was made.
        /// </summary>
        private sealed class SourceCard : Button
        {
            internal readonly CaptureSource Source;
            internal IntPtr Thumbnail;
            internal Image Snapshot;
            internal bool PreviewAttempted;
            internal bool IsChosen;
            private readonly CapturePicker picker;
            private bool hovered;

            internal SourceCard(CapturePicker host, CaptureSource source)
            {
                picker = host;
                Source = source;
                Text = AccessibleName = source.Name;
                AccessibleDescription = source.Kind == 3 ? "Video input device" : source.Width.ToString() + " × " + source.Height.ToString();
                Cursor = Cursors.Hand;
                UseVisualStyleBackColor = false;
                FlatStyle = FlatStyle.Flat;
                TabStop = true;
                SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            /// <summary>
            /// The preview area is inset 7 logical pixels and leaves 38 pixels at the bottom for
            /// the name strip.
            /// </summary>
            internal Rectangle Preview
            {
                get
                {
                    int inset = picker.Px(7);
                    return new Rectangle(inset, inset, Math.Max(1, Width - inset * 2), Math.Max(1, Height - inset - picker.Px(38)));
                }
            }

            protected override void OnClick(EventArgs e)
            {
                base.OnClick(e);
                picker.SelectCard(this);
            }

            /// <summary>
            /// Scrolling a newly focused card into view can expose other cards, so a preview pass
            /// is queued.
            /// </summary>
            protected override void OnEnter(EventArgs e)
            {
                base.OnEnter(e);
                picker.gallery.ScrollControlIntoView(this);
                picker.SchedulePreviews();
                Invalidate();
            }

            protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hovered = true; Invalidate(); }
            protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hovered = false; Invalidate(); }

            /// <summary>
            /// Left and Right step through the list linearly, wrapping across rows. Up and Down
            /// step by the column count, so in two columns Up from index 3 lands on 1. Moves past
            /// either end are consumed without moving focus.
            /// </summary>
            protected override bool ProcessCmdKey(ref Message msg, Keys key)
            {
                int direction = key == Keys.Right ? 1 : key == Keys.Left ? -1 : key == Keys.Down ? picker.columnCount : key == Keys.Up ? -picker.columnCount : 0;
                if (direction == 0) return base.ProcessCmdKey(ref msg, key);
                int index = picker.cards.IndexOf(this) + direction;
                if (index >= 0 && index < picker.cards.Count) picker.cards[index].Focus();
                return true;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics graphics = e.Graphics;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                graphics.Clear(Canvas);
                using (System.Drawing.Drawing2D.GraphicsPath path = SurfaceShape.Rounded(Rectangle.Inflate(ClientRectangle, -2, -2), picker.Px(11)))
                {
                    using (SolidBrush fill = new SolidBrush(IsChosen ? Selected : hovered ? TileHover : Tile))
                        graphics.FillPath(fill, path);
                    // The outline shows in accent colour when the card is chosen, or muted when it
                    // only has keyboard focus.
                    if (IsChosen || (Focused && ShowFocusCues))
                        using (Pen pen = new Pen(IsChosen ? Accent : Muted, picker.Px(2)))
                            graphics.DrawPath(pen, path);
                }
                Rectangle preview = Preview;
                using (System.Drawing.Drawing2D.GraphicsPath path = SurfaceShape.Rounded(preview, picker.Px(6)))
                using (SolidBrush backdrop = new SolidBrush(PreviewBase))
                    graphics.FillPath(backdrop, path);
                if (Source.Kind == 3)
                {
                    int x = preview.X + preview.Width / 2, y = preview.Y + preview.Height / 2;
                    int unit = Math.Max(2, picker.Px(4));
                    using (System.Drawing.Drawing2D.GraphicsPath camera = SurfaceShape.Rounded(new Rectangle(x - unit * 5, y - unit * 3, unit * 7, unit * 6), unit))
                    using (Pen pen = new Pen(IsChosen ? Accent : Muted, Math.Max(1F, unit / 2F)))
                    {
                        graphics.DrawPath(pen, camera);
                        graphics.DrawLines(pen, new[] { new Point(x + unit * 2, y - unit), new Point(x + unit * 5, y - unit * 3), new Point(x + unit * 5, y + unit * 3), new Point(x + unit * 2, y + unit) });
                    }
                }
                else if (Snapshot != null)
                {
                    Rectangle fit = CapturePicker.Fit(preview, Snapshot.Size);
                    graphics.DrawImage(Snapshot, fit);
                }
                else if (Thumbnail == IntPtr.Zero || !PreviewAttempted)
                {
                    TextRenderer.DrawText(graphics, "Preview unavailable", Font, preview, Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                // The name strip is narrower when the card is chosen to leave room for the check
                // mark.
                Rectangle label = new Rectangle(picker.Px(10), preview.Bottom, Width - picker.Px(IsChosen ? 42 : 20), Height - preview.Bottom);
                SurfaceText.Draw(graphics, Source.Name, Font, label, Ink, StringAlignment.Near, StringAlignment.Center, false);
                if (IsChosen)
                {
                    int x = Width - picker.Px(26), y = preview.Bottom + (Height - preview.Bottom) / 2;
                    using (Pen pen = new Pen(Accent, picker.Px(2)))
                        graphics.DrawLines(pen, new[] { new Point(x, y), new Point(x + picker.Px(4), y + picker.Px(4)), new Point(x + picker.Px(11), y - picker.Px(5)) });
                }
            }

            /// <summary>
            /// Unregisters the thumbnail, disposes the snapshot and clears PreviewAttempted, so the
            /// next pass that finds the card visible tries again.
            /// </summary>
            internal void ReleasePreview()
            {
                if (Thumbnail != IntPtr.Zero) { DwmUnregisterThumbnail(Thumbnail); Thumbnail = IntPtr.Zero; }
                Snapshot?.Dispose();
                Snapshot = null;
                PreviewAttempted = false;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing) ReleasePreview();
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// The code treats a zero return from these DWM calls as success.
        /// </summary>
        [DllImport("dwmapi")]
        private static extern int DwmRegisterThumbnail(IntPtr target, IntPtr source, out IntPtr thumb);

        [DllImport("dwmapi")]
        private static extern int DwmQueryThumbnailSourceSize(IntPtr thumb, out Size size);

        [DllImport("dwmapi")]
        private static extern int DwmUpdateThumbnailProperties(IntPtr thumb, ref DwmThumb properties);

        [DllImport("dwmapi")]
        private static extern int DwmUnregisterThumbnail(IntPtr thumb);

        [DllImport("user32", CharSet = CharSet.Unicode)]
        private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

        [DllImport("user32")]
        private static extern IntPtr GetDC(IntPtr window);

        [DllImport("user32")]
        private static extern int ReleaseDC(IntPtr window, IntPtr dc);

        [DllImport("gdi32")]
        private static extern int SetStretchBltMode(IntPtr dc, int mode);

        [DllImport("gdi32")]
        private static extern bool StretchBlt(IntPtr dest, int x, int y, int width, int height, IntPtr source, int sx, int sy, int sw, int sh, uint rop);
    }
}
