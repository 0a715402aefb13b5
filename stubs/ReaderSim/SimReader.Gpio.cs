// Part of ReaderSim, the stand-in for the reader device: its GPIO port (8091), whose outputs are wired
// back to its inputs, and the firmware image that it takes in chunks on the command port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace ReaderSim
{
    public partial class SimReader
    {
        readonly List<Stream> gpioClients = new List<Stream>();
        readonly MemoryStream firmware = new MemoryStream();

        /// <summary>The firmware image received so far.</summary>
        public byte[] Firmware
        {
            get { lock (sync) return firmware.ToArray(); }
        }

        /// <summary>A raw chunk after its 0xFF: n, 0x0D, n bytes; each is answered with Cmd 0x0D, Status 0x00.</summary>
        void FirmwareChunk(Stream s)
        {
            byte[] head = new byte[2];
            ReadFully(s, head, 0, 2);
            byte[] chunk = new byte[head[0]];
            ReadFully(s, chunk, 0, chunk.Length);
            lock (sync)
            {
                firmware.Write(chunk, 0, chunk.Length);
                Say("firmware: " + firmware.Length + " bytes");
                Reply(s, 0x0D, 0);
            }
        }

        /// <summary>
        /// SetGPO sends a frame: Len, 0xFF, 0xB2, pin, level, time, 0, 0, CRC; a bad CRC drops it. The output
        /// drives the input of the same pin, whose level goes to every GPIO connection as a 7-byte frame, pin
        /// at [3], level at [4].
        /// </summary>
        void ServeGpio(Stream stream)
        {
            while (true)
            {
                int len = stream.ReadByte();
                if (len < 0)
                    return;
                byte[] command = new byte[len + 1];
                command[0] = (byte)len;
                ReadFully(stream, command, 1, len);
                if (len < 6 || Crc(command, command.Length) != 0 || command[2] != 0xB2)
                {
                    Say("dropped a GPIO frame");
                    continue;
                }
                Say("GPO " + command[3] + " level " + command[4]);
                ToGpioClients(Frame(0xB2, command[3], new[] { command[4] }));
            }
        }

        /// <summary>Pin 0 frames every 2 s keep idle GPIO connections open.</summary>
        void KeepGpioAlive()
        {
            while (running)
            {
                Thread.Sleep(2000);
                ToGpioClients(Frame(0xB2, 0, new byte[1]));
            }
        }

        void ToGpioClients(byte[] frame)
        {
            lock (gpioClients)
                foreach (var client in gpioClients)
                {
                    try { Send(client, frame); }
                    catch (IOException) { }
                    catch (ObjectDisposedException) { }
                }
        }
    }
}
