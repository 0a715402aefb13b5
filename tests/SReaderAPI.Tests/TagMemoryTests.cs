/*
 * Checks tag memory operations against the simulated reader's tags: reading, writing, locking,
 * erasing and killing. A tag is targeted either by its full EPC or by a Select filter, and each
 * test is built so that only one of the two is passed. After an operation, the result is checked
 * with ReadSingleTag or with the Inventory helper, which gathers EPCs from TagRead events. The
 * error test checks the argument messages and the 0xFD status returned for a wrong password.
 */
using System;
using System.Collections.Generic;
using SReaderAPI.Gen2;
using Xunit;

namespace SReaderAPI.Tests
{
    public class TagMemoryTests
    {
        /// <summary>
        /// The two EPCs differ only in their last byte, which is what Second matches on.
        /// </summary>
        static readonly byte[] Epc1 = Convert.FromHexString("E20000000000000000000001");
        static readonly byte[] Epc2 = Convert.FromHexString("E20000000000000000000002");
        // the last EPC word of the second tag: bits 32 + 80 on
        static readonly Select Second = new Select(Bank.EPC, 112, 16, new byte[] { 0x00, 0x02 });

        /// <summary>
        /// Inventry returns before the handler is removed, so the list holds every tag seen in that
        /// round on the given antenna.
        /// </summary>
        static List<string> Inventory(SReader reader, int ant)
        {
            var epcs = new List<string>();
            EventHandler<TagReadDataEventArgs> handler = (s, e) => epcs.Add(e.TagData.EpcString);
            reader.TagRead += handler;
            reader.Inventry(new InventryValue(true, 0, ant, 10, 4, 1), null);
            // Detaching the handler keeps later inventories from adding to a list that has already
            // been returned.
            reader.TagRead -= handler;
            return epcs;
        }

        [Fact]
        public void ReadSingleEpcAndReadByEpcAndBySelect()
        {
            using (var f = new ReaderFixture())
            {
                f.Reader.SetAntenna(new[] { 2 });
                // The tag on antenna 2 is not one of the two antenna-1 tags; its EPC, antenna
                // number and RSSI come back together.
                TagData tag = f.Reader.ReadSingleEPC();
                Assert.Equal("300833B2DDD9014000000003", tag.EpcString);
                Assert.Equal(2, tag.Ant);
                Assert.Equal(55, tag.Rssi);

                // Six TID words come back as twelve bytes.
                Assert.Equal(Convert.FromHexString("E2801160200000000000A001"),
                    f.Reader.ReadSingleTag(Epc1, new ReadData(Bank.TID, 0, 6, 0), null));
                // The read reaches the second tag with no EPC at all, through the Select on its
                // last EPC word.
                Assert.Equal(new byte[] { 0x06, 0x07 }, f.Reader.ReadSingleTag(null, new ReadData(Bank.USER, 1, 1, 0), Second));
            }
        }

        [Fact]
        public void WriteMemoryByEpcAndBySelectAndWriteEpc()
        {
            using (var f = new ReaderFixture())
            {
                var r = f.Reader;
                r.WriteMemory(Epc1, new WriteData(Bank.USER, 2, 2, new byte[] { 1, 2, 3, 4 }, 0), null);
                // Words 0 and 1 keep their earlier contents 00 01 02 03, so the write changed only
                // words 2 and 3.
                Assert.Equal(new byte[] { 0, 1, 2, 3, 1, 2, 3, 4 }, r.ReadSingleTag(Epc1, new ReadData(Bank.USER, 0, 4, 0), null));
                r.WriteMemory(null, new WriteData(Bank.USER, 0, 1, new byte[] { 0xAB, 0xCD }, 0), Second);
                // Reading back by Epc2 shows the Select-targeted write reached the second tag.
                Assert.Equal(new byte[] { 0xAB, 0xCD }, r.ReadSingleTag(Epc2, new ReadData(Bank.USER, 0, 1, 0), null));

                r.SetAntenna(new[] { 2 });
                // Four words need eight bytes; after the write, the tag on antenna 2 answers only
                // with the new EPC.
                r.WriteEPC(new WriteData(4, Convert.FromHexString("1234567890ABCDEF"), 0));
                Assert.Equal("1234567890ABCDEF", r.ReadSingleEPC().EpcString);
                Assert.Equal(new[] { "1234567890ABCDEF" }, Inventory(r, 2));
            }
        }

