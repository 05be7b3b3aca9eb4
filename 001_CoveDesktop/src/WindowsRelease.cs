/*
 * Checks and downloads Windows x64 installer updates for the desktop app. UpdateFeed.Latest
 * fetches a small JSON manifest, capped at 8192 bytes, and passes it to
 * WindowsRelease.Authenticate. That method checks every field and an RSA signature made with an
 * embedded public key, then returns the version, size and SHA-256 hash. Download reuses a cached
 * installer whose size and hash match, or streams a fresh copy into a temporary .part file, checks
 * it against the release and moves it to a name built from the version and hash. Cleanup removes
 * such cache files once they are older than two days.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Cove.Desktop {
    internal sealed class WindowsRelease {
        internal const string FileName = "Cove-Setup-x64.exe";
        internal readonly Version Version;
        internal readonly long Size;
        internal readonly string Sha256;
        private WindowsRelease(Version version, long size, string hash) { Version = version; Size = size; Sha256 = hash; }
        /// <summary>
        /// Reads the public key from an embedded XML resource and delegates to the overload below;
        /// the key is disposed once verification returns or throws.
        /// </summary>
        internal static WindowsRelease Authenticate(string json) {
            using (var publicKey = new StreamReader(typeof(WindowsRelease).Assembly
                .GetManifestResourceStream("Cove.UpdatePublisher.xml")))
            using (RSA key = new RSACng()) {
                key.FromXmlString(publicKey.ReadToEnd()); return Authenticate(json, key);
            }
        }
        internal static WindowsRelease Authenticate(string json, RSA key) {
            var serializer = new JavaScriptSerializer { MaxJsonLength = 8192, RecursionLimit = 4 };
            var values = serializer.Deserialize<Dictionary<string, object>>(json);
            // One exception object is shared by every rejection, so all failures report the same
            // message.
            InvalidDataException invalid = new InvalidDataException("This Windows update could not be verified.");
            if (values == null || values.Count != 7 || !(values["schema"] is int) || (int)values["schema"] != 1)
                throw invalid;
            if (!object.Equals(values["platform"], "windows-x64") || !object.Equals(values["file"], FileName))
                throw invalid;
            string text = values["version"] as string, digest = values["sha256"] as string;
            Version version;
            if (text == null || !Version.TryParse(text, out version) || version.Revision < 0
                || version.ToString(4) != text || digest == null || !Regex.IsMatch(digest, @"\A[a-f0-9]{64}\z"))
                throw invalid;
            // Only JSON integers that the serializer yields as int or long are accepted.
            if (!(values["size"] is int) && !(values["size"] is long)) throw invalid;
            long size = Convert.ToInt64(values["size"], CultureInfo.InvariantCulture);
            // The size must be between 1 byte and 134217728 bytes (128 MiB).
            if (size < 1 || size > 134217728) throw invalid;
            string signature = values["signature"] as string;
            if (signature == null || signature.Length > 1024) throw invalid;
            byte[] message = Encoding.ASCII.GetBytes(string.Join("\n", new string[] { "Cove Windows x64 update v1",
                text, size.ToString(CultureInfo.InvariantCulture), digest, FileName, "" }));
            if (!key.VerifyData(message, Convert.FromBase64String(signature),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw invalid;
            return new WindowsRelease(version, size, digest);
        }
        /// <summary>
        /// The length check avoids hashing a file of the wrong size. Hashing starts at the stream's
        /// current position, so callers must rewind first.
        /// </summary>
        internal bool Matches(Stream stream) {
            if (stream.Length != Size) return false;
            using (SHA256 hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() == Sha256;
        }
    }
    internal sealed class UpdateFeed : IDisposable {
        private readonly HttpClient http; private readonly string cache;
        /// <summary>
        /// Redirects and cookies are off, and the cache lives under local application data; the
        /// HttpClient takes ownership of the handler.
        /// </summary>
        internal UpdateFeed() : this(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false },
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Cove", "Desktop", "Updates")) { }
        internal UpdateFeed(HttpMessageHandler handler, string directory) { http = new HttpClient(handler, true); cache = directory; }
        private async Task<HttpResponseMessage> Fetch(string file, CancellationToken token) {
            var address = new Uri(CoveLinks.Home, "/downloads/" + file);
            using (var request = new HttpRequestMessage(HttpMethod.Get, address)) {
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                // Redirects are not followed, so they arrive as non-200 statuses and are rejected
                // here, as is any response whose request URI differs from the one asked for.
                if (response.StatusCode != HttpStatusCode.OK || response.RequestMessage.RequestUri != address) {
                    response.Dispose(); throw new HttpRequestException("The Cove update server could not be reached.");
                }
                return response;
            }
        }
        internal async Task<WindowsRelease> Latest(CancellationToken token) {
            using (var response = await Fetch("Cove-update.json", token).ConfigureAwait(false))
            using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var content = new MemoryStream()) {
                byte[] buffer = new byte[2048]; int count;
                while ((count = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0) {
                    // Reading stops with an error as soon as the total would exceed 8192 bytes,
                    // the same limit as the serializer's MaxJsonLength.
                    if (content.Length + count > 8192) throw new InvalidDataException("Invalid Cove update.");
                    content.Write(buffer, 0, count);
                }
                // The decoder is built to throw on malformed UTF-8 instead of substituting
                // characters.
                return WindowsRelease.Authenticate(new UTF8Encoding(false, true).GetString(content.ToArray()));
            }
        }
        internal async Task<string> Download(WindowsRelease release, IProgress<int> progress, CancellationToken token) {
            Directory.CreateDirectory(cache);
            string destination = Path.Combine(cache, release.Version + "-" + release.Sha256 + ".exe");
            // A cached copy is rehashed on a worker thread; if it does not match, it is deleted
            // and downloaded again.
            if (File.Exists(destination)) {
                using (FileStream old = File.OpenRead(destination))
                if (await Task.Run(() => release.Matches(old), token).ConfigureAwait(false)) return destination;
                File.Delete(destination);
            }
            // The GUID in "N" format gives 32 hex characters, and CreateNew below fails if that
            // file already exists.
            string temporary = Path.Combine(cache, Guid.NewGuid().ToString("N") + ".part");
            // The finally block removes the temporary file in every outcome; after a successful
            // move it is already gone.
            try {
            using (var response = await Fetch(WindowsRelease.FileName, token).ConfigureAwait(false))
            using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var target = new FileStream(temporary, FileMode.CreateNew,
                FileAccess.ReadWrite, FileShare.None, 81920, true)) {
                // When Content-Length is present it must equal the signed size; when it is absent,
                // the running total below enforces the limit.
                long? announced = response.Content.Headers.ContentLength;
                if (announced.HasValue && announced.Value != release.Size)
                    throw new InvalidDataException("The download size changed.");
                byte[] buffer = new byte[81920];
                long total = 0; int lastPercent = -1, count;
                while ((count = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0) {
                    total += count;
                    if (total > release.Size) throw new InvalidDataException("The download size changed.");
                    await target.WriteAsync(buffer, 0, count, token).ConfigureAwait(false);
                    // Example: with Size 200 and total 50, this reports 25. A value is reported
                    // only when the whole percent changes.
                    int percent = (int)(total * 100 / release.Size);
                    if (percent != lastPercent) progress?.Report(percent);
                    lastPercent = percent;
                }
                // The file is opened ReadWrite so it can be rewound and hashed here before the
                // move.
                target.Position = 0;
                if (!release.Matches(target)) throw new InvalidDataException("The downloaded installer could not be verified.");
            }
                // Checking for cancellation before the move means a cancelled download never
                // produces the final file.
                token.ThrowIfCancellationRequested();
                // If the move fails because the destination now exists, for example when another
                // download finished first, that file is kept when it matches; otherwise the error
                // is rethrown.
                try { File.Move(temporary, destination); } catch (IOException) when (File.Exists(destination)) {
                    using (FileStream completed = File.OpenRead(destination))
                        if (!release.Matches(completed)) throw;
                }
                return destination;
            } finally { try { File.Delete(temporary); } catch (IOException) { } }
        }
        internal void Cleanup() {
            try {
                if (!Directory.Exists(cache)) return;
                // Only files written more than two days ago whose names match the temporary or
                // installer pattern are deleted; I/O and access errors are ignored.
                DateTime oldest = DateTime.UtcNow.AddDays(-2);
                foreach (FileInfo file in new DirectoryInfo(cache).EnumerateFiles())
                    if (file.LastWriteTimeUtc < oldest && Regex.IsMatch(file.Name,
                        @"\A(?:[a-f0-9]{32}\.part|[0-9]+(?:\.[0-9]+){3}-[a-f0-9]{64}\.exe)\z"))
                        try { file.Delete(); } catch (IOException) { }
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        /// <summary>
        /// Disposing the client also disposes the handler it was given.
        /// </summary>
        public void Dispose() { http.Dispose(); }
    }
}
