/*
 * Checks an update feed for a newer Windows release, either on a timer or when asked, and walks a
 * corner panel through the stages of checking, downloading, verifying and launching the installer.
 * DesktopUpdates keeps one shared `operation` token source, so only one stage runs at a time. Each
 * stage compares `operation` with its own source to tell whether it has been replaced, and clears
 * the field in `finally` only when it still owns it. UpdateWindow is a panel laid over the owner's
 * content; `Set` changes its text and its primary action. Closing the panel raises `Finished`,
 * which cancels the running stage and gives focus back to the control that opened it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Cove.Desktop
{
	internal sealed class DesktopUpdates : IDisposable
	{
		private readonly UpdateFeed feed = new UpdateFeed();
		private readonly Form owner;
		/// <summary>
		/// The first tick comes 10 seconds after the timer starts, and the tick handler then raises
		/// the interval.
		/// </summary>
		private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 10000 };
		private readonly Version current = typeof(DesktopUpdates).Assembly.GetName().Version;
		/// <summary>
		/// Holds the check, download or install that is running. A cancelled source here does not
		/// block a new check.
		/// </summary>
		private CancellationTokenSource operation;
		private UpdateWindow dialog;
		/// <summary>
		/// The control that asked for a manual check. It gets focus back when the panel closes, if
		/// the panel held focus at that moment.
		/// </summary>
		private Control returnFocusTo;
		private bool disposed;
		/// <summary>
		/// Raised after each successful check, with the newer version or with null when none is
		/// available.
		/// </summary>
		internal event Action<Version> AvailabilityChanged;
		internal DesktopUpdates(Form owner)
		{
			this.owner = owner;
			timer.Tick += (sender, e) =>
			{
				// 6 * 60 * 60 * 1000 = 21,600,000 ms, so every tick after the first comes six
				// hours later.
				timer.Interval = 6 * 60 * 60 * 1000;
				Check(false);
			};
			// The timer starts only once the form is shown, and feed cleanup runs on the thread
			// pool so the UI is not blocked.
			owner.Shown += (sender, e) =>
			{
				timer.Start();
				Task.Run(() => feed.Cleanup());
			};
		}
		internal async void Check(bool manual, Control trigger = null)
		{
			if (disposed) return;
			if (manual) returnFocusTo = trigger;
			// While a panel is open, automatic checks leave its state alone, and manual ones only
			// bring it forward with focus.
			if (dialog != null && !dialog.IsDisposed)
			{
				if (manual) dialog.Reveal(true);
				return;
			}
			// The panel opens before the busy test. A manual request made during a background
			// check therefore shows "Checking" and later takes that check's result, because the
			// check looks at `dialog` only when it finishes.
			if (manual) Show(true).Set("Checking for updates", "Contacting Cove…", null, null);
			if (operation != null && !operation.IsCancellationRequested) return;
			// The check is cancelled after 25 seconds, and closing the panel also cancels it
			// through `Finished`.
			CancellationTokenSource check = new CancellationTokenSource(TimeSpan.FromSeconds(25));
			operation = check;
			try
			{
				WindowsRelease release = await feed.Latest(check.Token);
				// A result that arrives after cancellation, whether from the timeout or from the
				// panel closing, is dropped.
				if (disposed || check.IsCancellationRequested) return;
				bool newer = release.Version > current;
				if (AvailabilityChanged != null) AvailabilityChanged(newer ? release.Version : null);
				// With no panel open, an automatic check only raises the event.
				if (dialog == null) return;
				if (!newer)
				{
					if (dialog != null) dialog.Set("You’re up to date", "Cove " + current.ToString(3) + " is installed.", null, null);
				}
				else dialog.Set("Cove " + release.Version.ToString(3) + " is available", "Download the update now and restart when you’re ready.",
					"Download update", () => Download(release));
			}
			catch (Exception e)
			{
				// A failure from a check that a newer operation has replaced is ignored.
				// `ShowFailure` also does nothing when no panel is open, so automatic failures
				// stay silent.
				if (disposed || operation != check) return;
				ShowFailure(e, () =>
				{
					// `Close` raises `Finished`, which clears `returnFocusTo`, so the target is
					// saved first and passed to the new check.
					Control focus = returnFocusTo;
					dialog.Close();
					Check(true, focus);
				});
			}
			finally
			{
				if (operation == check) operation = null;
				check.Dispose();
			}
		}
		private UpdateWindow Show(bool focus = false)
		{
			if (dialog == null || dialog.IsDisposed)
			{
				dialog = new UpdateWindow(owner.Icon);
				dialog.Finished += (sender, e) =>
				{
					// Focus is restored only when the panel held it, so closing the panel never
					// takes focus away from elsewhere.
					Control target = dialog.ContainsFocus ? returnFocusTo : null;
					dialog = null;
					returnFocusTo = null;
					// Closing the panel cancels whatever stage is running. Later continuations see
					// the cancellation and stop.
					if (operation != null) operation.Cancel();
					if (!disposed && target != null && target.CanFocus) target.Focus();
				};
				// The panel goes on MainWindow's content surface when the owner is a MainWindow,
				// and on the form itself otherwise.
				dialog.Attach((owner as MainWindow)?.ContentSurface ?? (Control)owner);
			}
			dialog.Reveal(focus);
			return dialog;
		}
		private void ShowFailure(Exception ex, Action retry)
		{
			if (dialog == null || dialog.IsDisposed) return;
			// Network errors and cancellations, including the 25-second and 5-minute timeouts, get
			// the connection message. Anything else, such as the InvalidDataException from
			// `Install`, gets the verification message.
			bool connection = ex is HttpRequestException || ex is OperationCanceledException;
			dialog.Set(connection ? "Couldn’t reach Cove" : "Couldn’t verify the update",
				connection ? "Check your connection and try again." : "Your current version is still installed.",
				"Try again", retry);
		}
		private async void Download(WindowsRelease release)
		{
			// This returns while another stage owns `operation` or after the panel has been
			// closed.
			if (disposed || operation != null || dialog == null) return;
			CancellationTokenSource download = new CancellationTokenSource(TimeSpan.FromMinutes(5));
			operation = download;
			dialog.Set("Downloading Cove " + release.Version.ToString(3), "You can keep using Cove.", null, null);
			// `Set` hides the meter, so it is shown at 0% only after the text has been set.
			dialog.Progress(0);
			try
			{
				Progress<int> progress = new Progress<int>(percent =>
				{
					// Progress<int> posts reports to the context that was current when it was
					// created. Reports from a download that has been replaced or cancelled are
					// skipped.
					if (operation == download) dialog?.Progress(percent);
				});
				string file = await feed.Download(release, progress, download.Token);
				if (disposed || download.IsCancellationRequested || dialog == null) return;
				dialog.Set("Ready to update", "Restarting ends any active call. Your account and settings stay on this device.",
					"Restart and update", () => Install(file, release));
			}
			catch (Exception e)
			{
				if (!disposed && operation == download) ShowFailure(e, () => Download(release));
			}
			finally
			{
				if (operation == download) operation = null;
				download.Dispose();
			}
		}
		private async void Install(string file, WindowsRelease release)
		{
			if (disposed || operation != null || dialog == null) return;
			// This source has no timeout. Only closing the panel or `Dispose` cancels the install.
			CancellationTokenSource install = new CancellationTokenSource();
			operation = install;
			dialog.Set("Verifying the installer", "Cove will reopen after the update.", null, null);
			try
			{
				// FileShare.Read refuses writers while the stream is open. The installer's
				// contents therefore cannot change between the hash check and the launch.
				using (FileStream locked = new FileStream(
					file,
					FileMode.Open,
					FileAccess.Read,
					FileShare.Read))
				{
					// Matching runs off the UI thread on the locked stream. A mismatch throws, and
					// `ShowFailure` then reports it as a verification failure.
					if (!await Task.Run(() => release.Matches(locked))) throw new InvalidDataException();
					if (disposed || install.IsCancellationRequested) return;
					// The installer is started directly rather than through the shell, and the
					// returned Process is disposed straight away. The stream is still open at this
					// point.
					using (System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, "/COVEUPDATE")
					{
						UseShellExecute = false
					})) { }
				}
				// The main form closes once the installer has started.
				owner.Close();
			}
			catch (Exception e)
			{
				// Retrying after a failed install downloads the release again rather than reusing
				// the file.
				if (!disposed && operation == install) ShowFailure(e, () => Download(release));
			}
			finally
			{
				if (operation == install) operation = null;
				install.Dispose();
			}
		}
		public void Dispose()
		{
			// Setting the flag first makes pending continuations return early instead of touching
			// disposed objects.
			disposed = true;
			timer.Dispose();
			if (operation != null) operation.Cancel();
			if (dialog != null) dialog.Close();
			feed.Dispose();
		}
	}
	/// <summary>
	/// Corner overlay that shows a heading, a body, an optional progress meter and up to two
	/// buttons. The primary button runs whatever callback the latest `Set` supplied.
	/// </summary>
	internal sealed class UpdateWindow : UserControl
	{
		private readonly Label heading = new SurfaceHeading();
		private readonly Label body = new SurfaceLabel { Wrap = true };
		private readonly DownloadProgress meter = new DownloadProgress();
		private readonly SurfaceButton primary = new SurfaceButton("", 130) { Primary = true };
		private readonly SurfaceButton dismiss = new SurfaceButton("Close", 70);
		private readonly PictureBox mark = new PictureBox();
		private Control surface;
		/// <summary>
		/// A focus request made while the panel is hidden is kept and applied on the next visible
		/// reveal.
		/// </summary>
		private bool takeFocus;
		/// <summary>
		/// Guards against a second `Close` and stops `Reveal` from running once closing has begun.
		/// </summary>
		private bool closing;
		private Action action;
		internal event EventHandler Finished;
		internal UpdateWindow(Icon icon)
		{
			Name = "CoveUpdatePanel";
			AccessibleName = "Cove updates";
			AccessibleRole = AccessibleRole.Pane;
			AutoScaleMode = AutoScaleMode.Dpi;
			AutoScaleDimensions = new SizeF(96, 96);
			Size = new Size(450, 222);
			BackColor = DesktopPalette.Canvas;
			ForeColor = DesktopPalette.Text;
			Font = DesktopFonts.Text(11.25f);
			SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer,
				true);
			TabStop = false;
			TableLayoutPanel root = new TableLayoutPanel
			{
				Dock = DockStyle.Fill,
				ColumnCount = 1,
				RowCount = 4,
				Padding = new Padding(19, 18, 19, 14),
				BackColor = BackColor
			};
			root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			// The rows are: header (auto size), body (fills the rest), meter (26) and buttons
			// (41).
			root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			root.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
			root.RowStyles.Add(new RowStyle(SizeType.Absolute, 41));
			TableLayoutPanel header = new TableLayoutPanel
			{
				ColumnCount = 2,
				RowCount = 1,
				Dock = DockStyle.Top,
				AutoSize = true,
				Margin = Padding.Empty
			};
			header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 39));
			header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			mark.Image = icon == null ? null : icon.ToBitmap();
			mark.Size = new Size(28, 28);
			mark.Margin = new Padding(0, 4, 7, 0);
			mark.SizeMode = PictureBoxSizeMode.Zoom;
			mark.TabStop = false;
			heading.AutoSize = true;
			heading.Font = DesktopFonts.Display(18);
			heading.Dock = DockStyle.Fill;
			heading.Margin = new Padding(0, 3, 0, 0);
			header.Controls.Add(mark, 0, 0);
			header.Controls.Add(heading, 1, 0);
			body.Dock = DockStyle.Fill;
			body.ForeColor = DesktopPalette.Muted;
			body.Margin = new Padding(0, 12, 0, 0);
			meter.Dock = DockStyle.Fill;
			meter.Visible = false;
			FlowLayoutPanel buttons = new FlowLayoutPanel
			{
				Dock = DockStyle.Fill,
				Margin = Padding.Empty,
				FlowDirection = FlowDirection.RightToLeft,
				WrapContents = false
			};
			primary.Visible = false;
			primary.Click += (sender, e) =>
			{
				if (action != null) action();
			};
			dismiss.Click += (sender, e) => Close();
			primary.TabIndex = 0;
			dismiss.TabIndex = 1;
			buttons.Controls.AddRange(new Control[] { primary, dismiss });
			root.Controls.Add(header, 0, 0);
			root.Controls.Add(body, 0, 1);
			root.Controls.Add(meter, 0, 2);
			root.Controls.Add(buttons, 0, 3);
			Controls.Add(root);
			Visible = false;
		}
		internal void Attach(Control parent)
		{
			surface = parent;
			parent.Controls.Add(this);
			// These handlers are removed again in `Dispose`.
			parent.ClientSizeChanged += Reposition;
			parent.ControlAdded += LayersChanged;
			parent.ControlRemoved += LayersChanged;
			Reposition(this, EventArgs.Empty);
		}
		private void LayersChanged(object sender, ControlEventArgs e)
		{
			// Adding or removing a CapturePicker re-checks visibility without taking focus.
			if (e.Control is CapturePicker) Reveal(false);
		}
		internal void Reveal(bool focus)
		{
			if (surface == null || closing) return;
			takeFocus |= focus;
			// The panel stays hidden while any CapturePicker sits on the surface, and any focus
			// request waits in `takeFocus`.
			foreach (Control layer in surface.Controls) if (layer is CapturePicker)
			{
				Visible = false;
				return;
			}
			Visible = true;
			BringToFront();
			if (takeFocus)
			{
				(primary.Visible ? primary : dismiss).Focus();
				takeFocus = false;
			}
		}
		private int Px(int units)
		{
			// Converts 96-DPI units to device pixels; at 144 DPI, Px(450) = 675.
			return (int)Math.Round(units * DeviceDpi / 96.0);
		}
		private void Reposition(object sender, EventArgs e)
		{
			if (surface == null) return;
			Size client = surface.ClientSize;
			// Example at 96 DPI with an 800x600 client: margin 18, width min(450, 764) = 450,
			// height 209. The bounds become x = 332, y = 373. At a client width of 380, margin 8
			// gives width 364, which is under 375, so the height grows to 242 to fit wrapped text.
			int margin = Px(client.Width < Px(520) ? 8 : 18);
			int width = Math.Max(1, Math.Min(Px(450), client.Width - margin * 2));
			int height = Math.Max(1, Math.Min(Px(width < Px(375) ? 242 : 209), client.Height - margin * 2));
			SetBounds(
				Math.Max(0, client.Width - width - margin),
				Math.Max(0, client.Height - height - margin),
				width,
				height);
			// The old region is disposed only after the new rounded one has replaced it.
			Region old = Region;
			using (System.Drawing.Drawing2D.GraphicsPath shape = SurfaceShape.Rounded(ClientRectangle, Px(12)))
				Region = new Region(shape);
			if (old != null) old.Dispose();
		}
		protected override void OnDpiChangedAfterParent(EventArgs e)
		{
			base.OnDpiChangedAfterParent(e);
			Reposition(this, e);
		}
		protected override bool ProcessDialogKey(Keys key)
		{
			if (key == Keys.Escape)
			{
				Close();
				return true;
			}
			if (key == Keys.Return)
			{
				// Enter activates whichever button has focus. It falls back to `dismiss` when
				// there is no primary action.
				if (dismiss.Focused || !primary.Visible) dismiss.PerformClick();
				else primary.PerformClick();
				return true;
			}
			return base.ProcessDialogKey(key);
		}
		internal void Set(string title, string detail, string label, Action callback)
		{
			heading.Text = title;
			body.Text = detail;
			primary.Visible = callback != null;
			primary.AccessibleName = primary.Text = label ?? "";
			// The primary button is sized to its text plus 30 units of padding.
			primary.Width = TextRenderer.MeasureText(primary.Text, primary.Font).Width + Px(30);
			// The dismiss button reads "Later" when an action is offered and "Close" otherwise.
			dismiss.AccessibleName = dismiss.Text = callback != null ? "Later" : "Close";
			meter.Visible = false;
			action = callback;
		}
		internal void Progress(int percent)
		{
			meter.Percent = percent;
			meter.Visible = true;
		}
		internal void Close()
		{
			if (closing) return;
			closing = true;
			try
			{
				// `Finished` is raised before disposal, and the `finally` block disposes the panel
				// even if a handler throws.
				if (Finished != null) Finished(this, EventArgs.Empty);
			}
			finally
			{
				Dispose();
			}
		}
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (surface != null)
				{
					surface.ClientSizeChanged -= Reposition;
					surface.ControlAdded -= LayersChanged;
					surface.ControlRemoved -= LayersChanged;
					surface = null;
				}
				Image image = mark.Image;
				mark.Image = null;
				// The bitmap made from the icon belongs to this panel and is freed here.
				if (image != null) image.Dispose();
			}
			base.Dispose(disposing);
		}
		private sealed class DownloadProgress : Control
		{
			private int percent;
			internal DownloadProgress()
			{
				AccessibleRole = AccessibleRole.ProgressBar;
				AccessibleName = "Download progress";
				SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
				TabStop = false;
			}
			internal int Percent
			{
				get { return percent; }
				set
				{
					// Values are clamped, so 130 becomes 100 and -5 becomes 0.
					percent = Math.Max(0, Math.Min(100, value));
					AccessibleDescription = percent + "% downloaded";
					Invalidate();
					// Clients are notified only once a handle exists.
					if (IsHandleCreated)
						AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
				}
			}
			protected override AccessibleObject CreateAccessibilityInstance()
			{
				return new MeterAccessibility(this);
			}
			protected override void OnPaint(PaintEventArgs e)
			{
				base.OnPaint(e);
				Graphics g = e.Graphics;
				g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
				// A fixed column as wide as "100%" is kept for the label, so the bar does not
				// shift as the text changes.
				int label = TextRenderer.MeasureText("100%", Font).Width + 5;
				// At 96 DPI the bar is 6 px tall, with a minimum of 4.
				int height = Math.Max(4, DeviceDpi / 16);
				Rectangle bar = new Rectangle(0, (Height - height) / 2, Width - label - 8, height);
				if (bar.Width < 1) return;
				using (System.Drawing.Drawing2D.GraphicsPath track = SurfaceShape.Rounded(bar, height / 2))
				using (SolidBrush brush = new SolidBrush(DesktopPalette.Border))
					g.FillPath(brush, track);
				// Integer scaling: a 300 px track at 42% fills 126 px.
				bar.Width = bar.Width * percent / 100;
				if (bar.Width > 0) using (System.Drawing.Drawing2D.GraphicsPath fill = SurfaceShape.Rounded(bar, height / 2))
					using (SolidBrush brush = new SolidBrush(DesktopPalette.Accent))
						g.FillPath(brush, fill);
				SurfaceText.Draw(
					g,
					percent + "%",
					Font,
					new Rectangle(Width - label, 0, label, Height),
					ForeColor,
					StringAlignment.Far,
					StringAlignment.Center,
					false);
			}
			private sealed class MeterAccessibility : ControlAccessibleObject
			{
				private readonly DownloadProgress meter;
				internal MeterAccessibility(DownloadProgress owner)
					: base(owner)
				{
					meter = owner;
				}
				/// <summary>
				/// Screen readers read the current percentage, and writes to the value are ignored.
				/// </summary>
				public override string Value
				{
					get { return meter.Percent + "%"; }
					set { }
				}
			}
		}
	}
}
