using System;
using System.Threading;
using ReaderSim;
using SReaderAPI;

namespace SReaderAPI.Tests
{
    /// <summary>
    /// Starts the reader stand-in on a loopback address of its own (so tests run side by side) and
    /// connects a SerialReader to it over TCP, as a caller of the library does.
    /// </summary>
    public class ReaderFixture : IDisposable
    {
        static int lastHost = 10;

        public readonly SimReader Sim;
        public readonly SerialReader Reader;

        public ReaderFixture(int module = 32)
        {
            Sim = StartSim(module);
            Reader = new SerialReader(Sim.Address, new SerialTransportTCP(Sim.Address));
            Reader.Connect();
        }

        public static SimReader StartSim(int module = 32)
        {
            var sim = new SimReader("127.0.0." + Interlocked.Increment(ref lastHost), module);
            sim.Start();
            return sim;
        }

        public void Dispose()
        {
            Reader.ShutDown();
            Sim.Stop();
        }
    }
}
