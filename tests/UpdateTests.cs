using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Cove.Desktop;
using Xunit;

// The shared publisher key and the registry that the Steam tests change are used one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cove.Tests
{
    public class WindowsReleaseTests
    {
        internal static readonly RSA Publisher = new RSACryptoServiceProvider(2048);

        internal static string Manifest(string version, long size, string sha256, RSA key = null,
            string platform = "windows-x64", string file = "Cove-Setup-x64.exe", string extra = "")
        {
            byte[] message = Encoding.ASCII.GetBytes("Cove Windows x64 update v1\n" + version + "\n" + size + "\n" + sha256 + "\n" + file + "\n");
            string signature = Convert.ToBase64String((key ?? Publisher).SignData(message, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            return "{\"schema\":1,\"platform\":\"" + platform + "\",\"file\":\"" + file + "\",\"version\":\"" + version +
                "\",\"sha256\":\"" + sha256 + "\",\"size\":" + size + ",\"signature\":\"" + signature + "\"" + extra + "}";
        }

        internal static string Sha256(byte[] bytes)
        {
            using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        [Fact]
        public void ASignedManifestGivesVersionSizeAndHash()
        {
            string digest = new string('a', 64);
            WindowsRelease release = WindowsRelease.Authenticate(Manifest("1.2.3.4", 4096, digest), Publisher);
            Assert.Equal(new Version(1, 2, 3, 4), release.Version);
            Assert.Equal(4096, release.Size);
            Assert.Equal(digest, release.Sha256);
        }

        [Fact]
        public void AnyChangeOrWrongFieldIsRefused()
        {
            string digest = new string('b', 64);
            string good = Manifest("1.2.3.4", 4096, digest);
            using (RSA other = new RSACryptoServiceProvider(2048))
            {
                foreach (string json in new[] {
                    good.Replace("\"size\":4096", "\"size\":4097"),
                    good.Replace("1.2.3.4", "1.2.3.5"),
                    Manifest("1.2.3.4", 4096, digest, other),
                    Manifest("1.2.3.4", 4096, digest, extra: ",\"note\":1"),
                    good.Replace(",\"schema\":1", "").Replace("{\"schema\":1,", "{"),
                    Manifest("1.2.3.4", 4096, digest, platform: "windows-arm64"),
                    Manifest("1.2.3.4", 4096, digest, file: "Other.exe"),
                    Manifest("1.2.3", 4096, digest),
                    Manifest("1.2.3.04", 4096, digest),
                    Manifest("1.2.3.4", 4096, new string('B', 64)),
                    Manifest("1.2.3.4", 0, digest),
                    Manifest("1.2.3.4", 134217729, digest) })
                    Assert.Throws<InvalidDataException>(() => WindowsRelease.Authenticate(json, Publisher));
            }
        }

        [Fact]
        public void MatchesChecksLengthAndHash()
        {
            byte[] body = Encoding.ASCII.GetBytes("installer");
            WindowsRelease release = WindowsRelease.Authenticate(Manifest("1.0.0.0", body.Length, Sha256(body)), Publisher);
            Assert.True(release.Matches(new MemoryStream(body)));
            Assert.False(release.Matches(new MemoryStream(Encoding.ASCII.GetBytes("Installer"))));
            Assert.False(release.Matches(new MemoryStream(Encoding.ASCII.GetBytes("installer!"))));
        }

        [Fact]
        public void TheEmbeddedPublisherKeyIsAnRsaPublicKey()
        {
            using (var reader = new StreamReader(typeof(WindowsRelease).Assembly.GetManifestResourceStream("Cove.UpdatePublisher.xml")))
            using (var key = new RSACryptoServiceProvider())
            {
                key.FromXmlString(reader.ReadToEnd());
                Assert.True(key.PublicOnly);
                Assert.True(key.KeySize >= 2048);
            }
        }
    }

    public class UpdateFeedTests : IDisposable
    {
        private readonly string cache = Path.Combine(Path.GetTempPath(), "cove-updates-" + Guid.NewGuid().ToString("N"));
        private static readonly byte[] Installer = Enumerable.Range(0, 200000).Select(i => (byte)(i * 7)).ToArray();

        public void Dispose() { if (Directory.Exists(cache)) Directory.Delete(cache, true); }

        private sealed class Server : HttpMessageHandler
        {
            internal Func<HttpResponseMessage> Answer;
            internal readonly List<Uri> Asked = new List<Uri>();
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                Asked.Add(request.RequestUri);
                HttpResponseMessage response = Answer();
                response.RequestMessage = request;
                return Task.FromResult(response);
            }
        }

        private sealed class Percentages : IProgress<int>
        {
            internal readonly List<int> Seen = new List<int>();
            public void Report(int value) { Seen.Add(value); }
        }

        private static HttpResponseMessage Body(byte[] bytes, long? length = null)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) };
            response.Content.Headers.ContentLength = length ?? bytes.Length;
            return response;
        }

        private static WindowsRelease Release(long size, string sha256) =>
            WindowsRelease.Authenticate(WindowsReleaseTests.Manifest("2.0.0.0", size, sha256), WindowsReleaseTests.Publisher);

        private string[] Files() => Directory.Exists(cache) ? Directory.GetFiles(cache).Select(Path.GetFileName).ToArray() : new string[0];

        [Fact]
        public async Task DownloadSavesTheVerifiedInstallerReportsProgressAndReusesIt()
        {
            var server = new Server { Answer = () => Body(Installer) };
            WindowsRelease release = Release(Installer.Length, WindowsReleaseTests.Sha256(Installer));
            var progress = new Percentages();
            using (var feed = new UpdateFeed(server, cache))
            {
                string file = await feed.Download(release, progress, CancellationToken.None);
                Assert.Equal(Path.Combine(cache, "2.0.0.0-" + release.Sha256 + ".exe"), file);
                Assert.Equal(Installer, File.ReadAllBytes(file));
                Assert.Equal(new Uri(CoveLinks.Home, "/downloads/Cove-Setup-x64.exe"), server.Asked.Single());
                Assert.Equal(100, progress.Seen.Last());
                Assert.Equal(progress.Seen.OrderBy(p => p).Distinct(), progress.Seen);
                Assert.Equal(file, await feed.Download(release, null, CancellationToken.None));
                Assert.Single(server.Asked);
                Assert.Equal(new[] { Path.GetFileName(file) }, Files());
            }
        }

        [Fact]
        public async Task DownloadRefusesWrongSizesAndHashesAndLeavesNoPart()
        {
            byte[] longer = Installer.Concat(new byte[] { 1 }).ToArray();
            byte[] changed = (byte[])Installer.Clone();
            changed[10] ^= 1;
            WindowsRelease release = Release(Installer.Length, WindowsReleaseTests.Sha256(Installer));
            const string sizeChanged = "The download size changed.";
            foreach (var (answer, message) in new (Func<HttpResponseMessage>, string)[] {
                (() => Body(Installer, Installer.Length + 1), sizeChanged),
                (() => { var r = Body(longer); r.Content.Headers.ContentLength = null; return r; }, sizeChanged),
                (() => Body(changed), "The downloaded installer could not be verified.") })
            {
                var server = new Server { Answer = answer };
                using (var feed = new UpdateFeed(server, cache))
                    Assert.Equal(message, (await Assert.ThrowsAsync<InvalidDataException>(() => feed.Download(release, null, CancellationToken.None))).Message);
                Assert.Empty(Files());
            }
        }

        [Fact]
        public async Task AnswersOtherThan200AndOversizedManifestsAreRefused()
        {
            var missing = new Server { Answer = () => new HttpResponseMessage(HttpStatusCode.Found) { Content = new ByteArrayContent(new byte[0]) } };
            using (var feed = new UpdateFeed(missing, cache))
            {
                await Assert.ThrowsAsync<HttpRequestException>(() => feed.Latest(CancellationToken.None));
                await Assert.ThrowsAsync<HttpRequestException>(() =>
                    feed.Download(Release(Installer.Length, WindowsReleaseTests.Sha256(Installer)), null, CancellationToken.None));
            }
            var large = new Server { Answer = () => Body(Encoding.ASCII.GetBytes("{\"x\":\"" + new string('a', 8200) + "\"}")) };
            using (var feed = new UpdateFeed(large, cache))
                await Assert.ThrowsAsync<InvalidDataException>(() => feed.Latest(CancellationToken.None));
            Assert.Equal(new Uri(CoveLinks.Home, "/downloads/Cove-update.json"), large.Asked.Single());
        }

        [Fact]
        public void CleanupDeletesOnlyItsOwnOldFiles()
        {
            Directory.CreateDirectory(cache);
            string digest = new string('c', 64), part = Guid.NewGuid().ToString("N") + ".part";
            var names = new[] { "1.0.0.0-" + digest + ".exe", part, "notes.txt", "1.0.0-" + digest + ".exe", "1.0.0.1-" + digest + ".exe" };
            foreach (string name in names)
            {
                string path = Path.Combine(cache, name);
                File.WriteAllText(path, "x");
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(name.StartsWith("1.0.0.1") ? -1 : -3));
            }
            using (var feed = new UpdateFeed(new Server(), cache)) feed.Cleanup();
            Assert.Equal(new[] { "1.0.0-" + digest + ".exe", "1.0.0.1-" + digest + ".exe", "notes.txt" }, Files().OrderBy(n => n, StringComparer.Ordinal));
        }
    }
}
