/*
 * Checks how FrmUsbMain's list of connected panels follows plug and unplug events, reading each
 * ListView row's serial on the UI thread. One test calls the private DetectUsbSerial handler
 * through reflection while holding the private list's lock. It checks that an unplug handled under
 * that lock does not deadlock with a UI-thread callback waiting for the same lock. Other checks: a
 * port that never answers still gets a row without blocking panels plugged later, and
 * ScrambledEquals compares port lists regardless of order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using InfoSOSA_Platform;
using Xunit;

namespace SytaRex.Tests
{
    public class ListTests
    {
        /// <summary>
        /// Returns column 1, the serial, of every row in list order; the ListView is read on the UI
        /// thread because it belongs to that thread.
        /// </summary>
        private static string[] Serials(FrmUsbMain form)
        {
            ListView list = (ListView)form.Controls.Find("LstUsbDownloadView", true)[0];
            return TestApp.OnUi(form, () => list.Items.Cast<ListViewItem>().Select(item => item.SubItems[1].Text).ToArray());
        }

        [Fact]
        public void PanelPluggedBeforeStartIsListed()
        {
            // The third argument is the OSD version the panel reports, checked below as
            // OsdVersion.
            PanelDevice.PanelDevice panel = TestPanel.Start("/dev/ttyACM72", "22220001", "2.7.0.0");
            FrmUsbMain form = TestApp.Start();
            try
            {
                UsbDownloadInfo info = TestApp.OnUi(form, () => form.GetUsbDownloadInfo("/dev/ttyACM72"));
                Assert.Equal(new[] { "IS701-4", "22220001", TestPanel.ModelCode, "2.7.0.0" }, new[] { info.Model, info.SerialNo, info.ModelCode, info.OsdVersion });
                Assert.Equal(new[] { "22220001" }, Serials(form));
            }
            finally
            {
                panel.Stop();
                TestApp.Close(form);
            }
        }

        [Fact]
        public void PanelPluggedAndUnpluggedWhileOpen()
        {
            // The form starts before any panel here, so the row has to come from a plug event and
            // not from the start-up scan.
            FrmUsbMain form = TestApp.Start();
            PanelDevice.PanelDevice panel = null;
            try
            {
                panel = TestPanel.Start("/dev/ttyACM73", "33330001");
                TestApp.WaitFor(() => Serials(form).SequenceEqual(new[] { "33330001" }), 10000);
                panel.Stop();
                // Cleared so the finally block's panel?.Stop() does not stop it a second time.
                panel = null;
                TestApp.WaitFor(() => Serials(form).Length == 0, 10000);
                Assert.Null(TestApp.OnUi(form, () => form.GetUsbDownloadInfo("/dev/ttyACM73")));

                // 抜いた処理が一覧をロックしている間、UI スレッドが同じロックを待っていても(リフレッシュのように)止まらない
                panel = TestPanel.Start("/dev/ttyACM73", "33330002");
                TestApp.WaitFor(() => Serials(form).SequenceEqual(new[] { "33330002" }), 10000);
                // The private list object itself is what the form locks on, so the monitor thread
                // takes the same lock.
                object list = typeof(FrmUsbMain).GetField("m_usbDownloadDataList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                MethodInfo detect = typeof(FrmUsbMain).GetMethod("DetectUsbSerial", BindingFlags.NonPublic | BindingFlags.Instance);
                // locked tells the test the monitor holds the lock; go releases the monitor to run
                // detection.
                ManualResetEvent locked = new ManualResetEvent(false), go = new ManualResetEvent(false);
                Thread monitor = new Thread(() =>
                {
                    lock (list)
                    {
                        locked.Set();
                        go.WaitOne();
                        // The connected devices are read after the panel was stopped, so
                        // DetectUsbSerial sees the unplug while this thread still holds the lock.
                        detect.Invoke(form, new object[] { new PortsChangedArgs(UsbDeviceDetect.GetConnectedUsbDevices()) });
                    }
                });
                monitor.Start();
                locked.WaitOne();
                panel.Stop();
                panel = null;
                // Queues a UI-thread callback that blocks on the same lock.
                form.BeginInvoke(new Action(() => { lock (list) { } }));
                // The half-second pause gives the UI thread time to start waiting on the lock
                // before detection runs.
                Thread.Sleep(500);
                go.Set();
                // If DetectUsbSerial waited for the UI thread, monitor would never return: it
                // holds the lock the UI thread is waiting for.
                bool returned = monitor.Join(5000);
                if (!returned)
                {
                    // Ends a stuck monitor thread so the assert below can report the deadlock.
                    monitor.Abort();
                }
                Assert.True(returned, "the unplug waited for the UI thread, which waited for the list");
                TestApp.WaitFor(() => Serials(form).Length == 0, 10000);

                // 応答しないポートの行があっても、後から挿したパネルは一覧に出る
                symlink(TestPanel.NewFolder() + "/none", "/dev/ttyACM76");
                // The link points at a path that does not exist, so the port never answers and its
                // row has an empty serial.
                TestApp.WaitFor(() => Serials(form).SequenceEqual(new[] { "" }), 10000);
                panel = TestPanel.Start("/dev/ttyACM73", "33330003");
                // Contains, not SequenceEqual, because the silent port's row stays in the list.
                TestApp.WaitFor(() => Serials(form).Contains("33330003"), 10000);
            }
            finally
            {
                // Removes the link in finally, so the fake port is gone even when an assert fails.
                unlink("/dev/ttyACM76");
                panel?.Stop();
                TestApp.Close(form);
            }
        }

        /// <summary>
        /// POSIX symlink and unlink from libc; their return codes are ignored here.
        /// </summary>
        [DllImport("libc")] private static extern int symlink(string target, string link);
        [DllImport("libc")] private static extern int unlink(string path);

        [Fact]
        public void ComparerTellsChangedPortListFromReorderedOne()
        {
            UsbDownloadInfo.UsbDeviceComparer comparer = new UsbDownloadInfo.UsbDeviceComparer();
            UsbDownloadInfo a = Port("/dev/ttyACM0"), b = Port("/dev/ttyACM1"), c = Port("/dev/ttyUSB0");
            // The same ports in another order are equal, even though they are new objects, because
            // matching goes through the comparer.
            Assert.True(FrmUsbMain.ScrambledEquals(new List<UsbDownloadInfo> { a, b }, new List<UsbDownloadInfo> { Port("/dev/ttyACM1"), Port("/dev/ttyACM0") }, comparer));
            // Same count but one different port gives false.
            Assert.False(FrmUsbMain.ScrambledEquals(new List<UsbDownloadInfo> { a, b }, new List<UsbDownloadInfo> { a, c }, comparer));
            // A different number of ports gives false.
            Assert.False(FrmUsbMain.ScrambledEquals(new List<UsbDownloadInfo> { a, b }, new List<UsbDownloadInfo> { a }, comparer));
        }

        private static UsbDownloadInfo Port(string name)
        {
            // Every ID of the device is set to the port name, with an empty drive letter.
            return UsbDownloadInfo.FromUsbDeviceInfo(new UsbDeviceInfo() { LocationID = name, InstanceIDSerial = name, ComPort = name, DriveLetter = "" });
        }
    }
}
