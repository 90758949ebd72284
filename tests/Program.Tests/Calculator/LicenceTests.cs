using Calculator;
using Program.Tests.Common;
using Xunit;

namespace Program.Tests.CalculatorTests
{
    public class LicenceTests
    {
        [Fact]
        public void TankSizingIsRefusedWithoutALicence()
        {
            // Even inside a command's scope, no licence is active, so the inline check throws
            // before any sizing starts.
            Assert.Throws<LicenseException>(() => Host.BehindLicence(() => TankSizing.Design(new TankSizing.DesignInput())));
        }

        [Fact]
        public void TankSizingOutsideACommandScopeIsRefused()
        {
            Assert.Throws<LicenseException>(() => TankSizing.Design(new TankSizing.DesignInput()));
        }
    }
}
