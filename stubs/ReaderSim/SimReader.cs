// ReaderSim: a stand-in for the UHF RFID reader device, not the device itself. It listens on a loopback
// address (a setting) on port 8090 for commands and 8091 for GPIO, frames and checks CRC as SReaderAPI
// does, keeps the reader's state (module, version, serial number, radio settings, tags...) and answers
// every command from it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ReaderSim
{
    public partial class SimReader
    {
        public const int CommandPort = 8090;
        public const int GpioPort = 8091;

        // reply status codes besides 0x00 (success)
        public const int StatusParameter = 0xFF;    // a value out of range
        public const int StatusUnknown = 0xFE;      // a command this reader does not know

        public readonly string Address;
        public readonly int Module;
        public Action<string> Log;
        /// <summary>When set, every reply leaves with a broken CRC, as on a noisy line.</summary>
        public volatile bool Noise;

        readonly IPAddress address;
        readonly object sync = new object();
        readonly List<Stream> commandClients = new List<Stream>();
        readonly List<TcpListener> listeners = new List<TcpListener>();
        volatile bool running;

        byte[] version = { 2, 5, 0, 1 };
        uint serialNo = 0x20261213;
        int trType = 0x01;
        int maxFre = (2 << 6) | 49, minFre = 0;     // band in MaxFre's top two bits, channels below
        int power = 30, scanTime = 10, antMask = 0x01, checkAnt = 0;
        int[] antPower;
        int writePower = 0, tagLength = 0, buzzer = 1;
        // heartbeat time, retry times, profile, DRM and return loss: set with bit 7, read without it
        readonly Dictionary<int, int> registers = new Dictionary<int, int>
        {
            { 0x78, 10 }, { 0x7B, 3 }, { 0x7F, 1 }, { 0x90, 0 }, { 0x6E, 6 }
        };
        byte[] network;     // ip, mask, gateway; SetIP stores it for the next restart

        public SimReader(string address, int module)
        {
            Address = address;
            this.address = IPAddress.Parse(address);
            Module = module;
            antPower = new int[AntennaCount];
            for (int i = 0; i < antPower.Length; i++)
                antPower[i] = power;
            byte[] ip = this.address.GetAddressBytes();
            network = new byte[] { ip[0], ip[1], ip[2], ip[3], 255, 255, 255, 0, ip[0], ip[1], ip[2], 1 };
        }

        public int AntennaCount
        {
            get { return Module == 39 ? 16 : Module == 38 ? 8 : Module == 32 ? 4 : 1; }
        }

        public void Start()
        {
            running = true;
            Listen(CommandPort, commandClients, ServeCommands);
            Listen(GpioPort, gpioClients, ServeGpio);
            Background(ReadByItself);
            Background(KeepGpioAlive);
        }

        public void Stop()
        {
            running = false;
            foreach (var listener in listeners)
                listener.Stop();
            foreach (var clients in new[] { commandClients, gpioClients })
                lock (clients)
                    foreach (var client in clients)
                        client.Close();
        }

        void Listen(int port, List<Stream> clients, Action<Stream> serve)
        {
            var listener = new TcpListener(address, port);
            listener.Start();
            listeners.Add(listener);
            Background(() =>
            {
                while (running)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch (Exception) { return; }
                    client.NoDelay = true;
                    Stream stream = client.GetStream();
                    lock (clients) clients.Add(stream);
                    Background(() =>
                    {
                        try { serve(stream); }
                        catch (IOException) { }
                        catch (ObjectDisposedException) { }
                        finally
                        {
                            lock (clients) clients.Remove(stream);
                            client.Close();
                        }
                    });
                }
            });
        }

        static void Background(ThreadStart start)
        {
            var thread = new Thread(start);
            thread.IsBackground = true;
            thread.Start();
        }

        void ServeCommands(Stream stream)
        {
            while (true)
            {
                int len = stream.ReadByte();
                if (len < 0)
                    return;
                if (len == 0xFF)
                {
                    FirmwareChunk(stream);
                    continue;
                }
                byte[] frame = new byte[len + 1];
                frame[0] = (byte)len;
                ReadFully(stream, frame, 1, len);
                if (len < 4 || Crc(frame, frame.Length) != 0)
                {
                    Say("dropped a frame with a bad CRC");
                    continue;
                }
                byte[] data = new byte[len - 4];
                Array.Copy(frame, 3, data, 0, data.Length);
                lock (sync)
                {
                    Say("command 0x" + frame[2].ToString("X2") + " " + BitConverter.ToString(data));
                    try { Handle(stream, frame[2], data); }
                    catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentException)
                    {
                        Reply(stream, frame[2], StatusParameter);
                    }
                    lastCommand = DateTime.UtcNow;
                }
            }
        }

        void Handle(Stream s, int cmd, byte[] d)
        {
            switch (cmd)
            {
                case 0x21:
                    Reply(s, cmd, 0, version[0], version[1], Module, trType, maxFre, minFre, power,
                        scanTime, antMask & 0xFF, 0, 0, checkAnt);
                    break;
                case 0x4C:
                    Reply(s, cmd, 0, (int)(serialNo >> 24), (int)(serialNo >> 16), (int)(serialNo >> 8), (int)serialNo);
                    break;
                case 0xB4:
                    Reply(s, cmd, 0, version[0], version[1], version[2], version[3]);
                    break;
                case 0x2F:      // one power for every antenna, or one per antenna
                    if (d.Length != 1 && d.Length != antPower.Length || Array.Exists(d, p => p > 33))
                    {
                        Reply(s, cmd, StatusParameter);
                        break;
                    }
                    for (int i = 0; i < antPower.Length; i++)
                        antPower[i] = d.Length == 1 ? d[0] : d[i];
                    power = antPower[0];
                    Reply(s, cmd, 0);
                    break;
                case 0x94:
                    Reply(s, cmd, 0, antPower);
                    break;
                case 0x79:
                    writePower = d[0];
                    Reply(s, cmd, 0);
                    break;
                case 0x7A:
                    Reply(s, cmd, 0, writePower);
                    break;
                case 0x22:      // band in the top two bits of MaxFre, channel indexes below
                    if ((d[0] & 0x3F) >= Channels[d[0] >> 6] || d[1] > (d[0] & 0x3F))
                    {
                        Reply(s, cmd, StatusParameter);
                        break;
                    }
                    maxFre = d[0];
                    minFre = d[1];
                    Reply(s, cmd, 0);
                    break;
                case 0x25:
                    scanTime = d[0];
                    Reply(s, cmd, 0);
                    break;
                case 0x3F:      // module 32: mask; 38: 0, 0, mask 1-8; 39: 0, mask 9-16, mask 1-8
                    int mask = d.Length == 1 ? d[0] : (d[1] << 8) | d[2];
                    if (mask == 0 || mask >> AntennaCount != 0)
                    {
                        Reply(s, cmd, StatusParameter);
                        break;
                    }
                    antMask = mask;
                    Reply(s, cmd, 0);
                    break;
                case 0x66:
                    checkAnt = d[0];
                    Reply(s, cmd, 0);
                    break;
                case 0x78:
                case 0x7B:
                case 0x7F:
                case 0x90:
                case 0x6E:
                    if ((d[0] & 0x80) == 0)
                    {
                        Reply(s, cmd, 0, registers[cmd]);
                        break;
                    }
                    registers[cmd] = d[0] & 0x7F;
                    Reply(s, cmd, 0);
                    break;
                case 0x70:
                    tagLength = d[0];
                    Reply(s, cmd, 0);
                    break;
                case 0x40:
                    buzzer = d[0];
                    Reply(s, cmd, 0);
                    break;
                case 0xB1:      // no reply
                    if (d.Length == 12)
                        network = d;
                    break;
                case 0xB3:
                    var reply = new byte[13];
                    Array.Copy(network, 0, reply, 1, 12);
                    Send(s, Frame(cmd, 0, reply));
                    break;
                case 0x28:      // the host's heartbeat: no reply
                    break;
                case 0x02:
                case 0x03:
                case 0x04:
                case 0x05:
                case 0x06:
                case 0x07:
                case 0x0F:
                    Memory(s, cmd, d);
                    break;
                case 0x01:
                    Inventory(s, d);
                    break;
                case 0x93:      // stop: an inventory here ends by itself; no reply
                    break;
                case 0x19:
                    InventoryMix(s, d);
                    break;
                case 0x75:
                    SetRealTimeParam(d);
                    Reply(s, cmd, 0);
                    break;
                case 0x76:
                    readMode = d[0];
                    if (readMode == 1)
                        cache.Clear();
                    Reply(s, cmd, 0);
                    break;
                case 0x77:
                    Send(s, Frame(cmd, 0, RealTimeParam()));
                    break;
                case 0x71:
                    Reply(s, cmd, 0, tagLength);
                    break;
                case 0x74:
                    Reply(s, cmd, 0, cache.Count >> 8, cache.Count);
                    break;
                default:
                    Reply(s, cmd, StatusUnknown);
                    break;
            }
        }

        // channels of the bands EU, China, US and Korea
        static readonly int[] Channels = { 15, 20, 50, 33 };

        void Say(string message)
        {
            var log = Log;
            if (log != null)
                log(message);
        }

        static void ReadFully(Stream s, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int n = s.Read(buffer, offset, count);
                if (n <= 0)
                    throw new IOException("connection closed");
                offset += n;
                count -= n;
            }
        }

        void Reply(Stream s, int cmd, int status, params int[] data)
        {
            var bytes = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
                bytes[i] = (byte)data[i];
            Send(s, Frame(cmd, status, bytes));
        }

        void Send(Stream s, byte[] frame)
        {
            lock (s)
                s.Write(frame, 0, frame.Length);
        }

        /// <summary>[Len][Adr][Cmd][Status][Data...][CRC-LSB][CRC-MSB], Len counting the bytes after itself.</summary>
        byte[] Frame(int cmd, int status, byte[] data)
        {
            byte[] frame = new byte[data.Length + 6];
            frame[0] = (byte)(frame.Length - 1);
            frame[1] = 0x00;
            frame[2] = (byte)cmd;
            frame[3] = (byte)status;
            Array.Copy(data, 0, frame, 4, data.Length);
            int crc = Crc(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            if (Noise)
                frame[frame.Length - 1] ^= 0xFF;
            return frame;
        }

        /// <summary>CRC-16, preset 0xFFFF, reflected polynomial 0x8408; over a frame with its CRC it gives 0.</summary>
        static int Crc(byte[] bytes, int length)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= bytes[i];
                for (int j = 0; j < 8; j++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1;
            }
            return crc;
        }
    }
}
