/*
 * Hosts native screen, window and camera sharing for the Cove web page inside WebView2. Web
 * messages reach Receive as JSON commands bound to one share id. A pick is accepted only after a
 * voice-token response has been observed, and it opens a CapturePicker. The picker either hands a
 * camera device key back to the page or starts a CaptureRun, whose background thread fills two
 * pooled SharedBuffers per kind, posts descriptors and waits for the page to release each slot by
 * serial. Logout, 401 responses, leaving the workspace and disposal all lead into Stop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Cove.Desktop
{
    // Windows native share path. Video frames and 48 kHz stereo playback audio cross
    // the boundary through pooled WebView2 SharedBuffers and generation descriptors.
    internal sealed class NativeScreenShare : IDisposable
    {
        /// <summary>
        /// JavaScriptSerializer maps incoming JSON onto this shape; the lowercase property names
        /// match the message keys, and numbers missing from a message stay 0.
        /// </summary>
        private sealed class Command
        {
            public string type { get; set; }
            public string id { get; set; }
            public string kind { get; set; }
            public int slot { get; set; }
            public long serial { get; set; }
            public int width { get; set; }
            public int height { get; set; }
            public int fps { get; set; }
            public int revision { get; set; }
            public bool startInPicker { get; set; }
            public bool plus { get; set; }
            public string roomName { get; set; }
            public DeviceOption[] devices { get; set; }
        }
        private sealed class DeviceOption { public string key { get; set; } public string label { get; set; } }

        /// <summary>
        /// Matches voice-token paths under channels or calls with an id of 1 to 70 URL-safe
        /// characters; \A and \z anchor the whole path, so no prefix or suffix can match.
        /// </summary>
        private static readonly Regex MediaPath = new Regex(
            @"\A/api/(channels|calls)/[A-Za-z0-9_-]{1,70}/voice-token\z", RegexOptions.CultureInvariant);
        private readonly Form owner;
        private readonly Control content;
        private readonly CoreWebView2 core;
        /// <summary>
        /// The length limit matches the 16384-character guard in Receive, and the recursion limit
        /// bounds how deeply an incoming command can nest.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16384, RecursionLimit = 6 };
        private readonly NotifyIcon tray = new NotifyIcon();
        private readonly ContextMenuStrip trayMenu = new ContextMenuStrip();
        private CapturePicker picker;
        private CaptureRun run;
        private string activeId;
        private string sourceName;
        /// <summary>
        /// Set when a successful voice-token POST is observed; pick requests are refused until
        /// then, and logout, 401 responses and Reset clear it.
        /// </summary>
        private bool hasMediaTicket;
        /// <summary>
        /// True once a camera was chosen instead of a capture source, so live and configure
        /// messages can act without a CaptureRun.
        /// </summary>
        private bool deviceSelected;
        private bool disposed;

        internal NativeScreenShare(Form form, CoreWebView2 view)
        {
            owner = form;
            core = view;
            // Picker dialogs appear over the main window's content surface when the form is a
            // MainWindow, and over the form itself otherwise.
            content = (form as MainWindow)?.ContentSurface ?? (Control)form;
            tray.Icon = owner.Icon;
            tray.Text = "Cove screen sharing";
            tray.ContextMenuStrip = trayMenu;
            trayMenu.Items.Add("Open Cove", null, delegate { ShowOwner(); });
            trayMenu.Items.Add("Stop sharing", null, delegate { Stop(true); });
            tray.DoubleClick += delegate { ShowOwner(); };
            core.WebResourceResponseReceived += ResourceReceived;
            core.SourceChanged += SourceChanged;
        }

        private void ShowOwner()
        {
            if (owner.WindowState == FormWindowState.Minimized) owner.WindowState = FormWindowState.Normal;
            owner.Show();
            owner.Activate();
        }

        private static bool IsWorkspace(string value) { return CoveLinks.IsWorkspace(value, false); }
        private void SourceChanged(object sender, CoreWebView2SourceChangedEventArgs e)
        {
            // Leaving the workspace page drops the media ticket and ends any share without
            // notifying the page.
            if (!IsWorkspace(core.Source)) Reset();
        }
        private void ResourceReceived(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            Uri uri;
            if (disposed || !IsWorkspace(core.Source) || !CoveLinks.TryCove(e.Request.Uri, out uri)) return;
            // Logout, or a 401 from any API path, revokes the ticket and ends the share with an
            // ended notice to the page.
            if (uri.AbsolutePath == "/api/auth/logout" ||
                (e.Response.StatusCode == 401 && uri.AbsolutePath.StartsWith("/api/", StringComparison.Ordinal)))
            { hasMediaTicket = false; Stop(true); return; }
            // The server validates scoped access before minting the response. The host
            // can only release its local capability after that response arrives.
            if (e.Response.StatusCode == 200 && e.Request.Method == "POST" &&
                MediaPath.IsMatch(uri.AbsolutePath)) hasMediaTicket = true;
        }
        /// <summary>
        /// Resets unless the navigation only changes the fragment of the current Cove URL. A
        /// different path or query, a non-Cove current page or an identical fragment all end the
        /// share: /app#/a to /app#/b keeps it, while /app#/a to /app#/a resets.
        /// </summary>
        internal void Navigating(Uri target)
        {
            Uri current;
            if (!CoveLinks.TryCove(core.Source, out current) ||
                current.GetLeftPart(UriPartial.Query) != target.GetLeftPart(UriPartial.Query) ||
                current.Fragment == target.Fragment) Reset();
        }
        internal void Reset() { hasMediaTicket = false; Stop(false); }

        /// <summary>
        /// Accepts only 15, 30 or 60 fps with one of four size pairs: 0×0, 854×480, 1280×720 or
        /// 1920×1080; a mixed pair such as 1280×1080 is rejected.
        /// </summary>
        private static bool ValidQuality(Command command)
        {
            return (command.fps == 15 || command.fps == 30 || command.fps == 60) &&
                   (command.width == 0 && command.height == 0 ||
                    command.width == 854 && command.height == 480 ||
                    command.width == 1280 && command.height == 720 ||
                    command.width == 1920 && command.height == 1080);
        }
        internal void Receive(string source, string message)
        {
            // Both the message's source and the WebView's current page must be the workspace;
            // empty messages, messages over 16384 characters and messages not starting with '{'
            // are ignored before parsing.
            if (disposed || message.Length > 16384 || message.Length == 0 || message[0] != '{' ||
                !IsWorkspace(source) || !IsWorkspace(core.Source)) return;
            Command command;
            // Malformed JSON raises either of these exception types, and the message is dropped
            // without a reply.
            try { command = json.Deserialize<Command>(message); }
            catch (ArgumentException) { return; }
            catch (InvalidOperationException) { return; }
            Guid guid;
            // Every command must carry a canonical hyphenated GUID, which ties later messages to
            // the share it belongs to.
            if (command == null || command.id == null ||
                !Guid.TryParseExact(command.id, "D", out guid)) return;
            if (command.type == "cove.share.pick")
            {
                if (!hasMediaTicket || activeId != null || !ValidQuality(command))
                {
                    Post(new { type = "cove.share.error", id = command.id,
                               message = "Join a call and close any existing share before choosing a source." });
                    return;
                }
                // Claim the slot before crossing to WinForms so a replayed second pick
                // or another web message cannot open two pickers for one grant.
                activeId = command.id;
                owner.BeginInvoke(new Action(async delegate { await Open(command); }));
                return;
            }
            // Commands other than pick act only on the currently claimed id, so stale messages
            // from an earlier share do nothing.
            if (activeId != command.id) return;
            switch (command.type)
            {
                case "cove.share.stop": Stop(false); break;
                case "cove.share.audioOff": run?.StopAudio(); break;
                case "cove.share.live":
                    // The tray status switches from Previewing to Sharing once the page reports
                    // the share is live, for a capture run or a chosen camera alike.
                    if (run != null || deviceSelected)
                        ShowStatus(true);
                    break;
                case "cove.share.read":
                    // Read hands a pooled slot back to the capture thread; Read itself validates
                    // the kind, index and serial.
                    run?.Read(command.kind, command.slot, command.serial);
                    break;
                case "cove.share.configure":
                    if ((run != null || deviceSelected) &&
                        ValidQuality(command) && command.revision > 0)
                    {
                        // A camera has no run to reconfigure, but the page still receives the
                        // configured acknowledgement with the same revision.
                        if (run != null) run.Configure(command.width, command.height, command.fps, command.revision);
                        Post(new { type = "cove.share.configured", id = activeId, revision = command.revision,
                                   width = command.width, height = command.height, fps = command.fps });
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs on the UI thread after Receive has claimed activeId. Each await is followed by a
        /// fresh check of disposal and the claim, because Stop may have cleared it in the meantime.
        /// </summary>
        private async Task Open(Command command)
        {
            if (disposed || activeId != command.id) return;
            try
            {
                var cookies = await core.CookieManager.GetCookiesAsync(CoveLinks.Home.AbsoluteUri);
                if (disposed || activeId != command.id) return;
                bool authenticated = false;
                // Requires the roomchat_session cookie for the home origin, with both the HttpOnly
                // and Secure flags set.
                foreach (var cookie in cookies)
                    if (cookie.Name == "roomchat_session" && cookie.IsHttpOnly && cookie.IsSecure)
                    { authenticated = true; break; }
                if (!authenticated || !hasMediaTicket || !IsWorkspace(core.Source))
                { Fail(command.id, "Sign in and join a call before choosing a source."); return; }
                // A zero result from the native probe means capture can't start here, so the share
                // fails before any picker opens.
                if (CaptureNative.CoveCaptureSupported() == 0)
                { Fail(command.id, "Windows capture is unavailable. Update Windows and reopen Cove."); return; }
                List<CaptureSource> sources = CaptureSource.Enumerate();
                if (command.devices != null)
                {
                    HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
                    // At most 32 camera entries are read; keys must be one or two digits and
                    // unique, so a repeated key after its first use is skipped.
                    int length = Math.Min(command.devices.Length, 32);
                    for (int index = 0; index < length; index++)
                    {
                        DeviceOption device = command.devices[index];
                        if (device == null || device.key == null ||
                            !Regex.IsMatch(device.key, @"\A[0-9]{1,2}\z") || !keys.Add(device.key)) continue;
                        // Control, line-separator and paragraph-separator characters are stripped.
                        // An empty label becomes Camera N from the 1-based position, so index 2
                        // gives Camera 3, and labels are cut to 96 characters.
                        string label = Regex.Replace(device.label ?? "", @"[\p{C}\p{Zl}\p{Zp}]", "").Trim();
                        if (label.Length == 0) label = "Camera " + (index + 1);
                        if (label.Length > 96) label = label.Substring(0, 96);
                        sources.Add(new CaptureSource { Kind = 3, Name = label, DeviceKey = device.key });
                    }
                }
                // The room name is cleaned the same way and cut to 100 characters before the
                // picker shows it.
                string roomLabel = Regex.Replace(command.roomName ?? "", @"[\p{C}\p{Zl}\p{Zp}]", "").Trim();
                if (roomLabel.Length > 100) roomLabel = roomLabel.Substring(0, 100);
                var dialog = new CapturePicker(sources, command.height, command.fps,
                    command.startInPicker, command.plus, roomLabel);
                picker = dialog;
                // The handler reads the choice and the audio flag first. The page is told
                // pickerClosed, then gets a cancel, a camera device or a started run, each only
                // while this claim is still current.
                dialog.Finished += delegate
                {
                    CaptureSource choice = dialog.Chosen; bool sound = dialog.IncludeAudio;
                    // The field is cleared only if it still refers to this dialog, because Stop
                    // may already have cleared or replaced it.
                    if (picker == dialog) picker = null;
                    Post(new { type = "cove.share.pickerClosed", id = command.id });
                    if (disposed || activeId != command.id) return;
                    // A null choice is a cancel: releasing the claim lets a new pick be accepted.
                    if (choice == null) { activeId = null; Post(new { type = "cove.share.canceled", id = command.id }); return; }
                    // If the ticket or the workspace page was lost while the picker was open, the
                    // share ends quietly.
                    if (!hasMediaTicket || !IsWorkspace(core.Source)) { Stop(false); return; }
                    sourceName = choice.Name;
                    if (command.startInPicker)
                    {
                        command.height = dialog.Resolution;
                        // When quality is chosen in the picker, width follows the chosen height: 0
                        // gives 0, 480 gives 854, 720 gives 1280, and any other height gives 1920.
                        command.width = command.height == 0 ? 0 : command.height == 480 ? 854 : command.height == 720 ? 1280 : 1920;
                        command.fps = dialog.FrameRate;
                        Post(new { type = "cove.share.confirmed", id = command.id, width = command.width, height = command.height, fps = command.fps });
                        // A failing Post calls Stop, which clears activeId, so the claim is
                        // checked again before capture starts.
                        if (disposed || activeId != command.id) return;
                    }
                    // Kind 3 entries are the camera options added above; the host doesn't capture
                    // them and only passes the device key back to the page.
                    if (choice.Kind == 3)
                    {
                        deviceSelected = true;
                        ShowStatus(false);
                        Post(new { type = "cove.share.device", id = command.id,
                                   key = choice.DeviceKey, name = sourceName });
                        return;
                    }
                    run = new CaptureRun(this, command.id, choice, sound, command.width, command.height, command.fps);
                    run.Start();
                };
                dialog.Present(content);
                Post(new { type = "cove.share.pickerOpen", id = command.id });
            }
            catch (Exception) { Fail(command.id, "Cove couldn’t open its screen selector. Reopen the app and try again."); }
        }
        private void ShowStatus(bool live)
        {
            string text = (live ? "Sharing " : "Previewing ") + sourceName;
            // Tooltip text is capped at 60 characters: longer text keeps 59 characters plus an
            // ellipsis, so a 75-character status becomes 60.
            tray.Text = text.Length > 60 ? text.Substring(0, 59) + "…" : text;
            tray.Visible = true;
        }
        private void Fail(string id, string detail)
        {
            // Failures for an id that is no longer active are dropped, so an old share can't end a
            // newer one.
            if (activeId != id) return;
            Stop(false);
            Post(new { type = "cove.share.error", id = id, message = detail });
        }
        /// <summary>
        /// Clears all share state before cancelling the run or closing the picker, so handlers
        /// reached through those calls see no active id. The ended message uses the id captured
        /// beforehand and goes out only when notify is set and a share was active.
        /// </summary>
        private void Stop(bool notify)
        {
            string current = activeId;
            activeId = null;
            deviceSelected = false;
            CaptureRun currentRun = run; run = null;
            if (currentRun != null) currentRun.Cancel();
            CapturePicker currentPicker = picker; picker = null;
            if (currentPicker != null && !currentPicker.IsDisposed) currentPicker.Close();
            if (current != null) tray.Visible = false;
            if (notify && current != null) Post(new { type = "cove.share.ended", id = current });
        }
        private void Post(object value)
        {
            if (disposed) return;
            try
            {
                // WebView2 delivers web messages asynchronously. Re-check at the final
                // native boundary so a late observation can never advertise a room after
                // navigation left the workspace.
                if (IsWorkspace(core.Source)) core.PostWebMessageAsJson(json.Serialize(value));
            }
            catch (InvalidOperationException) { Stop(false); }
            catch (COMException) { Stop(false); }
        }
        /// <summary>
        /// Repeated calls return early. Setting disposed first stops Post and Receive from acting;
        /// the share then ends silently and the WebView2 handlers are detached, tolerating a
        /// WebView that is already gone.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Stop(false);
            try { core.WebResourceResponseReceived -= ResourceReceived; core.SourceChanged -= SourceChanged; }
            catch (InvalidOperationException) { }
            catch (COMException) { }
            tray.Dispose();
            trayMenu.Dispose();
        }

        /// <summary>
        /// One capture session. A background MTA thread runs Pump, while the UI thread calls
        /// Cancel, StopAudio, Configure and Read. Fields shared between the two are guarded by
        /// gate, and wake lets those calls and the frame timer cut the pump's wait short.
        /// </summary>
        private sealed class CaptureRun
        {
            /// <summary>
            /// The HRESULT the native frame read returns when the slot is too small; the code then
            /// sizes the buffer from the dimensions it reports.
            /// </summary>
            private const int InsufficientBuffer = unchecked((int)0x8007007A);
            /// <summary>
            /// A pooled shared buffer and its bookkeeping. Generation increases each time the
            /// buffer is replaced, so the page can match descriptors to buffers; Busy and Serial
            /// mark a slot lent to the page until a Read with that serial returns it.
            /// </summary>
            private sealed class Slot
            {
                internal CoreWebView2SharedBuffer Buffer;
                internal IntPtr Pointer;
                internal int Capacity;
                internal int Generation;
                internal long Serial;
                internal bool Busy;
            }
            private readonly NativeScreenShare host;
            private readonly string id;
            private readonly CaptureSource source;
            private readonly bool wantAudio;
            private int width, height, fps;
            private int revision;
            /// <summary>
            /// Two slots per kind let capture fill one buffer while the page still holds the other.
            /// </summary>
            private readonly Slot[] video = { new Slot(), new Slot() };
            private readonly Slot[] audio = { new Slot(), new Slot() };
            /// <summary>
            /// One serial counter is shared by video and audio, incremented for each posted frame
            /// or packet.
            /// </summary>
            private long sequence;
            private volatile bool canceled;
            private volatile bool audioOff;
            /// <summary>
            /// Set under gate when Pump exits, after which wake is disposed; checking it under the
            /// same lock keeps Set from reaching a disposed event.
            /// </summary>
            private bool finished;
            private readonly object gate = new object();
            private readonly AutoResetEvent wake = new AutoResetEvent(false);

            internal CaptureRun(NativeScreenShare host, string id, CaptureSource source,
                                bool sound, int width, int height, int fps)
            {
                this.host = host; this.id = id; this.source = source; wantAudio = sound;
                this.width = width; this.height = height; this.fps = fps;
            }
            internal void Start()
            {
                Thread thread = new Thread(Pump);
                thread.IsBackground = true;
                thread.Name = "Cove screen capture";
                thread.SetApartmentState(ApartmentState.MTA);
                thread.Start();
            }
            internal void Cancel()
            { lock (gate) { canceled = true; if (!finished) wake.Set(); } }
            internal void StopAudio()
            { lock (gate) { audioOff = true; if (!finished) wake.Set(); } }
            internal void Configure(int w, int h, int rate, int rev)
            {
                lock (gate)
                {
                    // Revisions only move forward: a repeat, or an older one such as 3 arriving
                    // after 4, is ignored.
                    if (rev <= revision || finished) return;
                    width = w; height = h; fps = rate; revision = rev; wake.Set();
                }
            }
            internal void Read(string kind, int index, long serial)
            {
                // Only slot 0 or 1 of video or audio is valid, and a serial that doesn't match the
                // current reservation is ignored, so a late release can't free a slot that has
                // been lent out again.
                if (index < 0 || index > 1 || (kind != "video" && kind != "audio")) return;
                Slot[] slots = kind == "video" ? video : audio;
                lock (gate)
                {
                    Slot slot = slots[index];
                    if (finished || !slot.Busy || slot.Serial != serial) return;
                    slot.Busy = false;
                    wake.Set();
                }
            }
            /// <summary>
            /// The run stays live while it isn't canceled, the host isn't disposed and it is still
            /// the host's current run; a replaced run stops posting.
            /// </summary>
            private bool Live { get { return !canceled && !host.disposed && host.run == this; } }
            private int Free(Slot[] slots)
            {
                // Returns the first slot not lent to the page, or -1 when both are busy.
                lock (gate) { for (int i = 0; i < 2; i++) if (!slots[i].Busy) return i; }
                return -1;
            }
            private void OnUi(Action work) { OnUi(work, false); }
            private void OnUi(Action work, bool wait)
            {
                // Nothing is marshalled once the form is gone, and an InvalidOperationException
                // from Invoke cancels the run.
                if (host.owner.IsDisposed || !host.owner.IsHandleCreated) return;
                try { if (wait) host.owner.Invoke(work); else host.owner.BeginInvoke(work); }
                catch (InvalidOperationException) { canceled = true; }
            }
            /// <summary>
            /// Grows a slot only when needed. The old buffer is closed, and a new shared buffer is
            /// created synchronously on the UI thread; its generation is bumped and it is posted
            /// read-only to script with its kind, slot and generation. Requests above 160 MiB
            /// (167,772,160 bytes) throw, which ends the run.
            /// </summary>
            private void Ensure(Slot slot, string kind, int index, int bytes)
            {
                if (bytes <= slot.Capacity) return;
                if (bytes > 167772160) throw new InvalidOperationException("Source too large");
                OnUi(delegate
                {
                    // If the run ended while waiting for the UI thread, the slot keeps its old
                    // buffer, and the caller checks canceled afterwards.
                    if (!Live) return;
                    if (slot.Buffer != null) { slot.Buffer.Close(); slot.Buffer = null; slot.Pointer = IntPtr.Zero; slot.Capacity = 0; }
                    CoreWebView2SharedBuffer buffer = host.core.Environment.CreateSharedBuffer((ulong)bytes);
                    slot.Buffer = buffer;
                    slot.Pointer = buffer.Buffer;
                    slot.Capacity = bytes;
                    ++slot.Generation;
                    string noteJson = host.json.Serialize(new { type = "cove.share." + kind, id = id,
                                                                slot = index, generation = slot.Generation });
                    host.core.PostSharedBufferToScript(buffer, CoreWebView2SharedBufferAccess.ReadOnly, noteJson);
                }, true);
            }
            private void Send(Slot slot, object message)
            {
                // The message was built with ++sequence before this call, so the serial stored
                // here equals the serial in that descriptor.
                lock (gate) { slot.Busy = true; slot.Serial = sequence; }
                // A reservation must remain busy until that exact serial is released,
                // otherwise the slot's memory could be handed back to capture while
                // JavaScript is still scheduled to touch it.
                OnUi(delegate { if (Live) host.Post(message); });
            }

            /// <summary>
            /// Reads one frame into a free video slot. A slot that is too small grows to
            /// outWidth×outHeight×4 bytes (1920×1080 needs 8,294,400) and the read is repeated.
            /// Returns false when no slot is free, the native read returns 1 or the buffer is still
            /// too small, and when the size doesn't fit; true once the frame is posted.
            /// </summary>
            private bool VideoFrame(IntPtr capture, int w, int h, int rev, long now)
            {
                int index = Free(video);
                if (index < 0) return false;
                Slot slot = video[index];
                int outWidth, outHeight;
                int hr = CaptureNative.CoveReadFrame(capture, slot.Pointer, slot.Capacity,
                                                     w, h, out outWidth, out outHeight);
                if (hr == InsufficientBuffer)
                {
                    // The checked multiplication throws on overflow, and Pump's catch turns that
                    // into a failed share.
                    Ensure(slot, "video", index, checked(outWidth * outHeight * 4));
                    if (canceled) return false;
                    hr = CaptureNative.CoveReadFrame(capture, slot.Pointer, slot.Capacity,
                                                     w, h, out outWidth, out outHeight);
                }
                if (hr == InsufficientBuffer || hr == 1) return false;
                // Other failing HRESULTs throw, and Pump reports them to the page as a failed
                // share.
                if (hr < 0) Marshal.ThrowExceptionForHR(hr);
                if (outWidth <= 0 || outHeight <= 0 || checked(outWidth * outHeight * 4) > slot.Capacity) return false;
                Send(slot, new { type = "cove.share.frame", id = id, slot = index,
                                 generation = slot.Generation, serial = ++sequence,
                                 width = outWidth, height = outHeight, timestamp = now,
                                 revision = rev });
                return true;
            }
            /// <summary>
            /// Reads up to 100 ms of playback audio, 4800 frames, into a slot of 4800×4×2 = 38,400
            /// bytes. Returns false only for a frame count outside 0 to 4800, which makes Pump stop
            /// playback; a busy pool, cancellation or an empty read return true and skip this turn.
            /// </summary>
            private bool AudioPacket(IntPtr playback, ref long stamp, long now)
            {
                int index = Free(audio);
                const int exactFrames = 100 * 48000 / 1000;
                if (index < 0) return true;
                Slot slot = audio[index];
                // Reserve room for a full 100 ms stereo packet before native code
                // writes into the pooled buffer.
                Ensure(slot, "audio", index, exactFrames * 4 * 2);
                if (canceled || audioOff) return true;
                int frames = CaptureNative.CovePlaybackRead(playback, slot.Pointer, exactFrames);
                if (frames < 0 || frames > exactFrames) return false;
                if (frames == 0) return true;
                // Duration in microseconds: 4800 frames gives 100,000.
                long duration = (long)frames * 1000000L / 48000L;
                // The timestamp chain restarts when it is unset or more than 150 ms behind now,
                // backdated to when these samples began; otherwise packets are stamped back to
                // back by their durations.
                if (stamp == 0L || now - stamp > 150000L) stamp = Math.Max(0L, now - duration);
                Send(slot, new { type = "cove.share.samples", id = id, slot = index,
                                 generation = slot.Generation, serial = ++sequence,
                                 frames = frames, channels = 2, sampleRate = 48000,
                                 timestamp = stamp });
                stamp += duration;
                return true;
            }

            /// <summary>
            /// Starts capture, plus playback audio if asked, and reports picked on the UI thread.
            /// Each loop copies the settings under gate, applies a new revision, reads a frame when
            /// one is due, drains audio and waits until the next frame. Any exception becomes a
            /// Fail to the page; the finally block stops the native handles, marks the run finished
            /// and closes the shared buffers on the UI thread.
            /// </summary>
            private void Pump()
            {
                IntPtr capture = IntPtr.Zero, playback = IntPtr.Zero;
                CaptureFrameTimer timer = null;
                try
                {
                    if (canceled) return;
                    if (CaptureNative.CoveStartCapture(source.Kind, source.Handle,
                                                       source.ProcessId, out capture) < 0
                        || capture == IntPtr.Zero)
                        throw new InvalidOperationException("Source unavailable");
                    if (wantAudio && !canceled)
                    {
                        // Window sources (Kind 1) pass their process id and other sources pass 0;
                        // if the native audio entry point is missing, sharing continues without
                        // audio.
                        try { CaptureNative.CovePlaybackStart(source.Kind == 1 ? source.ProcessId : 0, out playback); }
                        catch (DllNotFoundException) { }
                        catch (EntryPointNotFoundException) { }
                    }
                    bool hasAudio = playback != IntPtr.Zero;
                    // Invoke waits here, so picked reaches the page before any frame descriptor
                    // queued later with BeginInvoke.
                    OnUi(delegate
                    {
                        if (!Live) return;
                        host.ShowStatus(false);
                        host.Post(new { type = "cove.share.picked", id = id,
                                        name = source.Name,
                                        surface = source.Kind == 1 ? "window" : "monitor",
                                        audio = hasAudio,
                                        warning = wantAudio && !hasAudio ? "Playback audio is unavailable for this source." : "" });
                    }, true);
                    timer = new CaptureFrameTimer(wake);
                    Stopwatch clock = Stopwatch.StartNew();
                    long nextFrame = 0L, audioStamp = 0L;
                    int appliedRevision = -1;
                    while (!canceled)
                    {
                        int w, h, rate, rev;
                        lock (gate) { w = width; h = height; rate = fps; rev = revision; }
                        // TimeSpan ticks are 100 ns, so dividing by 10 gives microseconds.
                        long now = clock.Elapsed.Ticks / 10L;
                        // A new revision resets the native capture rate and schedules a frame
                        // immediately.
                        if (rev != appliedRevision)
                        {
                            CaptureNative.CoveSetCaptureRate(capture, rate);
                            CaptureNative.CoveRefreshCapture(capture);
                            nextFrame = now;
                            appliedRevision = rev;
                        }
                        if (now >= nextFrame)
                        {
                            VideoFrame(capture, w, h, rev, now);
                            // At 30 fps the interval is 33,333 µs; if the schedule has fallen
                            // behind, the next frame is placed one interval after now instead of
                            // bursting to catch up.
                            long interval = 1000000L / rate;
                            nextFrame += interval;
                            if (nextFrame <= now) nextFrame = now + interval;
                        }
                        if (playback != IntPtr.Zero)
                        {
                            if (audioOff || !AudioPacket(playback, ref audioStamp, now))
                            {
                                CaptureNative.CovePlaybackStop(playback); playback = IntPtr.Zero;
                                // audioEnded is posted only when playback failed, not when the
                                // page turned audio off.
                                if (!audioOff) OnUi(delegate { if (Live) host.Post(new { type = "cove.share.audioEnded", id = id }); });
                            }
                        }
                        long sleep = nextFrame - clock.Elapsed.Ticks / 10L;
                        // With audio active the wait is capped at 10 ms, so playback is drained
                        // between frames.
                        timer.WaitFor(playback == IntPtr.Zero ? sleep : Math.Min(10000L, sleep));
                    }
                }
                catch (Exception)
                {
                    OnUi(delegate { if (Live) host.Fail(id, "The source closed or Windows could not capture it. Choose another window or display."); });
                }
                finally
                {
                    if (timer != null) timer.Dispose();
                    if (playback != IntPtr.Zero) CaptureNative.CovePlaybackStop(playback);
                    if (capture != IntPtr.Zero) CaptureNative.CoveStopCapture(capture);
                    // wake is disposed under gate after finished is set, so Cancel, StopAudio,
                    // Configure and Read never call Set on a disposed event.
                    lock (gate) { finished = true; wake.Dispose(); }
                    // Shared buffers are closed on the UI thread, without waiting, after native
                    // capture has stopped.
                    OnUi(delegate { Release(video); Release(audio); }, false);
                }
            }
            private static void Release(Slot[] slots)
            {
                foreach (Slot slot in slots)
                {
                    try { if (slot.Buffer != null) slot.Buffer.Close(); }
                    catch (COMException) { }
                    catch (InvalidOperationException) { }
                }
            }
        }
    }
}
