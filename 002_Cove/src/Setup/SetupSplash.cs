using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Cove.Desktop;

namespace Cove.Setup {
	/// <summary>
	/// The setup's small borderless window: art, logo, what it is doing, the version and a
	/// progress bar. It runs the install once shown, closes on success and otherwise names the
	/// exit code.
	/// </summary>
	internal sealed class SetupSplash : Form {
		private readonly AutomaticSetup install;
		private readonly SetupFonts fonts = new SetupFonts();
		private readonly Image art;
		private readonly Image logo;
		private readonly Label title = new Label();
		private readonly Label version = new Label();
		private readonly Label failure = new Label();
		private readonly FlatButton close = new FlatButton();
		private readonly Panel track = new Panel();
		private readonly Panel bar = new Panel();

		internal int ExitCode { get; private set; }

		internal SetupSplash(AutomaticSetup install, Stream art, Stream logo) {
			this.install = install;
			using (Image image = Image.FromStream(art)) this.art = new Bitmap(image);
			using (Image image = Image.FromStream(logo)) this.logo = new Bitmap(image);
			Text = install.Updating ? "Updating Cove" : "Installing Cove";
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.CenterScreen;
			AutoScaleMode = AutoScaleMode.None;
			ClientSize = new Size(480, 280);
			BackColor = DesktopPalette.Canvas;
			ForeColor = DesktopPalette.Text;
			Controls.Add(new PictureBox { Image = this.art, Bounds = new Rectangle(0, 0, 480, 150), SizeMode = PictureBoxSizeMode.StretchImage });
			Controls.Add(new PictureBox { Image = this.logo, Bounds = new Rectangle(24, 170, 48, 48), SizeMode = PictureBoxSizeMode.Zoom });
			title.Text = Text;
			title.Font = fonts.Create("Cove Display", 22);
			title.Bounds = new Rectangle(88, 168, 368, 30);
			version.Text = "Version " + AutomaticSetup.Version.ToString(3);
			version.Font = fonts.Create("Cove Text", 13);
			version.ForeColor = DesktopPalette.Muted;
			version.Bounds = new Rectangle(88, 198, 368, 20);
			track.Bounds = new Rectangle(24, 244, 432, 6);
			track.BackColor = DesktopPalette.Border;
			bar.Bounds = new Rectangle(0, 0, 0, 6);
			bar.BackColor = DesktopPalette.Accent;
			track.Controls.Add(bar);
			failure.Font = fonts.Create("Cove Text", 13);
			failure.Bounds = new Rectangle(24, 230, 320, 36);
			failure.Visible = false;
			close.Text = "Close";
			close.Font = fonts.Create("Cove Control", 13);
			close.Bounds = new Rectangle(366, 232, 90, 32);
			close.BackColor = DesktopPalette.Raised;
			close.Visible = false;
			close.Click += (sender, e) => Close();
			Controls.AddRange(new Control[] { title, version, track, failure, close });
			Shown += async (sender, e) => {
				await install.RequestClose();
				ExitCode = await AutomaticSetup.Attempt(install, Progress);
				if (ExitCode == 0) { Close(); return; }
				track.Visible = false;
				failure.Text = "Cove couldn’t be " + (install.Updating ? "updated" : "installed") + " (error " + ExitCode + ").";
				failure.Visible = close.Visible = true;
				AcceptButton = close;
				close.Focus();
			};
		}

		/// <summary>
		/// Moves the bar to the given percentage, 0 to 100.
		/// </summary>
		private void Progress(int percent) {
			bar.Width = track.Width * Math.Max(0, Math.Min(100, percent)) / 100;
		}

		/// <summary>
		/// A flat button that draws its own label, so its text measures like the labels' does.
		/// </summary>
		private sealed class FlatButton : Button {
			protected override void OnPaint(PaintEventArgs e) {
				e.Graphics.Clear(BackColor);
				TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor,
					TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
				if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -3, -3));
			}
		}

		protected override void Dispose(bool disposing) {
			if (disposing) {
				// The labels' fonts come from the private collection, so they go before it.
				foreach (Control control in new Control[] { title, version, failure, close }) control.Font.Dispose();
				fonts.Dispose();
				art.Dispose();
				logo.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
