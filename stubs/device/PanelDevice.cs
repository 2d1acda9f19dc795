// Stand-in for the IS701-4 operator panel on a USB serial port (a device, not rebuilt here).
// It opens a pseudo-terminal, links it at a port path (default /dev/ttyACM0) and answers SytaRex's
// text commands (GMI, GPH, USD) and its binary download protocol (hardware info, resource list,
// transfers, deletes, erase, write phases with progress), keeping what is written in a storage folder.
// After the last write of a download it unlinks the port for two seconds, as a panel reboots.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace PanelDevice
{
    public class PanelDevice
    {
        public string PortPath = "/dev/ttyACM0";
        public string Serial = "00000001";
        public string Model = "IS701-4";
        public string ModelCode = "0007010400000001";
        public string OsdVersion = "2.6.0.1";
        public string Storage = "panel-storage";
        public string RuntimeVersion = "1.0.0.0";
        public int RebootMilliseconds = 2000;

        private const byte ACK = 0x11;
        private const byte NACK = 0x12;
        private const int NACK_SIZE = 1;
        private const int NACK_CRC32 = 2;

        private int m_master = -1;
        private int m_slave = -1;
        private string m_slavePath;
        private volatile bool m_running;
        private Thread m_thread;
        private List<byte> m_recv = new List<byte>();

        // 転送中のファイル(モード毎): 開始で受けたサイズ・CRC・名前と受信済みの本体
        private class Transfer
        {
            public int Code;
            public int Size;
            public int Crc;
            public int Kind;
            public string Name;
            public MemoryStream Body = new MemoryStream();
        }
        private Dictionary<int, Transfer> m_transfers = new Dictionary<int, Transfer>();
        // 書込み待ち(モード毎)
        private Dictionary<int, List<Transfer>> m_staged = new Dictionary<int, List<Transfer>>();
        private List<int> m_deletes = new List<int>();
        private bool m_backupSent = false;

        #region libc
        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int ptsname_r(int fd, byte[] buf, IntPtr len);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern int poll(int[] fds, uint nfds, int timeout);
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int symlink(string target, string link);
        [DllImport("libc", SetLastError = true)] private static extern int unlink(string path);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr readlink(string path, byte[] buf, IntPtr size);
        private const int O_RDWR = 2, O_NOCTTY = 0x100;
        #endregion

        public void Start()
        {
            Directory.CreateDirectory(Path.Combine(Storage, "data"));
            m_master = posix_openpt(O_RDWR | O_NOCTTY);
            byte[] name = new byte[128];
            if (m_master < 0 || grantpt(m_master) != 0 || unlockpt(m_master) != 0 || ptsname_r(m_master, name, (IntPtr)name.Length) != 0)
            {
                throw new IOException("cannot open a pseudo-terminal, errno " + Marshal.GetLastWin32Error());
            }
            m_slavePath = Encoding.ASCII.GetString(name).TrimEnd('\0');
            // 自分でもスレーブを開いておく(PCが閉じてもマスターが EIO にならないように)
            m_slave = open(m_slavePath, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(m_slave, termios);
            cfmakeraw(termios);
            tcsetattr(m_slave, 0, termios);
            Link();
            m_running = true;
            m_thread = new Thread(ReadLoop) { IsBackground = true };
            m_thread.Start();
            Console.Error.WriteLine("panel {0} {1} on {2} ({3}), storage {4}", Model, Serial, PortPath, m_slavePath, Path.GetFullPath(Storage));
        }

        public void Stop()
        {
            m_running = false;
            m_thread.Join();
            unlink(PortPath);
            close(m_slave);
            close(m_master);
        }

        private void Link()
        {
            // 止めずに殺されたスタンドインのリンク(無い擬似端末か、この擬似端末を指す)は消す(同じパネルが二つのポートに見えないように)
            byte[] buf = new byte[128];
            foreach (string stale in Directory.GetFiles(Path.GetDirectoryName(PortPath)))
            {
                int n = (int)readlink(stale, buf, (IntPtr)buf.Length);
                string target = n > 0 ? Encoding.ASCII.GetString(buf, 0, n) : "";
                if (target == m_slavePath || target.StartsWith("/dev/pts/") && !File.Exists(target))
                {
                    unlink(stale);
                }
            }
            unlink(PortPath);
            if (symlink(m_slavePath, PortPath) != 0)
            {
                throw new IOException("cannot link " + PortPath + ", errno " + Marshal.GetLastWin32Error());
            }
        }

        private void ReadLoop()
        {
            byte[] buf = new byte[70000];
            int[] pfd = { m_master, 1 };    // POLLIN
            while (m_running)
            {
                pfd[1] = 1;
                if (poll(pfd, 1, 100) <= 0)
                {
                    continue;
                }
                int n = (int)read(m_master, buf, (IntPtr)buf.Length);
                if (n <= 0)
                {
                    Thread.Sleep(50);
                    continue;
                }
                m_recv.AddRange(buf.Take(n));
                while (ParseFrame())
                {
                }
            }
        }

        #region frames
        private bool ParseFrame()
        {
            while (m_recv.Count > 0 && m_recv[0] != 0x02 && !(m_recv[0] == 0x80 && (m_recv.Count < 2 || m_recv[1] == 0x81)))
            {
                m_recv.RemoveAt(0);
            }
            if (m_recv.Count < 2)
            {
                return false;
            }
            if (m_recv[0] == 0x02)
            {
                int etx = m_recv.IndexOf(0x03);
                if (etx < 0)
                {
                    return false;
                }
                byte[] frame = m_recv.Take(etx + 1).ToArray();
                m_recv.RemoveRange(0, etx + 1);
                OnTextFrame(frame);
                return true;
            }
            if (m_recv.Count < 6)
            {
                return false;
            }
            int lenx = m_recv[2] | m_recv[3] << 8;
            if (m_recv.Count < lenx + 10)
            {
                return false;
            }
            byte[] bin = m_recv.Take(lenx + 10).ToArray();
            m_recv.RemoveRange(0, lenx + 10);
            OnBinaryFrame(bin, lenx);
            return true;
        }

        private void Send(byte[] frame)
        {
            write(m_master, frame, (IntPtr)frame.Length);
        }

        // STX "00" 'd' seq "00" '0' len(4) data CR checksum(4) ETX
        private void SendText(int seq, string text)
        {
            string body = "00d" + seq.ToString("X1") + "000" + (text.Length + 1).ToString("X4") + text + "\r";
            int sum = Encoding.ASCII.GetBytes(body).Sum(b => b);
            Send(Encoding.ASCII.GetBytes("\x02" + body + (sum & 0xFFFF).ToString("X4") + "\x03"));
        }

        private void SendBinary(int seq, byte msg, int mode, int cmd, int type, byte[] data)
        {
            int lenx = data.Length + 6;
            byte[] frame = new byte[lenx + 10];
            frame[0] = 0x80;
            frame[1] = 0x81;
            PutInt(frame, 2, lenx, 2);
            PutInt(frame, 4, ~lenx, 2);
            PutInt(frame, 6, seq, 2);
            frame[8] = msg;
            frame[9] = (byte)mode;
            frame[10] = (byte)cmd;
            frame[11] = (byte)type;
            data.CopyTo(frame, 12);
            PutInt(frame, lenx + 6, (int)Crc32(frame, 0, lenx + 6), 4);
            Send(frame);
        }
        #endregion

        private void OnTextFrame(byte[] frame)
        {
            int seq = Convert.ToInt32(((char)frame[4]).ToString(), 16);
            string text = Encoding.ASCII.GetString(frame, 12, frame.Length - 12).Split('\r')[0];
            string[] args = text.Split(',');
            switch (args[0])
            {
                case "GMI":
                    SendText(seq, "GMI," + Serial + "," + Model + "," + ModelCode + "," + OsdVersion);
                    break;
                case "GPH":
                    SendText(seq, "GPH,0");
                    break;
                case "USD":
                    SendText(seq, "USD,1," + RuntimeVersion);
                    break;
            }
        }

        private void OnBinaryFrame(byte[] frame, int lenx)
        {
            int seq = GetInt(frame, 6, 2);
            int mode = frame[9], cmd = frame[10], type = frame[11];
            if (((lenx ^ GetInt(frame, 4, 2)) & 0xFFFF) != 0xFFFF || Crc32(frame, 0, lenx + 6) != (uint)GetInt(frame, lenx + 6, 4))
            {
                SendBinary(seq, NACK, mode, cmd, 0x40, new byte[0]);
                return;
            }
            byte[] data = frame.Skip(12).Take(lenx - 6).ToArray();
            if ((type & 0x80) != 0)
            {
                using (DeflateStream ds = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress))
                using (MemoryStream ms = new MemoryStream())
                {
                    ds.CopyTo(ms);
                    data = ms.ToArray();
                }
            }
            switch (mode)
            {
                case 33:
                    SendBinary(seq, ACK, mode, cmd, 0x41, HardwareInfo());
                    break;
                case 34:
                    OnResourceList(seq, mode, cmd, type & 0x7F, data);
                    break;
                case 35:
                case 38:
                case 40:
                case 42:
                    OnTransfer(seq, mode, cmd, data);
                    break;
                default:
                    OnWrite(seq, mode, cmd);
                    break;
            }
        }

        private byte[] HardwareInfo()
        {
            byte[] info = new byte[64];
            Encoding.ASCII.GetBytes("0100").CopyTo(info, 0);
            BitConverter.GetBytes(Convert.ToUInt64(ModelCode, 16)).CopyTo(info, 4);
            PutInt(info, 16, 0x20000000, 4);    // RAM
            PutInt(info, 20, 0x60000000, 4);    // data flash
            PutInt(info, 60, 4096, 4);          // cluster size
            return info;
        }

        #region resources
        private string DataFile(int code)
        {
            return Path.Combine(Path.Combine(Storage, "data"), code.ToString("X8") + ".dat");
        }

        private void OnResourceList(int seq, int mode, int cmd, int type, byte[] data)
        {
            string[] files = Directory.GetFiles(Path.Combine(Storage, "data"), "*.dat").OrderBy(x => x).ToArray();
            if (cmd == 50 && type == 87)
            {
                int start = GetInt(data, 0, 4);
                string[] part = files.Skip(start).Take(GetInt(data, 4, 4)).ToArray();
                byte[] list = new byte[4 + part.Length * 12];
                PutInt(list, 0, part.Length, 4);
                for (int i = 0; i < part.Length; i++)
                {
                    byte[] body = File.ReadAllBytes(part[i]);
                    PutInt(list, 4 + i * 12, Convert.ToInt32(Path.GetFileNameWithoutExtension(part[i]), 16), 4);
                    PutInt(list, 8 + i * 12, body.Length, 4);
                    PutInt(list, 12 + i * 12, (int)Crc32(body, 0, body.Length), 4);
                }
                SendBinary(seq, ACK, mode, cmd, 0x49, list);
            }
            else if (cmd == 50)
            {
                byte[] count = new byte[4];
                PutInt(count, 0, files.Length, 4);
                SendBinary(seq, ACK, mode, cmd, 0x42, count);
            }
            else
            {
                SendBinary(seq, ACK, mode, cmd, 0x40, new byte[0]);
            }
        }
        #endregion

        #region transfer (35 resource, 38 runtime, 40 IScpi, 42 backup)
        private void OnTransfer(int seq, int mode, int cmd, byte[] data)
        {
            switch (cmd)
            {
                case 49:
                    OnTransferStart(mode, data);
                    SendBinary(seq, ACK, mode, cmd, 0x44, new byte[8]);
                    break;
                case 51:
                    OnPacket(seq, mode, cmd, data);
                    break;
                default:    // 52 abort
                    m_transfers.Remove(mode);
                    m_staged.Remove(mode);
                    if (mode == 35)
                    {
                        m_deletes.Clear();
                    }
                    SendBinary(seq, ACK, mode, cmd, 0x44, new byte[8]);
                    break;
            }
        }

        private void OnTransferStart(int mode, byte[] data)
        {
            Transfer t = new Transfer();
            int p = 0;
            if (mode == 35)
            {
                if (GetInt(data, 0, 4) == 2)
                {
                    for (int i = 0; i < GetInt(data, 4, 4); i++)
                    {
                        m_deletes.Add(GetInt(data, 8 + i * 12, 4));
                    }
                    return;
                }
                t.Code = GetInt(data, 4, 4);
                p = 8;
            }
            else if (mode == 42)
            {
                t.Kind = GetInt(data, 0, 4);
                p = 4;
                m_backupSent = true;
            }
            t.Size = GetInt(data, p, 4);
            t.Crc = GetInt(data, p + 4, 4);
            t.Name = mode == 38 ? "is7_runtime.bin" : Encoding.GetEncoding(932).GetString(data, p + 8, data.Length - p - 8).Replace('\\', '/');
            m_transfers[mode] = t;
            if (mode == 42 && t.Kind == 2)
            {
                Stage(mode, t);
            }
        }

        private void OnPacket(int seq, int mode, int cmd, byte[] data)
        {
            int head = mode == 35 ? 4 : 0;
            int packet = GetInt(data, head, 4);
            bool last = data[head + 4] == 165;
            Transfer t = m_transfers[mode];
            t.Body.Write(data, head + 5, data.Length - head - 5);
            byte[] res = new byte[12];
            PutInt(res, 0, mode == 35 ? t.Code : packet, 4);
            PutInt(res, 4, packet, 4);
            if (last)
            {
                byte[] body = t.Body.ToArray();
                int nack = body.Length != t.Size ? NACK_SIZE : (int)Crc32(body, 0, body.Length) != t.Crc ? NACK_CRC32 : 0;
                m_transfers.Remove(mode);
                if (nack != 0)
                {
                    PutInt(res, 4, nack, 4);
                    SendBinary(seq, NACK, mode, cmd, 0x43, res);
                    return;
                }
                Stage(mode, t);
            }
            SendBinary(seq, ACK, mode, cmd, 0x43, res);
        }

        private void Stage(int mode, Transfer t)
        {
            if (!m_staged.ContainsKey(mode))
            {
                m_staged[mode] = new List<Transfer>();
            }
            m_staged[mode].Add(t);
        }
        #endregion

        #region erase (36) and write (37 resource, 39 runtime, 41 IScpi, 43 backup)
        private void OnWrite(int seq, int mode, int cmd)
        {
            SendBinary(seq, ACK, mode, cmd, 0x40, new byte[0]);
            switch (cmd)
            {
                case 50:
                    int total = Commit(mode);
                    Progress(seq, mode, 2, total, 0);
                    Progress(seq, mode, 1, total, total);
                    break;
                case 52:
                    m_staged.Remove(TransferMode(mode));
                    if (mode == 37)
                    {
                        m_deletes.Clear();
                    }
                    break;
                case 53:
                    if (mode == 43 || (mode == 41 && !m_backupSent))
                    {
                        m_backupSent = false;
                        new Thread(Reboot) { IsBackground = true }.Start();
                    }
                    break;
            }
        }

        private void Progress(int seq, int mode, int state, int total, int done)
        {
            Thread.Sleep(50);
            byte[] res = new byte[12];
            PutInt(res, 0, state, 4);
            PutInt(res, 4, total, 4);
            PutInt(res, 8, done, 4);
            SendBinary(seq, ACK, mode, 51, 0x45, res);
        }

        // 書込み: 受信済みのファイルを保存先に確定する。戻り値は確定したバイト数(最低1)
        private int Commit(int mode)
        {
            int total = 1;
            if (mode == 36)
            {
                Directory.Delete(Storage, true);
                Directory.CreateDirectory(Path.Combine(Storage, "data"));
                return total;
            }
            if (mode == 37)
            {
                m_deletes.ForEach(code => File.Delete(DataFile(code)));
                m_deletes.Clear();
            }
            List<Transfer> staged;
            if (m_staged.TryGetValue(TransferMode(mode), out staged))
            {
                foreach (Transfer t in staged)
                {
                    string path = mode == 37 ? DataFile(t.Code) : Path.Combine(Storage, t.Name);
                    if (mode == 43 && t.Kind == 2)
                    {
                        if (Directory.Exists(Path.Combine(Storage, "project")))
                        {
                            Directory.Delete(Path.Combine(Storage, "project"), true);
                        }
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, t.Body.ToArray());
                    total += (int)t.Body.Length;
                }
                m_staged.Remove(TransferMode(mode));
            }
            return total;
        }

        // 書込みモードに対応する転送モード
        private static int TransferMode(int writeMode)
        {
            return writeMode == 37 ? 35 : writeMode - 1;
        }

        private void Reboot()
        {
            Thread.Sleep(300);
            Console.Error.WriteLine("panel {0} rebooting", Serial);
            unlink(PortPath);
            Thread.Sleep(RebootMilliseconds);
            if (m_running)
            {
                Link();
            }
        }
        #endregion

        #region util
        private static void PutInt(byte[] buf, int off, int value, int len)
        {
            for (int i = 0; i < len; i++)
            {
                buf[off + i] = (byte)(value >> (i * 8));
            }
        }

        private static int GetInt(byte[] buf, int off, int len)
        {
            int ret = 0;
            for (int i = 0; i < len; i++)
            {
                ret |= buf[off + i] << (i * 8);
            }
            return ret;
        }

        public static uint Crc32(byte[] buf, int off, int len)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = off; i < off + len; i++)
            {
                crc ^= buf[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            return ~crc;
        }
        #endregion

        public static void Main(string[] args)
        {
            PanelDevice device = new PanelDevice();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": device.PortPath = args[i + 1]; break;
                    case "--serial": device.Serial = args[i + 1]; break;
                    case "--model": device.Model = args[i + 1]; break;
                    case "--modelcode": device.ModelCode = args[i + 1]; break;
                    case "--osd": device.OsdVersion = args[i + 1]; break;
                    case "--storage": device.Storage = args[i + 1]; break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }
            ManualResetEvent stop = new ManualResetEvent(false);
            // Enter, Ctrl+D (標準入力の終わり) か Ctrl+C で止める
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            new Thread(() => { Console.In.ReadLine(); stop.Set(); }) { IsBackground = true }.Start();
            device.Start();
            stop.WaitOne();
            device.Stop();
        }
    }
}
