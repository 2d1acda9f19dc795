/*
 * Drives the USB transfer dialog through the real window. Each test starts a device on a fixed
 * port, launches the program, clicks the device's row button and either browses to a project or
 * inherits one. It then starts the download and checks the message boxes and the values stored in
 * the row's UsbDownloadInfo. The first test covers no project chosen, a project without its
 * project file, and a valid project with backup. The second covers a launch from the builder with
 * a project whose model code differs from the device's, and Cancel. Both tests restore
 * InfoManager's shared state and stop the device and program in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using InfoSOSA_Platform;
using SytaRex.Model;
using SytaRex.View;
using Xunit;

namespace SytaRex.Tests
{
    public class TransferTests
    {
        /// <summary>
        /// Both tests use the same port, which works only because they run one after another.
        /// </summary>
        private const string Port = "/dev/ttyACM74";

        private static T Find<T>(Form form, string name) where T : Control
        {
            // Searches all nested controls. If no control has the name, indexing [0] throws.
            return (T)form.Controls.Find(name, true)[0];
        }

        private static void Click(Button button)
        {
            // BeginInvoke, because a click may open a modal dialog or message box, and Invoke
            // would block until it closed.
            button.BeginInvoke(new Action(button.PerformClick));
        }

        /// <summary>
        /// The row's 転送 button, as the user clicks it; returns the dialog it opens.
        /// </summary>
        private static FrmUsbTransfer ClickRow(FrmUsbMain form, string serial)
        {
            ListView list = Find<ListView>(form, "LstUsbDownloadView");
            // Row buttons are child controls of the ListView, each tagged with its device serial.
            // First throws if no row has that serial.
            Button button = TestApp.OnUi(form, () => list.Controls.OfType<Button>().First(b => (string)b.Tag == serial));
            Click(button);
            FrmUsbTransfer dialog = null;
            TestApp.WaitFor(() => (dialog = Application.OpenForms.OfType<FrmUsbTransfer>().ToArray().FirstOrDefault(f => f.Visible)) != null, 10000);
            return dialog;
        }

        /// <summary>
        /// 参照, then the file typed into the open dialog and 開く.
        /// </summary>
        private static void Browse(FrmUsbTransfer dialog, string file)
        {
            // Click returns at once, so the file dialog opens modally on the UI thread while this
            // thread reaches into its private fields.
            Click(Find<Button>(dialog, "BtnBrowse"));
            object fileDialog = typeof(FrmUsbTransfer).GetField("openFileDialog", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
            // These are private FileDialog fields. Typing through them is the only way the test
            // can enter a path into the dialog.
            ComboBox fileName = (ComboBox)typeof(FileDialog).GetField("fileNameComboBox", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(fileDialog);
            Button open = (Button)typeof(FileDialog).GetField("openSaveButton", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(fileDialog);
            // The open button must have a handle and be visible before anything is posted to it.
            TestApp.WaitFor(() => open.IsHandleCreated && TestApp.OnUi(open, () => open.Visible), 10000);
            // Setting the text and clicking happen in one posted call, so both run on the UI
            // thread in that order.
            open.BeginInvoke(new Action(() =>
            {
                fileName.Text = file;
                open.PerformClick();
            }));
        }

        [Fact]
        public void TransferDialogHandsTheChosenProjectToTheDownload()
        {
            // The device is started before the program, so the row for Port can be fetched as soon
            // as the window is up.
            PanelDevice.PanelDevice panel = TestPanel.Start(Port, "44440001");
            FrmUsbMain form = TestApp.Start();
            try
            {
                UsbDownloadInfo info = TestApp.OnUi(form, () => form.GetUsbDownloadInfo(Port));
                FrmUsbTransfer dialog = ClickRow(form, "44440001");
                // Pressing start with no project chosen must show the ERR_52_0015 message.
                Click(Find<Button>(dialog, "BtnStartDownload"));
                Assert.Equal(MessageTable.GetMessage("ERR_52_0015"), TestPanel.TakeMessageBox());

                string broken = TestPanel.MakeProject();
                // Without the project file, choosing this descriptor must show ERR_52_0022 and
                // leave the source path empty.
                File.Delete(Path.Combine(broken, "project", "Sample.ISprj"));
                // 参照はプロジェクトのフォルダから開く (Mono のファイルダイアログは無いフォルダでは開けない)
                InfoManager.Instance.CurrentProjPath = broken;
                Browse(dialog, Path.Combine(broken, "Sample.IScpi"));
                Assert.Equal(MessageTable.GetMessage("ERR_52_0022"), TestPanel.TakeMessageBox());
                Assert.Equal("", TestApp.OnUi(dialog, () => Find<TextBox>(dialog, "TxtSourcePath").Text));

                // A valid project with one data file holding a 100-byte body.
                string project = TestPanel.MakeProject(TestPanel.ModelCode, 100);
                Browse(dialog, Path.Combine(project, "Sample.IScpi"));
                TestApp.WaitFor(() => TestApp.OnUi(dialog, () => Find<TextBox>(dialog, "TxtSourcePath").Text) == project, 5000);
                CheckBox retain = Find<CheckBox>(dialog, "CbxRetainBackup");
                TestApp.OnUi(dialog, () => Find<CheckBox>(dialog, "CbxProjBackup").Checked = true);
                // Checking backup must both clear and disable the retain check box.
                Assert.Equal(new[] { false, false }, TestApp.OnUi(dialog, () => new[] { retain.Checked, retain.Enabled }));
                Click(Find<Button>(dialog, "BtnStartDownload"));

                // The longer 60 s timeout covers the transfer itself. The message is formatted
                // with the descriptor's model name and the device serial.
                Assert.Equal(string.Format(MessageTable.GetMessage("STR_63_0000"), "IS701-4", "44440001"), TestPanel.TakeMessageBox(60000));
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
                Assert.Equal(UsbDownloadInfo.DownloadDataSource.BrowsedData, info.DataSource);
                Assert.Equal(new object[] { project, "Sample", "Sample.ISprj", true, false }, new object[] { info.ProjSourcePath, info.CompileProjName, info.ProjectName, info.ProjBackup, info.RetainBackup });
                // The project file reaching the device's storage shows the transfer actually ran.
                Assert.True(File.Exists(Path.Combine(panel.Storage, "project", "Sample.ISprj")));
                // Waits for the replacement row with a serial, so the program is not closed while
                // the device is coming back.
                TestApp.WaitForRow(form, Port, info);
            }
            finally
            {
                // InfoManager is a process-wide singleton, so paths and the backup flag are reset
                // for the next test.
                InfoManager.Instance.SelectedProjFullPath = InfoManager.Instance.CurrentProjPath = "";
                InfoManager.Instance.IsProjBackup = false;
                panel.Stop();
                TestApp.Close(form);
            }
        }

        [Fact]
        public void TransferDialogFromBuilderUsesTheCurrentProjectAndCancelCloses()
        {
            PanelDevice.PanelDevice panel = TestPanel.Start(Port, "44440002");
            // The model code differs from TestPanel.ModelCode, so the project does not match the
            // device.
            string project = TestPanel.MakeProject("0007010400000099", 100);
            // These arguments start the program from the builder with this descriptor as the
            // current project.
            FrmUsbMain form = TestApp.Start("FROMBUILDER", Path.Combine(project, "Sample.IScpi"));
            try
            {
                UsbDownloadInfo info = TestApp.OnUi(form, () => form.GetUsbDownloadInfo(Port));
                FrmUsbTransfer dialog = ClickRow(form, "44440002");
                // In this mode the dialog fills the source path from the current project without
                // browsing.
                TestApp.WaitFor(() => TestApp.OnUi(dialog, () => Find<TextBox>(dialog, "TxtSourcePath").Text) == project, 5000);
                Click(Find<Button>(dialog, "BtnCancelDownload"));
                TestApp.WaitFor(() => !Application.OpenForms.OfType<FrmUsbTransfer>().ToArray().Contains(dialog), 5000);
                // Cancel closes the dialog and leaves the row's status Idle.
                Assert.Equal(UsbDownloadInfo.DownloadStatus.Idle, info.DlStatus);

                dialog = ClickRow(form, "44440002");
                Click(Find<Button>(dialog, "BtnStartDownload"));
                // Starting with the mismatched project shows ERR_52_0014, formatted with the model
                // name in both places. The row still records the current project as its source.
                Assert.Equal(string.Format(MessageTable.GetMessage("ERR_52_0014"), "IS701-4", "IS701-4"), TestPanel.TakeMessageBox());
                Assert.Equal(UsbDownloadInfo.DownloadDataSource.CurrentProject, info.DataSource);
                Assert.Equal(new object[] { project, "Sample", "Sample.ISprj" }, new object[] { info.ProjSourcePath, info.CompileProjName, info.ProjectName });
            }
            finally
            {
                // Restores stand-alone mode and clears every project path the builder launch set.
                InfoManager.Instance.IsStandAlone = true;
                InfoManager.Instance.CurrentProjFullPath = InfoManager.Instance.SelectedProjFullPath = InfoManager.Instance.CurrentProjPath = "";
                panel.Stop();
                TestApp.Close(form);
            }
        }
    }
}
