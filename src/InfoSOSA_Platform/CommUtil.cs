/*
 * Holds the shared serial and LAN port settings and error codes for host communication, plus
 * helpers around a download link. HostCommUtil works on a Socket, dlSock, that the caller must
 * assign before RecvData or Select, and times in milliseconds from Environment.TickCount.
 * SerialPortFixer rewrites a Windows serial port's DCB to clear its abort-on-error flag.
 * DownloadUtil packs and unpacks little-endian integers in frame buffers.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace InfoSOSA_Platform
{
    /// <summary>
    /// 通信の共通定義
    /// </summary>
    public class CommUtil
    {
        public enum PortType
        {
            Serial,
            TCP
        }

        public enum ErrorCode
        {
            ERR_NONE = 0,
            NoError = ERR_NONE,
            ERR_TIMEOUT = 2,            // 受信タイムアウト
            /// <summary>
            /// ErrorUndefined shares the value 2 with ERR_TIMEOUT, so the two compare equal.
            /// </summary>
            ErrorUndefined = ERR_TIMEOUT,
            ERR_CANCEL = 5,             // キャンセル
            ErrorBufferOver = 6,
            ErrorSocketFail = 7
        }

        public class PortParam
        {
            public bool opened;
            public PortType portType;
            public SerialParam serialParam = new SerialParam();
            public LanParam lanParam = new LanParam();
        }

        public class SerialParam
        {
            public string portName;
            public int baudRate;
            public int dataBits;
            public Parity parity;
            public StopBits stopBits;
            public Handshake handshake;
            public int recvTimeout;
            public int sendTimeout;
        }

        public class LanParam
        {
            public string hostIP;
            public int dlPort;
            public int ConnectTimeout;
            public int recvTimeout;
            public int sendTimeout;
        }
    }

    /// <summary>
    /// ホスト通信の基底クラス
    /// </summary>
    public class HostCommUtil
    {
        public CommUtil.PortParam portParam = new CommUtil.PortParam();
        public Socket dlSock;

        /// <summary>
        /// 受信済みバイト数
        /// </summary>
        public int RecvData()
        {
            // Gives the count of bytes received and not yet read; unlike RecvBuffClear it does not
            // check dlSock for null.
            return dlSock.Available;
        }

        /// <summary>
        /// 受信データの有無
        /// </summary>
        public bool Select()
        {
            // The zero-microsecond poll returns at once, and it is true either when data is
            // waiting or when the peer has closed the connection.
            return dlSock.Poll(0, SelectMode.SelectRead);
        }

        /// <summary>
        /// 受信バッファを捨てる
        /// </summary>
        public void RecvBuffClear()
        {
            if (dlSock == null)
            {
                return;
            }
            byte[] buff = new byte[1024];
            // Drains the socket in 1024-byte chunks until nothing is buffered; bytes that arrive
            // after the loop ends stay queued.
            while (dlSock.Available > 0)
            {
                dlSock.Receive(buff);
            }
        }

        /// <summary>
        /// 現在時刻(ms)
        /// </summary>
        public uint GetNowTime()
        {
            return (uint)Environment.TickCount;
        }

        /// <summary>
        /// 経過時間(ms)
        /// </summary>
        public uint ElapseTime(uint start)
        {
            // Unsigned subtraction wraps, so the result stays right across a TickCount rollover:
            // start 0xFFFFFF00 and now 0x00000100 give 0x200, or 512 ms.
            return (uint)Environment.TickCount - start;
        }

        /// <summary>
        /// ダウンロードプロトコル(0x80 0x81)のフレームか
        /// </summary>
        public bool isDownloadProtocol(byte[] buf)
        {
            // Only the first two bytes are checked, so buf must hold at least two.
            return buf[0] == 0x80 && buf[1] == 0x81;
        }
    }

    /// <summary>
    /// USBシリアルポート
    /// </summary>
    public class UsbSerialPort : SerialPort
    {
    }

    /// <summary>
    /// USBシリアルのエラー時中断(fAbortOnError)を解除する。Windows以外にはこのフラグは無い
    /// </summary>
    public static class SerialPortFixer
    {
        private const uint GENERIC_READ_WRITE = 0xC0000000;
        private const uint OPEN_EXISTING = 3;
        private const int DCB_FLAGS_OFFSET = 8;
        private const int ABORT_ON_ERROR = 1 << 14;

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("kernel32.dll")]
        private static extern bool GetCommState(IntPtr handle, byte[] dcb);

        [DllImport("kernel32.dll")]
        private static extern bool SetCommState(IntPtr handle, byte[] dcb);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        public static void Execute(string portName)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return;
            }
            // The \\.\ prefix opens the port by device name, which COM10 and above need. With
            // share mode 0 the open fails while another handle holds the port, and the method then
            // returns silently.
            IntPtr handle = CreateFile(@"\\.\" + portName, GENERIC_READ_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (handle == new IntPtr(-1))
            {
                return;
            }
            try
            {
                // A Win32 DCB is 28 bytes, and its first field, DCBlength, must hold that size
                // before GetCommState fills in the rest.
                byte[] dcb = new byte[28];
                BitConverter.GetBytes(dcb.Length).CopyTo(dcb, 0);
                if (GetCommState(handle, dcb))
                {
                    // Offset 8 is the packed bitfield that follows DCBlength and BaudRate.
                    // Clearing bit 14 turns off fAbortOnError, so a line error no longer aborts
                    // pending reads and writes until ClearCommError is called.
                    int flags = BitConverter.ToInt32(dcb, DCB_FLAGS_OFFSET) & ~ABORT_ON_ERROR;
                    BitConverter.GetBytes(flags).CopyTo(dcb, DCB_FLAGS_OFFSET);
                    SetCommState(handle, dcb);
                }
            }
            finally
            {
                CloseHandle(handle);
            }
        }
    }

    /// <summary>
    /// ダウンロード用ユーティリティ
    /// </summary>
    public static class DownloadUtil
    {
        public enum SocketError
        {
            Success = 0
        }

        public static SocketError socketErrorCode = SocketError.Success;

        /// <summary>
        /// バッファに整数をリトルエンディアンで書く
        /// </summary>
        public static void SetBuffFromInt(ref byte[] buf, int off, int value, int len)
        {
            for (int i = 0; i < len; i++)
            {
                // The low byte is written first: value 0x1234 with len 2 gives buf[off]=0x34 and
                // buf[off+1]=0x12.
                buf[off + i] = (byte)(value >> (i * 8));
            }
        }

        /// <summary>
        /// バッファからリトルエンディアンの整数を読む
        /// </summary>
        public static int GetIntFromBuff(byte[] buf, int off, int len)
        {
            int ret = 0;
            for (int i = 0; i < len; i++)
            {
                // Bytes combine low byte first, so with len 4 and a top byte of 0x80 or more the
                // result is negative; for example, FF FF FF FF reads as -1.
                ret |= buf[off + i] << (i * 8);
            }
            return ret;
        }
    }
}
