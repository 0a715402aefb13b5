/*
 * The abstract reader that callers program against: every operation is abstract, while the base
 * keeps the tag, exception and GPIO events and the protected methods that raise them. A subclass
 * does the I/O and calls OnTagRead, OnReadException or OnReadGpio to pass results to subscribers,
 * and handlerRemove to drop them all. The example connects first, subscribes to TagRead, runs one
 * inventory with a null filter and ends with ShutDown.
 */
using System;

namespace SReaderAPI {
    /// <summary>
    /// 读写器抽象类：SerialReader 实现的全部操作，以及标签、异常和 GPIO 事件
    /// </summary>
    public abstract class SReader {
        /// <summary>
        /// Subscribers receive the TagData passed to OnTagRead; the example prints its EPC, antenna
        /// and RSSI.
        /// </summary>
        public event EventHandler<TagReadDataEventArgs> TagRead;
        /// <summary>
        /// Handlers see only the exception's message, because ReaderExceptionEventArgs keeps
        /// nothing else.
        /// </summary>
        public event EventHandler<ReaderExceptionEventArgs> ReadException;
        public event EventHandler<GpioStatusEventArgs> GpioStatus;

        public abstract void Connect();
        public abstract void ShutDown();
        public abstract int getCurReadMode();
        public abstract ReaderInfo GetReaderInfo();
        public abstract void SetReaderPower(int power);
        public abstract void SetPortReadPower(int[] antPower);
        public abstract void SetRate(int rate);
        public abstract void SetWritePower(int enable, int power);
        public abstract void SetRegion(Region region);
        public abstract void SetScanTime(int time);
        public abstract void SetAntenna(int[] antList);
        public abstract void SetCheckAnt(int value);
        public abstract void SetHeartBeatTime(int time);
        public abstract void SetRetryTimes(int value);
        public abstract void SetProfile(int profile);
        public abstract void SetDRM(bool enable);
        public abstract void SetReturnLoss(int value);
        public abstract void SetTagLength(int len);
        public abstract void SetReadMode(int mode);
        public abstract void SetIP(Ip_Info info);
        public abstract void SetRealTimeParam(RealTimeParam param, Gen2.Select filter);
        public abstract RealTimeParam GetRealTimeParam();
        public abstract int[] GetPortReadPower();
        public abstract int GetHeartBeatTime();
        public abstract string GetSerialNO();
        public abstract int GetReturnLoss();
        public abstract int GetCacheTagLength();
        public abstract int GetCacheTagNum();
        public abstract int GetReadMode();
        public abstract int GetWritePower();
        public abstract int GetRetryTimes();
        public abstract int GetDRM();
        public abstract Ip_Info GetIp();
        public abstract string getVersion();
        public abstract void Inventry(Gen2.InventryValue value, Gen2.Select filter);
        public abstract void Inventry_stop();
        public abstract void Inventry_mix(Gen2.EmbedTagOp embed, Gen2.Select filter);
        public abstract void RealTimeReadStart();
        public abstract void RealTimeReadStop();
        public abstract byte[] ReadSingleTag(byte[] epcData, Gen2.ReadData readData, Gen2.Select filter);
        public abstract void WriteMemory(byte[] epcData, Gen2.WriteData writeData, Gen2.Select filter);
        public abstract void WriteEPC(Gen2.WriteData writeData);
        public abstract void KillTag(byte[] epcData, int killPassword, Gen2.Select filter);
        public abstract void LockTag(Gen2.LockBank bank, int action, int accessPassword, byte[] epcData, Gen2.Select filter);
        public abstract void BlockErase(Gen2.BlockErase block, byte[] epcData, Gen2.Select filter);
        public abstract TagData ReadSingleEPC();
        public abstract void SetBuzzer(int value);
        public abstract void SetGPO(int id, int high, int time);
        public abstract void Gpi_Listeners_start();
        public abstract void Gpi_Listeners_stop();
        public abstract void ReaderHeart();
        public abstract void FirmWare_Update(string firmwarePath);

        protected void OnTagRead(TagData tag)
        {
            // The delegate is copied to a local before the null check, so a subscriber removed on
            // another thread between the check and the call cannot cause a NullReferenceException.
            EventHandler<TagReadDataEventArgs> handler = TagRead;
            if (handler != null)
                handler(this, new TagReadDataEventArgs(tag));
        }

        protected void OnReadException(ReaderException ex)
        {
            EventHandler<ReaderExceptionEventArgs> handler = ReadException;
            if (handler != null)
                handler(this, new ReaderExceptionEventArgs(ex));
        }

        protected void OnReadGpio(Gpio_Pin pin)
        {
            EventHandler<GpioStatusEventArgs> handler = GpioStatus;
            if (handler != null)
                handler(this, new GpioStatusEventArgs(pin));
        }

        protected void OnLog(string message)
        {
            // Logging only writes to the console; no event carries it.
            Console.WriteLine(message);
        }

        /// <summary>
        /// 断开时移除所有事件处理
        /// </summary>
        protected void handlerRemove()
        {
            // Inside the declaring class a field-like event can be set to null, which drops every
            // subscriber at once, so callers must subscribe again after a reconnect.
            TagRead = null;
            ReadException = null;
            GpioStatus = null;
        }
    }

    public class TagReadDataEventArgs : EventArgs {
        public TagReadDataEventArgs(TagData tagData)
        {
            TagData = tagData;
        }
        public TagData TagData { get; private set; }
    }

    public class ReaderExceptionEventArgs : EventArgs {
        public ReaderExceptionEventArgs(ReaderException exception)
        {
            // Only the message is kept, so handlers cannot tell a ReaderCommException from a
            // ReaderCodeException; a null exception throws NullReferenceException here.
            Message = exception.Message;
        }
        public string Message { get; private set; }
    }

    public class GpioStatusEventArgs : EventArgs {
        public GpioStatusEventArgs(Gpio_Pin pin)
        {
            Gpio_Pin = pin;
        }
        public Gpio_Pin Gpio_Pin { get; private set; }
    }
}
