/*
 * Checks reader settings end to end against the simulated reader: each test writes a setting
 * through SerialReader and then reads it back. Most tests take a fresh ReaderFixture, which starts
 * its own simulator on its own loopback address and connects over TCP, and dispose it with
 * `using`. The serial test instead starts only the simulator and bridges a pseudo-terminal to its
 * command port, so the native serial transport is exercised. The error test checks which setters
 * raise ReaderCommException and which raise ReaderCodeException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace SReaderAPI.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ConnectOverASerialPortAtTheRateSet()
        {
            var sim = ReaderFixture.StartSim();
            // The link name includes the simulator's address, so serial tests running side by side
            // do not share a path.
            string pty = Path.Combine(Path.GetTempPath(), "sreader-pty-" + sim.Address);
            // Removing a stale link from an earlier run keeps the wait loop below from finding the
            // file before socat has made it.
            File.Delete(pty);
            var socat = Process.Start("socat", "pty,raw,echo=0,link=" + pty + " tcp:" + sim.Address + ":" + ReaderSim.SimReader.CommandPort);
            try
            {
                // Waits at most 50 × 100 ms, about five seconds, for socat to create the link; if
                // it never appears, Connect below fails.
                for (int i = 0; i < 50 && !File.Exists(pty); i++)
                    Thread.Sleep(100);
                var port = new SerialTransportNative();
                var reader = new SerialReader(pty, port);
                // The rate is set before Connect, and the assertion then reads it back from the
                // transport itself.
                reader.SetRate(57600);
                reader.Connect();
                Assert.Equal(57600, port.BaudRate);
                Assert.Equal(32, reader.GetReaderInfo().Type);
                Assert.Equal("2.5.0.1", reader.getVersion());
                reader.ShutDown();
            }
            finally
            {
                // Killing socat in finally closes the pseudo-terminal bridge even when an
                // assertion fails, and the simulator is stopped after it.
                socat.Kill();
                sim.Stop();
            }
        }

        [Fact]
        public void RadioSettingsReadBack()
        {
            using (var f = new ReaderFixture())
            {
                var r = f.Reader;
                r.SetReaderPower(25);
                Assert.Equal(25, r.GetReaderInfo().Power);
                // One global power value shows up on every port; a default module 32 reports four
                // ports.
                Assert.Equal(new[] { 25, 25, 25, 25 }, r.GetPortReadPower());
                r.SetPortReadPower(new[] { 20, 21, 22, 23 });
                Assert.Equal(new[] { 20, 21, 22, 23 }, r.GetPortReadPower());
                r.SetWritePower(1, 18);
                // Enabling write power with flag 1 sets the high bit over the value: 0x80 | 18 =
                // 146.
                Assert.Equal(0x80 | 18, r.GetWritePower());
                r.SetWritePower(0, 18);
                // With the flag at 0 the whole value reads 0, not just 18 with the high bit
                // cleared.
                Assert.Equal(0, r.GetWritePower());
                r.SetRegion(Region.EU);
                r.SetScanTime(20);
                r.SetAntenna(new[] { 2, 4 });
                r.SetCheckAnt(1);
                ReaderInfo info = r.GetReaderInfo();
                Assert.Equal(14, info.MaxFre);
                Assert.Equal(0, info.MinFre);
                Assert.Equal(20, info.Scntm);
                // Antennas 2 and 4 map to bits 1 and 3, so the mask is 0x02 + 0x08 = 0x0A.
                Assert.Equal(0x0A, info.Ant);
                Assert.Equal(1, info.CheckAnt);
                r.SetRegion(Region.Korea);
                // The expected value puts 3 in the top two bits and 32 in the low six bits: 192 |
                // 32 = 224.
                Assert.Equal((3 << 6) | 32, r.GetReaderInfo().MaxFre);
            }
        }

        /// <summary>
        /// Antenna 1 gives bit 0 and antenna 8 gives bit 7, so the mask is 0x81 on both modules.
        /// </summary>
        [Theory]
        [InlineData(38, new[] { 1, 8 }, 0x81)]
        [InlineData(39, new[] { 1, 8 }, 0x81)]
        public void AntennaMaskPerModule(int module, int[] ants, int mask)
        {
            using (var f = new ReaderFixture(module))
            {
                f.Reader.SetAntenna(ants);
                Assert.Equal(mask, f.Reader.GetReaderInfo().Ant);
                // Module 38 reports eight per-port powers and module 39 reports sixteen.
                Assert.Equal(module == 38 ? 8 : 16, f.Reader.GetPortReadPower().Length);
            }
        }

        [Fact]
        public void OperatingSettingsReadBack()
        {
            using (var f = new ReaderFixture())
            {
                var r = f.Reader;
                // Each setting is written at both ends of its accepted range and read back at
                // once.
                foreach (int v in new[] { 5, 30 })
                {
                    r.SetHeartBeatTime(v);
                    Assert.Equal(v, r.GetHeartBeatTime());
                }
                foreach (int v in new[] { 0, 7 })
                {
                    r.SetRetryTimes(v);
                    Assert.Equal(v, r.GetRetryTimes());
                }
                r.SetDRM(true);
                Assert.Equal(1, r.GetDRM());
                r.SetDRM(false);
                Assert.Equal(0, r.GetDRM());
                foreach (int v in new[] { 3, 20 })
                {
                    r.SetReturnLoss(v);
                    Assert.Equal(v, r.GetReturnLoss());
                }
                r.SetProfile(2);
                r.SetTagLength(1);
                r.SetBuzzer(0);
                // DRM is still 0 after the heartbeat, which shows the heartbeat and the other
                // setters did not change it.
                r.ReaderHeart();
                Assert.Equal(0, r.GetDRM());
            }
        }

        [Fact]
        public void SetIpThenGetIp()
        {
            using (var f = new ReaderFixture())
            {
                var ip = new Ip_Info { Ip1 = 192, Ip2 = 168, Ip3 = 10, Ip4 = 20, Mask1 = 255, Mask2 = 255, Mask3 = 0, Mask4 = 0,
                    Gate1 = 192, Gate2 = 168, Gate3 = 10, Gate4 = 254 };
                f.Reader.SetIP(ip);
                Ip_Info got = f.Reader.GetIp();
                // All twelve bytes are compared in one array, so a field that is swapped or
                // shifted fails the test.
                Assert.Equal(new[] { 192, 168, 10, 20, 255, 255, 0, 0, 192, 168, 10, 254 },
                    new[] { got.Ip1, got.Ip2, got.Ip3, got.Ip4, got.Mask1, got.Mask2, got.Mask3, got.Mask4,
                        got.Gate1, got.Gate2, got.Gate3, got.Gate4 });
            }
        }

        [Fact]
        public void SettingErrors_RangeModuleAndReaderStatus()
        {
            using (var f = new ReaderFixture())
            {
                // Retries, profile, return loss and tag length outside their ranges all raise
                // ReaderCommException.
                Assert.Equal("Number of retries is out of range:0~7",
                    Assert.Throws<ReaderCommException>(() => f.Reader.SetRetryTimes(8)).Message);
                Assert.Throws<ReaderCommException>(() => f.Reader.SetProfile(4));
                Assert.Throws<ReaderCommException>(() => f.Reader.SetReturnLoss(21));
                Assert.Throws<ReaderCommException>(() => f.Reader.SetTagLength(2));
                // Power 40 is instead rejected with a ReaderCodeException whose message carries
                // the status 0xFF, and the power stays at the fixture's starting value of 30.
                var e = Assert.Throws<ReaderCodeException>(() => f.Reader.SetReaderPower(40));
                Assert.Contains("0xFF", e.Message);
                Assert.Equal(30, f.Reader.GetReaderInfo().Power);
            }
            // Modules 16 and 33 refuse to set the antenna mask and report that the feature is not
            // supported.
            foreach (int module in new[] { 16, 33 })
                using (var f = new ReaderFixture(module))
                    Assert.Equal("Does not support this feature",
                        Assert.Throws<ReaderCommException>(() => f.Reader.SetAntenna(new[] { 1 })).Message);
        }
    }
}
