/*
 * Reads or changes whether Cove launches at Windows sign-in, answering the web settings page.
 * Reply acts only on the account settings view and only when the process runs from the per-user
 * install path. ReadOrChange inspects the HKCU Run value named Cove, refuses to touch one that
 * points elsewhere, and records the choice under the preference key. The result goes back to the
 * page as cove:startup:state:on, off, unavailable or error.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace Cove.Desktop
{
    // The setting belongs to this machine/user, not to the hosted Cove service or a
    // browser profile.
    internal static class StartupPreference
    {
        private static readonly string InstalledPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs\\Cove\\Cove.exe");
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string PreferenceKey = @"Software\Cove\Desktop";

        internal static void Reply(CoreWebView2 core, string command)
        {
            Uri uri;
            if (!CoveLinks.TryCove(core.Source, out uri) || uri.AbsolutePath != "/app" ||
                uri.Fragment != "#/settings/account")
                return;
            string state = "unavailable";
            // Copies running from any other path report unavailable and never touch the registry.
            if (string.Equals(Application.ExecutablePath, InstalledPath,
                              StringComparison.OrdinalIgnoreCase))
            {
                try { state = ReadOrChange(command); }
                catch (UnauthorizedAccessException) { state = "error"; }
                catch (IOException) { state = "error"; }
                catch (System.Security.SecurityException) { state = "error"; }
            }
            core.PostWebMessageAsString("cove:startup:state:" + state);
        }

        private static string ReadOrChange(string command)
        {
            // The Run value is the quoted install path, so a path containing spaces is compared
            // and written in the same form.
            string expected = "\"" + InstalledPath + "\"";
            // The 64-bit registry view is opened explicitly, so a 32-bit process reads and writes
            // the same Run key.
            using (var hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            using (var run = hkcu.OpenSubKey(RunKey))
            {
                string existing = run?.GetValue("Cove") as string;
                bool ours = string.Equals(existing, expected, StringComparison.OrdinalIgnoreCase);
                // Another value owns this name; never disable it merely to clear
                // this view. Its unchanged owner remains responsible for launching.
                if (existing != null && !ours) return "unavailable";
                if (command == "cove:startup:read") return ours ? "on" : "off";
                // Any command other than read or on is treated as off.
                bool enable = command == "cove:startup:on";
                using (var prefs = hkcu.CreateSubKey(PreferenceKey))
                using (var writable = hkcu.CreateSubKey(RunKey))
                {
                    if (enable) writable.SetValue("Cove", expected, RegistryValueKind.String);
                    else if (ours) writable.DeleteValue("Cove", false);
                    prefs.SetValue("LaunchAtSignIn", enable ? 1 : 0, RegistryValueKind.DWord);
                }
                return enable ? "on" : "off";
            }
        }
    }
}
