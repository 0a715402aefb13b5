/*
 * Byte transport beneath the reader, with a TCP and a serial implementation behind one abstract
 * API. open() creates the TcpClient and stream or the SerialPort, so timeouts, Flush, SendBytes
 * and ReceiveBytes work only after it. Shutdown closes the connection and nulls the client or
 * port. The TCP version uses the host given to its constructor and TcpPort; the serial version
 * uses PortName and BaudRate.
 */
using System.IO.Ports;
using System.Net.Sockets;

namespace SReaderAPI {
    /// <summary>
    /// 传输层：网口或串口上的字节收发
    /// </summary>
    public abstract class SerialTransport {
        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public int TcpPort { get; set; }
        public abstract int ReadTimeout { get; set; }
        public abstract int WriteTimeout { get; set; }
        public abstract bool IsOpen { get; }
        public abstract void open();
        /// <summary>
        /// 丢弃尚未读取的输入
        /// </summary>
        public abstract void Flush();
        public abstract void Shutdown();
        public abstract void SendBytes(int length, byte[] message, int offset);
        /// <summary>
        /// 读取最多 length 个字节，返回本次实际读到的字节数
        /// </summary>
        public abstract int ReceiveBytes(int length, byte[] messageSpace, int offset);
    }

    /// <summary>
    /// 网口传输：连接读写器地址的 TcpPort 端口，读超时以 IOException 抛出
    /// </summary>
    public class SerialTransportTCP : SerialTransport {
        private readonly string host;
        private TcpClient client = null;
        private NetworkStream stream = null;

        public SerialTransportTCP(string uri)
        {
            host = uri;
        }

        public override int ReadTimeout
        {
            // client is null until open() and again after Shutdown, so reading or setting the
            // timeouts at those times throws NullReferenceException.
            get { return client.ReceiveTimeout; }
            set { client.ReceiveTimeout = value; }
        }

        public override int WriteTimeout
        {
            get { return client.SendTimeout; }
            set { client.SendTimeout = value; }
        }

        public override bool IsOpen
        {
            // TcpClient.Connected reports the state at the last I/O operation, so a dropped peer
            // may still show as open until a read or write fails.
            get { return client != null && client.Connected; }
        }

        public override void open()
        {
            client = new TcpClient();
            // TcpPort must be set before open(); otherwise it is 0.
            client.Connect(host, TcpPort);
            stream = client.GetStream();
        }

        public override void Flush()
        {
            byte[] buf = new byte[256];
            // Reads and discards in 256-byte chunks while data is buffered; bytes that arrive
            // after the loop ends are kept for the next read.
            while (stream.DataAvailable)
                stream.Read(buf, 0, buf.Length);
        }

        public override void Shutdown()
        {
            if (client != null)
                client.Close();
            client = null;
        }

        public override void SendBytes(int length, byte[] message, int offset)
        {
            stream.Write(message, offset, length);
        }

        public override int ReceiveBytes(int length, byte[] messageSpace, int offset)
        {
            // NetworkStream.Read can return fewer bytes than asked, and 0 once the peer has
            // closed, so callers must loop until they have a whole frame.
            return stream.Read(messageSpace, offset, length);
        }
    }

    /// <summary>
    /// 串口传输：在 PortName 上以 BaudRate 打开串口
    /// </summary>
    public class SerialTransportNative : SerialTransport {
        private SerialPort port = null;

        public override int ReadTimeout
        {
            // port is null until open() and again after Shutdown, so reading or setting the
            // timeouts at those times throws NullReferenceException.
            get { return port.ReadTimeout; }
            set { port.ReadTimeout = value; }
        }

        public override int WriteTimeout
        {
            get { return port.WriteTimeout; }
            set { port.WriteTimeout = value; }
        }

        public override bool IsOpen
        {
            get { return port != null && port.IsOpen; }
        }

        public override void open()
        {
            // PortName and BaudRate must be set before this call; other settings stay at
            // SerialPort's defaults of 8 data bits, no parity and one stop bit.
            port = new SerialPort(PortName, BaudRate);
            port.Open();
        }

        public override void Flush()
        {
            port.DiscardInBuffer();
        }

        public override void Shutdown()
        {
            if (port != null)
                port.Close();
            port = null;
        }

        public override void SendBytes(int length, byte[] message, int offset)
        {
            port.Write(message, offset, length);
        }

        public override int ReceiveBytes(int length, byte[] messageSpace, int offset)
        {
            // SerialPort.Read blocks until at least one byte arrives and throws TimeoutException
            // when ReadTimeout passes, unlike the IOException of the TCP version.
            return port.Read(messageSpace, offset, length);
        }
    }
}
