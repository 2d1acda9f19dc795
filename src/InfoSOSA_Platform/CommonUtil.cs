/*
 * Provides byte-buffer helpers for building and checking data: CRC-32, byte sums, hex and string
 * encoding, Deflate compression and cluster-rounded file sizes. It also looks up firmware versions
 * in an XML index. The buffer writers write at an offset the caller gives and never grow the
 * array, so the caller must size it.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace InfoSOSA_Platform
{
    /// <summary>
    /// 共通ユーティリティ
    /// </summary>
    public static class CommonUtilBase
    {
        /// <summary>
        /// 先頭len byteのCRC-32(IEEE)
        /// </summary>
        public static uint GetCalcCRC32(byte[] buf, uint len)
        {
            uint crc = 0xFFFFFFFF;
            for (uint i = 0; i < len; i++)
            {
                crc ^= buf[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    // This is the reflected CRC-32 with polynomial 0xEDB88320, starting from all
                    // ones and inverted at the end; the ASCII bytes "123456789" give 0xCBF43926.
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            return crc ^ 0xFFFFFFFF;
        }

        /// <summary>
        /// 値をlen桁の16進文字(大文字、上位桁から)で書く
        /// </summary>
        public static void ConvIntToStr(ref byte[] buf, int off, int len, uint value)
        {
            // Digits are filled from the last one back: value 0x1A2B with len 6 writes "001A2B",
            // while len 2 writes only "2B" and drops the higher digits.
            for (int i = len - 1; i >= 0; i--)
            {
                buf[off + i] = (byte)"0123456789ABCDEF"[(int)(value & 0x0F)];
                value >>= 4;
            }
        }

        /// <summary>
        /// 文字列をASCIIで書き、書いた次の位置を返す
        /// </summary>
        public static int CopyStrToBuff(ref byte[] buf, int off, string s)
        {
            // GetBytes returns the number of bytes written, so off 10 with "ABC" returns 13;
            // characters outside ASCII become '?'.
            return off + Encoding.ASCII.GetBytes(s, 0, s.Length, buf, off);
        }

        /// <summary>
        /// start～end(含む)のバイト合計
        /// </summary>
        public static uint CalcChecksum(byte[] buf, int start, int end)
        {
            uint sum = 0;
            // end is inclusive, so start 0 and end 3 sum four bytes. A start above end gives 0,
            // and the sum wraps past uint.MaxValue.
            for (int i = start; i <= end; i++)
            {
                sum += buf[i];
            }
            return sum;
        }
    }

    public static class CommonUtil
    {
        /// <summary>
        /// 先頭len byteをDeflateで圧縮する(無ければnull)
        /// </summary>
        public static byte[] MakeCompressData(byte[] data, int len)
        {
            if (data == null || len <= 0)
            {
                return null;
            }
            using (MemoryStream ms = new MemoryStream())
            {
                using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Compress))
                {
                    // This produces raw Deflate data, with no zlib or gzip header.
                    ds.Write(data, 0, len);
                }
                // ToArray runs after the DeflateStream is disposed, which writes the final block;
                // MemoryStream.ToArray still works once the stream is closed.
                return ms.ToArray();
            }
        }
    }

    public static class ByteUtil
    {
        /// <summary>
        /// 文字列をShift-JISで書き、書いたバイト数を返す
        /// </summary>
        public static int CopyStrToByteSJIS(ref string s, ref byte[] buf, int off, int len)
        {
            // Code page 932 is Shift-JIS. len counts characters of s, while the return value
            // counts bytes, which can be two per character.
            return Encoding.GetEncoding(932).GetBytes(s, 0, len, buf, off);
        }
    }

    public static class FileIO
    {
        /// <summary>
        /// ファイルのディスク上のサイズ(クラスタ単位に切り上げ)
        /// </summary>
        public static long GetFileSizeOnDisk(string dir, string file, uint clusterSize, bool flag)
        {
            long length = new FileInfo(Path.Combine(dir, file)).Length;
            // Sizes round up to whole clusters: 5000 bytes with clusterSize 4096 gives 8192, and
            // an empty file gives 0. clusterSize must not be 0.
            return (length + clusterSize - 1) / clusterSize * clusterSize;
        }
    }

    public static class McodeUtil
    {
        /// <summary>
        /// プロジェクトと機器のモデルコードが同じならダウンロード可
        /// </summary>
        public static bool IsDlAvailable(ulong projectCode, ulong deviceCode)
        {
            return projectCode == deviceCode;
        }
    }

    public static class ProjectRegulation
    {
        public const int PROJECT_DATA_VERSION_VALUE = 2000000;
    }

    /// <summary>
    /// Firmware/isfw_index.xml からモデル毎のファームウェアを探す
    /// </summary>
    public class FirmwareSelector
    {
        private XmlDocument m_index = new XmlDocument();

        public FirmwareSelector(string basePath)
        {
            m_index.Load(Path.Combine(basePath, "isfw_index.xml"));
        }

        public isfw_model FindModel(string name)
        {
            // Returns null when no Model element has this name attribute.
            XmlNode node = m_index.SelectSingleNode("/Firmware/Model[@name='" + name + "']");
            return node == null ? null : new isfw_model(node);
        }
    }

    public class isfw_model
    {
        private XmlNode m_node;

        internal isfw_model(XmlNode node)
        {
            m_node = node;
        }

        public isfw_item FindItem(string name)
        {
            XmlNode node = m_node.SelectSingleNode("Item[@name='" + name + "']");
            // A matching Item must carry a version attribute.
            return node == null ? null : new isfw_item() { Version = node.Attributes["version"].Value };
        }
    }

    public class isfw_item
    {
        public string Version { get; set; }
    }
}
