using Chime.Utils;
using Xunit;

namespace Chime.Tests.Utils
{
    public class LicenseKeyTests
    {
        [Fact]
        public void AKeyThatCannotBeVerifiedIsRefused()
        {
            Assert.Null(LicenseKey.Parse("AAAA-BBBB-CCCC-DDDD"));
            Assert.Empty(LicenseKey.GetKeys("AAAA-BBBB-CCCC-DDDD"));
        }
    }
}
