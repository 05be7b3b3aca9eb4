/*
 * Reports the app Steam says is running and checks whether an executable path belongs to that app.
 * TryRead trusts the RunningAppID value only while the PID recorded under ActiveProcess is a live
 * process named steam. It takes the app's title from its uninstall entry. OwnsExecutable finds the
 * install folder through that same uninstall entry or, failing that, through the appmanifest file
 * of the Steam library the path lies in. The reads in TryRead, IsSteamRunning's process lookup and
 * the manifest read turn their caught failures into false.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Cove.Desktop
{
    internal static class SteamGame
    {
        /// <summary>
        /// Both outputs are reset first, so on false appId is 0 and title is null. Only a DWORD
        /// value above zero counts, since a DWORD reads back as int. Exceptions other than the
        /// three caught types propagate.
        /// </summary>
        internal static bool TryRead(out int appId, out string title)
        {
            appId = 0;
            title = null;
            try
            {
                using (RegistryKey steam = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    object value = steam?.GetValue("RunningAppID");
                    if (value is int && (int)value > 0 && IsSteamRunning(steam))
                    {
                        string id = ((int)value).ToString(CultureInfo.InvariantCulture);
                        // Falls back to "Steam app <id>" when no uninstall entry has a usable
                        // DisplayName.
                        title = InstalledTitle(id) ?? "Steam app " + id;
                        appId = (int)value;
                        return true;
                    }
                }
            }
            catch (Exception error) when (error is SecurityException ||
                                          error is UnauthorizedAccessException ||
                                          error is IOException)
            {
            }
            return false;
        }

        /// <summary>
        /// The name check guards against a PID left in the registry after Steam exits and then
        /// reused by another process. A process that has exited or can't be read gives false.
        /// </summary>
        private static bool IsSteamRunning(RegistryKey steam)
        {
            using (RegistryKey active = steam.OpenSubKey("ActiveProcess"))
            {
                int pid = active?.GetValue("pid") is int ? (int)active.GetValue("pid") : 0;
                if (pid <= 0)
                {
                    return false;
                }
                try
                {
                    using (Process process = Process.GetProcessById(pid))
                    {
                        return string.Equals(process.ProcessName, "steam",
                            StringComparison.OrdinalIgnoreCase);
                    }
                }
                catch (Exception error) when (error is ArgumentException ||
                                              error is InvalidOperationException ||
                                              error is System.ComponentModel.Win32Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Only the app Steam currently reports as running is tested; with none running, the result
        /// is false.
        /// </summary>
        internal static bool OwnsExecutable(string image)
        {
            int appId;
            string title;
            if (!TryRead(out appId, out title))
            {
                return false;
            }
            string path = GameInstall.LocalPath(image);
            if (path == null)
            {
                return false;
            }

            string uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Steam App " +
                               appId.ToString(CultureInfo.InvariantCulture);
            // HKLM is checked before HKCU, each in both registry views. An install location that
            // is a drive root fails the length test and is ignored.
            foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
                    using (RegistryKey entry = root.OpenSubKey(uninstall))
                    {
                        string installed = GameInstall.LocalPath(entry?.GetValue("InstallLocation") as string)?
                            .TrimEnd('\\');
                        if (installed != null && installed.Length > 2 &&
                            path.StartsWith(installed + "\\", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }

            // Without an uninstall entry, Steam's appmanifest in the library folder names the
            // install directory of the running app.
            int common = path.LastIndexOf(@"\steamapps\common\", StringComparison.OrdinalIgnoreCase);
            // At least a drive must come before \steamapps\common\, and a folder must follow it.
            // Example: "D:\Library\steamapps\common\Game\bin\game.exe" gives common 10, relative
            // "Game\bin\game.exe" and slash 4. The manifest is then
            // "D:\Library\steamapps\appmanifest_<id>.acf", and its installdir must be "Game".
            if (common < 2)
            {
                return false;
            }
            string relative = path.Substring(common + @"\steamapps\common\".Length);
            int slash = relative.IndexOf('\\');
            if (slash < 1)
            {
                return false;
            }
            string manifest = Path.Combine(path.Substring(0, common), "steamapps",
                "appmanifest_" + appId.ToString(CultureInfo.InvariantCulture) + ".acf");
            // A manifest that is missing or can't be read, as for a game in another library,
            // counts as not the running app.
            try
            {
                using (var stream = new FileStream(manifest, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete))
                using (var file = new StreamReader(stream))
                {
                    // The size check runs before the whole file is read into memory.
                    if (stream.Length > 262144)
                    {
                        return false;
                    }
                    // The pattern takes the first line, in any letter case, whose key is
                    // "installdir" and whose quoted value has no quotes, slashes or line breaks.
                    Match install = Regex.Match(file.ReadToEnd(),
                        @"(?im)^\s*""installdir""\s*""([^""\\/\r\n]+)""");
                    return install.Success &&
                           string.Equals(relative.Substring(0, slash), install.Groups[1].Value,
                               StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception error) when (error is SecurityException ||
                                          error is UnauthorizedAccessException ||
                                          error is IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first trimmed DisplayName of 1 to 100 characters. It searches HKLM then
        /// HKCU, and the 64-bit view before the 32-bit one in each. Longer names are skipped, not
        /// cut.
        /// </summary>
        private static string InstalledTitle(string id)
        {
            string uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Steam App " + id;
            foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
                    using (RegistryKey entry = root.OpenSubKey(uninstall))
                    {
                        string name = (entry?.GetValue("DisplayName") as string)?.Trim();
                        if (!string.IsNullOrEmpty(name) && name.Length <= 100)
                        {
                            return name;
                        }
                    }
                }
            }
            return null;
        }
    }
}
