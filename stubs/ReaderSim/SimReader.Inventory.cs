// Part of ReaderSim, the stand-in for the reader device: its tags, inventory (0x01), inventory with a
// data read (0x19) and real-time mode, in which it sends the tags it reads by itself (Cmd 0xEE).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace ReaderSim
{
    public partial class SimReader
    {
        public const int StatusAntenna = 0xF8;      // no such antenna

        readonly List<SimTag> tags = new List<SimTag>
        {
            new SimTag(1, 62, "E20000000000000000000001", "E2801160200000000000A001", "00010203", 0x11111111),
            new SimTag(1, 58, "E20000000000000000000002", "E2801160200000000000A002", "04050607", 0x22222222),
            new SimTag(2, 55, "300833B2DDD9014000000003", "E2801160200000000000A003", "08090A0B", 0x33333333),
        };

        int readMode = 0;
        // real-time parameters: protocol, read pause, filter time, Q, session, then the mask and the TID words
        int[] realTime = { 0, 0, 0, 4, 1 };
        int rtMaskBank = 0, rtMaskAdr = 0, rtMaskLen = 0, rtAdrTid = 0, rtLenTid = 0;
        byte[] rtMask = new byte[32];
        readonly HashSet<string> cache = new HashSet<string>();
        DateTime lastCommand;

        /// <summary>Replies: modules 32 and 38 send the antenna's bit, 39 its number less one.</summary>
        int AntOnWire(int ant)
        {
            return Module == 39 ? ant - 1 : Module == 32 || Module == 38 ? 1 << (ant - 1) : ant;
        }

        /// <summary>The live tags at the antennas of the mask that the Select matches.</summary>
        List<SimTag> InField(int antennas, Predicate<SimTag> select)
        {
            return tags.FindAll(t => !t.Killed && (antennas >> (t.Ant - 1) & 1) != 0 && (select == null || select(t)));
        }

        /// <summary>[target, 0x80 + antenna - 1, scan time] if sent, else the antennas set; -1 for no such antenna.</summary>
        int Antennas(Cursor c)
        {
            if (c.Left < 3)
                return antMask;
            c.U8();
            int ant = (c.U8() & 0x7F) + 1;
            c.U8();
            return ant > AntennaCount ? -1 : 1 << (ant - 1);
        }

        byte[] TagBody(SimTag t, params object[] parts)
        {
            var body = new List<byte> { (byte)AntOnWire(t.Ant), 1 };
            foreach (object part in parts)
            {
                if (part is byte[] bytes)
                {
                    body.Add((byte)bytes.Length);
                    body.AddRange(bytes);
                }
                else
                    body.Add((byte)(int)part);
            }
            body.Add((byte)t.Rssi);
            return body.ToArray();
        }

        void Inventory(Stream s, byte[] d)
        {
            var c = new Cursor(d, 2);
            int rest = d.Length - 2;
            Predicate<SimTag> select = null;
            if (!(rest == 0 || rest == 2 || rest == 3 || rest == 5 && d[5] >= 0x80))
                select = c.Select();
            int adrTid = 0, lenTid = 0;
            if (c.Left == 2 || c.Left == 5)
            {
                adrTid = c.U8();
                lenTid = c.U8();
            }
            int antennas = Antennas(c);
            if (antennas < 0)
            {
                Reply(s, 0x01, StatusAntenna);
                return;
            }
            var found = InField(antennas, select);
            if (Module == 16)   // one frame that carries every tag
            {
                var body = new List<byte> { 1, (byte)found.Count };
                foreach (var t in found)
                    body.AddRange(TagBody(t, t.Epc).AsSpan(2).ToArray());
                Send(s, Frame(0x01, 0x01, body.ToArray()));
                return;
            }
            foreach (var t in found)
            {
                byte[] id = lenTid > 0 ? t.Read(2, adrTid, lenTid) : t.Epc;
                if (id != null)
                    Send(s, Frame(0x01, 0x03, TagBody(t, id)));
            }
            Reply(s, 0x01, 0x01);
        }

        void InventoryMix(Stream s, byte[] d)
        {
            var c = new Cursor(d, 2);
            Predicate<SimTag> select = d.Length - 2 >= 12 ? c.Select() : null;
            int bank = c.U8(), adr = c.U16(), len = c.U8();
            uint password = c.U32();
            int antennas = Antennas(c);
            if (antennas < 0)
            {
                Reply(s, 0x19, StatusAntenna);
                return;
            }
            foreach (var t in InField(antennas, select))
            {
                byte[] data = t.Read(bank, adr, len);
                if (data == null || password != 0 && password != t.AccessPassword)
                    continue;
                Send(s, Frame(0x19, 0x03, TagBody(t, 0x00, t.Epc)));
                Send(s, Frame(0x19, 0x03, TagBody(t, 0x80, data)));
            }
            Reply(s, 0x19, 0x01);
        }

        void SetRealTimeParam(byte[] d)
        {
            var c = new Cursor(d, 0);
            for (int i = 0; i < realTime.Length; i++)
                realTime[i] = c.U8();
            rtMaskBank = rtMaskAdr = rtMaskLen = rtAdrTid = rtLenTid = 0;
            rtMask = new byte[32];
            if (c.Left >= 4)
            {
                rtMaskBank = c.U8();
                rtMaskAdr = c.U16();
                rtMaskLen = c.U8();
                byte[] mask = c.Bytes((rtMaskLen + 7) / 8);
                Array.Copy(mask, rtMask, mask.Length);
            }
            if (c.Left == 2)
            {
                rtAdrTid = c.U8();
                rtLenTid = c.U8();
            }
        }

        byte[] RealTimeParam()
        {
            var reply = new List<byte> { (byte)readMode };
            foreach (int v in realTime)
                reply.Add((byte)v);
            reply.AddRange(new[] { (byte)rtMaskBank, (byte)(rtMaskAdr >> 8), (byte)rtMaskAdr, (byte)rtMaskLen });
            reply.AddRange(rtMask);
            reply.Add((byte)rtAdrTid);
            reply.Add((byte)rtLenTid);
            return reply.ToArray();
        }

        /// <summary>
        /// In real-time mode the reader reads by itself and sends every tag it reads to each connection,
        /// or its heartbeat when it reads none. It does so between commands, never within 300 ms of one.
        /// </summary>
        void ReadByItself()
        {
            while (running)
            {
                Thread.Sleep(100);
                var frames = new List<byte[]>();
                lock (sync)
                {
                    if (readMode != 1 || DateTime.UtcNow - lastCommand < TimeSpan.FromMilliseconds(300))
                        continue;
                    foreach (var t in InField(antMask, t => rtMaskLen == 0 || t.Matches(rtMaskBank, rtMaskAdr, rtMaskLen, rtMask)))
                    {
                        byte[] id = rtLenTid > 0 ? t.Read(2, rtAdrTid, rtLenTid) : t.Epc;
                        if (id == null)
                            continue;
                        frames.Add(Frame(0xEE, 0x00, TagBody(t, id)));
                        cache.Add(Convert.ToHexString(t.Epc));
                    }
                    if (frames.Count == 0)
                        frames.Add(Frame(0xEE, 0x28, new byte[0]));
                }
                lock (commandClients)
                    foreach (var client in commandClients)
                        foreach (var frame in frames)
                        {
                            try { Send(client, frame); }
                            catch (IOException) { }
                        }
            }
        }
    }

    /// <summary>Reads a command's data in order.</summary>
    class Cursor
    {
        readonly byte[] d;
        int i;

        public Cursor(byte[] d, int i)
        {
            this.d = d;
            this.i = i;
        }

        public int Left
        {
            get { return d.Length - i; }
        }

        public int U8()
        {
            return d[i++];
        }

        public int U16()
        {
            return U8() << 8 | U8();
        }

        public uint U32()
        {
            return (uint)(U16() << 16 | U16());
        }

        public byte[] Bytes(int n)
        {
            byte[] b = new byte[n];
            Array.Copy(d, i, b, 0, n);
            i += n;
            return b;
        }

        /// <summary>maskBank, maskAdr (bits, u16), maskLen (bits), then the mask's bytes.</summary>
        public Predicate<SimTag> Select()
        {
            int bank = U8(), adr = U16(), len = U8();
            byte[] mask = Bytes((len + 7) / 8);
            return t => t.Matches(bank, adr, len, mask);
        }
    }
}
