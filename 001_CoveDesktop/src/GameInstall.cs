/*
 * Builds a catalogue of locally installed Epic and Ubisoft games from launcher manifest files and
 * registry entries, then decides which running process, if any, is one of them. GameInstall turns
 * raw paths and titles into entries whose Folder ends in a backslash. StoreGames caches the
 * catalogue for two minutes under a lock and matches processes against it by image path.
 * IsGameWindow checks the owner of one window and falls back to SteamGame for Steam titles.
 * ReadCurrent scans the processes of the current session and prefers the foreground one. Failures
 * of the kinds listed in Unavailable are swallowed and treated as absence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Cove.Desktop
{
    /// <summary>
    /// Holds one install record that is never changed after construction. Folder and Executable
    /// stay null for entries built directly from a name, as StoreGames' Fortnite and Siege are.
    /// Entries from Create always have a Folder ending in a backslash and an Executable that is
    /// null or an .exe under that folder.
    /// </summary>
    internal sealed class GameInstall
    {
        internal readonly string Provider, Title, Folder, Executable;
        internal GameInstall(string provider, string title, string folder = null, string executable = null)
        { Provider = provider; Title = title; Folder = folder; Executable = executable; }

        /// <summary>
        /// Accepts only drive-absolute paths such as "C:\Games\X". Forward slashes become
        /// backslashes first. UNC, relative and drive-relative ("C:x") paths return null, as does
        /// any path with a further colon, such as an alternate data stream. GetFullPath then
        /// collapses dot segments, so "c:/Games/../X" becomes "c:\X". A path that GetFullPath
        /// rejects also yields null.
        /// </summary>
        internal static string LocalPath(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            value = value.Trim().Replace('/', '\\');
            if (value.Length < 3 || !char.IsLetter(value[0]) || value[1] != ':' ||
                value[2] != '\\' || value.IndexOf(':', 2) >= 0) return null;
            try { return Path.GetFullPath(value); }
            catch (Exception error) when (StoreGames.Unavailable(error)) { return null; }
        }

        // The title must be short plain text; an executable is kept only if it is an .exe
        // inside the install folder.
        private static GameInstall Create(string provider, string folder, string title, string executable)
        {
            // Trimming the trailing backslash turns a drive root "C:\" into "C:", which the length
            // test rejects, so an install can never be a whole drive.
            folder = LocalPath(folder)?.TrimEnd('\\');
            title = title?.Trim();
            // Titles that look like paths or URLs are rejected. So is any title with control
            // characters or the Unicode bidirectional embedding, override and isolate marks, which
            // could reorder the text when it is displayed.
            if (folder == null || folder.Length <= 2 || string.IsNullOrEmpty(title) ||
                title.Length > 100 || title.StartsWith("/", StringComparison.Ordinal) ||
                title.Contains("\\") || title.Contains(":/") ||
                title.Any(ch => char.IsControl(ch) || (ch >= '\u202A' && ch <= '\u202E') ||
                                (ch >= '\u2066' && ch <= '\u2069'))) return null;
            // The folder keeps a trailing backslash so that later prefix tests respect folder
            // boundaries: "D:\Games\Foo\" does not match "D:\Games\FooBar\x.exe".
            string prefix = folder + "\\";
            // The executable must already be normalised by LocalPath. One that lies outside the
            // folder or doesn't end in .exe is dropped, but the install itself is still kept.
            if (executable != null && (!executable.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                !executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))) executable = null;
            return new GameInstall(provider, title, prefix, executable);
        }

        internal static GameInstall FromEpicManifest(string json)
        {
            // The character cap pairs with ReadEpic's byte cap; anything larger is treated as not
            // a manifest.
            if (string.IsNullOrEmpty(json) || json.Length > 262144) return null;
            try
            {
                var serializer = new JavaScriptSerializer { RecursionLimit = 24 };
                // A top-level JSON object deserialises to a Dictionary, arrays become object[] and
                // true/false become boxed bools. The Equals and "as" tests below rely on these
                // types. Any other top-level value leaves data null.
                var data = serializer.DeserializeObject(json) as Dictionary<string, object>;
                // field is only reached after the data null test below, which short-circuits
                // first.
                object field(string key) { return data.TryGetValue(key, out object value) ? value : null; }
                string str(string key) { return field(key) as string; }
                // Only a real JSON boolean counts here: a missing flag, or the string "true",
                // passes both tests.
                if (data == null || Equals(field("bIsIncompleteInstall"), true) ||
                    Equals(field("bIsExecutable"), false)) return null;
                // A manifest that lists categories must include "games".
                var categories = field("AppCategories") as object[];
                // A missing or empty AppCategories list is accepted.
                if (categories != null && categories.Length > 0 &&
                    !categories.Any(c => string.Equals(c as string, "games", StringComparison.OrdinalIgnoreCase)))
                    return null;
                // Skip engine support records (UE_*) and add-ons whose main game is another app.
                var appName = str("AppName");
                var parent = str("MainGameAppName");
                // An add-on whose MainGameAppName equals its own AppName is its own main game and
                // is kept.
                if ((!string.IsNullOrEmpty(parent) && !string.Equals(appName, parent, StringComparison.OrdinalIgnoreCase)) ||
                    (appName ?? "").StartsWith("UE_", StringComparison.OrdinalIgnoreCase)) return null;
                // Only a local install folder with a relative launch executable is accepted.
                string location = LocalPath(str("InstallLocation"));
                string executable = str("LaunchExecutable");
                if (location == null || string.IsNullOrWhiteSpace(executable) ||
                    Path.IsPathRooted(executable)) return null;
                // Combining and then canonicalising lets a LaunchExecutable such as "..\other.exe"
                // resolve outside the folder, where Create drops it. Such a manifest then returns
                // null, so every Epic entry carries an executable.
                string canonical = LocalPath(Path.Combine(location, executable));
                var game = Create("epic", location, str("DisplayName"), canonical);
                return game != null && game.Executable != null ? game : null;
            }
            // Malformed or unreadable manifests count as absent.
            catch (Exception error) when (StoreGames.Unavailable(error)) { return null; }
        }

        /// <summary>
        /// Ubisoft entries may have no executable. Create still keeps the install if the folder and
        /// title pass, and Match can then find its processes only through its window rule.
        /// </summary>
        internal static GameInstall FromUbisoftEntry(string installDir, string title, string displayIcon)
        {
            string executable = displayIcon?.Trim();
            if (!string.IsNullOrEmpty(executable))
            {
                // DisplayIcon is an executable path followed by an optional ",resource_id".
                int comma = executable.LastIndexOf(',');
                int resource;
                // Example: "\"D:\Games\X\x.exe\",0" loses ",0" here and its quotes on the next
                // line. A comma that is not followed by an integer is kept as part of the path.
                if (comma > 0 && int.TryParse(executable.Substring(comma + 1), out resource))
                    executable = executable.Substring(0, comma);
                executable = LocalPath(executable.Trim().Trim('"'));
            }
            return Create("ubisoft", installDir, title, executable);
        }
    }

    internal static class StoreGames
    {
        // Titles recognised by their process name alone.
        private static readonly GameInstall Fortnite = new GameInstall("epic", "Fortnite");
        /// <summary>
        /// Like Fortnite above, Siege is returned by Known on the process name alone. It has no
        /// folder or executable, so no path check ever runs for these titles.
        /// </summary>
        private static readonly GameInstall Siege = new GameInstall("ubisoft", "Rainbow Six Siege");
        // Catalogue snapshot, refreshed at most every two minutes.
        private static GameInstall[] library = Array.Empty<GameInstall>();
        /// <summary>
        /// refreshAfter starts at DateTime.MinValue, so the first Installs call always reads the
        /// stores. libraryLock guards both this field and library.
        /// </summary>
        private static DateTime refreshAfter;
        private static readonly object libraryLock = new object();
        private static readonly StringComparison IgnoreCase = StringComparison.OrdinalIgnoreCase;

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
        private delegate bool WindowCallback(IntPtr window, IntPtr context);
        [DllImport("user32.dll")]
        private static extern bool EnumWindows(WindowCallback callback, IntPtr context);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr window);
        [DllImport("kernel32.dll")]
        private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags,
            StringBuilder name, ref int size);

        // Access-denied, missing and malformed data are ordinary lookup absence; other
        // exceptions propagate.
        internal static bool Unavailable(Exception error)
        {
            // ArgumentException also covers its subclasses, such as ArgumentNullException.
            // IOException covers missing files and directories, so a path that vanished lands here
            // too.
            return error is System.IO.IOException || error is UnauthorizedAccessException ||
                error is System.Security.SecurityException || error is ArgumentException ||
                error is InvalidOperationException || error is NotSupportedException ||
                error is System.ComponentModel.Win32Exception;
        }

        /// <summary>
        /// Names are compared without the .exe extension, as Process.ProcessName reports them.
        /// Match strips the extension before calling this.
        /// </summary>
        private static GameInstall Known(string name)
        {
            if (name.Equals("FortniteClient-Win64-Shipping", IgnoreCase)) return Fortnite;
            if (name.Equals("RainbowSix", IgnoreCase) || name.Equals("RainbowSix_DX11", IgnoreCase) ||
                name.Equals("RainbowSix_DX12", IgnoreCase) || name.Equals("RainbowSix_Vulkan", IgnoreCase))
                return Siege;
            return null;
        }

        /// <summary>
        /// Any process name that contains one of these fragments counts as a helper, so
        /// "GameLauncher" and "unins000" are both skipped.
        /// </summary>
        private static readonly string[] helperNames = { "launcher", "bootstrap", "anticheat", "battleye", "crashreport",
            "crashhandler", "crashpad", "editor", "helper", "reporter", "overlay", "setup", "unins", "updater", "prereq",
            "webcore", "cefsubprocess" };
        /// <summary>
        /// Each fragment is bracketed by backslashes, so only whole folder names match.
        /// </summary>
        private static readonly string[] helperFolders = { "\\support\\", "\\_commonredist\\", "\\installer\\",
            "\\easyanticheat\\", "\\battleye\\", "\\.egstore\\" };
        private static bool Helper(string name)
        {
            // Besides the fragments, exact launcher process names and anti-cheat suffixes are
            // excluded, for example "Game_BE" or "Game_EAC64".
            return helperNames.Any(part => name.IndexOf(part, IgnoreCase) >= 0) ||
                name.Equals("upc", IgnoreCase) || name.Equals("uplay", IgnoreCase) ||
                name.Equals("UbisoftConnect", IgnoreCase) || name.Equals("start_protected_game", IgnoreCase) ||
                name.EndsWith("_BE", IgnoreCase) || name.IndexOf("_EAC", IgnoreCase) >= 0;
        }

        internal static GameInstall Match(string processName, string imagePath, bool hasWindow,
                                          IEnumerable<GameInstall> installs)
        {
            if (string.IsNullOrEmpty(processName)) return null;
            // Names with or without .exe are accepted, so both process names and file names can be
            // passed.
            string name = processName.EndsWith(".exe", IgnoreCase)
                ? processName.Substring(0, processName.Length - 4) : processName;
            // Known names win before any path check, so imagePath may be null for them.
            GameInstall known = Known(name);
            if (known != null) return known;

            // The image must be a local file named after the process, not a helper. Inside an
            // install folder (outside helper folders) the exact executable matches; with a visible
            // window, any Ubisoft binary or an Unreal shipping binary under Binaries\Win64 does too.
            string image = GameInstall.LocalPath(imagePath);
            // Requiring the file name to equal the process name plus .exe ties the path to the
            // process being checked.
            if (image == null || !string.Equals(Path.GetFileName(image), name + ".exe", IgnoreCase) ||
                Helper(name)) return null;
            // Entries are tried in catalogue order and the first hit wins. RefreshLibrary puts
            // Epic entries before Ubisoft ones.
            foreach (GameInstall entry in installs)
            {
                if (entry == null || !image.StartsWith(entry.Folder, IgnoreCase)) continue;
                // Prefixing a backslash lets a helper folder directly under the install root match
                // too. For folder "D:\G\" and image "D:\G\Support\a.exe", relative is
                // "\Support\a.exe", which contains "\support\".
                string relative = "\\" + image.Substring(entry.Folder.Length);
                if (helperFolders.Any(part => relative.IndexOf(part, IgnoreCase) >= 0)) continue;
                if (string.Equals(image, entry.Executable, IgnoreCase)) return entry;
                // Example: folder "D:\Epic\G\" with image
                // "D:\Epic\G\G\Binaries\Win64\G-Win64-Shipping.exe" matches when a window is
                // present, even if the manifest names another launch executable. Ubisoft entries
                // without an executable can match only here.
                if (hasWindow &&
                    (entry.Provider == "ubisoft" ||
                     (name.EndsWith("-Win64-Shipping", IgnoreCase) &&
                      relative.IndexOf(@"\Binaries\Win64\", IgnoreCase) >= 0))) return entry;
            }
            return null;
        }

        /// <summary>
        /// Adds one entry per valid manifest. An unreadable file is skipped, but an exception from
        /// the directory enumeration itself propagates to RefreshLibrary.
        /// </summary>
        private static void ReadEpic(List<GameInstall> games)
        {
            string manifests = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData), @"Epic\EpicGamesLauncher\Data\Manifests");
            if (!Directory.Exists(manifests)) return;
            // Bounded number of manifests and bounded file size.
            foreach (string item in Directory.EnumerateFiles(manifests, "*.item").Take(2048))
            {
                try
                {
                    // Passing every sharing flag lets the open succeed while another process has
                    // the file open for writing or deletion.
                    using (var stream = new FileStream(item, FileMode.Open, FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete))
                    {
                        // The byte cap is checked before anything is read; the continue still
                        // disposes the stream through using.
                        if (stream.Length > 262144) continue;
                        using (var file = new StreamReader(stream))
                        {
                            GameInstall game = GameInstall.FromEpicManifest(file.ReadToEnd());
                            if (game != null) games.Add(game);
                        }
                    }
                }
                catch (Exception error) when (Unavailable(error))
                {
                    // A file can vanish or be locked between the directory scan and open.
                }
            }
        }

        /// <summary>
        /// RefreshLibrary calls this once per registry view, so an entry present in both views is
        /// added twice, and Match returns the first one.
        /// </summary>
        private static void ReadUbisoft(List<GameInstall> games, RegistryView view)
        {
            // Ubisoft stores installs under its own key, but some releases omit InstallLocation from
            // the Uninstall entry. The trailing ID joins the two keys.
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (RegistryKey uninstall = machine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
            using (RegistryKey installs = machine.OpenSubKey(@"SOFTWARE\Ubisoft\Launcher\Installs"))
            {
                if (uninstall == null) return;
                foreach (string key in uninstall.GetSubKeyNames())
                {
                    // Only subkeys named "Uplay Install <number>" count. The number is parsed just
                    // to validate the suffix before the suffix is used as a subkey name under
                    // Installs.
                    if (!key.StartsWith("Uplay Install ", IgnoreCase)) continue;
                    string suffix = key.Substring("Uplay Install ".Length);
                    uint id;
                    if (!uint.TryParse(suffix, out id)) continue;
                    try
                    {
                    // installs is null when the Ubisoft key is missing. install is then null too,
                    // and the folder comes from InstallLocation.
                    using (RegistryKey install = installs?.OpenSubKey(suffix))
                    using (RegistryKey entry = uninstall.OpenSubKey(key))
                    {
                        // InstallDir is preferred when it is a valid local path. Otherwise the raw
                        // InstallLocation is passed on, and Create normalises it.
                        string folder = GameInstall.LocalPath(install?.GetValue("InstallDir") as string);
                        if (folder == null) folder = entry?.GetValue("InstallLocation") as string;
                        GameInstall game = GameInstall.FromUbisoftEntry(folder,
                            entry?.GetValue("DisplayName") as string,
                            entry?.GetValue("DisplayIcon") as string);
                        if (game != null) games.Add(game);
                    }
                    }
                    // One unreadable entry must not abort the rest of the catalogue.
                    catch (Exception error) when (Unavailable(error)) { }
                }
            }
        }

        // Window checks and process scans share one catalogue.
        private static GameInstall[] Installs() { lock (libraryLock) { return RefreshLibrary(); } }

        /// <summary>
        /// Must run under libraryLock, as Installs does. Each store read is guarded on its own, so
        /// one failure keeps the entries already added and lets the others still run. The result is
        /// cached for two minutes, even when it is empty.
        /// </summary>
        private static GameInstall[] RefreshLibrary()
        {
            if (DateTime.UtcNow < refreshAfter) return library;
            var games = new List<GameInstall>();
            try { ReadEpic(games); } catch (Exception error) when (Unavailable(error)) { }
            foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
                try { ReadUbisoft(games, view); } catch (Exception error) when (Unavailable(error)) { }
            // A new array replaces the old one, so a caller still holding the previous snapshot is
            // unaffected.
            library = games.ToArray();
            refreshAfter = DateTime.UtcNow.AddMinutes(2);
            return library;
        }

        /// <summary>
        /// Collects the process IDs that own visible top-level windows. The callback returns true
        /// to continue through every window, and the delegate is used only during the synchronous
        /// EnumWindows call.
        /// </summary>
        private static HashSet<uint> WindowOwners()
        {
            var owners = new HashSet<uint>();
            EnumWindows((window, context) =>
            {
                if (IsWindowVisible(window))
                {
                    uint pid;
                    GetWindowThreadProcessId(window, out pid);
                    owners.Add(pid);
                }
                return true;
            }, IntPtr.Zero);
            return owners;
        }

        /// <summary>
        /// Returns the full image path, or null when the process can't be opened or queried.
        /// capacity is the buffer size in characters on input, and on success the call updates it
        /// to the length written.
        /// </summary>
        private static string ImagePath(int pid)
        {
            using (SafeProcessHandle process = OpenProcess(0x1000, false, pid))
            {
                if (process.IsInvalid) return null;
                int capacity = 1024;
                var name = new StringBuilder(capacity);
                return QueryFullProcessImageName(process, 0, name, ref capacity)
                    ? name.ToString() : null;
            }
        }

        /// <summary>
        /// Checks run cheapest first: name-only titles, then helper names, then the image path
        /// against the store catalogue with hasWindow true, and last the running Steam app. If the
        /// process exits meanwhile, the resulting exception yields false.
        /// </summary>
        internal static bool IsGameWindow(IntPtr window)
        {
            if (window == IntPtr.Zero || !IsWindowVisible(window)) return false;
            uint pid;
            GetWindowThreadProcessId(window, out pid);
            if (pid == 0) return false;
            try
            {
                using (Process process = Process.GetProcessById((int)pid))
                {
                    string name = process.ProcessName;
                    if (Known(name) != null) return true;
                    if (Helper(name)) return false;
                    string image = ImagePath(process.Id);
                    if (image == null) return false;
                    if (Match(name, image, true, Installs()) != null) return true;
                    return SteamGame.OwnsExecutable(image);
                }
            }
            catch (Exception error) when (Unavailable(error))
            {
                return false;
            }
        }

        internal static GameInstall ReadCurrent()
        {
            GameInstall[] catalogue = Installs();
            var executableNames = new HashSet<string>(
                catalogue.Where(g => g.Executable != null).Select(g => Path.GetFileNameWithoutExtension(g.Executable)),
                StringComparer.OrdinalIgnoreCase);
            bool hasUbisoft = catalogue.Any(g => g.Provider == "ubisoft");
            // windowOwners stays null when the catalogue is empty. That is harmless, because every
            // process not recognised by Known is then skipped before the set is used.
            HashSet<uint> windowOwners = catalogue.Length == 0 ? null : WindowOwners();
            uint active;
            GetWindowThreadProcessId(GetForegroundWindow(), out active);
            int session;
            using (Process current = Process.GetCurrentProcess()) session = current.SessionId;
            GameInstall found = null;
            int best = int.MaxValue;
            foreach (Process process in Process.GetProcesses())
            {
                using (process)
                {
                    try
                    {
                        // Only processes in this process's own session are considered.
                        if (process.SessionId != session) continue;
                        string name = process.ProcessName;
                        GameInstall match = Known(name);
                        if (match == null)
                        {
                            if (catalogue.Length == 0 || Helper(name)) continue;
                            // Cheap filters run before the process is opened. A name that is not a
                            // catalogued executable needs a Ubisoft entry in the catalogue or a
                            // -Win64-Shipping name, and then a visible window, since Match could
                            // only accept it through the window rule.
                            bool catalogued = executableNames.Contains(name);
                            if (!catalogued && !hasUbisoft && !name.EndsWith("-Win64-Shipping", IgnoreCase)) continue;
                            bool window = windowOwners.Contains((uint)process.Id);
                            if (!catalogued && !window) continue;
                            match = Match(name, ImagePath(process.Id), window, catalogue);
                        }
                        // The foreground process wins; otherwise the lowest matching PID wins.
                        // Example: matches at PIDs 900 then 400, with an unmatched foreground 700,
                        // give 400. If 700 also matches, it is taken whenever it is seen, and best
                        // == active then blocks any later lower PID.
                        if (match != null && (process.Id == active || (best != active && process.Id < best)))
                        {
                            found = match;
                            best = process.Id;
                        }
                    }
                    catch (Exception error) when (Unavailable(error)) { continue; }
                }
            }
            return found;
        }
    }
}
