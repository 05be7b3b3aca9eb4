using System;
using Cove.Desktop;
using Xunit;

namespace Cove.Tests
{
    public class CoveLinksTests
    {
        [Fact]
        public void StartAddressKeepsOneInviteAndFallsBackToHome()
        {
            string invite = new Uri(CoveLinks.Home, "?invite=ab_C-9").AbsoluteUri;
            Assert.Equal(invite, CoveLinks.StartAddress(new[] { invite }).AbsoluteUri);
            foreach (string[] args in new[] {
                new string[0], new[] { invite, invite }, new[] { new Uri(CoveLinks.Home, "/app?invite=ab").AbsoluteUri },
                new[] { invite + "#x" }, new[] { invite + "&x=1" }, new[] { "https://example.com/?invite=ab" },
                new[] { new Uri(CoveLinks.Home, "?invite=" + new string('a', 65)).AbsoluteUri } })
                Assert.Equal(CoveLinks.Home, CoveLinks.StartAddress(args));
        }
    }
}
