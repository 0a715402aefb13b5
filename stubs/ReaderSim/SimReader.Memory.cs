// Part of ReaderSim, the stand-in for the reader device: reading, writing, locking, killing and erasing
// the memory of the tags in its field, as Gen2 tags behave.
using System;
using System.Linq;

namespace ReaderSim
{
    public partial class SimReader
    {
        public const int StatusNoTag = 0xFB;        // no tag answers
        public const int StatusAccess = 0xFD;       // a wrong password, or the memory is locked

        void Memory(System.IO.Stream s, int cmd, byte[] d)
        {
            var c = new Cursor(d, 0);
            int bank = 0, ptr = 0, len = 0, words = 0, lockBank = 0, action = 0;
            uint password = 0;
            byte[] data = null;
            SimTag t;
            switch (cmd)
            {
                case 0x02:
                    t = Addressed(c, () => { bank = c.U8(); ptr = c.U8(); len = c.U8(); password = c.U32(); });
                    data = t == null ? null : t.Read(bank, ptr, len);
                    if (t == null || !Opens(t, password))
                        Reply(s, cmd, t == null ? StatusNoTag : StatusAccess);
                    else if (data == null)
                        Reply(s, cmd, StatusParameter);
                    else
                        Send(s, Frame(cmd, 0, data));
                    return;
                case 0x03:
                    words = c.U8();
                    t = Addressed(c, () => { bank = c.U8(); ptr = c.U8(); data = c.Bytes(words * 2); password = c.U32(); });
                    Reply(s, cmd, Write(t, bank, ptr, data, password));
                    return;
                case 0x04:      // the EPC of the tag in the field, and the length in its PC
                    words = c.U8();
                    password = c.U32();
                    data = c.Bytes(words * 2);
                    t = InField(antMask, null).FirstOrDefault();
                    if (t == null)
                    {
                        Reply(s, cmd, StatusNoTag);
                        return;
                    }
                    byte[] pc = t.Read(1, 1, 1);
                    pc[0] = (byte)(words << 3 | pc[0] & 0x07);
                    Reply(s, cmd, Write(t, 1, 1, pc.Concat(data).ToArray(), password));
                    return;
                case 0x05:
                    t = Addressed(c, () => password = c.U32());
                    if (t != null && t.KillPassword != 0 && password == t.KillPassword)
                        t.Killed = true;
                    Reply(s, cmd, t == null ? StatusNoTag : t.Killed ? 0 : StatusAccess);
                    return;
                case 0x06:
                    t = Addressed(c, () => { lockBank = c.U8(); action = c.U8(); password = c.U32(); });
                    if (t == null || lockBank > 4 || action > 3)
                    {
                        Reply(s, cmd, t == null ? StatusNoTag : StatusParameter);
                        return;
                    }
                    int state = t.Locks[lockBank];
                    if (t.AccessPassword == 0 || password != t.AccessPassword || (state == 1 || state == 3) && state != action)
                    {
                        Reply(s, cmd, StatusAccess);
                        return;
                    }
                    t.Locks[lockBank] = action;
                    Reply(s, cmd, 0);
                    return;
                case 0x07:
                    t = Addressed(c, () => { bank = c.U8(); ptr = c.U8(); len = c.U8(); password = c.U32(); });
                    Reply(s, cmd, Write(t, bank, ptr, new byte[len * 2], password));
                    return;
                default:        // 0x0F: the tag in the field, its antenna by number
                    t = InField(antMask, null).FirstOrDefault();
                    if (t == null)
                    {
                        Reply(s, cmd, StatusNoTag);
                        return;
                    }
                    data = TagBody(t, t.Epc);
                    data[0] = (byte)t.Ant;
                    Send(s, Frame(cmd, 0, data));
                    return;
            }
        }

        /// <summary>
        /// The live tag addressed by its EPC (ENum words, then the EPC) at the start, or, after 0xFF, by the
        /// Select mask at the end; the command's own fields stand between.
        /// </summary>
        SimTag Addressed(Cursor c, Action fields)
        {
            int words = c.U8();
            byte[] epc = words == 0xFF ? null : c.Bytes(words * 2);
            fields();
            Predicate<SimTag> select = epc == null ? c.Select() : t => t.Epc.AsSpan().SequenceEqual(epc);
            return tags.Find(t => !t.Killed && select(t));
        }

        /// <summary>No password opens the tag as it is; a password opens it only if it is the access password.</summary>
        static bool Opens(SimTag t, uint password)
        {
            return password == 0 || password == t.AccessPassword;
        }

        /// <summary>Writes whole words; a locked word takes the access password, a word locked forever nothing.</summary>
        static int Write(SimTag t, int bank, int ptr, byte[] data, uint password)
        {
            if (t == null)
                return StatusNoTag;
            if (!Opens(t, password))
                return StatusAccess;
            if (bank > 3 || ptr * 2 + data.Length > t.Banks[bank].Length)
                return StatusParameter;
            for (int w = ptr; w < ptr + data.Length / 2; w++)
            {
                int state = t.Locks[bank == 0 ? (w < 2 ? 0 : 1) : bank + 1];
                if (state == 3 || state == 2 && password == 0)
                    return StatusAccess;
            }
            Array.Copy(data, 0, t.Banks[bank], ptr * 2, data.Length);
            return 0;
        }
    }
}
