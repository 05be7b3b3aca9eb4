using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Cove.Desktop;
using Microsoft.Win32;
using Xunit;

namespace Cove.Tests
{
    public class GameInstallTests
    {
        [Fact]
        public void LocalPathTakesOnlyDriveLetterPaths()
        {
            Assert.NotNull(GameInstall.LocalPath(@"C:\Games\x.exe"));
            Assert.Equal(GameInstall.LocalPath(@"C:\Games\x.exe"), GameInstall.LocalPath(" C:/Games/x.exe "));
            foreach (string value in new[] { null, " ", @"\\server\share\x.exe", @"Games\x.exe", "C:", @"C:x.exe", @"1:\x.exe", @"C:\Games\a:b.exe" })
                Assert.Null(GameInstall.LocalPath(value));
        }

        [Fact]
        public void UbisoftEntriesKeepTheirExecutableOnlyInsideTheFolder()
        {
            GameInstall game = GameInstall.FromUbisoftEntry(@"C:\Ubi\Game", " The Game ", "\"C:\\Ubi\\Game\\game.exe\",0");
            Assert.Equal("ubisoft", game.Provider);
            Assert.Equal("The Game", game.Title);
            Assert.Equal(GameInstall.LocalPath(@"C:\Ubi\Game\game.exe"), game.Executable);
            Assert.Equal(GameInstall.LocalPath(@"C:\Ubi\Game") + @"\", game.Folder);
            Assert.Null(GameInstall.FromUbisoftEntry(@"C:\Ubi\Game", "The Game", @"C:\Ubi\Game2\game.exe").Executable);
            Assert.Null(GameInstall.FromUbisoftEntry(@"C:\Ubi\Game", "The Game", @"C:\Ubi\Game\game.ico").Executable);
            Assert.Null(GameInstall.FromUbisoftEntry(@"C:\Ubi\Game", "The Game", null).Executable);
        }

        [Fact]
        public void RecordsNeedAFolderAndAPlainTitle()
        {
            foreach (string title in new[] { null, " ", new string('t', 101), "/game", @"C\game", "http://x", "Ga\u202Eme", "Ga\nme" })
                Assert.Null(GameInstall.FromUbisoftEntry(@"C:\Ubi\Game", title, null));
            Assert.Null(GameInstall.FromUbisoftEntry(@"\\server\Game", "The Game", null));
            Assert.Null(GameInstall.FromUbisoftEntry(null, "The Game", null));
        }

        [Fact]
        public void KnownTitlesMatchByProcessNameAlone()
        {
            Assert.Equal("Fortnite", StoreGames.Match("FortniteClient-Win64-Shipping.exe", null, false, new GameInstall[0]).Title);
            Assert.Equal("Rainbow Six Siege", StoreGames.Match("rainbowsix_vulkan", null, false, new GameInstall[0]).Title);
            Assert.Null(StoreGames.Match("", @"C:\x.exe", true, new GameInstall[0]));
            Assert.Null(StoreGames.Match("game", null, true, new[] { new GameInstall("epic", "Game", @"C:\G\", @"C:\G\game.exe") }));
        }
    }

    public class SteamGameTests : IDisposable
    {
        private const string SteamKey = @"Software\Valve\Steam";
        private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Steam App 440";
        private readonly string folder = Path.Combine(Path.GetTempPath(), "cove-steam-" + Guid.NewGuid().ToString("N"));
        private readonly string library = "D:\\Cove" + Guid.NewGuid().ToString("N");
        private Process steam;

        public SteamGameTests()
        {
            Registry.CurrentUser.DeleteSubKeyTree(SteamKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(Uninstall, false);
        }

        public void Dispose()
        {
            if (steam != null && !steam.HasExited) steam.Kill();
            Registry.CurrentUser.DeleteSubKeyTree(SteamKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(Uninstall, false);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            // Mono resolves a drive-letter path under the current folder.
            string resolved = Path.GetFullPath(library);
            if (Directory.Exists(resolved)) Directory.Delete(resolved, true);
        }

        /// <summary>
        /// Steam reports app 440 as running; the pid belongs to a copy of sleep named steam, or to
        /// another program.
        /// </summary>
        private void Running(string processName)
        {
            Directory.CreateDirectory(folder);
            string program = Path.Combine(folder, processName);
            File.Copy("/bin/sleep", program);
            Process.Start("chmod", "+x \"" + program + "\"").WaitForExit();
            steam = Process.Start(new ProcessStartInfo(program, "60") { UseShellExecute = false });
            // The child carries Mono's name until it has started the copy.
            for (int tries = 0; tries < 100 && Process.GetProcessById(steam.Id).ProcessName != processName; tries++) Thread.Sleep(20);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SteamKey))
            {
                key.SetValue("RunningAppID", 440, RegistryValueKind.DWord);
                using (RegistryKey active = key.CreateSubKey("ActiveProcess")) active.SetValue("pid", steam.Id, RegistryValueKind.DWord);
            }
        }

        [Fact]
        public void TheRunningAppCountsOnlyWhileSteamItselfIsAlive()
        {
            Running("steam");
            using (RegistryKey entry = Registry.CurrentUser.CreateSubKey(Uninstall)) entry.SetValue("DisplayName", " Team Fortress 2 ");
            Assert.True(SteamGame.TryRead(out int appId, out string title));
            Assert.Equal(440, appId);
            Assert.Equal("Team Fortress 2", title);
            Registry.CurrentUser.DeleteSubKeyTree(Uninstall);
            Assert.True(SteamGame.TryRead(out _, out title));
            Assert.Equal("Steam app 440", title);
            steam.Kill();
            steam.WaitForExit();
            Assert.False(SteamGame.TryRead(out appId, out title));
            Assert.Equal(0, appId);
        }

        [Fact]
        public void AnotherProgramUnderSteamsPidIsNotSteam()
        {
            Running("notsteam");
            Assert.False(SteamGame.TryRead(out _, out _));
            Assert.False(SteamGame.OwnsExecutable(@"C:\Games\Tf\hl2.exe"));
        }

        [Fact]
        public void TheUninstallEntryNamesTheGamesFolder()
        {
            Running("steam");
            using (RegistryKey entry = Registry.CurrentUser.CreateSubKey(Uninstall)) entry.SetValue("InstallLocation", @"C:\Games\Tf\");
            Assert.True(SteamGame.OwnsExecutable(@"C:\Games\Tf\bin\hl2.exe"));
            Assert.False(SteamGame.OwnsExecutable(@"C:\Games\Tf2\hl2.exe"));
            Assert.False(SteamGame.OwnsExecutable(@"\\server\Games\Tf\hl2.exe"));
        }

        [Fact]
        public void TheAppManifestNamesTheGamesFolderUnderCommon()
        {
            Running("steam");
            string steamapps = Path.Combine(Path.GetFullPath(library), "steamapps");
            Directory.CreateDirectory(steamapps);
            File.WriteAllText(Path.Combine(steamapps, "appmanifest_440.acf"),
                "\"AppState\"\n{\n\t\"appid\"\t\t\"440\"\n\t\"InstallDir\"\t\t\"Team Fortress 2\"\n}\n");
            string common = library + @"\steamapps\common\";
            Assert.True(SteamGame.OwnsExecutable(common + @"team fortress 2\hl2.exe"));
            Assert.False(SteamGame.OwnsExecutable(common + @"Team Fortress 3\hl2.exe"));
            Assert.False(SteamGame.OwnsExecutable(common + "hl2.exe"));
            // A game in another library, where the running app has no manifest.
            Assert.False(SteamGame.OwnsExecutable(library + @"-other\steamapps\common\Team Fortress 2\hl2.exe"));
        }
    }
}
