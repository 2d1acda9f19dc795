/*
 * Drives a USB serial link to a device: it opens and configures the port, frames and sends
 * commands, receives reply frames and parses their comma-separated text fields. It builds two
 * frame formats. The Send* methods use a text command frame delimited by STX and ETX with a
 * checksum. The numeric SENDandRECV overloads use a binary frame that starts 0x80 0x81, carries a
 * CRC32 and may be compressed. Outgoing bytes go through the chunked SendData, incoming bytes
 * through the RecvData state machine, and ReceiveDataCheck validates binary replies. PortOpen must
 * succeed before any exchange; portParam, usbComPort and cancelFlag are shared by every path.
 */
using InfoSOSA_Platform;
using System;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SytaRex.Model
{
    /// <summary>
    /// Extends HostCommUtil. The members portParam, dlSock, Select, RecvData(), RecvBuffClear,
    /// isDownloadProtocol, GetNowTime and ElapseTime are used here but not declared here.
    /// </summary>
    public class FileSysProtocol : HostCommUtil
    {
        #region constant value
        /// <summary>
        /// Start and end markers of outgoing text command frames; RecvData also uses them to find
        /// the boundaries of incoming text frames.
        /// </summary>
        public const int STX = 0x02;
        public const int ETX = 0x03;
        /// <summary>
        /// Frame type byte written right after the two-byte preamble of every text command frame
        /// sent to the device.
        /// </summary>
        public const int PTYPE_PCtoIS = 0x44;
        public const int PTYPE_IStoPC = 0x64;

        /// <summary>
        /// Each string is placed at the start of the message text; any parameters follow after
        /// commas.
        /// </summary>
        public const string COMMAND_GET_INFO = "GMI";               // Running Info
        public const string COMMAND_START_AUTH = "SAC";             // Start Authentication
        public const string COMMAND_END_AUTH = "EAC";               // End Authentication
        public const string COMMAND_GET_PHASE = "GPH";              // GET Phase
        public const string COMMAND_GET_HASH = "GHS";               // GET Hashdata
        public const string COMMAND_SET_SIO = "SYS";                // System SIO change
        public const string COMMAND_SET_BACKLIGHT = "SYB";          // System Backlight change
        public const string COMMAND_SYNC_DATA = "SDT";              // SyncData
        public const string COMMAND_REBOOT_ONCE = "ROR";            // Runtime Reboot once
        public const string COMMAND_RESET_DEVICE = "RST";           // Reset Device
        public const string COMMAND_USBSERIAL_DL = "USD";           // UsbSerial Download

        // protocol version
        private const string PROTOCOL_VER = "0100";                 // Downloader-Downloader communication version

        /* Error code */
        public const int SENDandRECV_RES_NORMAL = 0;
        /// <summary>
        /// Result codes returned by the SENDandRECV overloads; NORMAL (0) is the only success
        /// value.
        /// </summary>
        public const int SENDandRECV_RES_CANCEL = 1;
        public const int SENDandRECV_RES_STIMEOUT = 2;
        public const int SENDandRECV_RES_RTIMEOUT = 3;
        public const int SENDandRECV_RES_RFAILURE = 4;
        public const int SENDandRECV_RES_ABORT = 5;
        public const int SENDandRECV_RES_DATACHK = 6;
        public const int SENDandRECV_RES_RETRY = 7;
        public const int SENDandRECV_RES_NACK = 8;
        public const int SENDandRECV_RES_NEED_RETRY = 9;
        public const int SENDandRECV_RES_SERIAL_RETRY = 10;

        /* ACK/NACK response code */
        public const int ErrNone = 0x0000;      //  Success, No Error
        public const int ErrDenSeq = -1;        //  Denied by sequence
        public const int ErrModeDiff = -2;      //  Mode different
        public const int ErrMemAloc = -3;       //  Memory allocation fail
        public const int ErrResSeq = -4;        //  Response Sequence Error
        public const int ErrDatOver = -5;       //  Data Over
        public const int ErrDelFail = -6;       //  Delete Area Fail
        public const int ErrCrcDiff = -7;       //  CRC Different
        public const int ErrFromOver = -8;      //  From Addr Over
        public const int ErrRamFail = -9;       //  Write Count Over, Ram Failure
        public const int ErrWrtFail = -10;      //  ISP Write Fail
        public const int ErrErasFail = -11;     //  Erase Fail

        /* timeout */
        private const int T_O_NOACC = 4000;
        private const int T_O_INACC = 10000;
        private const int T_O_INACC_W = 80000;
        /// <summary>
        /// Used in milliseconds as the stall timeout for sends, and as the port timeout assigned
        /// before PortOpen(param) applies the configured values.
        /// </summary>
        private const int T_O_MC_CONF = 3000;

        private const int RETRYWAITTIME = 5000;
        /// <summary>
        /// Caps the attempts in the SENDandRECV loops: re-receives after a retry reply, or re-sends
        /// after a failed send in the command overload.
        /// </summary>
        private const int RETRYCNTMAX = 3;      // need retry limits

        #endregion constant value

        #region -  class values  -
        /// <summary>
        /// The one port object that every open, close, send and receive uses; PortInit configures
        /// it from portParam.
        /// </summary>
        protected UsbSerialPort usbComPort = null;       // serial port class
        /// <summary>
        /// Settings applied by the parameterless PortOpen. CreateSendDataHost also reads its
        /// portType to decide whether a text frame can be built.
        /// </summary>
        public CommUtil.PortParam usbPortParam = new CommUtil.PortParam();   // parameter of each downloader current serial port parameter

        /// <summary>
        /// When non-empty, appended as a parameter to the SAC and USD messages.
        /// </summary>
        public string ModelCode;
        public string OsdVersion;

        /// <summary>
        /// Passed by reference into every send and receive. When true, a send stops before its
        /// first byte, a receive leaves its loop, and SENDandRECV reports the cancel result code.
        /// </summary>
        private bool cancelFlag = false;
        #endregion

        /// <summary>
        /// Selects which text command the command overload of SENDandRECV sends; members are
        /// numbered from 0 in the same order as the COMMAND_ strings.
        /// </summary>
        public enum CommandType
        {
            CMD_GMI = 0,                // Running Info
            CMD_SAC,                    // Start Authentication
            CMD_EAC,                    // End Authentication
            CMD_GPH,                    // GET Phase
            CMD_GHS,                    // GET Hashdata
            CMD_SYS,                    // System SIO change
            CMD_SYB,                    // System Backlight change
            CMD_SDT,                    // SyncData
            CMD_ROR,                    // Runtime Reboot once
            CMD_RST,                    // Reset Device
            CMD_USD,                    // UsbSerial Download
        }

        /// <summary>
        /// The first members reuse SENDandRECV result values; the rest start at 20, so they cannot
        /// collide with those codes.
        /// </summary>
        public enum ErrorCode
        {
            ERR_CODE_NONE = SENDandRECV_RES_NORMAL,
            ERR_CODE_CANCEL = SENDandRECV_RES_CANCEL,
            ERR_CODE_TIMEOUT = SENDandRECV_RES_RTIMEOUT,
            ERR_CODE_RECV_DATA = SENDandRECV_RES_RFAILURE,
            ERR_CODE_NACK = SENDandRECV_RES_NACK,
            ERR_CODE_SEQ_NUM = 20,
            ERR_CODE_SAME_DATA,
            ERR_CODE_REVERSAL,
        }

        /// <summary>
        /// Result values of ReceiveDataCheck: MSG_ACK (97) means every check passed. Failure (102)
        /// and NACK (110) are returned as plain numbers.
        /// </summary>
        public enum RecvMsgType
        {
            MSG_ACK = 97,               // ReceiveDataCheck success
            MSG_ACK_NUM = 98,
        }

        /// <summary>
        /// Members are numbered from 1 in declaration order, so for example ERR_CODE_STATE is 8 and
        /// ERR_CODE_CLEAR_DEVINFO is 11.
        /// </summary>
        public enum DownloadNackResult
        {
            ERR_CODE_SIZE = 1,
            ERR_CODE_CRC32,
            ERR_CODE_BUFFER_FULL,
            ERR_CODE_BIN_SIZE_OVER,
            ERR_CODE_BIN_NUM_OVER,
            ERR_CODE_ARGMENT,
            ERR_CODE_CODE_NAME,
            ERR_CODE_STATE,
            ERR_CODE_EEPROM_READ,
            ERR_CODE_EEPROM_WRITE,
            ERR_CODE_CLEAR_DEVINFO,
        }

        /// <summary>
        /// Creates the port object and puts the inherited portParam into a closed serial state with
        /// an empty name and zero settings. Real values arrive later through usbPortParam or
        /// PortOpen(param).
        /// </summary>
        public FileSysProtocol()
        {
            usbComPort = new UsbSerialPort();
            // The socket reference stays null; every port switch in this class acts only on the
            // serial type.
            dlSock = null;

            portParam.opened = false;
            portParam.portType = CommUtil.PortType.Serial;
            portParam.serialParam.portName = "";
            portParam.serialParam.baudRate = 0;
            portParam.serialParam.dataBits = 0;
            portParam.serialParam.parity = Parity.None;
            portParam.serialParam.stopBits = StopBits.One;
            portParam.serialParam.handshake = Handshake.None;
            portParam.serialParam.recvTimeout = 0;
            portParam.serialParam.sendTimeout = 0;
            portParam.lanParam.hostIP = "";
            portParam.lanParam.dlPort = 0;
            portParam.lanParam.ConnectTimeout = 0;
            portParam.lanParam.recvTimeout = 0;
            portParam.lanParam.sendTimeout = 0;

        }

        /// <summary>
        /// Opens the port described by usbPortParam. Any exception, including one from the fixer
        /// step, is reported as false.
        /// </summary>
        public bool PortOpen()  // Serial open
        {
            try
            {
                // PortInit, called inside PortOpen(param), later assigns the read and write
                // timeouts from serialParam, so those are the values in effect once the port is
                // open.
                usbComPort.ReadTimeout = T_O_MC_CONF;
                usbComPort.WriteTimeout = T_O_MC_CONF;

                //// USB Serial Fixer
                SerialPortFixer.Execute(this.usbPortParam.serialParam.portName);
               
                // Hands usbPortParam to the overload, which closes any open port, makes
                // usbPortParam the current portParam and opens it.
                bool ok = PortOpen(this.usbPortParam);
                
                portParam.opened = true;
                return ok;
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Closes any current port, adopts port_prm as portParam, applies its settings and opens
        /// the port. Returns false for a non-serial type or when a step throws, for example an
        /// empty port name or a port already in use.
        /// </summary>
        public bool PortOpen(CommUtil.PortParam port_prm)
        {
            try
            {
                PortClose();
                portParam = port_prm;
                // Stays false until Open succeeds, so a failed open leaves the port marked closed.
                portParam.opened = false;

                // Settings must be applied before Open, because SerialPort does not allow its port
                // name to change while the port is open.
                PortInit();

                switch (portParam.portType)
                {
                    case CommUtil.PortType.Serial:
                        usbComPort.Open();
                        // DTR and RTS are asserted only after the port is open.
                        usbComPort.DtrEnable = true;
                        usbComPort.RtsEnable = true;
                        portParam.opened = true;
                        break;
                    default:
                        return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies every serialParam setting onto usbComPort. Returns false for a non-serial type or
        /// when SerialPort rejects a value, for example the zero baud rate or zero data bits left
        /// by the constructor.
        /// </summary>
        public bool PortInit()   // Port Init
        {
            try
            {
                switch (portParam.portType)
                {
                    case CommUtil.PortType.Serial:
                        usbComPort.PortName = portParam.serialParam.portName;
                        usbComPort.BaudRate = portParam.serialParam.baudRate;
                        usbComPort.DataBits = portParam.serialParam.dataBits;
                        usbComPort.Parity = portParam.serialParam.parity;
                        usbComPort.StopBits = portParam.serialParam.stopBits;
                        usbComPort.Handshake = portParam.serialParam.handshake;
                        usbComPort.ReadTimeout = portParam.serialParam.recvTimeout;
                        usbComPort.WriteTimeout = portParam.serialParam.sendTimeout;

                        break;
                    default:
                        return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Acts only when portParam is marked open, and returns true when nothing is open. With
        /// bDispose true (the default) the port object is also disposed after closing.
        /// </summary>
        public bool PortClose(bool bDispose = true)  //Port Close 
        {
            try
            {
                if (portParam.opened == true)
                {
                    switch (portParam.portType)
                    {
                        case CommUtil.PortType.Serial:
                            if (usbComPort == null)
                            {
                                return true;
                            }
                            usbComPort.Close();
                            if (bDispose == true)
                                usbComPort.Dispose();
                            portParam.opened = false;
                            break;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }


        #region Command Send
        /// <summary>
        /// Sends the bare GMI message in a text frame with sequence 0. Returns false when the frame
        /// cannot be built, or when it cannot be written before the stall timeout.
        /// </summary>
        public bool SendGetModelInfo()        // GMI sending 
        {
            try
            {
                string sndmsg = COMMAND_GET_INFO;
                // CreateSendDataHost returns null for an over-long message or a non-serial
                // usbPortParam. temp.Length then throws, and the catch turns that into false;
                // every Send* method follows the same pattern.
                byte[] temp = CreateSendDataHost(CommandType.CMD_GMI, 0, sndmsg);

                return SendData(temp, 0, temp.Length, ref cancelFlag);
            }
            catch (Exception)
            {
                // error (timedout)
                return false;
            }
        }

        /// <summary>
        /// Without a model code, only SAC is sent. With one, the message becomes for example
        /// SAC,M1,1 for ModelCode M1 and bExecute true.
        /// </summary>
        public bool SendStartAuthentication(bool bExecute = false)   // SAC sending 
        {
            try
            {
                string sndmsg = COMMAND_START_AUTH;
                if (!string.IsNullOrEmpty(this.ModelCode))
                {
                    // Convert.ToInt32 of a bool gives 1 or 0, so the flag travels as a single
                    // digit.
                    sndmsg = sndmsg + ("," + this.ModelCode + "," + (Convert.ToInt32(bExecute).ToString()));
                }
                byte[] temp = CreateSendDataHost(CommandType.CMD_SAC, 0, sndmsg);

                return SendData(temp, 0, temp.Length, ref cancelFlag);
            }
            catch (Exception)
            {
                // error (timedout)
                return false;
            }
        }

        /// <summary>
        /// The flag is always appended, so the default call sends EAC,0.
        /// </summary>
        public bool SendEndAuthentication(bool bExecute = false)   // EAC sending
        {
            try
            {
                string sndmsg = COMMAND_END_AUTH;
                sndmsg = sndmsg + ("," + (Convert.ToInt32(bExecute).ToString()));
                byte[] temp = CreateSendDataHost(CommandType.CMD_EAC, 0, sndmsg);

                return SendData(temp, 0, temp.Length, ref cancelFlag);
            }
            catch (Exception)
            {
                // error (timedout)
                return false;
            }
        }

        /// <summary>
        /// Sends the bare GPH message; this method does not read the reply.
        /// </summary>
        public bool SendGetPhase()    //GPH(phase) sending
        {
            try
            {
                string sndmsg = COMMAND_GET_PHASE;
                byte[] temp = CreateSendDataHost(CommandType.CMD_GPH, 0, sndmsg);

                return SendData(temp, 0, temp.Length, ref cancelFlag);
            }
            catch (Exception)
            {
                // error (timedout)
                return false;
            }
        }

        /// <summary>
        /// Sends the bare GHS message with the same framing and sequence 0; no parameters are
        /// added.
        /// </summary>
        public bool SendGetHashData()                   //GHS(hashdata) sending
        {
            try
            {
                string sndmsg = COMMAND_GET_HASH;
                byte[] temp = CreateSendDataHost(CommandType.CMD_GHS, 0, sndmsg);

                return SendData(temp, 0, temp.Length, ref cancelFlag);
            }
            catch (Exception)
            {
                // error (timedout)
                return false;
            }
        }

        /// <summary>
        /// Sends the bare SYS message; no parameters are added.
        /// </summary>
        public bool SendSystemSioChange()  // SYS(system sio change) sending
        {
            try
            {
                string sndmsg = COMMAND_SET_SIO;
                byte[] temp = CreateSendDataHost(CommandType.CMD_SYS, 0, sndmsg);

                return SendData(temp, 0, temp.Length, ref cancelFlag);
            }
            catch (Exception)
            {
                // error (timedout)
                return false;
            }
        }

        /// <summary>
        /// Sends the bare SYB message; no parameters are added.
        /// </summary>
        public bool SendSystemBacklightChange() // SYB(system backlight change) sending
        {
            try
            {
                string sndmsg = COMMAND_SET_BACKLIGHT;
                byte[] temp = CreateSendDataHost(CommandType.CMD_SYB, 0, sndmsg);

                return SendData(temp, 0, temp.Length, ref cancelFlag);
            }
            catch (Exception)
            {
                // error (timedout)
                return false;
            }
        }

        /// <summary>
        /// Sends the bare SDT message; no parameters are added.
        /// </summary>
        public bool SendSyncData()  // SDT(sync data) sending
        {
            try
            {
                string sndmsg = COMMAND_SYNC_DATA;
                byte[] temp = CreateSendDataHost(CommandType.CMD_SDT, 0, sndmsg);

                return SendData(temp, 0, temp.Length, ref cancelFlag);
            }
            catch (Exception)
            {
                // error (timedout)
                return false;
            }
        }

        /// <summary>
        /// Sends the bare ROR message; no parameters are added.
        /// </summary>
        public bool SendRebootOnceRuntime() // ROR(reboot once) sending
        {
            try
            {
                string sndmsg = COMMAND_REBOOT_ONCE;
                byte[] temp = CreateSendDataHost(CommandType.CMD_ROR, 0, sndmsg);

                return SendData(temp, 0, temp.Length, ref cancelFlag);
            }
            catch (Exception)
            {
                // error (timedout)
                return false;
            }

        }

        /// <summary>
        /// Sends the bare RST message; no parameters are added.
        /// </summary>
        public bool SendResetDevice()   // RST(reset) sending
        {
            try
            {
                string sndmsg = COMMAND_RESET_DEVICE;
                byte[] temp = CreateSendDataHost(CommandType.CMD_RST, 0, sndmsg);

                return SendData(temp, 0, temp.Length, ref cancelFlag);
            }
            catch (Exception)
            {
                // error (timedout)
                return false;
            }
        }

        /// <summary>
        /// Sends USD, followed by a comma and ModelCode when ModelCode is set, for example USD,M1.
        /// </summary>
        public bool SendUSBSerialDownload()   // USD - USBSerial Download
        {
            try
            {
                string sndmsg = COMMAND_USBSERIAL_DL;
                if (!string.IsNullOrEmpty(this.ModelCode))
                {
                    sndmsg = sndmsg + ("," + this.ModelCode);
                }
                byte[] temp = CreateSendDataHost(CommandType.CMD_USD, 0, sndmsg);

                return SendData(temp, 0, temp.Length, ref cancelFlag);
            }
            catch (Exception)
            {
                // error (timedout)
                return false;
            }
        }
        #endregion

        #region  Recv
        /// <summary>
        /// Wraps the inherited parameterless RecvData and turns any exception into 0.
        /// </summary>
        public int RecvdBytes()
        {
            try
            {
                return RecvData();
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Wraps the inherited Select and turns any exception into false.
        /// </summary>
        public bool HasData()
        {
            try
            {
                return Select();
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion


        #region private class function

        /// <summary>
        /// Builds a binary frame: 0x80 0x81, a 2-byte length, its 2-byte complement, a 2-byte
        /// sequence, one byte each for msg, mode, cmd and type, then the payload and a 4-byte
        /// CRC32. Returns null only when sDLen is negative.
        /// </summary>
        private byte[] CreateSendDataComp(int _msg, int _mode, int _cmd, int _type, int seq, byte[] _sendData, int sDLen)
        {
            // The payload is compressed first. The compressed form is used only when it is
            // non-null and strictly shorter than the original.
            byte[] comp = CommonUtil.MakeCompressData(_sendData, sDLen);
            if ((comp != null) && (sDLen > comp.Length))
            {
                sDLen = comp.Length;
                // Bit 0x80 of the type byte marks a compressed payload. Example: 100 bytes that
                // compress to 40 give sDLen 40, with 0x80 set in the type.
                _type = _type | 0x80;
            }
            else
            {
                // Otherwise the original bytes are sent, with the length unchanged.
                comp = _sendData;
            }

            byte[] ret = null;

            if (sDLen >= 0)
            {
                // The length field covers the sequence (2 bytes), msg, mode, cmd and type (1 each)
                // and the payload, so a whole frame is Lenx + 10 bytes. Example: sDLen 40 gives
                // Lenx 46 and a 56-byte frame.
                int _Lenx = sDLen + 6;      // CRC_size,rtyp,cmnd,mesg,seqn 

                // 12 header bytes, then the payload, then 4 CRC bytes; a zero-length payload gives
                // a 16-byte frame.
                ret = new byte[(sDLen + 16)];
                DownloadUtil.SetBuffFromInt(ref ret, 0, 0x80, 1);
                DownloadUtil.SetBuffFromInt(ref ret, 1, 0x81, 1);
                DownloadUtil.SetBuffFromInt(ref ret, 2, _Lenx, 2);
                // The inverted length lets the receiver check the length field; ReceiveDataCheck
                // requires it to equal 0xFFFF minus the length.
                DownloadUtil.SetBuffFromInt(ref ret, 4, ~_Lenx, 2);     // for FA
                DownloadUtil.SetBuffFromInt(ref ret, 6, seq, 2);
                DownloadUtil.SetBuffFromInt(ref ret, 8, _msg, 1);
                DownloadUtil.SetBuffFromInt(ref ret, 9, _mode, 1);
                DownloadUtil.SetBuffFromInt(ref ret, 10, _cmd, 1);
                DownloadUtil.SetBuffFromInt(ref ret, 11, _type, 1);

                if ((comp != null) && (sDLen > 0))
                {
                    Array.Copy(comp, 0, ret, 12, sDLen);
                }

                // The CRC32 covers every byte before it, meaning the header and the payload. With
                // sDLen 40 it covers 52 bytes and is written at offset 52.
                DownloadUtil.SetBuffFromInt(ref ret, (sDLen + 12), (int)CommonUtilBase.GetCalcCRC32(ret, (uint)(sDLen + 12)), 4);      // for FA
            }

            return ret;
        }

        /// <summary>
        /// Builds a text command frame: STX, preamble, type, a sequence byte from seq, ack field,
        /// command byte, data size, the message plus CR, a checksum and ETX. Returns null when the
        /// message plus CR exceeds 512 bytes, or when usbPortParam is not serial.
        /// </summary>
        private byte[] CreateSendDataHost(CommandType msgType, int seq, string sendData)
        {

            byte[] ret = null;
            int sendDataLen = 0;

            if ((sendData != null) && (sendData.Length > 0))
            {
                // One extra byte for the CR terminator. A null or empty message gives a
                // zero-length data field.
                sendDataLen = sendData.Length + 1;      // data + 0x0D
            }

            if ((sendDataLen >= 0) && (sendDataLen <= 512))
            {
                switch (usbPortParam.portType)
                {
                    case CommUtil.PortType.Serial:
                        // Example: the message SAC (3 characters) gives sendDataLen 4 and a
                        // 21-byte frame.
                        ret = new byte[(17 + sendDataLen)];     // packet size --- STX(1)+PRSK(2)+PTYPE(1)+SEQ(1)+ACK/NAK(2)+COMMAND(1)+DATALEN(4)+DATA(N)+CHECKSUM(4)+ETX(1)

                        ret[0] = STX;

                        CommonUtilBase.ConvIntToStr(ref ret, 1, 2, 0x00);       // preamble - 0x00 0x00 --- 2 Byte

                        ret[3] = PTYPE_PCtoIS;          // type --- 1 Byte

                        CommonUtilBase.ConvIntToStr(ref ret, 4, 1, (uint)seq);  // sequence - start with 0 --- 1 Byte


                        CommonUtilBase.ConvIntToStr(ref ret, 5, 2, 0x00);   // Ack = 0x00 0x00 --- 2 Byte

                        ret[7] = (0x30);    // Command (GMI) =  0x30 --- 1 Byte

                        CommonUtilBase.ConvIntToStr(ref ret, 8, 4, (uint)sendDataLen);  // Data size (hex value) --- 4 Byte

                        if (sendData != null)
                        {
                            // The returned value is used as the index for the CR, so it is taken
                            // to be the offset just past the copied text.
                            int n = CommonUtilBase.CopyStrToBuff(ref ret, 12, sendData);

                            ret[n] = 0x0D;	// End Mark( CR : 0x0D )
                        }

                        //3)CheckSum is calculated from PRE SIZE DATE between STX ~ DATA
                        CommonUtilBase.ConvIntToStr(ref ret, (12 + sendDataLen), 4, CommonUtilBase.CalcChecksum(ret, 1, (12 + sendDataLen - 1)));
                        // ETX is written at 16 + sendDataLen, the final index of the array.
                        ret[12 + sendDataLen + 4] = ETX;

                        break;
                }
            }

            return ret;
        }


        /// <summary>
        /// Reads len bytes little-endian starting at off; a len outside 1..4 gives 0. Example:
        /// bytes 0x80 0x81 read with len 2 give 0x8180. A 4-byte value whose top bit is set comes
        /// back negative.
        /// </summary>
        public static int GetIntFromBuff(byte[] buff, int off, int len = 4)
        {
            int ret = 0;

            if ((len >= 1) && (len <= 4))
            {
                for (int i = 0; i < len; i++)
                {
                    ret += (buff[off + i]) << (i * 8);
                }
            }

            return ret;
        }

        /// <summary>
        /// Validates a binary reply laid out like CreateSendDataComp's output. Returns 97 when
        /// every check passes, 110 for a NACK and 102 otherwise. Each check runs in turn and can
        /// only overwrite res, so a later check never restores success. Any exception, such as a
        /// length field pointing past the buffer, also yields 102.
        /// </summary>
        public static int ReceiveDataCheck(byte[] readData, int p_mesg, int p_mode, int p_cmnd, int p_type, int p_RecvSeqNum)
        {
            try
            {
                int res = (int)RecvMsgType.MSG_ACK;   // success

                // check header '0x80 0x81'
                if (0x8180 != GetIntFromBuff(readData, 0, 2))
                {
                    res = 102;  // data error
                }

                // check CRC assurance size( pType + Dat + CRC)
                ushort Lenx = (ushort)GetIntFromBuff(readData, 2, 2);
                ushort LenxComplement = (ushort)GetIntFromBuff(readData, 4, 2);
                // The complement must equal 0xFFFF minus the length; for example, length 6 needs
                // 0xFFF9.
                if ((UInt16.MaxValue - Lenx) != LenxComplement)
                {
                    res = 102;
                }

                // check recv seq
                ushort recvSeq = (ushort)GetIntFromBuff(readData, 6, 2);

                // The reply must carry the sequence the caller expects. SENDandRECV passes either
                // the sequence of the request just sent or its separate receive counter.
                if (p_RecvSeqNum != recvSeq)
                {
                    res = 102;
                }

                // check checksum

                int CRaddr = Lenx + 6;
                // The CRC sits just after the header and payload at Lenx + 6, the same offset the
                // sender uses; Lenx 6 puts it at offset 12.
                uint dataChkSum = (uint)GetIntFromBuff(readData, CRaddr, 4);

                // Copies exactly the covered bytes, so the CRC is computed over CRaddr bytes and
                // no more.
                byte[] crcTarget = new byte[(CRaddr)];
                for (int i = 0; i < CRaddr; i++)
                {
                    crcTarget[i] = readData[i];
                }

                uint calcChkSum = CommonUtilBase.GetCalcCRC32(crcTarget, (uint)CRaddr);

                if (dataChkSum != calcChkSum)
                {
                    res = 102;
                }

                // check response mode
                if (p_mode != readData[9])
                {
                    res = 102;
                }

                // check data size
                int resSize = 0;
                // Expected length for each type byte. An unlisted type leaves resSize at 0, so
                // only a frame whose length field is 0 passes.
                switch (readData[11])
                {
                    case 0x40:
                        resSize = 6;    // 1+1+4
                        break;
                    case 0x41:
                        resSize = 70;   // 1+1+64+4
                        break;
                    case 0x42:
                        resSize = 10;
                        break;
                    case 0x43:
                        resSize = 18;   // 1+1+2(seq num unsigned)+12+4
                        break;
                    case 0x44:
                        resSize = 14;   // 1+1+2(seq num unsigned)+8+4
                        break;
                    case 0x45:
                        resSize = 18;   // 1+1+14+4
                        break;
                    case 0x4A:
                        resSize = 14;   // 1+1+2(seq num unsigned)+8+4
                        break;

                    case 0x46:
                        resSize = 10;
                        break;
                    case 0x47:
                        resSize = 18;   // 1+1+2(seq num unsigned)+12+2
                        break;
                    case 0x48:
                        resSize = 18;   // 1+1+2(seq num unsigned)+12
                        break;
                    case 0x49:
                        // Variable-size reply: a count at offset 12, clamped to 0..200, adds 12
                        // bytes per entry to a base of 10. Example: a count of 3 needs Lenx 46.
                        int datSize = GetIntFromBuff(readData, 12, 4);
                        if (datSize < 0)
                            datSize = 0;
                        if (datSize > 200)
                            datSize = 200;
                        resSize = 10 + datSize * 12;
                        break;
                }

                if (Lenx != resSize)
                {
                    res = 102;
                }

                // A message byte of 0x12 marks a NACK and replaces any earlier failure result.
                if (0x12 == readData[8])
                {
                    res = 110;  // nack
                }

                // Only applies when the request command is 0x34 and the frame is still successful;
                // a reply command byte of 0x33 then counts as failure.
                if ((res == (int)RecvMsgType.MSG_ACK) && (p_cmnd == 0x34))
                {
                    if (readData[10] == 0x33)
                    {
                        res = 102;	// 헤더가 없으면 에러
                    }
                }

                return res;
            }
            catch (Exception)
            {
                return 102;
            }
        }


        /// <summary>
        /// Makes a single write attempt. Returns send_len once the bytes are handed to the port.
        /// Returns 0 after a 100 ms pause when bytes are still waiting in the output buffer, and
        /// also for a non-serial type or an exception; callers loop on 0.
        /// </summary>
        public int SendData(byte[] byteArray, int offset, int send_len, int timeout)
        {
            try
            {
                int ret = 0;

                switch (portParam.portType)
                {
                    case CommUtil.PortType.Serial:
                        if (usbComPort.BytesToWrite != 0)
                        {
                            System.Threading.Thread.Sleep(100);
                        }
                        else
                        {
                            usbComPort.Write(byteArray, offset, send_len);
                            ret = send_len;
                        }
                        break;

                    default:
                        ret = 0;
                        break;
                }

                return ret;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Uses T_O_MC_CONF (3000 ms) as the stall timeout.
        /// </summary>
        public bool SendData(byte[] byteArray, int offset, int p_size, ref bool cancelFlag)
        {
            return SendData(byteArray, offset, p_size, ref cancelFlag, T_O_MC_CONF);
        }

        /// <summary>
        /// Sends p_size bytes in chunks of at most 1024 and returns true once all are written; 2500
        /// bytes go out as 1024, 1024 and 452. The timer restarts after each chunk, so the timeout
        /// limits a stall rather than the whole send. Cancel is honoured only before the first
        /// byte, so it never cuts a started frame short.
        /// </summary>
        public bool SendData(byte[] byteArray, int offset, int p_size, ref bool cancelFlag, int timeout)
        {
            int iTotalSendBytes = 0;
            int iSendBytes = 0;
            try
            {
                int nStart = Environment.TickCount;

                if ((nStart + timeout) > Int32.MaxValue)
                    nStart = Int32.MaxValue;

                while (iTotalSendBytes < p_size)
                {
                    if (((Environment.TickCount - nStart) > timeout) ||
                        (Environment.TickCount > timeout && nStart == Int32.MaxValue))
                    {
                        return false;
                    }

                    if (cancelFlag && iTotalSendBytes == 0)
                    {
                        return false;
                    }

                    iSendBytes = SendData(byteArray, offset + iTotalSendBytes, Math.Min((p_size - iTotalSendBytes), 1024), timeout);

                    // A zero return means the port was busy or failed; the loop tries again until
                    // the stall timeout expires.
                    if (iSendBytes <= 0)
                    {
                        continue;
                    }

                    iTotalSendBytes += iSendBytes;

                    nStart = Environment.TickCount;

                    if ((nStart + timeout) > Int32.MaxValue)
                        nStart = Int32.MaxValue;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        #region recvdata
        /// <summary>
        /// Fills byteArray until a frame completes, the timeout elapses or cancelFlag is set.
        /// Returns NoError for a complete frame, ErrorBufferOver when a text frame outgrew the
        /// buffer, ErrorSocketFail on an exception, and ErrorUndefined on timeout or cancel. It
        /// begins by hunting: an STX switches to text framing that ends at ETX, while a start
        /// accepted by isDownloadProtocol switches to binary framing ended by its length field.
        /// </summary>
        public CommUtil.ErrorCode RecvData(ref byte[] byteArray, int headSize, uint timeout, ref bool cancelFlag)
        {
            CommUtil.ErrorCode eRet = CommUtil.ErrorCode.NoError;
            try
            {
                // Receive Flag
                int recv_count = 0;
                bool isRecvStart = false;
                bool isBufferOver = false;
                int SendDataLength = -1;
                bool isReceiving = false;

                uint nStart = this.GetNowTime();
                uint nRet = 0;

                // ErrorUndefined doubles as the "still receiving" state; the loop runs only while
                // it stays set.
                eRet = CommUtil.ErrorCode.ErrorUndefined;

                while ((timeout > (nRet = this.ElapseTime(nStart))) && (CommUtil.ErrorCode.ErrorUndefined == eRet))
                {
                    if (cancelFlag)
                    {
                        eRet = CommUtil.ErrorCode.ErrorUndefined;
                        break;
                    }

                    switch (portParam.portType)
                    {
                        case CommUtil.PortType.Serial:
                            if (usbComPort.IsOpen == false)
                            {
                                // A closed port yields nothing, so the loop keeps running until
                                // the timeout.
                                break;
                            }
                            if (usbComPort.BytesToRead == 0)
                            {
                                // Short pause so that an idle port does not spin the loop.
                                System.Threading.Thread.Sleep(10);
                                break;
                            }
                            while (usbComPort.BytesToRead > 0)
                            {
                                int RecvVal = usbComPort.ReadByte();

                                if(isRecvStart == false && isReceiving == false)
                                {
                                    // While hunting, a byte is stored only while the buffer has
                                    // room.
                                    if (byteArray.Length > recv_count)    // delete receive buffer if receive big file continuosly
                                        byteArray[recv_count++] = (byte)RecvVal;

                                    // STX restarts the buffer with STX at index 0 and switches to
                                    // text framing.
                                    if (RecvVal == STX)
                                    {
                                        isRecvStart = true;
                                        recv_count = 0;
                                        byteArray[recv_count++] = (byte)RecvVal;
                                    }
                                    else if (recv_count < 2)
                                        continue;
                                    else
                                    {
                                        // Once two or more bytes are held, the buffer is tested as
                                        // the start of a binary frame. If it is rejected, the
                                        // current byte becomes the new first byte, so the search
                                        // slides forward one byte at a time.
                                        if (isDownloadProtocol(byteArray))
                                            isReceiving = true;
                                        else
                                        {
                                            recv_count = 0;
                                            byteArray[recv_count++] = (byte)RecvVal;
                                            continue;
                                        }
                                    }
                                        
                                }
                                else if (isReceiving)
                                {
                                    if (byteArray.Length > recv_count)
                                        byteArray[recv_count++] = (byte)RecvVal;

                                    if (SendDataLength < 0)
                                    {
                                        // After six bytes, the 16-bit little-endian length at
                                        // offsets 2 and 3 is available.
                                        if (recv_count > 5)
                                            SendDataLength = byteArray[2] + (byteArray[3] << 8);  // size of Recvdata (little endian) 
                                    }
                                    else
                                    {
                                        // The frame is complete at length + 10 bytes; for example,
                                        // length 6 needs 16 bytes. The break leaves any later
                                        // bytes waiting in the port.
                                        if ((SendDataLength + 10) <= recv_count)
                                        {
                                            eRet = CommUtil.ErrorCode.NoError;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    if (isRecvStart)
                                    {
                                        if (byteArray.Length > recv_count)
                                        {
                                            byteArray[recv_count] = (byte)RecvVal;
                                            recv_count++;
                                        }
                                        else
                                        {
                                            // Bytes past the buffer end are dropped, but the
                                            // overflow is remembered and reported when the frame
                                            // ends.
                                            isBufferOver = true;
                                        }

                                        // A new STX inside a text frame discards what was gathered
                                        // and starts a fresh frame.
                                        if (RecvVal == STX)
                                        {
                                            recv_count = 0;
                                            byteArray[recv_count++] = (byte)RecvVal;
                                        }
                                        else if (RecvVal == ETX)
                                        {
                                            eRet = CommUtil.ErrorCode.NoError; //end of received data
                                            break;
                                        }
                                    }
                                }
                            }
                            break;

                        default:
                            // Non-serial types return success at once without reading anything.
                            eRet = CommUtil.ErrorCode.NoError;
                            break;
                    }
                }
                // Overflow is reported only for a frame that actually reached its ETX.
                if ((isBufferOver == true) && (eRet == CommUtil.ErrorCode.NoError))        // Receive Buffer Over
                {
                    eRet = CommUtil.ErrorCode.ErrorBufferOver;
                }
            }
            catch
            {
                eRet = CommUtil.ErrorCode.ErrorSocketFail;
            }

            return eRet;
        }

        #endregion recvdata

        /// <summary>
        /// Sends one binary frame and waits for a validated reply. p_sOffset and p_sSize are
        /// replaced by the offset and size of the whole built frame. After a successful send, p_Seq
        /// is incremented and the reply must carry the value it had before. Only a retry reply
        /// (114) triggers another receive, up to RETRYCNTMAX times, and the frame is not resent.
        /// </summary>
        public int SENDandRECV(int p_Msg, int p_Mode, int p_Cmd, int p_Type, ref int p_Seq, byte[] p_Data, int p_dLen, int p_sOffset, int p_sSize, ref byte[] p_rcvBuff, int p_rOffset, int p_rSize, uint p_TimeOut)
        {
            int ret = SENDandRECV_RES_NORMAL;
            int retryCnt = 0;

            try
            {
                byte[] sndBuff = CreateSendDataComp(p_Msg, p_Mode, p_Cmd, p_Type, p_Seq, p_Data, p_dLen);

                p_sOffset = 0;
                p_sSize = sndBuff.Length;

                // Stale input is discarded so that an old reply is not taken as the answer to this
                // frame.
                RecvBuffClear();
                bool sendres = SendData(sndBuff, p_sOffset, p_sSize, ref cancelFlag);

                if (sendres == false)
                {
                    // A failed send is classified in order: a set cancel flag gives CANCEL, a
                    // recorded socket error gives ABORT, and anything else gives a send timeout.
                    if (cancelFlag == false)
                    {
                        if (DownloadUtil.socketErrorCode != DownloadUtil.SocketError.Success)
                        {
                            ret = SENDandRECV_RES_ABORT;		// program fail
                        }
                        else
                        {
                            ret = SENDandRECV_RES_STIMEOUT; // timeout fail                            
                        }
                    }
                    else
                    {
                        ret = SENDandRECV_RES_CANCEL;	// cancel flag
                    }
                }
                else
                {
                    p_Seq++;

                    while (retryCnt < RETRYCNTMAX)
                    {
                        if (RecvData(ref p_rcvBuff, p_rSize, p_TimeOut, ref cancelFlag) != CommUtil.ErrorCode.NoError)
                        {
                            if (cancelFlag == false)
                            {
                                if (DownloadUtil.socketErrorCode != DownloadUtil.SocketError.Success)
                                {
                                    ret = SENDandRECV_RES_ABORT;		// program fail
                                }
                                else
                                {
                                    ret = SENDandRECV_RES_RTIMEOUT; // timeout fail
                                }
                            }
                            else
                            {
                                ret = SENDandRECV_RES_CANCEL;	// cancel flag
                            }
                            break;
                        }

                        // p_Seq - 1 is the sequence written into the frame just sent.
                        switch (ReceiveDataCheck(p_rcvBuff, p_Msg, p_Mode, p_Cmd, p_Type, p_Seq - 1))
                        {
                            case (int)RecvMsgType.MSG_ACK:    // success
                                ret = SENDandRECV_RES_NORMAL;
                                break;
                            case 114:   // retry
                                ret = SENDandRECV_RES_RETRY;
                                retryCnt++;
                                break;
                            case 110:   // nack
                                ret = SENDandRECV_RES_NACK;
                                break;
                            default:
                                ret = SENDandRECV_RES_RFAILURE;
                                break;
                        }
                        if (ret == SENDandRECV_RES_RETRY)
                        {
                            continue;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
            catch
            {
                ret = SENDandRECV_RES_ABORT;		// program fail
            }

            return ret;

        }


        ///* 통신 모드에 대한 설정 및 프로토콜 수행 */
        public int SENDandRECV(int p_Msg, int p_Mode, int p_Cmd, int p_Type, ref int p_Seq, byte[] p_Data, ref byte[] p_rcvBuff, int p_TimeOut, ref int p_RecvSeq)
        {
            // Sends p_Data as a binary frame when it is non-null; with null it only receives. The
            // reply is checked against p_RecvSeq, a receive counter the caller keeps apart from
            // the send counter p_Seq. Unlike the overload above, the input buffer is not cleared
            // first.
            int ret = SENDandRECV_RES_NORMAL;
            int retryCnt = 0;

            try
            {
                if (p_Data != null)
                {
                    byte[] sndBuff = CreateSendDataComp(p_Msg, p_Mode, p_Cmd, p_Type, p_Seq, p_Data, p_Data.Length);
                    bool sendres = SendData(sndBuff, 0, sndBuff.Length, ref cancelFlag);
                    if (sendres == true)
                    {
                        // p_Seq advances only when the send succeeds.
                        p_Seq++;
                    }
                    else
                    {
                        if (cancelFlag == false)
                        {
                            if (DownloadUtil.socketErrorCode != DownloadUtil.SocketError.Success)
                            {
                                ret = SENDandRECV_RES_ABORT;		// program fail
                            }
                            else
                            {
                                ret = SENDandRECV_RES_STIMEOUT; // timeout fail
                            }
                        }
                        else
                        {
                            ret = SENDandRECV_RES_CANCEL;	// cancel flag
                        }
                    }
                }

                // Receiving is skipped entirely when sending failed or was cancelled.
                if (ret == SENDandRECV_RES_NORMAL)
                {
                    while (retryCnt < RETRYCNTMAX)
                    {
                        int recvSize = 12;

                        if (RecvData(ref p_rcvBuff, recvSize, (uint)p_TimeOut, ref cancelFlag) != CommUtil.ErrorCode.NoError)
                        {
                            if (cancelFlag == false)
                            {
                                if (DownloadUtil.socketErrorCode != DownloadUtil.SocketError.Success)
                                {
                                    ret = SENDandRECV_RES_ABORT;		// program fail
                                }
                                else
                                {
                                    ret = SENDandRECV_RES_RTIMEOUT; // timeout fail
                                }
                            }
                            else
                            {
                                ret = SENDandRECV_RES_CANCEL;	// cancel flag
                            }
                            break;
                        }

                        switch (ReceiveDataCheck(p_rcvBuff, p_Msg, p_Mode, p_Cmd, p_Type, p_RecvSeq))
                        {
                            case (int)RecvMsgType.MSG_ACK:    // success
                                ret = SENDandRECV_RES_NORMAL;
                                break;
                            case 114:   // retry
                                ret = SENDandRECV_RES_RETRY;
                                retryCnt++;
                                break;
                            case 110:   // nack
                                ret = SENDandRECV_RES_NACK;
                                break;
                            default:
                                ret = SENDandRECV_RES_RFAILURE;
                                break;
                        }

                        if (ret == SENDandRECV_RES_RETRY)
                        {
                            continue;
                        }
                        else
                        {
                            // After a non-retry result, including NACK or failure, the receive
                            // counter advances. The exception is msg 1, cmd 50 and type 80 with
                            // mode 36 or 37, which leaves the counter unchanged.
                            if ((p_Msg == 1 && p_Mode == 36 && p_Cmd == 50 && p_Type == 80))
                            {
                            }
                            else if ((p_Msg == 1 && p_Mode == 37 && p_Cmd == 50 && p_Type == 80))
                            {
                                break;
                            }
                            else
                            {
                                p_RecvSeq++;
                            }
                            break;
                        }
                    }
                }
            }
            catch
            {
                ret = SENDandRECV_RES_ABORT;		// program fail
            }
            return ret;
        }

        /// <summary>
        /// Sends one text command and reads the reply frame without validating it; callers parse
        /// the text with the ParseResponse methods. Only failed sends are retried, up to
        /// RETRYCNTMAX times, and each attempt clears stale input first. After a successful send,
        /// one receive is made and the loop ends whatever its outcome. An exception is swallowed,
        /// and the last assigned result is returned.
        /// </summary>
        public int SENDandRECV(CommandType p_Cmd, ref byte[] p_rcvBuff, int p_TimeOut)
        {
            int res = SENDandRECV_RES_NORMAL;
            int retryCnt = 0;

            try
            {
                if (usbComPort.IsOpen == true)
                {
                    while (retryCnt < RETRYCNTMAX)
                    {
                        RecvBuffClear();
                        bool sendres = false;
                        switch (p_Cmd)
                        {
                            case CommandType.CMD_GMI:
                                sendres = SendGetModelInfo();
                                break;

                            case CommandType.CMD_SAC:
                                // SAC and EAC are sent here with bExecute left false.
                                sendres = SendStartAuthentication();
                                break;

                            case CommandType.CMD_EAC:
                                sendres = SendEndAuthentication();
                                break;

                            case CommandType.CMD_GPH:
                                sendres = SendGetPhase();
                                break;

                            case CommandType.CMD_GHS:
                                sendres = SendGetHashData();
                                break;

                            case CommandType.CMD_SYS:
                                sendres = SendSystemSioChange();
                                break;

                            case CommandType.CMD_SYB:
                                sendres = SendSystemBacklightChange();
                                break;

                            case CommandType.CMD_SDT:
                                sendres = SendSyncData();
                                break;

                            case CommandType.CMD_ROR:
                                sendres = SendRebootOnceRuntime();
                                break;

                            case CommandType.CMD_RST:
                                sendres = SendResetDevice();
                                break;
                            case CommandType.CMD_USD:
                                sendres = SendUSBSerialDownload();
                                break;
                        }

                        if (sendres == false)
                        {
                            if (cancelFlag == false)
                            {
                                if (DownloadUtil.socketErrorCode != DownloadUtil.SocketError.Success)
                                {
                                    res = SENDandRECV_RES_ABORT;		// program fail                                        
                                }
                                else
                                {
                                    res = SENDandRECV_RES_STIMEOUT; // timeout fail
                                }
                            }
                            else
                            {
                                res = SENDandRECV_RES_CANCEL;	// cancel flag
                            }
                        }
                        else
                        {
                            res = SENDandRECV_RES_NORMAL;

                            int recvSize = 12;

                            if (RecvData(ref p_rcvBuff, recvSize, (uint)p_TimeOut, ref cancelFlag) != CommUtil.ErrorCode.NoError)
                            {
                                if (cancelFlag == false)
                                {
                                    if (DownloadUtil.socketErrorCode != DownloadUtil.SocketError.Success)
                                    {
                                        res = SENDandRECV_RES_ABORT;		// program fail                                    
                                    }
                                    else
                                    {
                                        res = SENDandRECV_RES_RTIMEOUT; // timeout fail
                                    }
                                }
                                else
                                {
                                    res = SENDandRECV_RES_CANCEL;	// cancel flag
                                }
                            }
                            break;
                        }

                        // Reached only after a failed send, so if every attempt fails, the
                        // classification of the last one is returned.
                        retryCnt++;
                    }
                }
                else
                {
                    // With the port closed, nothing is sent and ABORT is returned at once.
                    res = SENDandRECV_RES_ABORT;                // port not open
                }
            }
            catch (Exception)
            {
            }
            return res;
        }

        /// <summary>
        /// Splits the decoded reply on commas and, when there are at least five fields, returns
        /// fields 1 to 4; field 0 is skipped. Every ref string must be non-null on entry, for
        /// example string.Empty, or false is returned. Example: GMI,S1,B1,M1,V1 followed by CR
        /// yields S1, B1, M1 and V1.
        /// </summary>
        public bool ParseResponseGMI(byte[] recvData, ref string _serialNo, ref string _builderModel,ref string _modelCode ,ref string _osdVersion)
        {
            bool ret = false;
            try
            {
                if (recvData == null || _serialNo == null || _builderModel == null || _modelCode == null || _osdVersion == null) return false;
                string _msg = UTF8Encoding.UTF8.GetString(recvData, 0, recvData.Length);
                // NUL padding left in the receive buffer is removed before splitting.
                _msg = _msg.Replace("\0", "");
                string[] msgs = _msg.Split(',');
                if (msgs.Length < 5) return false;
                int lastIdx = msgs.Length - 1;
                // The CR and anything after it are cut from the last field, so the terminator and
                // trailing frame bytes do not end up in the value.
                string[] _lastMsgs = msgs[lastIdx].Split('\r');
                msgs[lastIdx] = _lastMsgs[0];
                _serialNo = msgs[1]; // unique serial number
                _builderModel = msgs[2]; // buider fixed model number
                _modelCode = msgs[3]; // model code
                _osdVersion = msgs[4]; // OSD version   
                ret = true;
            }
            catch (Exception)
            {

            }
           return ret;             
        }

        /// <summary>
        /// Needs at least three fields: field 1 is parsed as the response code and field 2 becomes
        /// the runtime version. Returns true only when the code parses, but the version is set
        /// either way. Example: USD,0,V2 followed by CR gives code 0 and V2.
        /// </summary>
        public bool ParseResponseUSD(byte[] recvData, ref int _respCode, ref string _runtimeVersion)
        {
            bool ret = false;
            try
            {
                if (recvData == null) return false;
                string _msg = UTF8Encoding.UTF8.GetString(recvData, 0, recvData.Length);
                _msg = _msg.Replace("\0", "");
                string[] msgs = _msg.Split(',');
                if (msgs.Length < 3) return false;
                int lastIdx = msgs.Length - 1;
                string[] _lastMsgs = msgs[lastIdx].Split('\r');
                msgs[lastIdx] = _lastMsgs[0];
                int _code = 0;
                // A non-numeric code sets _respCode to 0 and leaves the result false.
                if(Int32.TryParse(msgs[1], out _code))
                {
                    ret = true;
                    _respCode = _code;
                }
                else
                {
                    _respCode = 0;
                }
                _runtimeVersion = msgs[2]; // runtime version
            }
            catch (Exception)
            {

            }
            return ret;
        }

        /// <summary>
        /// Parses the last comma field, after cutting it at CR, as the response code; at least two
        /// fields are needed. Example: EAC,1 followed by CR gives 1 and true. A non-numeric last
        /// field sets 0 and returns false.
        /// </summary>
        public bool ParseResponseResult(byte[] recvData, ref int _respCode)
        {
            bool ret = false;
            try
            {
                if (recvData == null) return false;
                string _msg = UTF8Encoding.UTF8.GetString(recvData, 0, recvData.Length);
                _msg = _msg.Replace("\0", "");
                string[] msgs = _msg.Split(',');
                if (msgs.Length < 2) return false;
                int lastIdx = msgs.Length - 1;
                string[] _lastMsgs = msgs[lastIdx].Split('\r');
                msgs[lastIdx] = _lastMsgs[0];
                int _code = 0;
                if (Int32.TryParse(msgs[lastIdx], out _code))
                {
                    ret = true;
                    _respCode = _code;
                }
                else
                {
                    _respCode = 0;
                }

            }
            catch (Exception)
            {

            }
            return ret;
        }
        #endregion
    }
}
