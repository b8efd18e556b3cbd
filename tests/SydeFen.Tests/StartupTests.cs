using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SydeFen.Tests
{
    /// <summary>
    /// Shares the app host with the other collection tests.
    /// </summary>
    [Collection("App")]
    public class StartupTests
    {
        [Fact]
        public void ProgramStartShowsSixTabsAndLicenceNotice()
        {
            string[] tabs = null;
            var notices = FormMainHost.Run(f => tabs = FormMainHost.Get<TabControl>(f, "tabConPLC").TabPages.Cast<TabPage>().Select(p => p.Text.Trim()).ToArray());
            Assert.Equal(new[] { "Online", "History", "NetTools", "Tools", "Option", "Log" }, tabs);
            Assert.Contains(notices, t => t.Contains("1 hour without a license"));
        }

        [Fact]
        public void SerialKeyIsRefusedAndLicenceStaysInactive()
        {
            Assert.False(LicenseManager.TryRegisterSerialKey("AAAA-BBBB-CCCC-DDDD", out string status));
            Assert.Contains("not valid", status);
            Assert.False(LicenseManager.HasActiveLicense());
            // An unlicensed start must block with a message naming the request code.
            Assert.True(LicenseManager.TryGetStartupLicenseBlockMessage(out string block));
            Assert.Contains(LicenseManager.GetRequestCode(), block);
        }
    }
}
