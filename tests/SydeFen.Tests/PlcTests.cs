extern alias standin;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelsecMcProtocolLibrary;
using PlcDeviceUserControl;
using standin::PlcStandIn;
using Xunit;

namespace SydeFen.Tests
{
    /// <summary>
    /// Shares MelsecPlcRuntime.Current with the other app tests, so these never run in parallel.
    /// </summary>
    [Collection("App")]
    public class PlcTests
    {
        [Theory]
        [InlineData(false, false, "Melsec_Q")]
        [InlineData(true, false, "Melsec_Q")]
        [InlineData(false, true, "Melsec_Q")]
        [InlineData(false, false, "melsec_iq_r")]
        [InlineData(true, true, "Melsec_IQ_R")]
        public async Task RuntimeReadsStandInWordAndBit(bool udp, bool ascii, string plcType)
        {
            using (var plc = new PlcStandInServer())
            {
                // Port 0 leaves the port choice to the system; plc.Port gives the one bound. M6 is
                // not seeded and must read 0.
                plc.Start(0, new[] { "D100=1234", "M5=1", "W1C0=7" });
                var rt = MelsecPlcRuntime.Current;
                var driver = await rt.ConnectAsync("127.0.0.1", plc.Port, udp, ascii, plcType, false, null, 0, 255, 2, registerAsGlobalTarget: true);
                try
                {
                    Assert.True(rt.IsConnected());
                    // Any type whose name contains "IQ", in any case, must give a Type4E driver;
                    // the others must not.
                    Assert.Equal(plcType.ToUpperInvariant().Contains("IQ"), driver is McProtocol.Type4E);
                    var values = await rt.ReadRawWordsAsync(new List<string> { "D100", "M5", "M6", "W1C0" });
                    Assert.Equal(new ushort[] { 1234, 1, 0, 7 }, values);
                }
                finally { await rt.DisconnectAsync(false); }
                Assert.False(rt.IsConnected());
            }
        }

        [Fact]
        public async Task ErrorEndCodeBecomesTagErrorAndReadFails()
        {
            using (var plc = new PlcStandInServer())
            {
                plc.Start(0, new[] { "D100=1" });
                var rt = MelsecPlcRuntime.Current;
                await rt.ConnectAsync("127.0.0.1", plc.Port, false, false, "Melsec_Q", false, null, 0, 255, 2, true);
                try
                {
                    var tags = new McProtocol().ReadMixed(new[] { "D100", "D70000" });
                    Assert.True(string.IsNullOrEmpty(tags[0].Error));
                    Assert.Contains("C056", tags[1].Error);
                    // One failing tag makes the whole batch read return null.
                    Assert.Null(await rt.ReadRawWordsAsync(new List<string> { "D100", "D70000" }));
                }
                finally { await rt.DisconnectAsync(false); }
            }
        }

        [Fact]
        public async Task ConnectToClosedPortOrShortAddressLeavesNoSession()
        {
            var rt = MelsecPlcRuntime.Current;
            // "127.1" would parse as 127.0.0.1; a device address needs all four parts.
            await Assert.ThrowsAsync<System.InvalidOperationException>(() => rt.ConnectAsync("127.1", 5000, false, false, "Melsec_Q", false, null, 0, 255, 1, true));
            // Nothing listens on a free port. Connect must not throw here, but no session may
            // remain.
            await rt.ConnectAsync("127.0.0.1", LibraryTests.FreePort(), false, false, "Melsec_Q", false, null, 0, 255, 1, true);
            Assert.False(rt.IsConnected());
            Assert.False(MelsecDriverSharedState.IsConnected);
            // Still disconnects, so shared driver state is reset for the next test.
            await rt.DisconnectAsync(false);
        }

        [Fact]
        public void DialogConnectReadsStandInAndRefusesNonDevices()
        {
            using (var plc = new PlcStandInServer())
            using (var other = new PlcStandInServer())
            {
                plc.Start(0, new[] { "D100=1234", "M5=1" });
                other.Start(0, new[] { "D100=42" });
                FormMainHost.OnUi(() =>
                {
                    using (var dlg = new SydeFen.FormPlcDialog())
                    {
                        var uc = dlg.PlcDriverControl;
                        // Connect, then Connect again to another PLC while still connected.
                        foreach (int port in new[] { plc.Port, other.Port })
                        {
                            LibraryTests.Field<System.Windows.Forms.NumericUpDown>(uc, "_port").Value = port;
                            var connect = (System.Threading.Tasks.Task)LibraryTests.Call(uc, "ConnectFromUiAsync");
                            while (!connect.IsCompleted) FormMainHost.Pump(50);
                            Assert.True(uc.IsConneted());
                            var values = MelsecPlcRuntime.Current.ReadRawWordsAsync(new List<string> { "D100", "M5" }).Result;
                            Assert.Equal(port == plc.Port ? new ushort[] { 1234, 1 } : new ushort[] { 42, 0 }, values);
                        }
                        MelsecPlcRuntime.Current.DisconnectAsync(false).Wait();

                        Assert.False(uc.IsAddressAllowedForCurrentPlc("hello"));
                        // LTN is refused until the project type is locked to iQ-R.
                        Assert.False(uc.IsAddressAllowedForCurrentPlc("LTN10"));
                        uc.SetProjectPlcTypeLock("Melsec_IQ_R", true);
                        Assert.True(uc.IsAddressAllowedForCurrentPlc("LTN10"));
                    }
                });
            }
        }

        [Fact]
        public void ConnectAndFailedConnectReachTheLog()
        {
            string log = null;
            using (var plc = new PlcStandInServer())
            {
                plc.Start(0, new[] { "D100=1" });
                FormMainHost.Run(f =>
                {
                    var uc = ((SydeFen.FormPlcDialog)FormMainHost.Call(f, "EnsurePlcDialogInstance")).PlcDriverControl;
                    // The free port comes first, so the log gets a failed connect, then a
                    // successful one.
                    foreach (int port in new[] { LibraryTests.FreePort(), plc.Port })
                    {
                        LibraryTests.Field<System.Windows.Forms.NumericUpDown>(uc, "_port").Value = port;
                        var connect = (Task)LibraryTests.Call(uc, "ConnectFromUiAsync");
                        while (!connect.IsCompleted) FormMainHost.Pump(50);
                    }
                    MelsecPlcRuntime.Current.DisconnectAsync(false).Wait();
                    log = LogLibrary.Klog.GetLog();
                });
                Assert.Contains("MC Protocol connect failed", log);
                Assert.Contains("Connect completed: 127.0.0.1:" + plc.Port, log);
            }
        }

        [Theory]
        [InlineData("W1C0", "W")]
        [InlineData("ZR10", "ZR")]
        [InlineData("M5", "M")]
        [InlineData("dx1f", "DX")]
        [InlineData("D1F", null)]
        [InlineData("hello", null)]
        [InlineData("", null)]
        public void GetDeviceTypeTakesLongestValidPrefix(string address, string expected)
        {
            Assert.Equal(expected, McProtocol.Utility.GetDeviceType(address));
        }
    }
}
