// Part of ReaderSim, the stand-in for the reader device: one Gen2 tag in its field, with its memory.
using System;

namespace ReaderSim
{
    public class SimTag
    {
        public int Ant;
        public int Rssi;
        public bool Killed;
        /// <summary>Reserved (kill password, access password), EPC (CRC, PC, EPC), TID, USER.</summary>
        public readonly byte[][] Banks;
        /// <summary>Per lock bank (kill, access, EPC, TID, user): 0 unlocked, 1 unlocked forever, 2 locked, 3 locked forever.</summary>
        public readonly int[] Locks = new int[5];

        public SimTag(int ant, int rssi, string epc, string tid, string user, uint killPassword)
        {
            Ant = ant;
            Rssi = rssi;
            Banks = new[] { new byte[8], new byte[64], Convert.FromHexString(tid), new byte[64] };
            for (int i = 0; i < 4; i++)
                Banks[0][i] = (byte)(killPassword >> (24 - 8 * i));
            byte[] e = Convert.FromHexString(epc);
            Array.Copy(e, 0, Banks[1], 4, e.Length);
            Banks[1][2] = (byte)(e.Length / 2 << 3);
            byte[] u = Convert.FromHexString(user);
            Array.Copy(u, Banks[3], u.Length);
            Locks[3] = 3;   // a TID leaves the factory locked forever
        }

        /// <summary>The EPC, as long as the PC's length bits say.</summary>
        public byte[] Epc
        {
            get { return Read(1, 2, Banks[1][2] >> 3); }
        }

        public uint KillPassword
        {
            get { return Word32(0); }
        }

        public uint AccessPassword
        {
            get { return Word32(2); }
        }

        uint Word32(int word)
        {
            byte[] b = Read(0, word, 2);
            return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
        }

        /// <summary>The words asked, or null past the bank's end.</summary>
        public byte[] Read(int bank, int word, int words)
        {
            if (bank > 3 || (word + words) * 2 > Banks[bank].Length)
                return null;
            byte[] data = new byte[words * 2];
            Array.Copy(Banks[bank], word * 2, data, 0, data.Length);
            return data;
        }

        /// <summary>Whether the bits from bit address adr on match the mask's first len bits.</summary>
        public bool Matches(int bank, int adr, int len, byte[] mask)
        {
            if (bank < 1 || bank > 3 || adr + len > Banks[bank].Length * 8)
                return false;
            for (int i = 0; i < len; i++)
            {
                int bit = Banks[bank][(adr + i) / 8] >> (7 - (adr + i) % 8) & 1;
                if (bit != (mask[i / 8] >> (7 - i % 8) & 1))
                    return false;
            }
            return true;
        }
    }
}
