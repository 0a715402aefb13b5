/*
 * Runs inventories of the TCP reader against the simulator's tags: antenna 1 holds Epc1 and Epc2,
 * and antenna 2 holds Epc3. The tests check plain inventory, Select masks, TID reads, mixed
 * inventory with embedded reads, real-time mode and its cache, and antenna numbering for modules
 * 32, 38 and 39. They also check the errors raised in real-time mode and on a bad CRC. Tags are
 * caught through the TagRead event by the Read helper.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using SReaderAPI.Gen2;
using Xunit;

namespace SReaderAPI.Tests
{
    public class InventoryTests
    {
        const string Epc1 = "E20000000000000000000001", Epc2 = "E20000000000000000000002", Epc3 = "300833B2DDD9014000000003";

        /// <summary>
        /// Subscribes only for the duration of the call, so tags are collected only if they are
        /// raised before the inventory returns; the handler is removed afterwards so later tests
        /// see no stray events.
        /// </summary>
        static List<TagData> Read(SReader reader, Action inventory)
        {
            var tags = new ConcurrentQueue<TagData>();
            EventHandler<TagReadDataEventArgs> handler = (s, e) => tags.Enqueue(e.TagData);
            reader.TagRead += handler;
            inventory();
            reader.TagRead -= handler;
            return tags.ToList();
        }

        static List<TagData> Inventory(SReader reader, int ant, Select filter = null)
        {
            // Only the antenna number and the optional filter vary between calls; every other
            // inventory setting stays fixed.
            return Read(reader, () => reader.Inventry(new InventryValue(true, 0, ant, 10, 4, 1), filter));
        }

        [Fact]
        public void InventoryRaisesEachTagAtTheAntenna()
        {
            using (var f = new ReaderFixture())
            {
                var tags = Inventory(f.Reader, 1);
                Assert.Equal(new[] { Epc1, Epc2 }, tags.Select(t => t.EpcString));
                Assert.All(tags, t => Assert.Equal(1, t.Ant));
                // RSSI values are reported in the same order as the EPCs.
                Assert.Equal(new[] { 62, 58 }, tags.Select(t => t.Rssi));
                Assert.Equal(Epc3, Assert.Single(Inventory(f.Reader, 2)).EpcString);

                // The EPC bank starts with 16 bits of CRC and 16 bits of PC, so the EPC begins at
                // bit 32. Adding 80 bits skips 10 of the EPC's 12 bytes, so the 16-bit mask 00 02
                // matches Epc2's last word, but not Epc1 (0001) or Epc3 (0003).
                var second = new Select(Bank.EPC, 32 + 80, 16, new byte[] { 0x00, 0x02 });
                Assert.Equal(Epc2, Assert.Single(Inventory(f.Reader, 1, second)).EpcString);

                // In this call the TIDs of the two antenna-1 tags are the values expected in
                // EpcString.
                var tids = Read(f.Reader, () => f.Reader.Inventry(new InventryValue(true, 0, 6, true, 0, 1, 10, 4, 1), null));
                Assert.Equal(new[] { "E2801160200000000000A001", "E2801160200000000000A002" }, tids.Select(t => t.EpcString));
                // After Inventry_stop, a later inventory must still return both tags.
                f.Reader.Inventry_stop();
                Assert.Equal(2, Inventory(f.Reader, 1).Count);
            }
        }

        [Fact]
        public void InventoryMixReadsEachTagsData()
        {
            using (var f = new ReaderFixture())
            {
                // Each tag's data is expected as 4 bytes (two words): 00010203 for Epc1 and
                // 04050607 for Epc2.
                var tags = Read(f.Reader, () => f.Reader.Inventry_mix(new EmbedTagOp(4, 1, Bank.USER, 0, 2, 0, true, 0, 1, 10), null));
                Assert.Equal(new[] { Epc1, Epc2 }, tags.Select(t => t.EpcString));
                Assert.Equal(new[] { "00010203", "04050607" }, tags.Select(t => t.DataString));
            }
        }

        [Fact]
        public void RealTimeModePushesTags()
        {
            using (var f = new ReaderFixture())
            {
                var r = f.Reader;
                var param = new RealTimeParam { Protocol = 0, ReadPauseTime = 2, FilterTime = 3, Q = 5, Session = 1 };
                r.SetRealTimeParam(param, new Select(Bank.EPC, 32, 16, new byte[] { 0xE2, 0x00 }));
                r.SetReadMode(1);
                RealTimeParam got = r.GetRealTimeParam();
                // ReadMode comes back as 1 because SetReadMode(1) was applied before the read; the
                // other five values must match what was set.
                Assert.Equal(new[] { 1, 0, 2, 3, 5, 1 }, new[] { got.ReadMode, got.Protocol, got.ReadPauseTime, got.FilterTime, got.Q, got.Session });
                Assert.True(got.IsFilter);
                // Bank 1 is EPC, and bit 32 is the EPC's first bit, so the mask E2 00 covers Epc1
                // and Epc2.
                Assert.Equal(new[] { 1, 32, 16 }, new[] { (int)got.Filter.bank, got.Filter.maskAdr, got.Filter.maskLen });
                // Only the first two bytes are compared: the 16 mask bits that were set.
                Assert.Equal(new byte[] { 0xE2, 0x00 }, got.Filter.maskData.Take(2));
                Assert.Equal(1, r.GetReadMode());

                var tags = new ConcurrentQueue<TagData>();
                r.TagRead += (s, e) => tags.Enqueue(e.TagData);
                r.RealTimeReadStart();
                // Polls for up to 5 seconds (50 rounds of 100 ms) for at least four pushed events.
                for (int i = 0; i < 50 && tags.Count < 4; i++)
                    Thread.Sleep(100);
                r.RealTimeReadStop();
                // Real-time mode pushes the same tag repeatedly, so duplicates are removed and the
                // EPCs sorted before comparing.
                Assert.Equal(new[] { Epc1, Epc2 }, tags.Select(t => t.EpcString).Distinct().OrderBy(e => e));

                // the reader is quiet for a while after a command: the stop still waits for the reading thread
                r.GetReadMode();
                r.RealTimeReadStart();
                r.RealTimeReadStop();
                // A start followed at once by a stop must leave no thread pushing: the count may
                // not grow over the next 600 ms.
                int seen = tags.Count;
                Thread.Sleep(600);
                Assert.Equal(seen, tags.Count);

                r.SetReadMode(0);
                Assert.Equal(0, r.GetReadMode());
                // Setting mode 0 does not clear the simulator's cache (only mode 1 clears it), so
                // the two tags read in real time remain counted.
                Assert.Equal(2, r.GetCacheTagNum());
                r.SetTagLength(1);
                Assert.Equal(1, r.GetCacheTagLength());

                r.RealTimeReadStart();
                // Reads the private reading thread by reflection, so the test can check that
                // ShutDown ends it within 3 seconds.
                var thread = (Thread)typeof(SerialReader).GetField("real_thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(r);
                r.ShutDown();
                Assert.True(thread.Join(3000));
            }
        }

        /// <summary>
        /// The simulator gives module 32 four antennas, module 38 eight and module 39 sixteen, each
        /// with its own antenna-mask layout. Antenna 2 must be reported as 2 in each case.
        /// </summary>
        [Theory]
        [InlineData(32)]
        [InlineData(38)]
        [InlineData(39)]
        public void AntennaNumberingPerModule(int module)
        {
            using (var f = new ReaderFixture(module))
            {
                // Antennas 1 and 2 give mask 0b11, within every module's antenna count.
                f.Reader.SetAntenna(new[] { 1, 2 });
                Assert.Equal(2, Assert.Single(Inventory(f.Reader, 2)).Ant);
                var mix = Read(f.Reader, () => f.Reader.Inventry_mix(new EmbedTagOp(4, 1, Bank.TID, 0, 2, 0, true, 0, 2, 10), null));
                Assert.Equal(2, Assert.Single(mix).Ant);
            }
        }

        [Fact]
        public void InventoryErrors_NoMatchRealTimeRefusalAndBadCrc()
        {
            using (var f = new ReaderFixture())
            {
                // The mask 0x99 at bit 32 matches no tag, since every EPC starts with E2 or 30, so
                // nothing is raised and no error occurs.
                Assert.Empty(Inventory(f.Reader, 1, new Select(Bank.EPC, 32, 8, new byte[] { 0x99 })));

                f.Reader.SetReadMode(1);
                // In real-time mode (1), inventory and SetRealTimeParam are both refused with an
                // exception.
                var e = Assert.Throws<ReaderCommException>(() => Inventory(f.Reader, 1));
                Assert.Equal("The current reader is in real-time mode, this command is not supported", e.Message);
                Assert.Throws<ReaderCommException>(() => f.Reader.SetRealTimeParam(new RealTimeParam(), null));
                f.Reader.SetReadMode(0);

                // With Noise set, the simulator flips the high CRC byte of each reply, so the API
                // must report a CRC failure.
                f.Sim.Noise = true;
                Assert.Equal("CRC check failed", Assert.Throws<ReaderCommException>(() => f.Reader.GetReaderInfo()).Message);
            }
        }
    }
}
