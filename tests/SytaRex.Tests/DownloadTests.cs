/*
 * Checks a full download to one panel and what later downloads of the same project send. The first
 * download must store each data resource without the first 12 bytes of its project .dat file, and
 * must copy the runtime, the .IScpi and the project file byte for byte. For later downloads the
 * panel's data files are given a fixed old write time, so a file that keeps that time was not
 * rewritten. The second test checks that a project for another model code and a project with an
 * oversize resource are both refused before anything reaches the panel's data folder.
 */
using System;
using System.IO;
using InfoSOSA_Platform;
using SytaRex.Model;
using Xunit;

namespace SytaRex.Tests
{
    public class DownloadTests
    {
        /// <summary>
        /// Differs from every port used by the other test classes.
        /// </summary>
        private const string Port = "/dev/ttyACM71";

        [Fact]
        public void DownloadStoresProjectThenSendsOnlyChanges()
        {
            PanelDevice.PanelDevice panel = TestPanel.Start(Port, "11110001");
            FrmUsbMain form = TestApp.Start();
            try
            {
                // Three data resources with sizes 100, 70000 and 500, for codes 1 to 3.
                string project = TestPanel.MakeProject(TestPanel.ModelCode, 100, 70000, 500);
                UsbDownloadInfo info = TestApp.Download(form, Port, project, true);
                Assert.Equal(string.Format(MessageTable.GetMessage("STR_63_0000"), "IS701-4", "11110001"), TestPanel.TakeMessageBox(60000));
                Assert.Equal(UsbDownloadInfo.DownloadStatus.Complete, info.DlStatus);
                string data = Path.Combine(panel.Storage, "data");
                for (int code = 1; code <= 3; code++)
                {
                    // code.ToString("X8") turns code 3 into 00000003, the file name used on both
                    // sides.
                    byte[] dat = File.ReadAllBytes(Path.Combine(project, "data", code.ToString("X8") + ".dat"));
                    // The project .dat carries a 12-byte prefix that the panel copy lacks: a
                    // 112-byte project file must show up as 100 bytes on the panel.
                    Assert.Equal(dat.Length - 12, File.ReadAllBytes(Path.Combine(data, code.ToString("X8") + ".dat")).Length);
                    // Past the length check, the bytes from offset 12 on must match the panel file
                    // exactly.
                    Assert.Equal(new ArraySegment<byte>(dat, 12, dat.Length - 12), File.ReadAllBytes(Path.Combine(data, code.ToString("X8") + ".dat")));
                }
                Assert.Equal(File.ReadAllBytes(Path.Combine(project, "is7_runtime.bin")), File.ReadAllBytes(Path.Combine(panel.Storage, "is7_runtime.bin")));
                Assert.Equal(File.ReadAllBytes(Path.Combine(project, "Sample.IScpi")), File.ReadAllBytes(Path.Combine(panel.Storage, "Sample.IScpi")));
                Assert.Equal(File.ReadAllBytes(Path.Combine(project, "project", "Sample.ISprj")), File.ReadAllBytes(Path.Combine(panel.Storage, "project", "Sample.ISprj")));

                // 再起動で一度消えた行が戻ってから、同じプロジェクトをもう一度: 変わらないリソースは送られない
                TestApp.WaitForRow(form, Port, info);
                // A fixed time far in the past; any file the next download rewrites gets a new
                // time and fails the check below.
                DateTime old = new DateTime(2000, 1, 1);
                foreach (string file in Directory.GetFiles(data))
                {
                    File.SetLastWriteTimeUtc(file, old);
                }
                info = TestApp.Download(form, Port, project, true);
                Assert.Equal(string.Format(MessageTable.GetMessage("STR_63_0000"), "IS701-4", "11110001"), TestPanel.TakeMessageBox(60000));
                // Every data file keeps the old time, so the unchanged second download rewrote
                // none of them.
                Assert.All(Directory.GetFiles(data), file => Assert.Equal(old, File.GetLastWriteTimeUtc(file)));

                // 一つ変えて一つ消すと、変えたものだけ送られ、消したものは機器からも消える
                TestApp.WaitForRow(form, Port, info);
                // Resource 2 gets new content, and resource 3 is then removed from the project.
                TestPanel.WriteDat(project, 2, TestPanel.Bytes(2000, 99));
                File.Delete(Path.Combine(project, "data", "00000003.dat"));
                info = TestApp.Download(form, Port, project, true);
                Assert.Equal(string.Format(MessageTable.GetMessage("STR_63_0000"), "IS701-4", "11110001"), TestPanel.TakeMessageBox(60000));
                // Resource 1 was not touched, resource 2 holds exactly the new bytes, and resource
                // 3 has been removed from the panel.
                Assert.Equal(old, File.GetLastWriteTimeUtc(Path.Combine(data, "00000001.dat")));
                Assert.Equal(TestPanel.Bytes(2000, 99), File.ReadAllBytes(Path.Combine(data, "00000002.dat")));
                Assert.False(File.Exists(Path.Combine(data, "00000003.dat")));
                // Waits for the row again so the form is not closed while the panel restarts.
                TestApp.WaitForRow(form, Port, info);
            }
            finally
            {
                panel.Stop();
                TestApp.Close(form);
            }
        }

        [Fact]
        public void ProjectForAnotherModelOrTooLargeIsRefused()
        {
            PanelDevice.PanelDevice panel = TestPanel.Start(Port, "11110002");
            FrmUsbMain form = TestApp.Start();
            try
            {
                // A model code other than TestPanel.ModelCode, so the panel must refuse the
                // project.
                UsbDownloadInfo info = TestApp.Download(form, Port, TestPanel.MakeProject("0007010400000099", 100), false);
                // The refusal is formatted with the model name twice and leaves the row in the
                // Error state.
                Assert.Equal(string.Format(MessageTable.GetMessage("ERR_52_0014"), "IS701-4", "IS701-4"), TestPanel.TakeMessageBox());
                Assert.Equal(UsbDownloadInfo.DownloadStatus.Error, info.DlStatus);

                string project = TestPanel.MakeProject(TestPanel.ModelCode, 100);
                // SetLength makes resource 2 17 MiB, 17,825,792 bytes, without writing any
                // content.
                using (FileStream fs = new FileStream(Path.Combine(project, "data", "00000002.dat"), FileMode.Create))
                {
                    fs.SetLength(17 * 1024 * 1024);
                }
                TestApp.Download(form, Port, project, false);
                // Only the start of the box text is fixed, so extra text after the message is
                // allowed.
                Assert.StartsWith(MessageTable.GetMessage("ERR_52_0025"), TestPanel.TakeMessageBox());
                // Nothing from the oversize project reaches the panel's data folder.
                Assert.Empty(Directory.GetFiles(Path.Combine(panel.Storage, "data")));
            }
            finally
            {
                panel.Stop();
                TestApp.Close(form);
            }
        }
    }
}
