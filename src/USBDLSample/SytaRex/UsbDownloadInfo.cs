namespace SytaRex
{
    using System;
    using System.Collections.Generic;
    using InfoSOSA_Platform;
    using SytaRex.Model;

    /// <summary>
    /// USB 다운로드 정보를 표현하는 클래스입니다.
    /// </summary>
    public class UsbDownloadInfo : UsbDeviceInfo
    {
        #region WPF Binding
        private string model;
        private string serialNo;
        private string modelCode;
        private string osdVersion;
        private DownloadDataSource dataSource = DownloadDataSource.None;
        private DownloadStatus status = DownloadStatus.Idle;
        private bool cancelDownload = false;
        private bool transRuntime = false;
        private bool transBackup = false;
        private bool projbackup = false;
        private bool retainbackup = false;
        private string btnTrans;
        private int progressTrans = 0;
        private int progressWait = 0;
        private string projSourcePath;
        private string compileProjName;
        private string projectName;
        private UsbDownloader usbDownloader;
        
        public UsbDownloadInfo():base()
        {
            
            this.ProjBackup = false;
            this.DataSource = DownloadDataSource.None;
            this.DlStatus = DownloadStatus.Idle;
            this.BtnTrans = MessageTable.GetResString("Common", "UsbTrans", 0);
            this.Model = "";
            this.OsdVersion = "";
            this.ProgressTrans =0;
            this.ProgressWait = 0;
            this.CancelDownload = false;
            this.TransRuntime = false;
            this.TransBackup = false;
        }
        public UsbDownloadInfo(UsbDeviceInfo _obj) : base(_obj)
        {
            this.ProjBackup = false;
            this.DataSource = DownloadDataSource.None;
            this.DlStatus = DownloadStatus.Idle;
            this.BtnTrans = MessageTable.GetResString("Common", "UsbTrans", 0);
            this.Model = "";
            this.OsdVersion = "";
            this.ProgressTrans = 0;
            this.ProgressWait = 0;
            this.CancelDownload = false;
            this.TransRuntime = false;
            this.TransBackup = false;
        }

        public static UsbDownloadInfo FromUsbDeviceInfo(UsbDeviceInfo _obj)
        {
            return new UsbDownloadInfo(_obj);
        }
        
        /// <summary>
        /// System Information: Model
        /// </summary>
        public string Model { get { return this.model; } set { this.model = value; } }
        /// <summary>
        /// System Information: Serial No.
        /// </summary>
        public string SerialNo { get { return this.serialNo; } set { this.serialNo = value; } }
        /// <summary>
        /// System Information: Model Code
        /// </summary>
        public string ModelCode { get { return this.modelCode; } set { this.modelCode = value; } }
        /// <summary>
        /// System Information: OSD Version
        /// </summary>
        public string OsdVersion { get { return this.osdVersion; } set { this.osdVersion = value; } }
        /// <summary>
        /// 다운로드 소스 종류
        /// </summary>
        public DownloadDataSource DataSource { get { return this.dataSource; } set { this.dataSource = value; } }
        /// <summary>
        /// 다운로드 진행 상태
        /// </summary>
        public DownloadStatus DlStatus { get { return this.status; } set { this.status = value; } }
        /// <summary>
        /// 다운로드 중단 Flag
        /// </summary>
        public bool CancelDownload { get { return this.cancelDownload; } set { this.cancelDownload = value; } }
        
        /// <summary>
        /// Runtime 다운로드 여부
        /// </summary>
        public bool TransRuntime { get { return this.transRuntime; } set { this.transRuntime = value; } }
        /// <summary>
        /// Backup 다운로드 여부
        /// </summary>
        public bool TransBackup { get { return this.transBackup; } set { this.transBackup = value; } }
        /// <summary>
        /// 프로젝트 Backup 다운로드 여부
        /// </summary>
        public bool ProjBackup { get { return this.projbackup; } set { this.projbackup = value; } }
        /// <summary>
        /// 유지보수 Backup 저장 여부
        /// </summary>
        public bool RetainBackup { get { return this.retainbackup; } set { this.retainbackup = value; } }
        
        /// <summary>
        /// 다운로드 Thread
        /// </summary>
        public System.Threading.Thread DownloadThread;

        /// <summary>
        /// 사용자 SN값을 반환하는 함수
        /// </summary>
        public string GetSerialNo()
        {
            return SerialNo;
        }

        /// <summary>
        /// 다운로드 버튼 Text
        /// </summary>
        public string BtnTrans { get { return this.btnTrans; } set { this.btnTrans = value; } }
        /// <summary>
        /// 다운로드 진행 상태(Write, Erase Backup, Erase Main Firmware, Verify) % 표시
        /// </summary>
        public int ProgressTrans { get { return this.progressTrans; } set { this.progressTrans = value; } }
        /// <summary>
        /// Waiting Composite Device 진행 상태 % 표시
        /// </summary>
        public int ProgressWait { get { return this.progressWait; } set { this.progressWait = value; } }
        /// <summary>
        /// 다운로드 소스 Project 일 때, Project 경로
        /// </summary>
        public string ProjSourcePath { get { return projSourcePath; } set { projSourcePath = value; } }
        /// <summary>
        /// 다운로드 소스 CompileProject 일 때, CompileProject 경로
        /// </summary>
        public string CompileProjName { get { return compileProjName; } set { compileProjName = value; } }
        /// <summary>
        /// 다운로드 소스 Browse Fileof Project 일 때, 프로젝트 명
        /// </summary>
        public string ProjectName { get { return projectName; } set { projectName = value; } }
        /// <summary>
        /// USB Downloader 객체
        /// </summary>
        public UsbDownloader UsbDownloaderObj { get { return this.usbDownloader; } set { this.usbDownloader = value; } }
        #endregion WPF Binding

        public FileSysProtocol FSProtocol = new FileSysProtocol();
        public void GetModelInfobySerial()
        {
            FSProtocol.usbPortParam.portType = CommUtil.PortType.Serial;
            FSProtocol.usbPortParam.serialParam.portName = base.ComPort;
            FSProtocol.usbPortParam.serialParam.baudRate = 115200;
            FSProtocol.usbPortParam.serialParam.parity = System.IO.Ports.Parity.None;
            FSProtocol.usbPortParam.serialParam.stopBits = System.IO.Ports.StopBits.None;
            FSProtocol.usbPortParam.serialParam.dataBits = 8;
            FSProtocol.usbPortParam.serialParam.handshake = System.IO.Ports.Handshake.None;
            FSProtocol.usbPortParam.serialParam.recvTimeout = 100;
            FSProtocol.usbPortParam.serialParam.sendTimeout = 1000;
            System.Console.WriteLine("-----------------------------------  O P E N  -----------------------------------");
            FSProtocol.PortOpen();

            byte[] read_buf = new byte[1024];

            FSProtocol.SENDandRECV(FileSysProtocol.CommandType.CMD_GMI, ref read_buf, 3000);

            FSProtocol.PortClose(true);

            string serialNo = "";
            string model = "";
            string modelCode = "";
            string osdVersion = "";

            FSProtocol.ParseResponseGMI(read_buf, ref serialNo, ref model, ref modelCode, ref osdVersion);

            if (!string.IsNullOrEmpty(serialNo))
            {
                this.SerialNo = serialNo;
            }

            if (!string.IsNullOrEmpty(model))
            {
                this.Model = model;
            }

            if (!string.IsNullOrEmpty(modelCode))
            {
                this.ModelCode = modelCode;
            }

            if (!string.IsNullOrEmpty(osdVersion))
            {
                this.OsdVersion = osdVersion;
            }
            System.Console.WriteLine("-----------------------------------  C L O S E  -----------------------------------");
        }

        internal static List<UsbDownloadInfo> GetUsbDownloadInfos()
        {
            if (AllUsbDownloadInfos.Count == 0)
                AllUsbDownloadInfos = InitializeUsbDownloadInfos();

            return AllUsbDownloadInfos;
        }

        private static List<UsbDownloadInfo> InitializeUsbDownloadInfos()
        {
            return new List<UsbDownloadInfo>();
        }

        private static List<UsbDownloadInfo> AllUsbDownloadInfos = new List<UsbDownloadInfo>();

        public class UsbDeviceComparer : IEqualityComparer<UsbDownloadInfo>
        {
            public bool Equals(UsbDownloadInfo x, UsbDownloadInfo y)
            {
                if (x == y)
                    return true;
                else
                    return !(x is null) && !(y is null) && object.Equals(x.LocationID, y.LocationID) && object.Equals(x.DriveLetter, y.DriveLetter) && object.Equals(x.ComPort, y.ComPort);
            }

            public int GetHashCode(UsbDownloadInfo obj)
            {
                int hashDriveLetter = obj.DriveLetter == null ? 0 : obj.DriveLetter.GetHashCode();
                int hashLocationID = obj.LocationID == null ? 0 : obj.LocationID.GetHashCode();
                int hashInstanceID = obj.InstanceIDSerial == null ? 0 : obj.InstanceIDSerial.GetHashCode();

                return hashDriveLetter ^ hashLocationID ^ hashInstanceID;
            }
        }


        /// <summary>
        /// 다운로드 대상 종류
        /// </summary>
        public enum DownloadDataSource
        {
            None = 0,
            /// <summary>
            /// Project + Backup
            /// </summary>
            CurrentProject,
            /// <summary>
            /// Browsed Data
            /// </summary>
            BrowsedData
        }

        /// <summary>
        /// 다운로드 상태(작업 단계)
        /// </summary>
        public enum DownloadStatus
        {
            /// <summary>
            /// 작업안함
            /// </summary>
            Idle = 0,
            /// <summary>
            /// 초기 점검 실시
            /// </summary>
            InitialCheck,
            /// <summary>
            /// Storage Device 잡힘, 이어서 Composite 기다리는 중
            /// </summary>
            WaitComposite,
            /// <summary>
            /// Runtime, Backup 파일 Header Check, MRAM Check
            /// </summary>
            AuthComplete,
            /// <summary>
            /// Write
            /// </summary>
            Write,
            /// <summary>
            /// Verify
            /// </summary>
            Verify,
            /// <summary>
            /// End Mode Composite Device 잡힘
            /// </summary>
            EndComposite,
            /// <summary>
            /// Write 완료
            /// </summary>
            WriteComplete,
            /// <summary>
            /// 다운로드 완료
            /// </summary>
            Complete,
            /// <summary>
            /// 다운로드 중단
            /// </summary>
            Stopped,

            Rebooting,

            Error,

            Erase
        }
    }
}
