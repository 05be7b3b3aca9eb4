using System;
using Cove.Desktop;
using Xunit;

namespace Cove.Tests
{
    public class CoveLinksTests
    {
        private static string At(string path) => new Uri(CoveLinks.Home, path).AbsoluteUri;

        [Fact]
        public void StartAddressKeepsOneInviteAndFallsBackToHome()
        {
            string invite = At("?invite=ab_C-9");
            Assert.Equal(invite, CoveLinks.StartAddress(new[] { invite }).AbsoluteUri);
            foreach (string[] args in new[] {
                new string[0], new[] { invite, invite }, new[] { At("/app?invite=ab") },
                new[] { invite + "#x" }, new[] { invite + "&x=1" }, new[] { "https://example.com/?invite=ab" },
                new[] { At("?invite=" + new string('a', 65)) } })
                Assert.Equal(CoveLinks.Home, CoveLinks.StartAddress(args));
        }

        [Fact]
        public void WorkspaceIsHomeTheAppOrAMessageRouteAndTheGuestCallOnlyWhenAsked()
        {
            foreach (string path in new[] { "/", "/app", "/app/", "/m/direct/1", "/m/channel/1234567890123456/" })
                Assert.True(CoveLinks.IsWorkspace(At(path)), path);
            foreach (string path in new[] { "/m/channel/", "/m/channel/12345678901234567", "/m/group/1", "/m/direct/1//", "/settings", "/guest-call" })
                Assert.False(CoveLinks.IsWorkspace(At(path)), path);
            Assert.True(CoveLinks.IsWorkspace(At("/guest-call/"), true));
            Assert.False(CoveLinks.IsWorkspace("https://example.com/app", true));
        }

        [Fact]
        public void CoveIsOnlyHomesSchemeHostAndPortWithoutUserInfo()
        {
            Uri home = CoveLinks.Home;
            Assert.True(CoveLinks.IsCove(new Uri(At("/any/path?q=1#f"))));
            Assert.False(CoveLinks.IsCove(new Uri("https://user@" + home.Authority + "/")));
            Assert.False(CoveLinks.IsCove(new Uri("https://" + home.Host + ":" + (home.Port + 1) + "/")));
            Assert.False(CoveLinks.IsCove(new Uri("http://" + home.Authority + "/")));
            Assert.False(CoveLinks.IsCove(new Uri("https://example.com:" + home.Port + "/")));
            Assert.False(CoveLinks.TryCove("/app", out _));
        }

        [Fact]
        public void PublicWebLinksAreHttpOrHttpsWithAHostAndNoUserInfo()
        {
            Assert.True(CoveLinks.IsPublicWebLink(new Uri("https://example.com/a")));
            Assert.True(CoveLinks.IsPublicWebLink(new Uri("http://example.com/")));
            Assert.False(CoveLinks.IsPublicWebLink(new Uri("https://user:pass@example.com/")));
            Assert.False(CoveLinks.IsPublicWebLink(new Uri("ftp://example.com/")));
            Assert.False(CoveLinks.IsPublicWebLink(new Uri("file:///etc/passwd")));
            Assert.False(CoveLinks.IsPublicWebLink(null));
        }
    }
}
