/*
 * Runs a setup bootstrapper. It reads command-line switches and an embedded target resource, then
 * copies an embedded installer into a fresh temp folder while hashing it. It re-hashes the written
 * file before starting it with silent switches, and forwards the percentage progress that the
 * installer writes to a file. Main guards the run with a per-target named mutex, then either runs
 * the work synchronously in quiet mode or hands the instance to a splash form. A non-zero result
 * is an error code, either a fixed number for a failed check or the installer's own exit code
 * passed through.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Cove.Setup {
	internal sealed class AutomaticSetup {
		internal readonly bool Quiet;
		private readonly bool update;
		private readonly bool noRelaunch;
		private readonly string desktopOption;
		private readonly string qaKey;
		private readonly string installDirectory;

		internal bool Updating { get { return update; } }

		/// <summary>
		/// Switches match case-insensitively, except the desktop option, which must match exactly.
		/// Unknown arguments are ignored, and a repeated desktop switch keeps the last one.
		/// </summary>
		internal AutomaticSetup(string[] args) {
			foreach (string arg in args) {
				if (arg.Equals("/S", StringComparison.OrdinalIgnoreCase)) Quiet = true;
				else if (arg.Equals("/COVEUPDATE", StringComparison.OrdinalIgnoreCase)) update = true;
				else if (arg.Equals("/NORELAUNCH", StringComparison.OrdinalIgnoreCase)) noRelaunch = true;
				else if (arg == "/DESKTOP=0" || arg == "/DESKTOP=1") desktopOption = arg;
			}
			// The first line is a subkey path under HKEY_CURRENT_USER. When it is empty or
			// missing, installation goes to LocalApplicationData\Programs\Cove; otherwise the
			// second line gives the install directory.
			using (StreamReader reader = new StreamReader(Resource("target"))) {
				qaKey = reader.ReadLine();
				installDirectory = string.IsNullOrEmpty(qaKey) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Cove") : reader.ReadLine();
			}
		}

		private static Stream Resource(string name) { return typeof(AutomaticSetup).Assembly.GetManifestResourceStream("Cove.Setup." + name); }

		internal static Version Version { get { return typeof(AutomaticSetup).Assembly.GetName().Version; } }

		internal async Task<int> Run(Action<int> show) {
			// Code 13 rejects 32-bit systems and Windows versions below 10.
			if (!Environment.Is64BitOperatingSystem || Environment.OSVersion.Version.Major < 10) return 13;
			string directory = Path.Combine(Path.GetTempPath(), "Cove-setup-" + Guid.NewGuid().ToString("N"));
			string installer = Path.Combine(directory, "install.exe");
			string progressFile = Path.Combine(directory, "progress");
			Directory.CreateDirectory(directory);
			try {
				show(2);
				byte[] hash;
				using (Stream source = Resource("engine"))
				using (SHA256 expected = SHA256.Create())
				using (FileStream target = new FileStream(installer, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true)) {
					byte[] buffer = new byte[81920];
					int count;
					// Each 80 KB chunk is hashed as it is written, so the expected hash covers
					// exactly the bytes streamed to disk.
					while ((count = await source.ReadAsync(buffer, 0, buffer.Length)) > 0) {
						await target.WriteAsync(buffer, 0, count);
						expected.TransformBlock(buffer, 0, count, buffer, 0);
					}
					expected.TransformFinalBlock(new byte[0], 0, 0);
					hash = expected.Hash;
				}
				string arguments = "/S" + (update ? " /COVEUPDATE" : "") + (desktopOption == null ? "" : " " + desktopOption);
				Process process;
				using (FileStream actualStream = File.OpenRead(installer))
				using (SHA256 actual = SHA256.Create()) {
					// Reading the file back catches a copy that differs on disk from what was
					// streamed. A mismatch returns 10 without starting anything.
					if (!string.Equals(Convert.ToBase64String(hash), Convert.ToBase64String(actual.ComputeHash(actualStream)), StringComparison.Ordinal)) return 10;
					ProcessStartInfo info = new ProcessStartInfo(installer, arguments);
					info.UseShellExecute = false;
					info.CreateNoWindow = true;
					info.WorkingDirectory = directory;
					// The process starts while the verified file is still open with read-only
					// sharing, so it cannot be rewritten between the check and the launch.
					process = Process.Start(info);
				}
				using (process) {
					// Progress only moves forward. A reading is shown only if it is above the last
					// one, so a stale or partial file never moves the bar back, and polling
					// happens every 65 ms.
					int last = 2;
					while (!process.HasExited) {
						int value;
						if (TryProgress(progressFile, out value) && value > last) { last = value; show(value); }
						await Task.Delay(65);
					}
					if (process.ExitCode != 0) return process.ExitCode;
				}
				show(100);
				// An interactive run always opens the app. A quiet run opens it only for an update
				// without /NORELAUNCH.
				if (!Quiet || (update && !noRelaunch)) OpenInstalledApp();
				return 0;
			} finally {
				// Cleanup runs on every exit path, including the hash-mismatch return.
				// Directory.Delete needs an empty folder, and a failure here leaves temp files
				// behind without changing the result.
				try {
					File.Delete(progressFile);
					File.Delete(installer);
					Directory.Delete(directory);
				} catch (IOException) {
				} catch (UnauthorizedAccessException) {
				}
			}
		}

		/// <summary>
		/// Accepts a file of at most 4 bytes holding only digits, with a value from 0 to 100. For
		/// example, "42" gives 42, while "100\n" fails because NumberStyles.None rejects
		/// whitespace. A missing or locked file raises IOException and yields false.
		/// </summary>
		private static bool TryProgress(string path, out int value) {
			value = 0;
			try {
				using (FileStream progressStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				using (StreamReader progress = new StreamReader(progressStream)) return progressStream.Length <= 4 && int.TryParse(progress.ReadToEnd(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out value) && value >= 0 && value <= 100;
			} catch (IOException) {
				return false;
			}
		}

		/// <summary>
		/// Asks each running Cove process whose executable is the installed Cove.exe to close its
		/// main window, skipping any whose module path can't be read. It then waits 550 ms without
		/// checking that they exited.
		/// </summary>
		internal async Task RequestClose() {
			string cove = Path.Combine(installDirectory, "Cove.exe");
			foreach (Process process in Process.GetProcessesByName("Cove")) using (process) {
				try { if (string.Equals(process.MainModule.FileName, cove, StringComparison.OrdinalIgnoreCase)) process.CloseMainWindow(); } catch (System.ComponentModel.Win32Exception) { } catch (InvalidOperationException) { }
			}
			await Task.Delay(550);
		}

		private void OpenInstalledApp() {
			// With a registry key, relaunch is signalled by incrementing its ReadyToRelaunch DWORD
			// from a default of 0, instead of starting the exe directly.
			if (!string.IsNullOrEmpty(qaKey)) using (RegistryKey key = Registry.CurrentUser.OpenSubKey(qaKey, true)) key.SetValue("ReadyToRelaunch", (int)key.GetValue("ReadyToRelaunch", 0) + 1, RegistryValueKind.DWord);
			else using (Process.Start(new ProcessStartInfo(Path.Combine(installDirectory, "Cove.exe")) { UseShellExecute = false, WorkingDirectory = installDirectory })) { }
		}

		internal static async Task<int> Attempt(AutomaticSetup install, Action<int> progress) {
			// Maps exceptions escaping Run to codes: 17 for access denied, 18 for IO, 19 for Win32
			// errors, and 10 for crypto failures, matching the hash-mismatch code.
			try { return await install.Run(progress); } catch (UnauthorizedAccessException) { return 17; } catch (IOException) { return 18; } catch (System.ComponentModel.Win32Exception) { return 19; } catch (CryptographicException) { return 10; }
		}

		[STAThread]
		private static int Main(string[] args) {
			AutomaticSetup install = new AutomaticSetup(args);
			// The mutex is scoped to the session and to the target key's last segment, or to
			// "Windows". A second setup for the same target exits with 15.
			string target = string.IsNullOrEmpty(install.qaKey) ? "Windows" : Path.GetFileName(install.qaKey);
			bool created;
			using (new Mutex(false, @"Local\Cove.Setup.Splash." + target, out created)) {
				if (!created) return 15;
				if (install.Quiet) {
					// Quiet mode blocks on the task with no UI and discards progress.
					return Attempt(install, progress => { }).GetAwaiter().GetResult();
				}
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
				using (SetupSplash splash = new SetupSplash(install, Resource("art"), Resource("logo"))) {
					Application.Run(splash);
					return splash.ExitCode;
				}
			}
		}
	}
}
