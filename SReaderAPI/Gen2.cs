/*
 * Parameter holders for Gen2 tag operations, with memory-bank enums and classes for a select mask,
 * inventory, inventory with a data read, read, write and block erase. They hold no logic: each
 * constructor only copies its arguments into public fields. The reader's abstract methods take
 * these objects, and leave a Select argument null in the example, where no mask is used.
 */
namespace SReaderAPI.Gen2 {
    /// <summary>
    /// 标签存储区
    /// </summary>
    public enum Bank {
        Reserved = 0,
        EPC = 1,
        TID = 2,
        USER = 3
    }

    /// <summary>
    /// 锁定区域
    /// </summary>
    public enum LockBank {
        Kill = 0,
        Access = 1,
        Epc = 2,
        Tid = 3,
        UserMemory = 4
    }

    /// <summary>
    /// 选择（掩码）条件，地址与长度单位为 bit
    /// </summary>
    public class Select {
        public Bank bank;
        public int maskAdr;
        public int maskLen;
        /// <summary>
        /// A mask of maskLen bits fills (maskLen + 7) / 8 bytes, so 12 bits take 2 bytes.
        /// </summary>
        public byte[] maskData;

        public Select(Bank bank, int maskAdr, int maskLen, byte[] maskData)
        {
            this.bank = bank;
            this.maskAdr = maskAdr;
            this.maskLen = maskLen;
            // The array reference is stored, not copied, so later changes by the caller show
            // through.
            this.maskData = maskData;
        }
    }

    /// <summary>
    /// 盘存参数
    /// </summary>
    public class InventryValue {
        public int q;
        public int session;
        public bool isTID;
        public int adrTID;
        public int lenTID;
        public bool isTarget;
        public int target;
        public int ant;
        public int scanTime;

        /// <summary>
        /// Fields not set here keep their defaults: false for isTID and isTarget, and 0 for target,
        /// ant, scanTime, adrTID and lenTID.
        /// </summary>
        public InventryValue(int q, int session)
        {
            this.q = q;
            this.session = session;
        }

        public InventryValue(bool isTarget, int target, int ant, int scanTime, int q, int session)
            : this(q, session)
        {
            this.isTarget = isTarget;
            this.target = target;
            this.ant = ant;
            this.scanTime = scanTime;
        }

        public InventryValue(bool isTID, int adrTID, int lenTID, bool isTarget, int target, int ant, int scanTime, int q, int session)
            : this(isTarget, target, ant, scanTime, q, session)
        {
            this.isTID = isTID;
            this.adrTID = adrTID;
            this.lenTID = lenTID;
        }
    }

    /// <summary>
    /// 盘存同时读取数据的参数
    /// </summary>
    public class EmbedTagOp {
        public int q;
        public int session;
        public Bank bank;
        public int ReadAdr;
        public int ReadLen;
        public int PassWord;
        public bool isTarget;
        public int Target;
        public int ant;
        public int ScanTime;

        public EmbedTagOp(int q, int session, Bank bank, int readAdr, int readLen, int password, bool isTarget, int target, int ant, int scanTime)
        {
            this.q = q;
            this.session = session;
            this.bank = bank;
            ReadAdr = readAdr;
            ReadLen = readLen;
            PassWord = password;
            this.isTarget = isTarget;
            Target = target;
            this.ant = ant;
            ScanTime = scanTime;
        }
    }

    /// <summary>
    /// 读数据参数，地址与长度单位为字
    /// </summary>
    public class ReadData {
        public Bank bank;
        public int wordPtr;
        public int len;
        public int password;

        public ReadData(Bank bank, int wordPtr, int len, int password)
        {
            this.bank = bank;
            this.wordPtr = wordPtr;
            this.len = len;
            this.password = password;
        }
    }

    /// <summary>
    /// 写数据参数，长度单位为字
    /// </summary>
    public class WriteData {
        public Bank bank;
        public int wordPtr;
        /// <summary>
        /// A Gen2 word is 16 bits, so a wordLen of 6 covers 12 bytes of data.
        /// </summary>
        public int wordLen;
        public byte[] data;
        public int accessPassword;

        /// <summary>
        /// bank and wordPtr keep their defaults here, Bank.Reserved (0) and 0.
        /// </summary>
        public WriteData(int wordLen, byte[] data, int accessPassword)
        {
            this.wordLen = wordLen;
            this.data = data;
            this.accessPassword = accessPassword;
        }

        public WriteData(Bank bank, int wordPtr, int wordLen, byte[] data, int accessPassword)
            : this(wordLen, data, accessPassword)
        {
            this.bank = bank;
            this.wordPtr = wordPtr;
        }
    }

    /// <summary>
    /// 块擦除参数
    /// </summary>
    public class BlockErase {
        public Bank bank;
        public int wordPtr;
        public int len;
        public int accessPassword;

        public BlockErase(Bank bank, int wordPtr, int len, int accessPassword)
        {
            this.bank = bank;
            this.wordPtr = wordPtr;
            this.len = len;
            this.accessPassword = accessPassword;
        }
    }
}
