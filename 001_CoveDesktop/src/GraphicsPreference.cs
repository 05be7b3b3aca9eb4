using System;
using System.IO;
using System.Security;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Cove.Desktop
{
    // Hardware acceleration for Cove's web engine. The setting belongs to this machine/user,
    // beside LaunchAtSignIn, and applies from the next start because WebView2 reads its browser
    // arguments only when the environment is created.
    internal sealed class GraphicsPreference
    {
        private const string PreferenceKey = @"Software\Cove\Desktop";
        private const string ValueName = "HardwareAcceleration";

        internal async Task InitializeAsync(WebView2 browser, string profile)
        {
            var options = new CoreWebView2EnvironmentOptions(Enabled() ? null : "--disable-gpu");
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profile, options);
            await browser.EnsureCoreWebView2Async(environment);
        }

        internal void Reply(CoreWebView2 core, string command)
        {
            string state;
            try { state = ReadOrChange(command) ? "on" : "off"; }
            catch (Exception error) when (Failed(error)) { state = "error"; }
            core.PostWebMessageAsString("cove:graphics:state:" + state);
        }

        /// <summary>
        /// A missing or unreadable value means on.
        /// </summary>
        private static bool Enabled()
        {
            try { return ReadOrChange("cove:graphics:read"); }
            catch (Exception error) when (Failed(error)) { return true; }
        }

        private static bool Failed(Exception error) =>
            error is UnauthorizedAccessException || error is IOException || error is SecurityException;

        private static bool ReadOrChange(string command)
        {
            // The 64-bit view is opened explicitly, as StartupPreference does for its key.
            using (var hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            {
                // A read never writes to the registry.
                if (command == "cove:graphics:read")
                    using (var prefs = hkcu.OpenSubKey(PreferenceKey))
                        return !Equals(prefs?.GetValue(ValueName), 0);
                bool enable = command == "cove:graphics:on";
                using (var prefs = hkcu.CreateSubKey(PreferenceKey))
                    prefs.SetValue(ValueName, enable ? 1 : 0, RegistryValueKind.DWord);
                return enable;
            }
        }
    }
}
