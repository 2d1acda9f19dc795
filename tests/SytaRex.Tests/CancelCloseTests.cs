/*
 * Exercises cancelling a running transfer and closing the main form while a panel on one serial
 * port is busy. Each test starts a panel device on the same port, opens FrmUsbMain, starts a
 * download through TestApp.Download and follows the returned UsbDownloadInfo. Message boxes are
 * taken one at a time with TestPanel.TakeMessageBox, so their order is part of what is asserted.
 * The finally blocks stop the panel before closing the form. Where a cancelled row would otherwise
 * stay listed, they first wait until GetUsbDownloadInfo gives null for the port.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using InfoSOSA_Platform;
using Xunit;

namespace SytaRex.Tests
{
    public class CancelCloseTests
    {
        /// <summary>
        /// Differs from every port used by the other test classes, so a row found for it belongs to
        /// this class's panel.
        /// </summary>
        private const string Port = "/dev/ttyACM75";

        [Fact]
        public void RowButtonDuringTransferCancelsTheDownload()
        {
            PanelDevice.PanelDevice panel = TestPanel.Start(Port, "55550001");
            FrmUsbMain form = TestApp.Start();
            try
            {
                // Eight data resources of 1,000,000 each keep the transfer busy long enough for
                // the click below to land while writing.
                UsbDownloadInfo info = TestApp.Download(form, Port, TestPanel.MakeProject(TestPanel.ModelCode, Enumerable.Repeat(1000000, 8).ToArray()), true);
                Thread download = info.DownloadThread;
                // Waiting for the Write state, up to 20000, makes the cancel arrive in the middle
                // of the transfer rather than before it.
                TestApp.WaitFor(() => info.DlStatus == UsbDownloadInfo.DownloadStatus.Write, 20000);
                ListView list = (ListView)form.Controls.Find("LstUsbDownloadView", true)[0];
                // The row's button is a child control of the ListView and is read on the UI thread
                // that owns it.
                Button button = TestApp.OnUi(form, () => list.Controls.OfType<Button>().First());
                // BeginInvoke queues the click on the UI thread instead of running it here; the
                // click opens a modal confirmation that would otherwise block the test thread
                // before it could answer it.
                button.BeginInvoke(new Action(button.PerformClick));
                // Answering the confirmation with Yes lets the cancel go ahead; the next box is
                // the one that follows it.
                Assert.Equal(MessageTable.GetMessage("CFM_52_0000"), TestPanel.TakeMessageBox(10000, DialogResult.Yes));
                Assert.Equal(MessageTable.GetMessage("STR_52_0043"), TestPanel.TakeMessageBox());
                // The download thread must end within 10 seconds of the cancel.
                Assert.True(download.Join(10000));
                // A cancelled transfer still ends with status Complete, not Error.
                Assert.Equal(UsbDownloadInfo.DownloadStatus.Complete, info.DlStatus);
                // No file of any kind is left anywhere under the panel's storage after the cancel.
                Assert.Empty(Directory.GetFiles(panel.Storage, "*", SearchOption.AllDirectories));
            }
            finally
            {
                // 中止した行は完了のまま(処理中)なので、抜いて行が消えてから閉じる
                panel.Stop();
                // GetUsbDownloadInfo runs on the UI thread; null means the row for the port has
                // been removed.
                TestApp.WaitFor(() => TestApp.OnUi(form, () => form.GetUsbDownloadInfo(Port)) == null, 10000);
                TestApp.Close(form);
            }
        }

        [Fact]
        public void CancelFirstSeenAfterTheLastDeleteBatchAbortsTheTransfer()
        {
            PanelDevice.PanelDevice panel = TestPanel.Start(Port, "55550004");
            // A resource file that is on the panel but not in the project, so it is one the
            // download would remove from the device.
            File.WriteAllBytes(Path.Combine(panel.Storage, "data", "00000009.dat"), TestPanel.Bytes(100, 9));
            FrmUsbMain form = TestApp.Start();
            try
            {
                // 送るリソースが無いので、中止は機器から消すリソースのまとめ送信の後で初めて見られる
                TestApp.OnUi(form, () => form.GetUsbDownloadInfo(Port)).CancelDownload = true;
                // CancelDownload is already set on the row when the download starts.
                UsbDownloadInfo info = TestApp.Download(form, Port, TestPanel.MakeProject(), false);
                Assert.Equal(MessageTable.GetMessage("STR_52_0043"), TestPanel.TakeMessageBox());
                Assert.True(info.DownloadThread.Join(10000));
                Assert.Equal(UsbDownloadInfo.DownloadStatus.Complete, info.DlStatus);
                // The stray resource is still on the panel, so the abort stops the deletion from
                // being carried through.
                Assert.True(File.Exists(Path.Combine(panel.Storage, "data", "00000009.dat")));
            }
            finally
            {
                panel.Stop();
                TestApp.WaitFor(() => TestApp.OnUi(form, () => form.GetUsbDownloadInfo(Port)) == null, 10000);
                TestApp.Close(form);
            }
        }

        [Fact]
        public void CloseIsRefusedWhileBusyAndStopsMonitoringAfter()
        {
            PanelDevice.PanelDevice panel = TestPanel.Start(Port, "55550002");
            FrmUsbMain form = TestApp.Start();
            try
            {
                // A project with one 100-sized data resource; it downloads in the background while
                // Close is pressed.
                UsbDownloadInfo info = TestApp.Download(form, Port, TestPanel.MakeProject(TestPanel.ModelCode, 100), false);
                Button close = (Button)form.Controls.Find("BtnCancel", true)[0];
                // Queued on the UI thread so the refusal box can be taken from this thread.
                close.BeginInvoke(new Action(close.PerformClick));
                // Close is refused with an error box while the transfer runs, and the form stays
                // visible.
                Assert.Equal(MessageTable.GetMessage("ERR_52_0023"), TestPanel.TakeMessageBox());
                Assert.True(TestApp.OnUi(form, () => form.Visible));
                // The message shown when a download finishes, formatted with the panel's model and
                // serial; up to 60000 is allowed for the transfer.
                Assert.Equal(string.Format(MessageTable.GetMessage("STR_63_0000"), "IS701-4", "55550002"), TestPanel.TakeMessageBox(60000));
                // Waits for the panel's row to come back after the panel restarts.
                TestApp.WaitForRow(form, Port, info);
            }
            finally
            {
                panel.Stop();
                TestApp.Close(form);
            }

            // After the form is closed, plugging a new panel for 2.5 seconds must raise no
            // OnUpdateStatus event, showing that closing stopped device monitoring.
            bool notified = false;
            Action<PortsChangedArgs> handler = e => notified = true;
            UsbDeviceDetect.OnUpdateStatus += handler;
            panel = TestPanel.Start(Port, "55550003");
            Thread.Sleep(2500);
            panel.Stop();
            // OnUpdateStatus is static, so the handler is removed before the assert to keep it out
            // of later tests.
            UsbDeviceDetect.OnUpdateStatus -= handler;
            Assert.False(notified);
        }
    }
}
