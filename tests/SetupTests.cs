using System.Drawing;
using Cove.Setup;
using Xunit;

namespace Cove.Tests
{
    public class SetupTests
    {
        [Fact]
        public void SwitchesAreReadWithoutRegardToCase()
        {
            var quiet = new AutomaticSetup(new[] { "/s", "/CoveUpdate" });
            Assert.True(quiet.Quiet);
            Assert.True(quiet.Updating);
            var plain = new AutomaticSetup(new[] { "/DESKTOP=1", "S", "/COVEUPDATE=1" });
            Assert.False(plain.Quiet);
            Assert.False(plain.Updating);
        }

        [Fact]
        public void SetupFontsCreatesTheThreeFamiliesFromTheEmbeddedFonts()
        {
            using (var fonts = new SetupFonts())
            {
                foreach (string family in new[] { "Cove Text", "Cove Display", "Cove Control" })
                    using (Font font = fonts.Create(family, 13))
                    {
                        Assert.Equal(family, font.Name);
                        Assert.Equal(13, font.Size);
                    }
            }
        }
    }
}
