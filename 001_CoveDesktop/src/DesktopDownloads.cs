/*
 * Takes over every WebView2 download so that only files served from the Cove origin, started while
 * a Cove page is shown, can be saved. Each approved request is held with a deferral and queued,
 * and one UI-thread pass then asks for a destination through a save dialog. Each accepted save
 * becomes a Transfer, which follows its download operation and posts JSON receipts to the page.
 * The page drives listing, clearing, cancelling and revealing through Command. Clearing bumps a
 * generation counter, so dialogs queued earlier are dropped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Cove.Desktop
{
    /// <summary>Authorizes and observes downloads only from the Cove web app.</summary>
    internal sealed class DesktopDownloads : IDisposable
    {
        private readonly WebView2 browser;
        private readonly CoreWebView2 core;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly List<Transfer> transfers = new List<Transfer>();
        private readonly Queue<Action> saveRequests = new Queue<Action>();
        /// <summary>
        /// True from when a drain is scheduled until the queue has been emptied.
        /// </summary>
        private bool choosing;
        /// <summary>
        /// Captured by each queued request; a clear command increments it, so older requests cancel
        /// instead of opening a dialog.
        /// </summary>
        private int accountGeneration;
        private string lastDirectory;
        private bool disposed;

        internal DesktopDownloads(WebView2 browser)
        {
            this.browser = browser;
            core = browser.CoreWebView2;
            core.DownloadStarting += Starting;
            core.IsDefaultDownloadDialogOpenChanged += DialogChanged;
            browser.KeyDown += KeyDown;
        }

        private void Starting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            // Handled suppresses WebView2's own download UI for every download, including ones
            // cancelled below.
            e.Handled = true;
            CoreWebView2DownloadOperation operation = e.DownloadOperation;
            string uri = operation.Uri ?? "";
            if (uri.StartsWith("blob:", StringComparison.OrdinalIgnoreCase)) {
                uri = uri.Substring(5);
            }
            Uri source;
            Uri target;
            if (disposed || !CoveLinks.TryCove(core.Source, out source)
                || !CoveLinks.TryCove(uri, out target)) {
                e.Cancel = true;
                return;
            }

            // WebView2 may reuse one signed URL for a chosen failure. Any other
            // reuse receives a distinct destination instead of canceling a safe
            // save of a file with an identical name.
            Transfer retry = transfers.Find(t => t.RetryMatches(operation.Uri,
                e.ResultFilePath));
            // A matching failed transfer takes the new operation and keeps its path, so no dialog
            // is shown.
            if (retry != null) {
                retry.Start(operation);
                return;
            }

            // The deferral holds the download until the queued callback completes it in its
            // finally block, whichever way that callback exits.
            CoreWebView2Deferral deferral = e.GetDeferral();
            int generation = accountGeneration;
            saveRequests.Enqueue(delegate {
                try {
                    // WebView2 disables native completion until the handler
                    // completes its deferral. A modal here would deadlock the
                    // request that the dialog is supposed to approve.
                    e.Cancel = true;
                    Uri current;
                    // The page may have navigated away, or a clear may have happened, while this
                    // request waited in the queue.
                    if (disposed || generation != accountGeneration
                        || !CoveLinks.TryCove(core.Source, out current)) {
                        return;
                    }
                    using (var dialog = new SaveFileDialog()) {
                        dialog.Title = "Save file";
                        dialog.FileName = Path.GetFileName(e.ResultFilePath);
                        dialog.InitialDirectory = Directory.Exists(lastDirectory)
                            ? lastDirectory : core.Profile.DefaultDownloadFolderPath;
                        dialog.Filter = "All files (*.*)|*.*";
                        dialog.AddExtension = false;
                        dialog.CheckPathExists = true;
                        dialog.OverwritePrompt = true;
                        dialog.RestoreDirectory = true;
                        dialog.FileOk += delegate(object s, CancelEventArgs args) {
                            // Keeps the dialog open when an attached transfer already writes to
                            // the same path, compared case-insensitively.
                            if (!transfers.Any(t => t.Reserves(dialog.FileName))) return;
                            args.Cancel = true;
                            MessageBox.Show(browser.FindForm(),
                                "Another download is using that filename. Choose a different name.",
                                "Save file", MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                        };
                        // The same checks run again because the modal dialog can outlast a
                        // navigation, a clear or disposal.
                        if (dialog.ShowDialog(browser.FindForm())
                                != DialogResult.OK || disposed
                            || generation != accountGeneration
                            || !CoveLinks.TryCove(core.Source, out current)) {
                            return;
                        }
                        e.ResultFilePath = dialog.FileName;
                        lastDirectory = Path.GetDirectoryName(dialog.FileName);
                        var transfer = new Transfer(this, operation.Uri, dialog.FileName);
                        transfers.Add(transfer);
                        transfer.Start(operation);
                        // Cancel stays true on every earlier return or exception, so only a fully
                        // started transfer lets the download proceed.
                        e.Cancel = false;
                    }
                } catch (InvalidOperationException) {
                } catch (COMException) {
                } finally {
                    try { deferral.Complete(); }
                    catch (InvalidOperationException) { }
                    catch (COMException) { }
                }
            });
            // Only one drain is scheduled at a time; later requests join the queue that the
            // pending drain will empty.
            if (choosing) return;
            choosing = true;
            browser.BeginInvoke(new Action(ChooseDestinations));
        }

        private void ChooseDestinations()
        {
            // A deferral stops further downloads, so requests cannot append
            // after this empty check and before the flag clears.
            try {
                while (saveRequests.Count > 0) {
                    saveRequests.Dequeue()();
                }
            } finally {
                choosing = false;
            }
        }

        private void KeyDown(object sender, KeyEventArgs e)
        {
            // Only Ctrl+J with no other modifier opens the page's download list.
            if (e.KeyData != (Keys.Control | Keys.J)) return;
            e.SuppressKeyPress = true;
            browser.BeginInvoke(new Action(Open));
        }

        private void Open()
        {
            Post(new { type = "cove.downloads.open" });
        }

        private void DialogChanged(object sender, object args)
        {
            if (!core.IsDefaultDownloadDialogOpen) return;
            core.CloseDefaultDownloadDialog();
            // Keep WebView2 non-modal and reopen the same native management
            // surface promptly.
            Open();
        }

        /// <summary>
        /// Returns false for strings it does not recognise, so the caller can try other handlers.
        /// </summary>
        internal bool Command(string command)
        {
            if (command == "cove:downloads:list") {
                Post(new {
                    type = "cove.downloads.list",
                    items = transfers.Where(t => !t.Forgotten).Select(t => t.Receipt()).ToArray(),
                });
                return true;
            }
            if (command == "cove:downloads:clear") {
                // Marks every entry forgotten rather than dropping it, so transfers still running
                // stay attached until they finish.
                accountGeneration++;
                lastDirectory = null;
                foreach (Transfer entry in transfers) entry.Forgotten = true;
                Trim();
                return true;
            }
            bool cancel = command.StartsWith("cove:download:cancel:", StringComparison.Ordinal);
            if (!cancel && !command.StartsWith("cove:download:show:", StringComparison.Ordinal)) return false;

            string id = command.Substring((cancel ? "cove:download:cancel:" : "cove:download:show:").Length);
            Transfer transfer = transfers.Find(t => !t.Forgotten && t.Id == id);
            // An unknown or forgotten id is ignored on cancel, but a failed reveal is always
            // reported back with its id.
            if (cancel) transfer?.Cancel();
            else if (transfer == null || !transfer.Reveal()) Post(new {
                type = "cove.downloads.showFailed", id,
            });
            return true;
        }

        private void Post(object payload)
        {
            // Messages are sent only while the WebView is showing a Cove page, so other origins
            // never receive download data.
            if (disposed) return;
            try {
                Uri address;
                if (CoveLinks.TryCove(core.Source, out address)) {
                    core.PostWebMessageAsJson(json.Serialize(payload));
                }
            } catch (InvalidOperationException) {
                // The WebView can become inaccessible while its host is disposed.
            } catch (COMException) {
            }
        }

        private void Trim()
        {
            // Forgotten entries go once detached. After that, all but the newest 20 finished
            // entries are dropped in insertion order; with 25 finished, the first 5 are detached
            // and removed.
            transfers.RemoveAll(t => t.Forgotten && !t.Observing);
            List<Transfer> completed = transfers.Where(t => t.Finished).ToList();
            foreach (Transfer transfer in completed.Take(Math.Max(0, completed.Count - 20))) {
                transfer.Detach();
                transfers.Remove(transfer);
            }
        }

        private void Clear()
        {
            foreach (Transfer transfer in transfers) transfer.Detach();
            transfers.Clear();
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // Drains any pending requests. Each one sees disposed, returns early and completes its
            // deferral with the download cancelled.
            ChooseDestinations();
            browser.KeyDown -= KeyDown;
            try {
                core.DownloadStarting -= Starting;
                core.IsDefaultDownloadDialogOpenChanged -= DialogChanged;
            } catch (InvalidOperationException) {
            } catch (COMException) {
            }
            Clear();
        }

        /// <summary>
        /// One saved download with its chosen path and state. It stays attached to its WebView2
        /// operation until it finishes, or until a retryable failure leaves it waiting for a
        /// restart.
        /// </summary>
        private sealed class Transfer
        {
            internal readonly string Id = Guid.NewGuid().ToString("N");
            private readonly DesktopDownloads host;
            private readonly string source;
            private CoreWebView2DownloadOperation operation;
            private string state = "started";
            private string path;
            private string reason;
            private long received;
            /// <summary>
            /// Stays -1 while the total size is unknown.
            /// </summary>
            private long total = -1;
            /// <summary>
            /// Stopwatch timestamp of the last posted progress; starting at zero means the first
            /// update is always sent.
            /// </summary>
            private long lastProgress;
            [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
            private static extern IntPtr ILCreateFromPathW(string file);

            [DllImport("shell32.dll")]
            private static extern int SHOpenFolderAndSelectItems(IntPtr item, uint count,
                IntPtr children, uint flags);

            internal bool Finished
            {
                get { return state == "completed" || state == "failed" || state == "canceled"; }
            }

            internal bool Forgotten
            {
                get; set;
            }

            internal bool Observing
            {
                get { return operation != null; }
            }

            internal Transfer(DesktopDownloads host, string source, string path)
            {
                this.host = host;
                this.source = source;
                this.path = path;
            }

            /// <summary>
            /// Only attached transfers hold a name; finished or detached ones release it for reuse.
            /// </summary>
            internal bool Reserves(string destination)
            {
                return operation != null
                    && string.Equals(path, destination, StringComparison.OrdinalIgnoreCase);
            }

            internal bool RetryMatches(string uri, string destination)
            {
                // A retryable failure leaves the operation attached, so it still reserves its path
                // and can match a reissued download of the same URI.
                return state == "failed" && source == uri && Reserves(destination);
            }

            internal object Receipt()
            {
                return new {
                    type = "cove.download", id = Id, state,
                    name = Path.GetFileName(path), received, total, reason,
                };
            }

            internal void Start(CoreWebView2DownloadOperation next)
            {
                // A second Start is a retry, so the state resumes as progress rather than started.
                bool restarted = operation != null;
                Detach();
                operation = next;
                state = restarted ? "progress" : "started";
                reason = null;
                operation.BytesReceivedChanged += Progress;
                operation.StateChanged += StateChanged;
                UpdateBytes();
                if (!Forgotten) host.Post(Receipt());
                // An operation that has already left the in-progress state fires no change event,
                // so its final state is recorded now.
                if (operation.State != CoreWebView2DownloadState.InProgress)
                    StateChanged(null, null);
            }

            private void UpdateBytes()
            {
                received = operation.BytesReceived;
                ulong? value = operation.TotalBytesToReceive;
                // An unknown total, or one beyond the range of long, is reported as -1.
                total = value.HasValue && value.Value <= long.MaxValue ? (long)value.Value : -1;
            }

            private void Progress(object sender, object args)
            {
                if (operation == null || Finished) return;
                UpdateBytes();
                long now = Stopwatch.GetTimestamp();
                // Limits progress receipts to about four per second (a quarter of the Stopwatch
                // frequency), though the byte counts still update on every event.
                if (now - lastProgress < Stopwatch.Frequency / 4) return;
                lastProgress = now;
                state = "progress";
                if (!Forgotten) host.Post(Receipt());
            }

            private void StateChanged(object sender, object args)
            {
                if (operation == null) return;
                UpdateBytes();
                reason = null;
                bool retryable = false;
                switch (operation.State) {
                case CoreWebView2DownloadState.Interrupted:
                    CoreWebView2DownloadInterruptReason detail = operation.InterruptReason;
                    state = detail == CoreWebView2DownloadInterruptReason.UserCanceled
                        ? "canceled" : "failed";
                    if (state == "failed") reason = FailureReason(detail);
                    // These failures keep the handlers attached so a reissued download can resume
                    // this entry through RetryMatches.
                    retryable = detail == CoreWebView2DownloadInterruptReason.FileHashMismatch
                        || detail == CoreWebView2DownloadInterruptReason.FileTooShort
                        || detail == CoreWebView2DownloadInterruptReason.ServerNoRange;
                    break;
                case CoreWebView2DownloadState.Completed:
                    path = operation.ResultFilePath;
                    state = "completed";
                    break;
                default:
                    state = "progress";
                    break;
                }
                // Finishing triggers a trim, so the history stays bounded as downloads complete.
                if (Finished && !retryable) Detach();
                if (!Forgotten) host.Post(Receipt());
                if (Finished) host.Trim();
            }

            /// <summary>
            /// Maps WebView2 interrupt reasons to short codes for the page; any unlisted reason
            /// becomes "unknown".
            /// </summary>
            private static string FailureReason(CoreWebView2DownloadInterruptReason reason)
            {
                switch (reason) {
                case CoreWebView2DownloadInterruptReason.FileMalicious:
                case CoreWebView2DownloadInterruptReason.FileBlockedByPolicy:
                case CoreWebView2DownloadInterruptReason.FileSecurityCheckFailed:
                    return "blocked";
                case CoreWebView2DownloadInterruptReason.FileNoSpace:
                    return "disk-full";
                case CoreWebView2DownloadInterruptReason.FileAccessDenied:
                case CoreWebView2DownloadInterruptReason.ServerUnauthorized:
                case CoreWebView2DownloadInterruptReason.ServerForbidden:
                    return "denied";
                case CoreWebView2DownloadInterruptReason.NetworkFailed:
                case CoreWebView2DownloadInterruptReason.NetworkTimeout:
                case CoreWebView2DownloadInterruptReason.NetworkDisconnected:
                case CoreWebView2DownloadInterruptReason.NetworkServerDown:
                case CoreWebView2DownloadInterruptReason.ServerContentLengthMismatch:
                    return "network";
                case CoreWebView2DownloadInterruptReason.ServerFailed:
                case CoreWebView2DownloadInterruptReason.ServerBadContent:
                    return "unavailable";
                default:
                    return "unknown";
                }
            }

            internal void Cancel()
            {
                // Only an in-progress operation is cancelled; finished or detached transfers
                // ignore the request.
                if (operation?.State == CoreWebView2DownloadState.InProgress)
                    operation.Cancel();
            }

            internal void Detach()
            {
                CoreWebView2DownloadOperation old = operation;
                // Clearing the field first makes any handler that fires during unsubscription
                // return early.
                operation = null;
                if (old == null) return;
                try {
                    old.BytesReceivedChanged -= Progress;
                    old.StateChanged -= StateChanged;
                } catch (InvalidOperationException) {
                } catch (COMException) {
                }
            }

            internal bool Reveal()
            {
                // Reveals only a completed download whose file still exists.
                if (state != "completed" || !File.Exists(path)) return false;
                IntPtr item = ILCreateFromPathW(path);
                if (item == IntPtr.Zero) return false;
                // A non-negative HRESULT means success, and the item list from ILCreateFromPathW
                // is freed even if the shell call throws.
                try { return SHOpenFolderAndSelectItems(item, 0, IntPtr.Zero, 0) >= 0; }
                finally { Marshal.FreeCoTaskMem(item); }
            }
        }
    }
}
