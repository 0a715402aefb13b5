// ReaderSim: a stand-in for the UHF RFID reader device (not the device itself). It speaks the reader's
// wire protocol on loopback so that SReaderAPI's own code can run here. See SimReader.cs.
using System;
using System.Threading;

namespace ReaderSim
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string address = "127.0.0.1";
            int module = 32;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--address")
                    address = args[i + 1];
                else if (args[i] == "--module")
                    module = Convert.ToInt32(args[i + 1]);
            }
            var reader = new SimReader(address, module);
            reader.Log = Console.WriteLine;
            reader.Start();
            Console.WriteLine("ReaderSim (reader stand-in), module " + module + ", on " + address
                + ":" + SimReader.CommandPort + " (commands) and :" + SimReader.GpioPort + " (GPIO). Ctrl+C stops.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
