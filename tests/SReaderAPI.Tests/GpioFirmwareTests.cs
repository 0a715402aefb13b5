/*
 * Exercises the TCP reader's GPIO and firmware calls against the simulator. Each GPO write is
 * expected to come back as a GpioStatus event while the GPI listener runs, and as no event once it
 * is stopped. A firmware file is expected to reach the simulator byte for byte. A serial reader is
 * expected to refuse GPIO outright. Events arrive on other threads, so they are gathered in a
 * concurrent queue and polled with WaitFor.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace SReaderAPI.Tests
{
    public class GpioFirmwareTests
    {
        /// <summary>
        /// Polls every 100 ms for at most 30 rounds (about 3 seconds) until count events have
        /// arrived. It then drains the queue, so the next wait sees only new events, and returns
        /// whatever arrived, even if fewer than count.
        /// </summary>
        static (int, int)[] WaitFor(ConcurrentQueue<(int, int)> pins, int count)
        {
            for (int i = 0; i < 30 && pins.Count < count; i++)
                Thread.Sleep(100);
            var got = pins.ToArray();
            pins.Clear();
            return got;
        }

        [Fact]
        public void GpoLevelsReachTheGpiListener()
        {
            using (var f = new ReaderFixture())
            {
                var r = f.Reader;
                var pins = new ConcurrentQueue<(int, int)>();
                int errors = 0;
                r.GpioStatus += (s, e) => pins.Enqueue((e.Gpio_Pin.Id, e.Gpio_Pin.High));
                r.ReadException += (s, e) => errors++;
                r.Gpi_Listeners_start();
                r.SetGPO(1, 1, 0);
                r.SetGPO(2, 0, 0);
                Assert.Equal(new[] { (1, 1), (2, 0) }, WaitFor(pins, 2));

                // Sleeps seven seconds before the next GPO, so the listener is checked to still
                // deliver events after a long idle stretch.
                Thread.Sleep(7000);
                r.SetGPO(3, 1, 0);
                Assert.Equal(new[] { (3, 1) }, WaitFor(pins, 1));

                r.Gpi_Listeners_stop();
                r.SetGPO(1, 0, 0);
                // Stopping the listener must silence events: the full 3 second wait should return
                // nothing.
                Assert.Empty(WaitFor(pins, 1));
                // The ReadException counter covers the whole sequence above, so stopping the
                // listener must not surface as an error either.
                Assert.Equal(0, errors);

                // Shutting down while the listener runs must not throw inside the using block.
                r.Gpi_Listeners_start();
                r.ShutDown();
            }
        }

        [Fact]
        public void FirmwareUpdateSendsTheWholeFile()
        {
            using (var f = new ReaderFixture())
            {
                string path = Path.GetTempFileName();
                // Each byte is i * 7 truncated to a byte, so values wrap: for example, i = 37
                // gives 259, which is stored as 3.
                byte[] image = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
                File.WriteAllBytes(path, image);
                f.Reader.FirmWare_Update(path);
                // The simulator collects frames whose length byte is 0xFF as firmware chunks, so
                // the whole 1000-byte file must arrive in order.
                Assert.Equal(image, f.Sim.Firmware);
                File.Delete(path);
                // Once the file is deleted, the same path must raise FileNotFoundException.
                Assert.Throws<FileNotFoundException>(() => f.Reader.FirmWare_Update(path));
            }
        }

        [Fact]
        public void GpioErrors_SerialRefusedAndStopThenStartAgain()
        {
            // The serial reader is expected to fail with the same RS232 message for both the GPO
            // write and the listener start.
            var serial = new SerialReader("/dev/null", new SerialTransportNative());
            Assert.Equal("RS232 does not support this function", Assert.Throws<ReaderCommException>(() => serial.SetGPO(1, 1, 0)).Message);
            Assert.Equal("RS232 does not support this function", Assert.Throws<ReaderCommException>(() => serial.Gpi_Listeners_start()).Message);

            using (var f = new ReaderFixture())
            {
                var pins = new ConcurrentQueue<(int, int)>();
                f.Reader.GpioStatus += (s, e) => pins.Enqueue((e.Gpio_Pin.Id, e.Gpio_Pin.High));
                f.Reader.Gpi_Listeners_start();
                // Stops and restarts the listener, to check that a restarted listener still
                // delivers the next GPO level.
                f.Reader.Gpi_Listeners_stop();
                f.Reader.Gpi_Listeners_start();
                f.Reader.SetGPO(2, 1, 0);
                Assert.Equal(new[] { (2, 1) }, WaitFor(pins, 1));
                f.Reader.Gpi_Listeners_stop();
            }
        }
    }
}
