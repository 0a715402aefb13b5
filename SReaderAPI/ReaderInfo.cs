/*
 * Data classes for reader information, network settings, real-time settings, GPIO pins and tag
 * reads, plus ReaderRegion, whose helpers turn a Region into the band and channel values of the
 * MaxFre/MinFre layout. TagData formats its bytes as hex for display.
 */
using System;

namespace SReaderAPI {
    /// <summary>
    /// 读写器信息（0x21 的应答）
    /// </summary>
    public class ReaderInfo {
        public int VersionH;
        public int VersionL;
        public int Type;        //模块类型 16/32/33/38/39
        public int Tr_type;
        public int MaxFre;      //高两位为频段
        public int MinFre;
        public int Power;
        public int Scntm;       //盘存时间 单位100ms
        public int Ant;         //天线位掩码
        public int Reserved;
        public int Reserved_a;
        public int CheckAnt;
    }

    /// <summary>
    /// 网络参数：IP、掩码、网关
    /// </summary>
    public class Ip_Info {
        /// <summary>
        /// Each field holds one octet of a dotted address, for example Ip1 to Ip4 as 192, 168, 1,
        /// 100.
        /// </summary>
        public int Ip1, Ip2, Ip3, Ip4;
        public int Mask1, Mask2, Mask3, Mask4;
        public int Gate1, Gate2, Gate3, Gate4;
    }

    /// <summary>
    /// 实时模式参数
    /// </summary>
    public class RealTimeParam {
        public int ReadMode;
        public int Protocol;
        public int ReadPauseTime;
        public int FilterTime;
        public int Q;
        public int Session;
        public Gen2.Select Filter;
        public bool IsFilter;
        public bool IsTid;
        public int AdrTid;
        public int LenTid;
    }

    public class Gpio_Pin {
        public int Id;
        public int High;
    }

    /// <summary>
    /// 标签数据
    /// </summary>
    public class TagData {
        public int Ant;
        public int Num;
        public int EpcLen;
        public int Rssi;
        public byte[] EpcBytes;
        public byte[] Data;

        public TagData()
        {
        }

        public TagData(int ant, int num, int epcLen, int rssi, byte[] epc)
        {
            Ant = ant;
            Num = num;
            EpcLen = epcLen;
            Rssi = rssi;
            EpcBytes = epc;
        }

        public string EpcString
        {
            // BitConverter gives "E2-00" for {0xE2, 0x00}; removing the dashes yields "E200", and
            // a null array yields "".
            get { return ToHex(EpcBytes); }
        }

        public string DataString
        {
            get { return ToHex(Data); }
        }

        private static string ToHex(byte[] bytes)
        {
            return bytes == null ? "" : BitConverter.ToString(bytes).Replace("-", "");
        }
    }

    public enum Region {
        EU = 0,     //865.1~867.9MHz
        China = 1,  //920.125~924.875MHz
        US = 2,     //902.75~927.25MHz
        Korea = 3   //917.1~923.5MHz
    }

    /// <summary>
    /// 频段：MaxFre 的高两位为频段号，低六位为最高信道号，MinFre 为最低信道号
    /// </summary>
    public static class ReaderRegion {
        /// <summary>
        /// Channel counts indexed by the Region's integer value, so this array must stay in the
        /// enum's order; a Region cast from a value outside 0 to 3 throws IndexOutOfRangeException.
        /// </summary>
        private static readonly int[] channels = { 15, 20, 50, 33 };

        public static int getRegion(Region region)
        {
            // Keeps two bits of the region and moves them to bits 6 and 7, so US (2) gives 2 << 6
            // = 0x80, leaving the low six bits for the top channel.
            return ((int)region & 0x03) << 6;
        }

        public static int getRegionMaxFre(Region region)
        {
            // Channels count from 0, so China's 20 channels give 19 and US's 50 give 49.
            return channels[(int)region] - 1;
        }

        public static int getRegionMinFre(Region region)
        {
            // The lowest channel is 0 for every region.
            return 0;
        }
    }
}
