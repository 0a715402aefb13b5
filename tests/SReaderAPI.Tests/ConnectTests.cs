/*
 * Checks that the API, connected over TCP to the simulated reader, reads back the simulator's
 * identity: module 32, version bytes 2, 5, 0, 1 and serial number 0x20261213 shown as hex digits.
 */
using Xunit;

namespace SReaderAPI.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void ConnectOverTcpReadsTheReadersIdentity()
        {
            using (var f = new ReaderFixture())
            {
                ReaderInfo info = f.Reader.GetReaderInfo();
                Assert.Equal(32, info.Type);
                Assert.Equal(2, info.VersionH);
                Assert.Equal(5, info.VersionL);
                Assert.Equal("2.5.0.1", f.Reader.getVersion());
                Assert.Equal("20261213", f.Reader.GetSerialNO());
            }
        }
    }
}
