/*
 * Lists serial ports and polls them on a background thread, raising OnUpdateStatus when the
 * ordered list of port names changes. StartMonitoring takes its first snapshot on the calling
 * thread, so only later changes are reported, and handlers run on the monitor thread. CleanUp
 * signals the loop to end and drops all handlers.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace InfoSOSA_Platform
{
    /// <summary>
    /// USB機器の情報
    /// </summary>
    public class UsbDeviceInfo
    {
        public string LocationID { get; set; }
        public string InstanceIDSerial { get; set; }
        public string InstanceIDStorage { get; set; }
        public string DriveLetter { get; set; }
        public string ComPort { get; set; }

        public UsbDeviceInfo()
        {
        }

        public UsbDeviceInfo(UsbDeviceInfo _obj)
        {
            LocationID = _obj.LocationID;
            InstanceIDSerial = _obj.InstanceIDSerial;
            InstanceIDStorage = _obj.InstanceIDStorage;
            DriveLetter = _obj.DriveLetter;
            ComPort = _obj.ComPort;
        }
    }

    /// <summary>
    /// ポート変化通知の引数
    /// </summary>
    public class PortsChangedArgs : EventArgs
    {
        public List<UsbDeviceInfo> UsbDevices { get; private set; }

        public PortsChangedArgs(List<UsbDeviceInfo> usbDevices)
        {
            UsbDevices = usbDevices;
        }
    }

    /// <summary>
    /// USBシリアルポートの検出と監視
    /// </summary>
    public static class UsbDeviceDetect
    {
        private const int POLLING_INTERVAL = 1000;

        public static event Action<PortsChangedArgs> OnUpdateStatus;

        private static ManualResetEvent m_stopEvent = new ManualResetEvent(false);

        /// <summary>
        /// 接続中のUSBシリアルポートの一覧を取得する
        /// </summary>
        public static List<UsbDeviceInfo> GetConnectedUsbDevices()
        {
            List<UsbDeviceInfo> devices = new List<UsbDeviceInfo>();
            bool isWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            // Names are made distinct and sorted, so comparisons between polls do not depend on
            // enumeration order.
            foreach (string portName in SerialPort.GetPortNames().Distinct().OrderBy(x => x))
            {
                // On Windows every port is kept; elsewhere only /dev/ttyACM* and /dev/ttyUSB*
                // names are kept.
                if (isWindows || portName.StartsWith("/dev/ttyACM") || portName.StartsWith("/dev/ttyUSB"))
                {
                    // The port name fills LocationID, InstanceIDSerial and ComPort, and
                    // DriveLetter is left empty.
                    devices.Add(new UsbDeviceInfo() { LocationID = portName, InstanceIDSerial = portName, ComPort = portName, DriveLetter = "" });
                }
            }
            return devices;
        }

        /// <summary>
        /// 監視を開始する(約1秒毎にポート一覧を比較し、変化があれば通知する)
        /// </summary>
        public static void StartMonitoring()
        {
            // Each call makes a fresh event, and the thread waits on its own local copy, so
            // CleanUp stops only the most recently started loop.
            ManualResetEvent stopEvent = m_stopEvent = new ManualResetEvent(false);
            List<UsbDeviceInfo> lastDevices = GetConnectedUsbDevices();
            Thread monitorThread = new Thread(() =>
            {
                // WaitOne returns false after 1000 ms without a signal, so the loop polls once a
                // second and exits once the event is set.
                while (!stopEvent.WaitOne(POLLING_INTERVAL))
                {
                    List<UsbDeviceInfo> devices = GetConnectedUsbDevices();
                    // Only the ordered ComPort names are compared; a change in other fields alone
                    // raises no event.
                    if (!devices.Select(x => x.ComPort).SequenceEqual(lastDevices.Select(x => x.ComPort)))
                    {
                        lastDevices = devices;
                        OnUpdateStatus?.Invoke(new PortsChangedArgs(devices));
                    }
                }
            });
            monitorThread.IsBackground = true;
            monitorThread.Start();
        }

        /// <summary>
        /// 監視を終了する
        /// </summary>
        public static void CleanUp()
        {
            m_stopEvent.Set();
            OnUpdateStatus = null;
        }
    }
}
