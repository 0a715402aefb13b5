using System;
using SReaderAPI;
using SReaderAPI.Gen2;

namespace SReaderExample
{
    /// <summary>
    /// Connects to the reader at the address given, prints its information, runs one inventory on the
    /// reader's antennas and prints each tag.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: SReaderExample <reader address>");
                return;
            }
            SReader reader = new SerialReader(args[0], new SerialTransportTCP(args[0]));
            reader.Connect();
            ReaderInfo info = reader.GetReaderInfo();
            Console.WriteLine("module " + info.Type + ", version " + reader.getVersion() + ", serial " + reader.GetSerialNO()
                + ", power " + info.Power + ", antennas 0x" + info.Ant.ToString("X2"));
            reader.TagRead += (sender, e) =>
                Console.WriteLine("tag " + e.TagData.EpcString + " antenna " + e.TagData.Ant + " rssi " + e.TagData.Rssi);
            reader.Inventry(new InventryValue(4, 1), null);
            reader.ShutDown();
        }
    }
}
