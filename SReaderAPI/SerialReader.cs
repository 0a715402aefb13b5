/*
 * Drives a tag reader over a SerialTransport. It builds length-prefixed command frames that end in
 * a CRC-16, sends them, and decodes the reply frames into values, tag events and exceptions.
 * Commands are built in Message, which writes big-endian fields after a reserved length byte;
 * SendMessage fills that byte and the CRC, and ReceiveMessage reads the reply back into the same
 * Message, so callers find the status at offset 3 and the payload from offset 4. Connect must run
 * first: it opens the port and stores the reader's type in module, which later commands check to
 * refuse or reshape requests, while readmode blocks most commands during real-time mode.
 * Background threads receive real-time tags over the serial link and GPI input over a second TCP
 * transport, and ShutDown stops these before closing both transports.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.CompilerServices;
using System.IO;

namespace SReaderAPI {
    /// <summary>
    /// 串口通信类
    /// </summary>
    public class SerialReader : SReader{
        /// <summary>
        /// Byte buffer for one frame, used both to build a request and to hold the reply that later
        /// overwrites it. Writes start at index 1 because index 0 is the length byte that
        /// SendMessage fills in; reads start at readIndex 0, and callers usually move it to 4, past
        /// length, address, command and status. All multi-byte fields are big-endian, and no method
        /// checks bounds, so running past the array throws IndexOutOfRangeException.
        /// </summary>
        public class Message
        {
            /// <summary>
            /// Frame bytes; byte 0 is the length byte, which counts every byte after it, the two
            /// CRC bytes included.
            /// </summary>
            public byte[] data; // cmd data
            /// <summary>
            /// Next position the set methods write to; after building it equals the number of bytes
            /// filled so far, length byte included.
            /// </summary>
            public int writeIndex;
            /// <summary>
            /// Next position the get methods read from; the methods ending in "at" ignore it.
            /// </summary>
            public int readIndex;
            public Message ()
            {
                // 256 bytes holds any frame, since a length byte of at most 255 plus the length
                // byte itself gives at most 256 bytes.
                data = new byte [256];
                writeIndex = 1;			
            }
            /// <summary>
            /// The size is chosen by the caller; nothing in this class grows the buffer later.
            /// </summary>
            public Message (int size)
            {
                data = new byte [size];
                writeIndex = 1;
            }
            /// <summary>
            /// Keeps only the low eight bits, so 0x1FF is stored as 0xFF and -1 also as 0xFF.
            /// </summary>
            public void setu8 (int val)
            {
                data [writeIndex++] = (byte)(val & 0xff);
            }
            /// <summary>
            /// Big-endian: 0x1234 writes 0x12 then 0x34, and any bits above 16 are dropped.
            /// </summary>
            public void setu16 (int val)
            {
                data [writeIndex++] = (byte)((val >> 8) & 0xff);
                data [writeIndex++] = (byte)(val & 0xff);
            }
            /// <summary>
            /// Writes the four bytes high first, so 0x0A0B0C0D becomes 0x0A, 0x0B, 0x0C, 0x0D;
            /// negative values go out in two's complement.
            /// </summary>
            public void setu32 (int val)
            {
                data [writeIndex++] = (byte)((val >> 24) & 0xff);
                data [writeIndex++] = (byte)((val >> 16) & 0xff);
                data [writeIndex++] = (byte)((val >> 8) & 0xff);
                data [writeIndex++] = (byte)(val & 0xff);
            }
            /// <summary>
            /// A null array writes nothing and leaves writeIndex unchanged.
            /// </summary>
            public void setbytes (byte[] array)
            {
                if (array != null) {
                    setbytes (array, 0, array.Length);							
                }
            }
            /// <summary>
            /// Array.Copy throws if the source range or the room left in data is too small, and
            /// writeIndex advances only after a successful copy.
            /// </summary>
            public void setbytes (byte[] array, int start, int length)
            {
                Array.Copy (array, start, data, writeIndex, length);
                writeIndex += length;
            }
            /// <summary>
            /// Returns 0..255 and advances readIndex by one.
            /// </summary>
            public int getu8 ()
            {
                return getu8at (readIndex++);
            }
            public int getu16 ()
            {
                int val = getu16at (readIndex);
                readIndex += 2;
                return val;
            }
            /// <summary>
            /// Reads the same two bytes as getu16 but casts to short, so 0xFFFE reads as -2.
            /// </summary>
            public short gets16 ()
            {
                short val = (short)getu16at (readIndex);
                readIndex += 2;
                return val;
            }
            /// <summary>
            /// Example: bytes 0x01 0x02 0x03 give 0x010203, which is 66051.
            /// </summary>
            public int getu24 ()
            {
                int val = getu24at (readIndex);
                readIndex += 3;
                return val;
            }
            /// <summary>
            /// A first byte of 0x80 or more gives a negative result, because the value is held in a
            /// signed 32-bit int.
            /// </summary>
            public int getu32 ()
            {
                int val = getu32at (readIndex);
                readIndex += 4;
                return val;
            }
            /// <summary>
            /// Copies length bytes into the start of destination, which must hold at least that
            /// many bytes.
            /// </summary>
            public void getbytes (byte[] destination, int length)
            {
                Array.Copy (data, readIndex, destination, 0, length);
                readIndex += length;
            }
            /// <summary>
            /// Absolute read that leaves readIndex alone; commands use it to fetch the status byte
            /// at offset 3 without moving the cursor.
            /// </summary>
            public int getu8at (int offset)
            {
                return data [offset] & 0xff;
            }
            public int getu16at (int offset)
            {
                return ((data [offset] & 0xff) << 8) | (data [offset + 1] & 0xff);
            }
            public int getu24at (int offset)
            {
                return ((data [offset] & 0xff) << 16) | ((data [offset + 1] & 0xff) << 8) | (data [offset + 2] & 0xff);
            }
            public int getu32at (int offset)
            {
                return ((data [offset] & 0xff) << 24) | ((data [offset + 1] & 0xff) << 16) | ((data [offset + 2] & 0xff) << 8) | (data [offset + 3] & 0xff);
            }	
        }

        /// <summary>
        /// Reader address; Connect derives the serial port name from it, and gpio_init passes it to
        /// the TCP transport.
        /// </summary>
        private string _readerUri = null;
        /// <summary>
        /// The receive methods turn exceptions whose HRESULT equals this value into
        /// TimeoutException; every other exception is rethrown.
        /// </summary>
        private const uint ErrorCodeSocketIOException = 0x80131620;
        /// <summary>
        /// Main command transport, set by the constructor and cleared by ShutDown; all command
        /// frames and firmware chunks go through it.
        /// </summary>
        private SerialTransport _serialPort = null;

        /// <summary>
        /// Second transport, used only for GPO output and GPI input and created on demand by
        /// gpio_init.
        /// </summary>
        private SerialTransportTCP transportTCP = null;
        /// <summary>
        /// Read by Connect only when it opens the port; SetRate changes it without touching a port
        /// that is already open.
        /// </summary>
        private int currentBaudRate = 115200;
        /// <summary>
        /// Write and read timeout in milliseconds applied to the serial transport, and passed on to
        /// the send and receive helpers.
        /// </summary>
        private int timeout = 2000;
        /// <summary>
        /// A value of 1 means real-time mode, in which most commands refuse to run; SetReadMode,
        /// GetReadMode and GetRealTimeParam update it.
        /// </summary>
        private int readmode = 0;
        /// <summary>
        /// Loop flag for the real-time receive thread; SetReadMode refuses to change the mode while
        /// it is set.
        /// </summary>
        private bool isReal = false;
        private Thread gpio_thread = null;
        private Thread real_thread = null;
        /// <summary>
        /// Reader type taken from GetReaderInfo during Connect. The values 16, 32, 33, 38 and 39
        /// decide which commands are allowed and how many antenna bytes a frame carries; it stays 0
        /// until Connect has run.
        /// </summary>
        private int module = 0;
        /// <summary>
        /// Loop flag for ReceiveGpio, cleared by Gpi_Listeners_stop or by the thread itself after a
        /// receive error.
        /// </summary>
        private bool isGpi = false;
        /// <summary>
        /// Starting register value and reversed polynomial for the LSB-first CRC-16 computed in
        /// calcCrc.
        /// </summary>
        private UInt16 preset = 0xFFFF;
        private UInt16 polynomial = 0x8408; 

        /// <summary>
        /// Only stores the URI and the transport; nothing is opened until Connect.
        /// </summary>
        public SerialReader(string uri,SerialTransport st)
        {
            _readerUri = uri;
            _serialPort = st;
        }
        /// <summary>
        /// Strips the leading slash before a COM name, whatever its case: "/com3" becomes "com3",
        /// while "COM3" or any other text is returned unchanged.
        /// </summary>
        private static string UriPathToCom(string uriPath)
        {
            if (uriPath.ToUpper().StartsWith("/COM"))
                return uriPath.Substring(1);
            else
                return uriPath;
        }
        /// <summary>
        /// Any existing TCP transport is shut down first, so only one stays open. The new one
        /// targets port 8091 on the reader URI, uses the serial write timeout and waits up to 6000
        /// ms on reads.
        /// </summary>
        private void gpio_init()
        {
            if(transportTCP!=null)
                transportTCP.Shutdown ();
            transportTCP = new SerialTransportTCP(_readerUri);
            transportTCP.TcpPort = 8091;
            transportTCP.open();
            transportTCP.WriteTimeout = timeout;
            transportTCP.ReadTimeout = 6000;
        }
        /// <summary>
        /// Synchronized locks on the instance for the whole call. A port that is already open is
        /// only logged. Otherwise the port is configured from the URI, baud rate and TCP port 8090,
        /// opened, given its timeouts, flushed and queried with GetReaderInfo. Any failure,
        /// including a reader that never answers, surfaces as ReaderCommException carrying only the
        /// original message text.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)] 
        public override void Connect()
        {
            try
            {
                if (_serialPort.IsOpen)
                {
                     OnLog("Serial port " + _serialPort.PortName + " already open");
                }
                else
                {
                    _serialPort.PortName = UriPathToCom(_readerUri);
                    _serialPort.BaudRate = currentBaudRate;
                    _serialPort.TcpPort =  8090;
                    _serialPort.open();
                    _serialPort.WriteTimeout = timeout;
                    _serialPort.ReadTimeout = timeout;
                    _serialPort.Flush();
                    // module must be set here because many commands compare it before building
                    // frames; with the initial 0 none of the type-specific cases apply.
                    ReaderInfo info = GetReaderInfo();
                    module = info.Type;
                }
            }
            catch (Exception e)
            {
                throw new ReaderCommException(e.Message);
            }
        }

        /// <summary>
        /// Stops listeners before closing transports. It clears the real-time flag, stops and joins
        /// the GPI listener, and aborts any GPI thread reference still left, polling every 100 ms
        /// until its state reads Aborted. Then it shuts down and drops the TCP and serial
        /// transports. _serialPort is set to null, so this instance cannot run Connect again
        /// without a new transport.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)] 
        public override void ShutDown()
        {
            handlerRemove();            
            isReal = false;
            Gpi_Listeners_stop();
            if (gpio_thread != null)
            {
                gpio_thread.Abort();
                while (!(gpio_thread.ThreadState == System.Threading.ThreadState.Aborted))
                {
                    Thread.Sleep(100);
                }
                gpio_thread = null;
            }
            if (transportTCP != null)
            {
                transportTCP.Shutdown();
                transportTCP = null;
            }
            if (_serialPort != null)
            {
                _serialPort.Shutdown();
                _serialPort = null;
            }
        }
        /// <summary>
        /// Reflected CRC-16 over the first length bytes. Each byte is XORed into the low end of the
        /// register, then the register is shifted right eight times, XORing in polynomial whenever
        /// the bit shifted out is 1. There is no final XOR, so running it over a frame that already
        /// ends with its own CRC, stored low byte first, gives 0; ReceiveMessage relies on this to
        /// check a reply in one pass.
        /// </summary>
        private UInt16 calcCrc(byte[] message , int length) 
        {   
            int Crc;
            int i, j;
            Crc = preset;
            for (i = 0; i < length; i++) 
            {       
               Crc = (UInt16)(Crc ^ (message[i] & 0xFF));
               for (j = 0; j < 8; j++) 
               {  
                  if (1 == (Crc & 1)) 
                  { 
                     Crc = (Crc >> 1) ^ polynomial;
                  } 
                  else 
                  {   
                     Crc >>= 1; 
                  } 
               } 
            } 
            return (UInt16)(Crc); 
        }

        public override int getCurReadMode()
        {
            return readmode;
        }
        /// <summary>
        /// Reads one frame into m while resynchronising on a stream that may start partway through
        /// a frame. Candidate length bytes below 5 are dropped one at a time, then that many bytes
        /// are read after the first acceptable one. If the CRC fails, the next byte is tried as the
        /// length of a frame starting one position later.
        /// </summary>
        private int rece(int timeout,Message m)
        {
            byte[] buf=new byte[256];
            byte[] b = new byte[256];
            int beg_i=1;
            int receive_num=0;
            int len=0;
            int message_addr=0;

            try
            {
                do
                {
                    // Reads single bytes into buf[0] until one is at least 5, the smallest length
                    // that can hold address, command, status and two CRC bytes.
                    _serialPort.ReceiveBytes(beg_i, buf, 0);
                    len = buf[0];
                } while (len<5);

                while (true)
                {
                    // A receive can return fewer bytes than requested, so this keeps reading until
                    // the whole frame body is in buf.
                    while (receive_num < len)
                    {
                        receive_num += _serialPort.ReceiveBytes(len - receive_num, buf, beg_i+receive_num);
                    }
                    Array.Copy(buf, b, buf[0] + 1);
                    bool resync = false;
                    while (true)
                    {//CRC 校验
                        len = b[0];
                        if (0 == calcCrc(b, b[0] + 1))
                        {
                            break;
                        }
                        else
                        {
                            // buf[1] is the candidate length of a frame that starts one byte
                            // later.
                            message_addr = buf[1];
                            // The candidate frame needs more bytes than are held. The held bytes
                            // are shifted down and kept, and only the missing ones are read from
                            // offset beg_i. Example: with 10 bytes held and a candidate length of
                            // 20, the frame needs 21 bytes, so 11 more are read at offset 10.
                            if(message_addr>(len-1))
                            {
                                beg_i = buf[0];
                                len = message_addr + 1 - buf[0];
                                Array.Copy(buf, 1, buf, 0, buf[0]);
                                receive_num = 0;
                                resync = true;
                                break;
                            }
                            else
                            {
                                // The candidate fits within what is already held: it is copied
                                // into b for the next CRC check, and buf slides left by one byte.
                                Array.Copy(buf, 1, b, 0, message_addr + 1);
                                Array.Copy(buf, 1, buf, 0, buf[0]);
                            }
                        }                     
                    }
                    if (resync)
                        continue;
                    break;
                }
                Array.Copy(buf, m.data, len + 1);
                return 0;
                
            }
            catch (Exception e)
            {
                // GetHRForException gives the exception's HRESULT; a match with
                // ErrorCodeSocketIOException becomes TimeoutException, and anything else is
                // rethrown.
                uint HR = (uint)System.Runtime.InteropServices.Marshal.GetHRForException(e);
                if (ErrorCodeSocketIOException == HR)
                {
                    throw new TimeoutException("Timeout");
                }
                throw e;
            }

        }
        /// <summary>
        /// Reads the reply to one given command by hunting for a valid four-byte header. Until the
        /// header matches, the window slides one byte: bytes 1 to 3 move down and one new byte is
        /// read into position 3. The rest of the frame is then read into offset 4 onward. No CRC is
        /// checked here, and the header values are printed to the console on each pass.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)] 
        private int ReceiveMessage_real(int timeout,Message m,int cmd)
        {
            int pre_len = 0x04;
            int last_len= 0x03;
            int receive_num = 0;
            int len;
            int addr;
            int comd;
            int status;
            try
            {
                while (receive_num < pre_len)
                {
                    receive_num += _serialPort.ReceiveBytes(pre_len - receive_num, m.data, receive_num);
                }
            }
            catch (Exception e)
            {
                uint HR = (uint)System.Runtime.InteropServices.Marshal.GetHRForException(e);
                if (ErrorCodeSocketIOException == HR)
                {
                    throw new TimeoutException("Timeout");
                }
                throw e;
            }
            while (true)
            {
                len = m.data[0];
                addr = m.data[1];
                comd = m.data[2];
                status = m.data[3];
                Console.WriteLine("len:" + len);
                Console.WriteLine("addr:" + addr);
                Console.WriteLine("cmd:" + comd);
                Console.WriteLine("status:" + status);
                    
                // The header is accepted only for address 0x00 or 0xFF, the command the caller
                // expects and status 0; anything else is treated as misaligned.
                if (!((addr == 0x00 || addr == 0xff) && comd == cmd && status == 0))
                {
                    Console.WriteLine("ReTry11111");
                    Array.Copy(m.data, 1, m.data, 0, 3);
                    receive_num = _serialPort.ReceiveBytes(1, m.data, 3);
                    Console.Write ("Receive22:");

                    for (int i = 0; i < 4; i++)
                        Console.Write(m.data[i].ToString("X2"));
                    Console.WriteLine("");

                }
                else
                {
                    Console.WriteLine("ReTry11111");
                    break;
                }
                
            }
            try
            {
                // last_len counts frame bytes after the length byte, and starting it at 3 accounts
                // for address, command and status, so the first payload byte lands at offset 4.
                // Example: a length of 10 reads 7 more bytes into data[4..10].
                while (last_len<len)
                {
                    last_len += _serialPort.ReceiveBytes(len - last_len, m.data, pre_len + last_len-3);
                }

            }
            catch (Exception e)
            {
                uint HR = (uint)System.Runtime.InteropServices.Marshal.GetHRForException(e);
                if (ErrorCodeSocketIOException == HR)
                {
                    throw new TimeoutException("Timeout");
                }
                throw e;
            }
            return 0;
        }
        /// <summary>
        /// Reads one length byte, then that many bytes after it into m.data[1..len], looping
        /// because a receive may return less than requested. It returns 0 on success and signals
        /// every failure with an exception. m.readIndex is not touched, so callers set it before
        /// decoding. Only the body reads sit inside the try, so only their exceptions get the
        /// timeout mapping.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)] 
        private int ReceiveMessage(int timeout, Message m)
        {
            int pre_len = 0x01;
            int receive_num = 0;
            _serialPort.ReceiveBytes(pre_len, m.data, 0);
            int len = m.data[0];
            try
            {
                while (receive_num < len)
                {
                    receive_num += _serialPort.ReceiveBytes(len - receive_num, m.data, pre_len + receive_num);
                }
            }
            catch (Exception e)
            {
                uint HR = (uint)System.Runtime.InteropServices.Marshal.GetHRForException(e);
                if (ErrorCodeSocketIOException == HR)
                {
                    throw new TimeoutException("Timeout");
                }
                throw e;
            }
            // The CRC covers len + 1 bytes, trailing CRC included, so a correct frame gives 0.
            // Example: a length of 6 covers address, command, status, one payload byte and two CRC
            // bytes.
            if (0 != calcCrc(m.data, len + 1))
            {
                throw new ReaderCommException("CRC check failed");
            }
            return 0;
        }
        /// <summary>
        /// Calls Flush on the transport, sends m and reads the reply back into m, returning the
        /// same object. The nested SendMessage and ReceiveMessage calls are also Synchronized and
        /// re-enter the lock already held, so the request and its reply stay under one lock.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)] 
        private Message SendTimeout(int timeout, Message m)
        {
            _serialPort.Flush();
            SendMessage(timeout, m);
            ReceiveMessage(timeout, m);
                    
            return m;
        }
        [MethodImpl(MethodImplOptions.Synchronized)] 
        private void SendMessage(int timeout, Message m)
        {
            // data[0] becomes writeIndex + 1, which counts the bytes after the length byte once
            // the two CRC bytes are added. Example: 0xFF, 0x21 leaves writeIndex at 3, so data[0]
            // is 4, the CRC covers 3 bytes and 5 bytes are sent. Calling this twice on one Message
            // would append a second CRC, so each request needs a fresh Message.
            m.data[0] = (byte)(m.writeIndex + 1);       //includes length field
            Int32 crc = calcCrc(m.data, m.writeIndex);  //writeIndex==length field
            // The CRC goes out low byte first, the order that makes the receive-side check come
            // out 0.
            m.setu8(crc & 0xff);
            m.setu8((crc >> 8) & 0xff);
            int length = m.writeIndex;
            _serialPort.SendBytes(length, m.data, 0);
        }
        /// <summary>
        /// Decodes only a reply to command 0x21 with status 0, reading twelve consecutive bytes
        /// from offset 4 in a fixed order; any other reply gives null.
        /// </summary>
        private ReaderInfo ParseReaderInfo(Message m)
        {
            if (0x21 == m.getu8at(2) && 0x00 == m.getu8at(3))
            {
                ReaderInfo info = new ReaderInfo();
                m.readIndex = 4;
                info.VersionH = m.getu8();
                info.VersionL = m.getu8();
                info.Type = m.getu8();
                info.Tr_type = m.getu8();
                info.MaxFre = m.getu8();
                info.MinFre = m.getu8();
                info.Power = m.getu8();
                info.Scntm = m.getu8();
                info.Ant = m.getu8();
                info.Reserved = m.getu8();
                info.Reserved_a = m.getu8();
                info.CheckAnt = m.getu8();
                return info;
            }
            return null;
        }
        /// <summary>
        /// Sends command 0x21 to address 0xFF, then reads frames until one whose command byte is
        /// 0x21 arrives, discarding frames for other commands. A non-zero status in that frame
        /// raises ReaderCodeException; otherwise ParseReaderInfo decodes it. ReceiveMessage only
        /// returns 0 or throws, so a timeout or CRC failure ends the call with an exception.
        /// </summary>
        public override ReaderInfo GetReaderInfo()
        {
            int reTryTimes = 0;
            Message sent = null;
            int code = 0;
            bool received = false;
            while (!received)
            {
                if (reTryTimes > 10)
                    throw new ReaderCommException("Failed to get reader information");

                sent = new Message();
                sent.setu8(0xFF);
                sent.setu8(0x21);
                _serialPort.Flush();
                SendMessage(timeout, sent);
                code = 0;
                while(true) 
                {
                    int re = ReceiveMessage(timeout, sent);
                    if (re == -1)                    
                        break;

                    // Offset 2 holds the command a reply answers, and the status follows at offset
                    // 3.
                    sent.readIndex = 2;
                    int cmd = sent.getu8();
                    if (0x21 == cmd)
                    {
                        code = sent.getu8();
                        received = true;
                        break;
                    }
                }
            }
            if (code != 0)
                throw new ReaderCodeException("Failed to get reader information：", code);

            ReaderInfo ret = ParseReaderInfo(sent);
            return ret;
        }
        /// <summary>
        /// Command 0x2F with one power byte. For module 16, requests above 26 are lowered to 26, so
        /// 30 is sent as 26. setu8 keeps only the low byte, so values outside 0..255 wrap.
        /// </summary>
        public override void SetReaderPower(int power)
        {
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");
            if(module == 16)
            {
                if (power > 26)
                    power = 26;
            }
         
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x2F);
            send.setu8(power);

            SendTimeout(timeout, send);
           
            // The status is read at offset 3 of the reply that SendTimeout wrote back into send.
            int code = send.getu8at(3);
            if (code != 0)
                throw new ReaderCodeException("Reader power setting failed：", code);
        }

        /// <summary>
        /// Uses the same command 0x2F as SetReaderPower but sends one byte per antenna: 4 for most
        /// types, 8 for module 38 and 16 for module 39. antPower must hold at least that many
        /// entries, or indexing throws before anything is sent.
        /// </summary>
        public override void SetPortReadPower(int[] antPower)
        {
            if (16 == module || 33 == module)
                throw new ReaderCommException("This device does not support this feature");
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x2F);
            send.setu8(antPower[0]);
            send.setu8(antPower[1]);
            send.setu8(antPower[2]);
            send.setu8(antPower[3]);
            if(module==38 || module ==39)
            {
                send.setu8(antPower[4]);
                send.setu8(antPower[5]);
                send.setu8(antPower[6]);
                send.setu8(antPower[7]);
            }
            if (module == 39)
            {
                send.setu8(antPower[8]);
                send.setu8(antPower[9]);
                send.setu8(antPower[10]);
                send.setu8(antPower[11]);
                send.setu8(antPower[12]);
                send.setu8(antPower[13]);
                send.setu8(antPower[14]);
                send.setu8(antPower[15]);
            }

            SendTimeout(timeout, send);

            int code = send.getu8at(3);
            if (code != 0)
                throw new ReaderCodeException("Reader power setting failed：", code);
        }

        /// <summary>
        /// 设置串口通讯波特率
        /// </summary>
        /// <param name="rate"></param>
        public override void SetRate(int rate)
        {
            // Only stored here; it takes effect the next time Connect opens the port, not on a
            // port that is already open.
            currentBaudRate = rate;
        }
	
        /// <summary>
        /// Command 0x79 carries one byte: 0 when disabled, otherwise the power with bit 0x80 set,
        /// so power 20 goes out as 0x94. The power has to fit in seven bits to stay clear of that
        /// flag.
        /// </summary>
        public override void SetWritePower(int enable, int power)
        {
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");

            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x79);
            if(enable==0)
                 send.setu8(0x00);
            else
                send.setu8((0x80 | power));

            SendTimeout(timeout, send);
            
            int code = send.getu8at(3);
            if (code != 0)
                throw new ReaderCodeException("Write power setting failed：", code);

        }

        /// <summary>
        /// Command 0x22 sends two bytes from ReaderRegion: the band value ORed into the
        /// maximum-frequency byte, then the minimum frequency.
        /// </summary>
        public override void SetRegion(Region region)
        {
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");
            int band = ReaderRegion.getRegion(region);
            int maxFreq = ReaderRegion.getRegionMaxFre(region);
            int minFreq = ReaderRegion.getRegionMinFre(region);

            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x22);
            send.setu8(maxFreq | band);
            send.setu8(minFreq);

            SendTimeout(timeout, send);
            
            int code = send.getu8at(3);
            if (code != 0)
                throw new ReaderCodeException("Bank setting failed：", code);
        } 

        /// <summary>
        /// Command 0x25 with one byte, so only the low eight bits of time reach the reader.
        /// </summary>
        public override void SetScanTime(int time)
        {
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x25);
            send.setu8(time);

            SendTimeout(timeout, send);
            
            int code = send.getu8at(3);
            if (code != 0)
                throw new ReaderCodeException("Scantime setting failed：", code);
        }

        /// <summary>
        /// Builds two bitmasks from 1-based antenna numbers: 1..8 set bits 0..7 of ant, and 9..16
        /// set bits 0..7 of ant2. Numbers outside 1..16 are ignored, and duplicates are harmless
        /// because bits are ORed. Example: {1, 3, 10} gives ant 0x05 and ant2 0x02.
        /// </summary>
        public override void SetAntenna(int[] antList)
        {
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");
            if(antList.Length==0)
                throw new ReaderCommException("Please select an antenna");
            if(16==module||33==module)
                throw new ReaderCommException("Does not support this feature");
            int ant = 0;
            int ant2 = 0;
            for (int i = 0; i < antList.Length; i++)
            {
                if (1 == antList[i])
                {
                    ant |= 0x01;
                }
                else if (2 == antList[i])
                {
                    ant |= 0x02;
                }
                else if (3 == antList[i])
                {
                    ant |= 0x04;
                }
                else if (4 == antList[i])
                {
                    ant |= 0x08;
                }
                else if (5 == antList[i])
                {
                    ant |= 0x10;
                }
                else if (6 == antList[i])
                {
                    ant |= 0x20;
                }
                else if (7 == antList[i])
                {
                    ant |= 0x40;
                }
                else if (8 == antList[i])
                {
                    ant |= 0x80;
                }
                else if (9 == antList[i])
                {
                    ant2 |= 0x01;
                }
                else if (10 == antList[i])
                {
                    ant2 |= 0x02;
                }
                else if (11 == antList[i])
                {
                    ant2 |= 0x04;
                }
                else if (12 == antList[i])
                {
                    ant2 |= 0x08;
                }
                else if (13 == antList[i])
                {
                    ant2 |= 0x10;
                }
                else if (14 == antList[i])
                {
                    ant2 |= 0x20;
                }
                else if (15 == antList[i])
                {
                    ant2 |= 0x40;
                }
                else if (16 == antList[i])
                {
                    ant2 |= 0x80;
                }
            }

            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x3F);
            // The payload depends on module. Type 32 sends ant alone. Other types first send a
            // 0x00 byte, followed by 0x00 and ant for 38, or by ant2 and ant for 39; any other
            // type sends only that 0x00 byte.
            if (32 == module)
                send.setu8(ant);
            else
            {
                send.setu8(0x00);
                if (38 == module)
                {
                    send.setu8(0x00);
                    send.setu8(ant);
                }
                else if(39 == module)
                {
                    send.setu8(ant2);
                    send.setu8(ant);
                }

            }
            SendTimeout(timeout, send);
            int code = send.getu8at(3);
            if (code != 0)
                throw new ReaderCodeException("Antenna configuration error:", code);
        }

        /// <summary>
        /// Command 0x66 with the value byte as given; types 16 and 33 are refused before anything
        /// is sent.
        /// </summary>
        public override void SetCheckAnt(int value)
        {
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");
            if(16==module||33==module)
                throw new ReaderCommException("Does not support this feature");
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x66);
            send.setu8(value);
            SendTimeout(timeout, send);
            int code = send.getu8at(3);
            if (code != 0)
                throw new ReaderCodeException("Antenna detection configuration failed:", code);
        }

        /// <summary>
        /// Command 0x78 with bit 0x80 set marks a write, and GetHeartBeatTime sends the same
        /// command with 0x00 to read the value back. Retries (0x7B), DRM (0x90) and return loss
        /// (0x6E) follow the same pattern, so time must fit in seven bits.
        /// </summary>
        public override void SetHeartBeatTime(int time)
        {
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");
            if(16==module||33==module)
                throw new ReaderCommException("Does not support this feature");
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x78);
            send.setu8(0x80 | time);
            SendTimeout(timeout, send);
            int code = send.getu8at(3);
            if (code != 0)
                throw new ReaderCodeException("Setup failed:", code);
        }

        public override void SetRetryTimes(int value)
        {
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");
            // The range 0..7 is checked before the type, so an out-of-range value fails first even
            // on module 16. Example: 5 is sent as 0x85.
            if (value > 7||value<0)
                throw new ReaderCommException("Number of retries is out of range:0~7");
            if (16 == module)
            {
                throw new ReaderCommException("Does not support this feature");
            }
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x7B);
            send.setu8(0x80|value);
            SendTimeout(timeout, send);
            int code = send.getu8at(3);
            if (code != 0)
                throw new ReaderCodeException("Setup failed:", code);
        }

        /// <summary>
        /// Accepts 0..3 and ORs the profile with 0x80 on command 0x7F, so 2 goes out as 0x82.
        /// </summary>
        public override void SetProfile(int profile)
        {
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");
            if (profile > 3 || profile < 0)
                throw new ReaderCommException("Parameter is out of range：0~3");
            if (16 == module)
            {
                throw new ReaderCommException("Does not support this feature");
            }
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x7F);
            send.setu8(0x80 | profile);
            SendTimeout(timeout, send);
            int code = send.getu8at(3);
            if (code != 0)
                throw new ReaderCodeException("Setup failed:", code);
        }

        public override void SetDRM(bool enable)
        {
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");
            if (16 == module)
            {
                throw new ReaderCommException("Does not support this feature");
            }
            // true sends 0x81 and false sends 0x80 on command 0x90; GetDRM reads the stored value
            // back with 0x00.
            int op = enable ? 1 : 0;
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x90);
            send.setu8(0x80 | op);
            SendTimeout(timeout, send);
            int code = send.getu8at(3);
            if (code != 0)
                throw new ReaderCodeException("Setup failed:", code);
        }

        public override void SetReturnLoss(int value)
        {
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");
            // Accepts 0..20 and sends the value with bit 0x80 set on command 0x6E, the same
            // command that GetReturnLoss uses with 0x00.
            if (value > 20 || value < 0)
                throw new ReaderCommException("Illegal parameter:0~20");
            if (16 == module)
            {
                throw new ReaderCommException("Does not support this feature");
            }
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x6E);
            send.setu8(0x80 | value);
            SendTimeout(timeout, send);
            int code = send.getu8at(3);
            if (code != 0)
                throw new ReaderCodeException("Returnloss Setup failed:", code);
        }

        public override void SetTagLength(int len)
        {
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");
            // Only 0 or 1 pass. The value is sent as is on command 0x70, without the 0x80 flag the
            // other setters add.
            if (len != 0 && !(1 == len))
                throw new ReaderCommException("Illegal parameter:0~1");
            if(16==module||33==module)
                throw new ReaderCommException("Does not support this feature");
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x70);
            send.setu8(len);
            SendTimeout(timeout, send);
            int code = send.getu8at(3);
            if (code != 0)
                throw new ReaderCodeException("TagLength Setup failed:", code);
        }

        /// <summary>
        /// Refused while isReal is set, so real-time reception has to stop before the mode changes.
        /// A fresh command 0x76 frame is sent, then frames are read until one for 0x76 arrives, and
        /// frames for other commands are skipped. ReceiveMessage throws rather than returning -1,
        /// so a timeout ends the call with an exception.
        /// </summary>
        public override void SetReadMode(int mode)
        {
            if (isReal)
                throw new ReaderCommException("Receiving data");  
            if (mode > 1 || mode < 0)
                throw new ReaderCommException( "Illegal parameter:0~1");
            if (16 == module)
            {
                throw new ReaderCommException("Does not support this feature");
            }
            int reTryTimes = 0;
            int code = 0;
            bool received = false;
            while (!received)
            {
                reTryTimes++;
                if (reTryTimes > 100)
                    throw new ReaderCommException("Mode setting failed, please set again");

                Message send = new Message();
                send.setu8(0xFF);
                send.setu8(0x76);
                send.setu8(mode);
                _serialPort.Flush();
                SendMessage(timeout, send);

                code = 0;
               
                while (true)
                {
                    int re = ReceiveMessage(timeout, send);
                    if (re == -1)
                        break;

                    send.readIndex = 2;
                    int cmd = send.getu8();
                    if (0x76 == cmd)
                    {
                        code = send.getu8();
                        received = true;
                        break;
                    }
                }
            }
            if (code != 0)
                throw new ReaderCodeException("ReadMode setup failed:", code);

            // readmode changes only after the reader accepts the mode, and switching to 0 also
            // stops the local real-time thread.
            readmode = mode;
            if(readmode==0)
                RealTimeReadStop ();
        }

        /// <summary>
        /// 设置IP地址
        /// </summary>
        /// <param name="info"></param>
        public override void SetIP(Ip_Info info)
        {
            // Command 0xB1 with twelve bytes: address, mask and gateway, four octets each. Each
            // group is checked after it is written into the message but before SendMessage, so an
            // octet above 255 throws before anything is sent. No reply is read.
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0xB1);
            send.setu8(info.Ip1);
            send.setu8(info.Ip2);
            send.setu8(info.Ip3);
            send.setu8(info.Ip4);
            if ( info.Ip1>255 ||info.Ip2 > 255 ||info.Ip3>255||info.Ip4>255)
                throw new ReaderCommException("ip:0~255");
            send.setu8(info.Mask1);
            send.setu8(info.Mask2);
            send.setu8(info.Mask3);
            send.setu8(info.Mask4);
            if (info.Mask1 > 255 || info.Mask2 > 255 || info.Mask3 > 255 || info.Mask4 > 255)
                throw new ReaderCommException("ip:0~255");
            send.setu8(info.Gate1);
            send.setu8(info.Gate2);
            send.setu8(info.Gate3);
            send.setu8(info.Gate4);
            if (info.Gate1 > 255 || info.Gate2 > 255 || info.Gate3 > 255 || info.Gate4 > 255)
                throw new ReaderCommException("ip:0~255");
            SendMessage(timeout, send);
        }

        /// <summary>
        /// 设置实时模式的参数
        /// </summary>
        /// <param name="param"></param>
        /// <param name="filter"></param>
        public override void SetRealTimeParam(RealTimeParam param, Gen2.Select filter)
        {
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");
            if (param == null)
                throw new ReaderCommException("Illegal parameter");
            if (16 == module)
            {
                throw new ReaderCommException("Does not support this feature");
            }
            // Command 0x75 payload: protocol, read pause time, filter time, Q and session. The
            // select filter (bank, 16-bit mask address, mask length, mask bytes) and then the TID
            // address and length are added only when present.
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x75);
            send.setu8(param.Protocol);
            send.setu8(param.ReadPauseTime);
            send.setu8(param.FilterTime);
            send.setu8(param.Q);
            send.setu8(param.Session);
            if (filter != null)
            {
                send.setu8((int)filter.bank);
                send.setu16(filter.maskAdr);
                send.setu8(filter.maskLen);
                send.setbytes(filter.maskData);
            }

            if (param.IsTid)
            {
                send.setu8(param.AdrTid);
                send.setu8(param.LenTid);
            }
            
            SendTimeout(timeout, send);

            int code = send.getu8at(3);
            if (code != 0)
                throw new ReaderCodeException("RealTime setup failed:", code);
        }

        /// <summary>
        /// Sends command 0x77 and decodes the reply from offset 4. The first byte is the current
        /// mode and overwrites readmode. Mode 0 returns null without reading the remaining fields.
        /// </summary>
        public override RealTimeParam GetRealTimeParam()
        {
            if (16 == module)
            {
                throw new ReaderCommException("Does not support this feature");
            }
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x77);
            SendTimeout(timeout, send);

            int code = send.getu8at(3);
            if (code != 0)
                throw new ReaderCodeException("RealTime Parameter acquisition failed:", code);
            RealTimeParam param = new RealTimeParam();
            send.readIndex = 4;

            param.ReadMode = send.getu8();
            readmode = param.ReadMode;
            if (readmode == 0)
                return null;

            param.Protocol = send.getu8();
            param.ReadPauseTime = send.getu8();
            param.FilterTime = send.getu8();
            param.Q = send.getu8();
            param.Session = send.getu8();
            int mb = send.getu8();
            int ma = send.getu16();
            int ml = send.getu8();
            byte[] data = new byte[ml];
            send.getbytes(data, ml);
            // The mask sits in a fixed 32-byte field of the reply, so readIndex skips the unused
            // 32 - ml bytes. Example: ml 12 reads 12 mask bytes and skips 20 to reach the TID
            // address.
            send.readIndex = send.readIndex + (32 - ml);
            Gen2.Select filter = new Gen2.Select((Gen2.Bank)mb, ma, ml, data);
            param.Filter = filter;

            param.AdrTid = send.getu8();
            param.LenTid = send.getu8();

            // Filter and TID use are inferred from the lengths: a zero mask length or zero TID
            // length means that option is off.
            param.IsFilter = ml > 0;
            param.IsTid = param.LenTid > 0;
            return param;
        }
        /// <summary>
        /// Sends command 0x94; the result holds 4 entries for module 32, 8 for 38 and 16 for 39.
        /// </summary>
        public override int[] GetPortReadPower()
        {
            if(16==module||33==module)
                throw new ReaderCommException("Does not support this feature");

            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x94);
            SendTimeout(timeout, send);

            int code = send.getu8at(3);
            if (code != 0)
                throw new ReaderCodeException("PortReadPower Parameter acquisition failed:", code);

            int[] temp=null;
            if (38 == module)
                temp = new int[8];
            else if (39 == module)
                temp = new int[16];
            else if(32==module)
                temp = new int[4];

            send.readIndex = 4;
            // When the length byte is 0x05, the byte at offset 4 is copied into every entry;
            // otherwise one byte per antenna is read in order from offset 4.
            if (send.getu8at(0) == 0x05)
            {
                temp[0] = send.getu8();
                temp[1] = temp[0];
                temp[2] = temp[0];
                temp[3] = temp[0];
                if(38==module||39==module)
                {
                    temp[4] = temp[0];
                temp[5] = temp[0];
                temp[6] = temp[0];
                temp[7] = temp[0];
                }
                if(39==module)
                {
                 temp[8] = temp[0];
                temp[9] = temp[0];
                temp[10] = temp[0];
                temp[11] = temp[0];
                temp[12] = temp[0];
                temp[13] = temp[0];
                temp[14] = temp[0];
                temp[15] = temp[0];
	                
                }
            }
            else
            {
                temp[0] = send.getu8();
                temp[1] = send.getu8();
                temp[2] = send.getu8();
                temp[3] = send.getu8();

                if(38==module||39==module)
                {
                    temp[4] = send.getu8();
                    temp[5] = send.getu8();
                    temp[6] = send.getu8();
                    temp[7] = send.getu8();
                }
                if(39==module)
                {
                    temp[8] = send.getu8();
                    temp[9] = send.getu8();
                    temp[10] = send.getu8();
                    temp[11] = send.getu8();
                    temp[12] = send.getu8();
                    temp[13] = send.getu8();
                    temp[14] = send.getu8();
                    temp[15] = send.getu8();
               	                   
                }
            }
            return temp;
        }

        public override int GetHeartBeatTime()
        {
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");
            if (16 == module || 33 == module)
                throw new ReaderCommException("Does not support this feature");
            // Read form of SetHeartBeatTime: command 0x78 with 0x00, answered by one byte at
            // offset 4.
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x78);
            send.setu8(0x00);

            SendTimeout(timeout, send);

            int code = send.getu8at(3);
            if (code != 0)
                throw new ReaderCodeException("HeartBeatTime parameter acquisition failed:", code);
            send.readIndex = 4;
            int time = send.getu8();
            return time;
        }

        public override string GetSerialNO()
        {
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");
            // Sends command 0x4C and reads a big-endian 32-bit value at offset 4.
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x4c);

            SendTimeout(timeout, send);

            int code = send.getu8at(3);
            if (code != 0)
                throw new ReaderCodeException("SerialNO parameter acquisition failed:", code);
            send.readIndex = 4;
            int no = send.getu32();
            // Formats as lowercase hex padded to at least four digits: 0x12 becomes "0012" and
            // 0x1A2B3C becomes "1a2b3c". A value with the top bit set is negative as an int and
            // prints as eight hex digits.
            string sno = no.ToString("x4");
            return sno;
        }

        public override int GetReturnLoss()
        {
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");
            if (16 == module)
            {
                throw new ReaderCommException("Does not support this feature");
            }
            // Read form of SetReturnLoss: command 0x6E with 0x00, answered by one byte at offset
            // 4.
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x6E);
            send.setu8(0x00);

            SendTimeout(timeout, send);

            int code = send.getu8at(3);
            if (code != 0)
                throw new ReaderCodeException("ReturnLoss parameter acquisition failed:", code);
            send.readIndex = 4;
            int value = send.getu8();
            return value;
        }

        public override int GetCacheTagLength()
        {
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");
            if(16==module||33==module)
                throw new ReaderCommException("Does not support this feature");
            // Command 0x71; the single byte at offset 4 is returned.
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x71);

            SendTimeout(timeout, send);

            int code = send.getu8at(3);
            if (code != 0)
                throw new ReaderCodeException("CacheTagLength parameter acquisition failed:", code);
            int len = send.getu8at(4);
            return len;
        }

        public override int GetCacheTagNum()
        {
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");
            if (16 == module)
            {
                throw new ReaderCommException("Does not support this feature");
            }
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x74);

            SendTimeout(timeout, send);

            int code = send.getu8at(3);
            if (code != 0)
                throw new ReaderCodeException("CacheTagNum parameter acquisition failed :", code);
            // The count is a big-endian 16-bit value at offsets 4 and 5, so it ranges from 0 to
            // 65535.
            int num = send.getu16at(4);
            return num;
        }

        /// <summary>
        /// Has no readmode check, so it also works in real-time mode. It flushes, sends command
        /// 0x77 and reads frames until one for 0x77 arrives, skipping the others. The mode byte at
        /// offset 4 is stored in readmode and returned.
        /// </summary>
        public override int GetReadMode()
        {
            if (16 == module)
            {
                throw new ReaderCommException("Does not support this feature");
            }
            int reTryTimes = 0;
            Message send = null;
            int code = 0;
            bool received = false;
            while (!received)
            {
                reTryTimes++;
                if (reTryTimes > 10)
                    throw new ReaderCommException("ReadMode parameter acquisition failed");

                send = new Message();
                send.setu8(0xFF);
                send.setu8(0x77);
                _serialPort.Flush();
                SendMessage(timeout, send);

                code = 0;
               
                while (true)
                {
                    int re = ReceiveMessage(timeout, send);
                    if (re == -1)
                        break;

                    send.readIndex = 2;
                    int cmd = send.getu8();
                    if (0x77 == cmd)
                    {
                        code = send.getu8();
                        received = true;
                        break;
                    }
                }
            }
            if (code != 0)
                throw new ReaderCodeException("ReadMode parameter acquisition failed:", code);
            int mode = send.getu8at(4);
            readmode = mode;
            return mode;
        }

        public override int GetWritePower()
        {
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");
            if (16 == module)
            {
                throw new ReaderCommException("Does not support this feature");
            }
            // Command 0x7A; the byte at offset 4 is returned as read.
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x7A);

            SendTimeout(timeout, send);

            int code = send.getu8at(3);
            if (code != 0)
                throw new ReaderCodeException("WritePower parameter acquisition failed:", code);
            int temp = send.getu8at(4);
            return temp;
        }

        public override int GetRetryTimes()
        {
            if (16 == module)
            {
                throw new ReaderCommException("Does not support this feature");
            }
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");
            // Read form of SetRetryTimes: command 0x7B with 0x00.
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x7B);
            send.setu8(0x00);
            SendTimeout(timeout, send);

            int code = send.getu8at(3);
            if (code != 0)
                throw new ReaderCodeException("RetryTimes parameter acquisition failed:", code);
            int temp = send.getu8at(4);
            return temp;
        }

        public override int GetDRM()
        {
            if (16 == module)
            {
                throw new ReaderCommException("Does not support this feature");
            }
            // Read form of SetDRM: command 0x90 with 0x00. Unlike most getters it has no readmode
            // check.
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x90);
            send.setu8(0x00);
            SendTimeout(timeout, send);

            int code = send.getu8at(3);
            if (code != 0)
                throw new ReaderCodeException("DRM parameter acquisition failed:", code);
            int temp = send.getu8at(4);
            return temp;
        }

        /// <summary>
        /// 获取IP等配置信息
        /// </summary>
        public override Ip_Info GetIp()
        {
            // Command 0xB3 with two 0x00 bytes, sent and received without a flush.
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0xB3);
            send.setu8(0x00);
            send.setu8(0x00);

            SendMessage(timeout, send);
            ReceiveMessage(timeout, send);

            int code = send.getu8at(3);
            if (code != 0)
                throw new ReaderCodeException("IP Error:", code);
            Ip_Info info = new Ip_Info();
            // The first payload byte, at offset 4, is skipped; address, mask and gateway octets
            // follow from offset 5.
            send.readIndex = 5;
            info.Ip1 = send.getu8();
            info.Ip2 = send.getu8();
            info.Ip3 = send.getu8();
            info.Ip4 = send.getu8();

            info.Mask1 = send.getu8();
            info.Mask2 = send.getu8();
            info.Mask3 = send.getu8();
            info.Mask4 = send.getu8();

            info.Gate1 = send.getu8();
            info.Gate2 = send.getu8();
            info.Gate3 = send.getu8();
            info.Gate4 = send.getu8();
            return info;
        }

        public override string getVersion()
        {
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0xB4);

            SendTimeout(timeout, send);

            int code = send.getu8at(3);
            if (code != 0)
                throw new ReaderCodeException("Version parameter acquisition failed", code);
            send.readIndex = 4;
            int Maintri1= send.getu8();
            int Maintri2 = send.getu8();
            int Sectri3 = send.getu8();
            int bootloader = send.getu8();


            string version = Maintri1.ToString() + "." + Maintri2.ToString() + "." + Sectri3.ToString() + "." + bootloader.ToString();

            return version;
        }
        /// <summary>
        /// Turns the antenna field of a tag frame into a 1-based antenna number. Types 32 and 38
        /// send a one-hot bitmask, so 0x08 maps to 4 and 0x80 (type 38 only) to 8. A value without
        /// exactly one known bit set, such as 0x03, gives 0. Type 39 sends a zero-based index, so 5
        /// becomes 6, and any other type gives 0.
        /// </summary>
        private int antParse(int value)
        {
            int ant = 0;
            if (32 == module)
            {
                switch (value)
                {
                    case 0x01:
                        ant = 1;
                        break;
                    case 0x02:
                        ant = 2;
                        break;
                    case 0x04:
                        ant = 3;
                        break;
                    case 0x08:
                        ant = 4;
                        break;
                    case 0x03:
                        break;	                
                  }
            }
            else if (38 == module)
            {
                switch (value)
                {
                    case 0x01:
                        ant = 1;
                        break;
                    case 0x02:
                        ant = 2;
                        break;
                    case 0x04:
                        ant = 3;
                        break;
                    case 0x08:
                        ant = 4;
                        break;
                    case 0x10:
                        ant = 5;
                        break;
                    case 0x20:
                        ant = 6;
                        break;
                    case 0x40:
                        ant = 7;
                        break;
                    case 0x80:
                        ant = 8;
                        break;	                
                }
            }
            else if (39 == module)
            {
                ant = value + 1;
            }

            return ant;
            
        }

	    //tagdata message 解析方法
        private void TagDataParse(Message m)
        {
            // Frames with command 0xEE and status 0x28 carry no tags and are dropped. From offset
            // 4 the layout is an antenna byte and a tag count, then for each tag a length byte,
            // that many EPC bytes and an RSSI byte. Each tag raises OnTagRead carrying the frame's
            // total count.
            if (0xee==m.getu8at(2)&&0x28==m.getu8at(3))
                return;
            int count = 1;

            m.readIndex = 4;
            int ant = m.getu8();
            // Only types 32, 38 and 39 translate the antenna field; other types pass it through
            // raw.
            if (module == 32 || module == 38 || module == 39)
                ant = antParse(ant);

            if (module == 16)
            {
                count = m.getu8();
                // A zero count returns at once for type 16; for other types the loop just runs
                // zero times.
                if (count == 0)
                    return;
            }
            else
            {
                count = m.getu8();
            }

            for (int i = 0; i < count; i++)
            {
                int epclen = m.getu8();
                byte[] epcid = new byte[epclen];
                m.getbytes(epcid, epclen);
                int rssi = m.getu8();

                TagData tag = new TagData(ant, count, epclen, rssi, epcid); 
                OnTagRead(tag);
            }
        }

        /// <summary>
        /// 盘存标签
        /// </summary>
        /// <param name="value"></param>
        /// <param name="filter"></param>
        public override void Inventry(Gen2.InventryValue value, Gen2.Select filter)
        {
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");
            if (value == null)
                throw new ReaderCommException("value cannot be NULL");
            // Command 0x01 starts with Q and session. The filter, TID and target groups follow
            // only when requested, and never for type 16.
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x01);
            send.setu8(value.q);
            send.setu8(value.session);
            if (filter != null&&!(module==16))
            {
                send.setu8((int)filter.bank);
                send.setu16(filter.maskAdr);
                send.setu8(filter.maskLen);
                send.setbytes(filter.maskData);
            }
            if (value.isTID&&!(module==16))
            {
                send.setu8(value.adrTID);
                send.setu8(value.lenTID);
            }
            if (value.isTarget&&!(module==16))
            {
                send.setu8(value.target);
                // Target antenna n is encoded as 0x80 + n - 1. Antennas 1..4 are allowed for all
                // types, 5..8 for 38 and 39, and 9..16 for 39 only; antenna 10 on type 39 gives
                // 0x89, and anything else stays 0x00.
                int ant = 0x00;
                if (1 == value.ant)
                {
                    ant = 0x80;
                }
                else if (2 == value.ant)
                {
                    ant = 0x81;
                }
                else if (3 == value.ant)
                {
                    ant = 0x82;
                }
                else if (4 == value.ant)
                {
                    ant = 0x83;
                }
                if (38 == module || 39 == module)
                {
                    if (5 == value.ant)
                        ant = 0x84;
                    else if (6 == value.ant)
                        ant = 0x85;
                    else if (7 == value.ant)
                        ant = 0x86;
                    else if (8 == value.ant)
                        ant = 0x87;
                }
                if (39 == module)
                {
                    if (9 == value.ant)
                        ant = 0x88;
                    else if (10 == value.ant)
                        ant = 0x89;
                    else if (11 == value.ant)
                        ant = 0x8A;
                    else if (12 == value.ant)
                        ant = 0x8B;
                    else if (13 == value.ant)
                        ant = 0x8C;
                    else if (14 == value.ant)
                        ant = 0x8D;
                    else if (15 == value.ant)
                        ant = 0x8E;
                    else if (16 == value.ant)
                        ant = 0x8F;
                }
                send.setu8(ant);
                send.setu8(value.scanTime);   
            }
	       
            SendMessage(timeout, send);
            
            // The reader answers with several frames, each overwriting send. Status 0xF8 or 0x02
            // ends the loop, and 0x04 reports a full memory through OnReadException and ends it.
            // Status 0x01 ends it before parsing, except on type 16, where that frame is parsed
            // first. Any other status is handled as a tag frame.
            while (true)
            {
                ReceiveMessage(timeout, send);
                int code = send.getu8at(3);
                if (0xF8== code)
                {
                    break;
                }
                else if (0x02 == code)
                {
                    break;
                }
                else if (0x04 == code)
                {
                    OnReadException(new ReaderCodeException("Reader memory is full", code));
                    break;
                }
                
                if (16 != module && 0x01== code)
                    break;
                TagDataParse(send);

                if (0x01 == code)
                    break;
            }
        }
        /// <summary>
        /// 停止盘存
        /// </summary>
        public override void Inventry_stop()
        {
            if (16 == module)
            {
                throw new ReaderCommException("Does not support this feature");
            }
            // Sends command 0x93 and does not read a reply.
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x93);
            SendMessage(timeout, send);
        }
        /// <summary>
        /// 解析盘存标签及数据数据mix
        /// </summary>
        /// <param name="m"></param>
        /// <param name="value"></param>
        /// <param name="t"></param>
        private void TagDataParse_mix(Message m, int value, TagData t)
        {   
            // Frames with command 0xEE and status 0x28 are skipped. From offset 4 the layout is
            // antenna, a data byte, a number byte, a length byte, that many bytes and an RSSI
            // byte. When value is 0 the bytes are the EPC and fill t's antenna, number, length,
            // RSSI and EPC; otherwise they are the memory read from the tag and only go to t.Data.
            if (0xee==m.getu8at(2)&&0x28==m.getu8at(3))
                return;
            m.readIndex = 4;
            int anttemp = m.getu8();
            int ant = antParse(anttemp);
            int dat = m.getu8();
            int num = m.getu8();
            int epclen = m.getu8();
            byte[] epcid = new byte[epclen];
            m.getbytes(epcid, epclen);
            int rssi = m.getu8();
            if (value == 0)
            {
                t.Ant = ant;
                t.Num = dat;
                t.EpcLen = epclen;
                t.Rssi = rssi;
                t.EpcBytes = epcid;
            }
            else
            {
                t.Data = epcid;
            }               
        }

        /// <summary>
        /// 盘存标签并读取标签数据
        /// </summary>
        /// <param name="embed"></param>
        /// <param name="filter"></param>
        public override void Inventry_mix(Gen2.EmbedTagOp embed, Gen2.Select filter)
        {
            if (16==module)
            {
                throw new ReaderCommException("Does not support this feature");
            }
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");
            if (embed == null)
                throw new ReaderCommException("embed cannot be NULL");
            
            // Command 0x19 sends Q, session and the optional select filter. Then come the bank,
            // 16-bit word address, length and 32-bit password of the memory to read, and the
            // optional target group, encoded as in Inventry.
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x19);
            send.setu8(embed.q);
            send.setu8(embed.session);
            if (filter != null)
            {
                send.setu8((int)filter.bank);
                send.setu16(filter.maskAdr);
                send.setu8(filter.maskLen);
                send.setbytes(filter.maskData);
            }

            send.setu8((int)embed.bank);
            send.setu16(embed.ReadAdr);
            send.setu8(embed.ReadLen);
            send.setu32(embed.PassWord);
            if (embed.isTarget)
            {
                send.setu8(embed.Target);
                int ant=0x00;
                if (1 == embed.ant)
                {
                    ant=0x80;
                }
                else if (2 == embed.ant)
                {
                    ant = 0x81;
                }
                else if (3 == embed.ant)
                {
                    ant =0x82;
                }
                else if  (4 == embed.ant)
                {
                    ant = 0x83;
                }   
              if (38 == module || 39 == module)
              {
                  if (5 == embed.ant)
                      ant = 0x84;
                  else if (6 == embed.ant)
                      ant = 0x85;
                  else if (7 == embed.ant)
                      ant = 0x86;
                  else if (8 == embed.ant)
                      ant = 0x87;
              }
              if (39 == module)
              {
                      if (9 ==embed.ant)
                          ant=0x88;
                      else if(10==embed.ant)
                          ant=0x89;
                      else if(11==embed.ant)
                          ant=0x8A;
                      else if(12==embed.ant)
                          ant=0x8B;
                      else if(13==embed.ant)
                          ant=0x8C;
                      else if(14==embed.ant)
                          ant=0x8D;
                      else if(15==embed.ant)
                          ant=0x8E;
                      else if(16==embed.ant)
                          ant=0x8F;
              }
              send.setu8(ant);
              send.setu8(embed.ScanTime); 
            }

            TagData t = null;
            SendMessage(timeout, send);
            while (true)
            {
                ReceiveMessage(timeout, send);
                int code = send.getu8at(3);
                
                // Status 0xF8 is reported as an antenna detection error before stopping; 0x01 and
                // 0x02 end the loop without a report.
                if (0xF8== code)
                {
                    OnReadException(new ReaderCodeException("Antenna detection error", code));
                    break;
                }
                else if (0x01== code|| 0x02 == code)
                    break;
                else if (0x04 == code)
                {
                    OnReadException(new ReaderCodeException("Reader memory is full", code));
                    break;
                }
                // Bit 0x80 of byte 6 tells the two frame kinds apart. When it is clear, a new
                // TagData is started from an EPC frame; when it is set, the data bytes go into the
                // latest TagData and OnTagRead is raised. t carries over between iterations, so
                // each data frame must follow its EPC frame.
                int mix = send.getu8at(6) & 0x80;
                if (mix == 0)
                {
                    t = new TagData();
                    TagDataParse_mix(send, mix, t);
                }
                else
                {
                    TagDataParse_mix(send, mix, t); 
                    OnTagRead(t);
                }
            }
        }


        /// <summary>
        /// 实时模式
        /// </summary>
        private void RealStart()
        {
            // Body of the real-time thread: while isReal is set it reads one frame into a fresh
            // Message and hands it to TagDataParse. Every exception, timeouts and CRC failures
            // included, is swallowed, so the loop keeps listening. isReal is checked only between
            // frames, so stopping waits for the current receive to end.
            if (16 == module)
            {
                throw new ReaderCommException("Does not support this feature");
            }
            Console.WriteLine("RealStart");
            int timeout = 1000;
            while (isReal)
            {
                try
                {
                    Message msg = new Message();
                    ReceiveMessage(timeout, msg);
                    TagDataParse(msg);
                }
                catch (Exception)
                {
                   
                }
            }
            Console.WriteLine("RealStart exit");
        }
        public override void RealTimeReadStart()
        {
            if (16 == module)
            {
                throw new ReaderCommException("Does not support this feature");
            }
            // Does nothing if a thread already exists. The new thread is a background thread, so
            // it does not keep the process alive.
            if (real_thread != null)
                return;
            isReal = true;
            real_thread = new Thread(RealStart);
            real_thread.IsBackground = true;
            real_thread.Start();
            
        }

        /// <summary>
        /// 停止实时
        /// </summary>
        public override void RealTimeReadStop()
        {
            if (16 == module)
            {
                throw new ReaderCommException("Does not support this feature");
            }
            // Clears isReal and joins the thread, unless called from that same thread, where Join
            // would never return. real_thread is reset so that a later RealTimeReadStart can
            // create a new thread.
            if (real_thread != null)
            {
                isReal = false;
                if (Thread.CurrentThread != real_thread)
                    real_thread.Join();
                real_thread = null;
            }
        }

        /// <summary>
        /// 单标签读数据
        /// </summary>
        /// <param name="epcData"></param>
        /// <param name="readData"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        public override byte[] ReadSingleTag(byte[] epcData, Gen2.ReadData readData, Gen2.Select filter)
        {
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");
            if (readData == null)
                throw new ReaderCommException("ReadData cannot be null");
            if (epcData == null && filter == null)
                throw new ReaderCommException("epcData and filter cannot be null at the same time");
            // Command 0x02 picks the tag in one of two ways. One form gives the EPC length in
            // 16-bit words and its bytes; the other puts 0xFF in that slot and the select filter
            // at the end. Both forms carry bank, word pointer, length and access password.
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x02);
            if (epcData != null)
            {
                // The length is in 16-bit words, so a 12-byte EPC sends 6; an odd byte count is
                // rounded down.
                int epclen = epcData.Length / 2;
                send.setu8(epclen);
                send.setbytes(epcData);
                send.setu8((int)readData.bank);
                send.setu8(readData.wordPtr);
                send.setu8(readData.len);
                send.setu32(readData.password);
            }
            else // Filter
            {
                send.setu8(0xFF);
                send.setu8((int)readData.bank);
                send.setu8(readData.wordPtr);
                send.setu8(readData.len);
                send.setu32(readData.password);
                send.setu8((int)filter.bank);
                send.setu16(filter.maskAdr);
                send.setu8(filter.maskLen);
                send.setbytes(filter.maskData);
            }

            SendMessage(timeout, send);
            ReceiveMessage(timeout, send);

            int code = send.getu8at(3);
            if (code == 0x00)
            {
                // Payload length is the length byte minus 5 for address, command, status and two
                // CRC bytes: a length byte of 13 gives 8 data bytes from offset 4.
                int len = send.getu8at(0)-5;
                send.readIndex = 4;
                byte[] readbytes = new byte[len];
                send.getbytes(readbytes, len);

                return readbytes;

            }
            else
                throw new ReaderCodeException("Status code exception", code);
        }

        /// <summary>
        /// 写标签数据
        /// </summary>
        /// <param name="epcData"></param>
        /// <param name="writeData"></param>
        /// <param name="filter"></param>
        public override void WriteMemory(byte[] epcData, Gen2.WriteData writeData, Gen2.Select filter)
        {
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");
            if (writeData == null)
                throw new ReaderCommException("writeData cannot be null");
            if (epcData == null && filter == null)
                throw new ReaderCommException("epcData and filter cannot be null at the same time");
            // wordLen must match the data counted in 16-bit words, so 4 words needs 8 bytes.
            if (writeData.wordLen != writeData.data.Length / 2)
                throw new ReaderCommException("The length does not match the actual data");


            // Command 0x03 puts the word count first. Then come the EPC or the 0xFF selector as in
            // ReadSingleTag, bank, word pointer, data bytes and access password; in the filter
            // form the select filter comes last.
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x03);
            send.setu8(writeData.wordLen);
            if (epcData != null)
            {
                int epclen = epcData.Length / 2;
                send.setu8(epclen);
                send.setbytes(epcData);
                send.setu8((int)writeData.bank);
                send.setu8(writeData.wordPtr);
                send.setbytes(writeData.data);
                send.setu32(writeData.accessPassword);
            }
            else // Filter
            {
                send.setu8(0xFF);
                send.setu8((int)writeData.bank);
                send.setu8(writeData.wordPtr);
                send.setbytes(writeData.data);
                send.setu32(writeData.accessPassword);
                send.setu8((int)filter.bank);
                send.setu16(filter.maskAdr);
                send.setu8(filter.maskLen);
                send.setbytes(filter.maskData);
            }

            SendMessage(timeout, send);
            ReceiveMessage(timeout, send);
            int code = send.getu8at(3);
            if (code != 0x00)
            {
                throw new ReaderCodeException("Status code exception", code);
            }
        }

        /// <summary>
        /// 写EPC
        /// </summary>
        /// <param name="writeData"></param>
        public override void WriteEPC(Gen2.WriteData writeData)
        {
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");
            if (writeData.wordLen != writeData.data.Length / 2)
                throw new ReaderCommException("The length does not match the actual data");
            // Command 0x04 sends the word count, access password and new EPC bytes, with no tag
            // selector.
            Message send = new Message();
            send.setu8(0xff);
            send.setu8(0x04);
            send.setu8(writeData.wordLen);
            send.setu32(writeData.accessPassword);
            send.setbytes(writeData.data);

            SendMessage(timeout, send);
            ReceiveMessage(timeout, send);

            int code = send.getu8at(3);

            if (code != 0x00)
            {
                throw new ReaderCodeException("Status code exception", code);
            }
        }

        /// <summary>
        /// 销毁标签
        /// </summary>
        /// <param name="epcData"></param>
        /// <param name="killPassword"></param>
        /// <param name="filter"></param>
        public override void KillTag(byte[] epcData, int killPassword, Gen2.Select filter)
        {
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");
            if (epcData == null && filter == null)
                throw new ReaderCommException("epcData and filter cannot be null at the same time");
            // A kill password of 0 is refused before the frame is built. Command 0x05 then sends
            // the EPC form, or 0xFF plus the filter, around the 32-bit password.
            if (killPassword == 0)
                throw new ReaderCommException("Destroy password cannot be 0");
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x05);
            if (epcData != null)
            {
                int epclen = epcData.Length / 2;
                send.setu8(epclen);
                send.setbytes(epcData);
                send.setu32(killPassword);
            }
            else //filter
            {
                send.setu8(0xFF);
                send.setu32(killPassword);
                send.setu8((int)filter.bank);
                send.setu16(filter.maskAdr);
                send.setu8(filter.maskLen);
                send.setbytes(filter.maskData);
            }

            SendMessage(timeout, send);
            ReceiveMessage(timeout, send);          

            int code = send.getu8at(3);
            if (code != 0x00)
            {
                throw new ReaderCodeException("Status code exception", code);
            }
        }

        /// <summary>
        /// 锁定标签
        /// </summary>
        /// <param name="epcData"></param>
        /// <param name="bank"></param>
        /// <param name="action"></param>
        /// <param name="accessPassword"></param>
        /// <param name="filter"></param>
        public override void LockTag(Gen2.LockBank bank, int action, int accessPassword, byte[] epcData, Gen2.Select filter)
        {
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");
            if (epcData == null && filter == null)
                throw new ReaderCommException("epcData and filter cannot be null at the same time");
            // An access password of 0 is refused. Command 0x06 carries the lock bank and action
            // byte before the password, with the same EPC or filter selection as the other tag
            // operations.
            if (accessPassword == 0)
                throw new ReaderCommException("Access password cannot be 0");
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x06);
            if (epcData != null)
            {
                int epclen = epcData.Length / 2;
                send.setu8(epclen);
                send.setbytes(epcData);
                send.setu8((int)bank);
                send.setu8(action);
                send.setu32(accessPassword);
            }
            else
            {
                send.setu8(0xFF);
                send.setu8((int)bank);
                send.setu8(action);
                send.setu32(accessPassword);
                send.setu8((int)filter.bank);
                send.setu16(filter.maskAdr);
                send.setu8(filter.maskLen);
                send.setbytes(filter.maskData);
            }

            SendMessage(timeout, send);
            ReceiveMessage(timeout, send);          

            int code = send.getu8at(3);
            if (code != 0x00)
            {
                throw new ReaderCodeException("Status code exception", code);
            }
        }

        /// <summary>
        /// 擦除标签数据
        /// </summary>
        /// <param name="block"></param>
        /// <param name="epcData"></param>
        /// <param name="filter"></param>
        public override void BlockErase(Gen2.BlockErase block, byte[] epcData, Gen2.Select filter)
        {
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");
            if (epcData == null && filter == null)
                throw new ReaderCommException("epcData and filter cannot be null at the same time");
            if (block == null)
                throw new ReaderCommException("block cannot be NULL");
            // Command 0x07 uses the same selector forms; bank, word pointer, length and password
            // come from block.
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0x07);
            if (epcData != null)
            {
                int epclen = epcData.Length / 2;
                send.setu8(epclen);
                send.setbytes(epcData);
                send.setu8((int)block.bank);
                send.setu8(block.wordPtr);
                send.setu8(block.len);
                send.setu32(block.accessPassword);
            }
            else
            {
                send.setu8(0xff);
                send.setu8((int)block.bank);
                send.setu8(block.wordPtr);
                send.setu8(block.len);
                send.setu32(block.accessPassword);
                send.setu8((int)filter.bank);
                send.setu16(filter.maskAdr);
                send.setu8(filter.maskLen);
                send.setbytes(filter.maskData);
            }

            SendMessage(timeout, send);
            ReceiveMessage(timeout, send);          

            int code = send.getu8at(3);
            if (code != 0x00)
            {
                throw new ReaderCodeException("Status code exception", code);
            }
        }


        /// <summary>
        /// 读单标签
        /// </summary>
        /// <returns></returns>
        public override TagData ReadSingleEPC()
        {
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");
            // Command 0x0F. The reply is decoded from offset 4 as antenna, count, EPC length, EPC
            // bytes and RSSI. The antenna byte is returned as received, without going through
            // antParse.
            Message send = new Message();
            send.setu8(0xFF);
	        send.setu8(0x0F);
	
            SendTimeout(timeout, send);
            send.readIndex = 4;
            int ant = send.getu8();
            int count = send.getu8();
            int epclen = send.getu8();
            byte[] epcid=new byte[epclen];
            send.getbytes(epcid, epclen);
            int rssi = send.getu8();

            TagData tag = new TagData(ant, count, epclen, rssi, epcid);     
            return tag;
        }

        public override void SetBuzzer(int value)
        {
            if (1 == readmode)
                throw new ReaderCommException("The current reader is in real-time mode, this command is not supported");

            // Command 0x40 with the value byte as given.
            Message send = new Message();
            send.setu8(0xFF);
	        send.setu8(0x40);
            send.setu8(value);

            SendTimeout(timeout, send);

            int code = send.getu8at(3);
            if (code != 0)
                throw new ReaderCodeException("Buzzer configuration failed:", code);
        }

        /// <summary>
        /// GPO frames go over the TCP transport, never the serial one, and are refused when the
        /// serial transport is a SerialTransportNative. If no TCP transport exists, one is opened
        /// here. When no GPI listener is running it is closed again after sending; otherwise it
        /// stays open for the listener.
        /// </summary>
        public override void SetGPO(int id,int high,int time)
        {
            if (_serialPort is SerialTransportNative)
                throw new ReaderCommException("RS232 does not support this function");
            if(transportTCP==null)
            {
                gpio_init();
            }
            int ID = id;
            // Only type 32 uses the requested pin number; every other type always drives pin 1.
            if (!(module==32))
                ID = 0x01;
            Message send = new Message();
            send.setu8(0xFF);
            send.setu8(0xB2);
            send.setu8(ID);
            send.setu8(high);
            send.setu8(time);
            send.setu8(0x00);
            send.setu8(0x00);
            // The length byte and CRC are added by hand in the same way as SendMessage, because
            // SendMessage writes to the serial transport.
            send.data[0] = (byte)(send.writeIndex + 1);
            int crc = calcCrc(send.data, send.writeIndex);
            send.setu8(crc & 0xff);
            send.setu8((crc >> 8) & 0xff);
            transportTCP.SendBytes(send.writeIndex, send.data, 0);
            if (gpio_thread == null)
            {
                transportTCP.Shutdown();
                transportTCP = null;
            }
        }

        public override void Gpi_Listeners_start()
        {
           // Returns at once if a listener thread already exists. Otherwise it makes sure the TCP
           // transport is open, sets isGpi and starts ReceiveGpio on a background thread.
           if(gpio_thread!=null)
           {
               return;
           }
           if (_serialPort is SerialTransportNative)
               throw new ReaderCommException("RS232 does not support this function");
           if (transportTCP == null)
           {
               gpio_init();
           }
           isGpi =true;
           gpio_thread = new Thread (ReceiveGpio);
           gpio_thread.IsBackground = true;
           gpio_thread.Start();
        }

        public override void Gpi_Listeners_stop()
        {
            // The thread reference is copied first because ReceiveGpio sets gpio_thread to null
            // when it exits. isGpi is cleared before the transport is shut down, so an exception
            // reaching ReceiveGpio after this point is not reported; Join then waits for the
            // thread to finish.
            Thread thread = gpio_thread;
            isGpi = false;
            if (transportTCP != null)
            {
                transportTCP.Shutdown();
                transportTCP = null;
            }
            if (thread != null)
                thread.Join();
            gpio_thread = null;
        }
        /// <summary>
        /// Reads 7-byte GPI frames until isGpi is cleared or a receive returns 0. Byte 3 is the pin
        /// id and byte 4 its level, and id 0 is not reported. An exception while isGpi is still set
        /// clears the flag and is reported once through OnReadException. Either way the thread
        /// clears gpio_thread on exit.
        /// </summary>
        private void ReceiveGpio()
        {
            Gpio_Pin gpio = null;
            try
            {
                while (isGpi)
                {
                    byte[] b = new byte[256];
                    int rece_num = transportTCP.ReceiveBytes(7, b, 0);
                    if (rece_num == 0)
                    {
                        break;
                    }
                    gpio = new Gpio_Pin();
                    gpio.Id = b[3];
                    gpio.High = b[4];
                    if(gpio.Id!=0)
                    OnReadGpio(gpio);
                }
            }
            catch( Exception e)
            {
                if (isGpi)
                {
                    isGpi = false;
                    OnReadException(new ReaderException(e.Message));
                }
                Console.WriteLine("error111:"+e.Message);
            }
            gpio_thread = null;
        }
        /// <summary>
        /// Sends one firmware chunk as 0xFF, a length byte, 0x0D and the chunk, with no CRC, then
        /// waits for one reply of up to 256 bytes. Success is a reply whose byte 2 is 0x0D and byte
        /// 3 is 0. Anything else, including an empty read, returns -1.
        /// </summary>
        private int writeFlash(int length, byte[] data, int offset)
        {
            List<byte> list = new List<byte>();
            int len = data.Length;
            list.Add(0XFF);
            // The length byte comes from data.Length, not from length, so the two agree only when
            // the whole array is sent, as FirmWare_Update does. A 240-byte chunk gives a length
            // byte of 0xF0 and a 243-byte frame.
            list.Add((byte)len);
            list.Add(0X0D);           
            byte[] _data = new byte[length];
            Array.Copy(data, offset, _data, 0, length);
            list.AddRange(_data);
            byte[] receive = new byte[256];
            _serialPort.SendBytes(list.ToArray().Length, list.ToArray(), 0);
            int rece_num = _serialPort.ReceiveBytes(256, receive, 0);
            if (rece_num == 0)
                return -1;
            for (int i = 0; i < rece_num; i++)
                Console.Write(" " + receive[i]);
            Console.WriteLine("");
            if (receive[2]==0x0D && receive[3] == 0x00)
                return 0;
            return -1;
        }
        public override void ReaderHeart()
        {
            // Sends a frame with bytes 0, 40 and 0 after the length byte and does not read a
            // reply.
            Message send = new Message();
            send.setu8(0);
            send.setu8(40);
            send.setu8(0);

            SendMessage(timeout, send);
        }
        public override void FirmWare_Update(string firmwarePath)
        {
            // Streams the file to the reader in 240-byte chunks through writeFlash, counting down
            // the length taken from FileInfo. A 1000-byte file goes out as four 240-byte chunks
            // and one of 40. A failed chunk throws ArgumentException and stops the update, and the
            // chunks already sent are not undone. An empty read before the count reaches zero
            // means the file got shorter while it was being read.
            using (FileStream _firmwareStream = new FileStream(firmwarePath, FileMode.Open, FileAccess.Read))
            using (BinaryReader br = new BinaryReader(_firmwareStream))
            {
                FileInfo _firmwareFile = new FileInfo(firmwarePath);
                long _firmwareLength = _firmwareFile.Length;
                int rt_code = 0;
                while (_firmwareLength > 0)
                {
                    byte[] data = br.ReadBytes(240);
                    if (data.Length == 0)
                        throw new ArgumentException("Firmware _stream too short.  Ran out of data before reaching declared length.");

                    rt_code = writeFlash(data.Length, data, 0);
                    if (rt_code < 0)
                        throw new ArgumentException("failed");
                    _firmwareLength -= data.Length;
                }
            }
        }

    }
}
