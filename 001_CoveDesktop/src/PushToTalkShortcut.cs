/*
 * Turns Ctrl+Shift+Space into push-to-talk events for the web page. Command parses enable and
 * disable messages tied to a session GUID and registers a system-wide hotkey. Hotkey presses reach
 * Press, which starts a 20 ms polling timer; the timer calls Release once the chord is no longer
 * physically held. Each state change is reported through the notify callback as a
 * cove:ptt:session:state string.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Cove.Desktop
{
    // Win32 RegisterHotKey has no key-release event, so a Ctrl+Shift+Space press starts a
    // 20 ms sentinel that checks the physical key/modifier chord until it disappears.
    internal sealed class PushToTalkShortcut : IDisposable
    {
        internal const int HotkeyId = 0x4342;
        private readonly Action<string> notify;
        private IntPtr window = IntPtr.Zero;
        private string session;
        private readonly Timer releaseTimer = new Timer { Interval = 20 };
        internal PushToTalkShortcut(Action<string> notify)
        {
            this.notify = notify;
            releaseTimer.Tick += delegate { if (!ChordIsDown()) Release(); };
        }

        internal void Command(IntPtr handle, string message)
        {
            // Messages over 64 characters are dropped before splitting; a disable message is 17
            // characters plus a 36-character GUID, 53 in all, so it fits.
            if (message == null || message.Length > 64) return;
            string[] parts = message.Split(':');
            Guid id;
            if (parts.Length != 4 || parts[0] != "cove" || parts[1] != "ptt" ||
                !Guid.TryParseExact(parts[3], "D", out id)) return;
            // Re-formatting the parsed GUID normalizes its case, so session checks can be exact
            // string comparisons.
            string next = id.ToString("D");
            if (parts[2] == "disable") { if (next == session) Stop(); return; }
            if (parts[2] != "enable") return;
            // Enabling the session that is already active only repeats ready and keeps the
            // existing registration.
            if (session == next) { Tell("ready"); return; }
            Stop();
            // MOD_CONTROL, MOD_SHIFT and MOD_NOREPEAT; with virtual key 0x20 (space) this is
            // Ctrl+Shift+Space, and holding the chord sends no repeated hotkey messages.
            const uint noRepeatControlShift = 0x0002 | 0x0004 | 0x4000;
            if (!RegisterHotKey(handle, HotkeyId, noRepeatControlShift, 0x20))
            { notify("cove:ptt:" + next + ":unavailable"); return; }
            window = handle; session = next; Tell("ready");
        }
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint key);
        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int key);
        private static bool ChordIsDown()
        {
            // The high bit of GetAsyncKeyState is set while a key is physically down; space, Ctrl
            // and Shift must all be held.
            return (GetAsyncKeyState(0x20) & 0x8000) != 0 &&
                   (GetAsyncKeyState(0x11) & 0x8000) != 0 &&
                   (GetAsyncKeyState(0x10) & 0x8000) != 0;
        }
        internal void Press()
        {
            // A hotkey while the sentinel is still alive is intentionally ignored:
            // only a new Ctrl+Shift+Space chord after release is admitted.
            if (session == null || releaseTimer.Enabled || !ChordIsDown()) return;
            releaseTimer.Start(); Tell("down");
        }
        internal void Release()
        {
            if (!releaseTimer.Enabled) return;
            releaseTimer.Stop(); Tell("up");
        }
        private void Tell(string state) { if (session != null) notify("cove:ptt:" + session + ":" + state); }
        internal void Stop()
        {
            Release();
            // Unregistering happens only when a session was active, because window holds a real
            // handle only then.
            if (session != null) UnregisterHotKey(window, HotkeyId);
            session = null; window = IntPtr.Zero;
        }
        public void Dispose() { Stop(); releaseTimer.Dispose(); }
    }
}