        [Fact]
        public void LockKillAndErase()
        {
            using (var f = new ReaderFixture())
            {
                var r = f.Reader;
                int access = 0x0A0B0C0D;
                // Words 2–3 of the Reserved bank hold the Gen2 access password, so this stores the
                // value of `access`.
                r.WriteMemory(Epc1, new WriteData(Bank.Reserved, 2, 2, new byte[] { 0x0A, 0x0B, 0x0C, 0x0D }, 0), null);
                r.LockTag(LockBank.UserMemory, 2, access, Epc1, null);
                var user = new WriteData(Bank.USER, 0, 1, new byte[] { 0x55, 0x66 }, 0);
                // After the lock, a write with access password 0 is refused with a reader status.
                Assert.Throws<ReaderCodeException>(() => r.WriteMemory(Epc1, user, null));
                r.WriteMemory(Epc1, new WriteData(Bank.USER, 0, 1, new byte[] { 0x55, 0x66 }, access), null);
                Assert.Equal(new byte[] { 0x55, 0x66 }, r.ReadSingleTag(Epc1, new ReadData(Bank.USER, 0, 1, 0), null));

                r.BlockErase(new BlockErase(Bank.USER, 0, 2, 0), Epc2, null);
                // Erasing two words leaves four zero bytes.
                Assert.Equal(new byte[4], r.ReadSingleTag(Epc2, new ReadData(Bank.USER, 0, 2, 0), null));

                // Killing tag 2 by Select with its kill password leaves only tag 1 in the next
                // inventory on antenna 1.
                r.KillTag(null, 0x22222222, Second);
                Assert.Equal(new[] { "E20000000000000000000001" }, Inventory(r, 1));
                r.KillTag(Epc1, 0x11111111, null);
                // Killing tag 1 as well leaves antenna 1 with no tags.
                Assert.Empty(Inventory(r, 1));
            }
        }

        [Fact]
        public void TagMemoryErrors_ArgumentsAndWrongPasswords()
        {
            using (var f = new ReaderFixture())
            {
                var r = f.Reader;
                const string noTarget = "epcData and filter cannot be null at the same time";
                // With both epcData and filter null, the call is rejected before any tag is
                // chosen.
                Assert.Equal(noTarget, Assert.Throws<ReaderCommException>(() => r.ReadSingleTag(null, new ReadData(Bank.EPC, 2, 6, 0), null)).Message);
                Assert.Equal(noTarget, Assert.Throws<ReaderCommException>(() => r.BlockErase(new BlockErase(Bank.USER, 0, 1, 0), null, null)).Message);
                Assert.Equal("Destroy password cannot be 0", Assert.Throws<ReaderCommException>(() => r.KillTag(Epc1, 0, null)).Message);
                Assert.Equal("Access password cannot be 0", Assert.Throws<ReaderCommException>(() => r.LockTag(LockBank.Epc, 2, 0, Epc1, null)).Message);
                const string mismatch = "The length does not match the actual data";
                // Two words need four bytes, but only two are given.
                Assert.Equal(mismatch, Assert.Throws<ReaderCommException>(() => r.WriteMemory(Epc1, new WriteData(Bank.USER, 0, 2, new byte[2], 0), null)).Message);
                // Six words need twelve bytes, but eight are given.
                Assert.Equal(mismatch, Assert.Throws<ReaderCommException>(() => r.WriteEPC(new WriteData(6, new byte[8], 0))).Message);

                // A wrong kill, access or read password produces reader status 0xFD.
                Assert.Contains("0xFD", Assert.Throws<ReaderCodeException>(() => r.KillTag(Epc1, 0x12345678, null)).Message);
                Assert.Contains("0xFD", Assert.Throws<ReaderCodeException>(() => r.LockTag(LockBank.Epc, 2, 0x12345678, Epc1, null)).Message);
                Assert.Contains("0xFD", Assert.Throws<ReaderCodeException>(() => r.ReadSingleTag(Epc1, new ReadData(Bank.USER, 0, 1, 0x12345678), null)).Message);
                // Both tags still answer afterwards, so the failed kill left them alive.
                Assert.Equal(2, Inventory(r, 1).Count);
            }
        }
    }
}
