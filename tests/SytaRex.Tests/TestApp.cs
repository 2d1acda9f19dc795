/*
 * Runs the program's private entry point by reflection on a background STA thread and waits until
 * its main window has a handle and has built its download list. It then gives tests ways to run
 * code on that window's UI thread, poll for conditions and start a download the way the transfer
 * dialog does. m_uiThread is shared between Start and Close, so each Start must be followed by
 * Close before the next Start. Test parallelization is switched off, so only one program instance
 * runs at a time.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SytaRex.Model;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SytaRex.Tests
{
    /// <summary>
    /// Starts the program as Program.Main does, on its own UI thread, and reaches into its window.
    /// </summary>
    public static class TestApp
    {
        /// <summary>
        /// Set by Start and joined by Close. A second Start overwrites it, so an earlier instance
        /// would never be joined.
        /// </summary>
        private static Thread m_uiThread;

        /// <summary>
        /// The args go straight to Main, for example "FROMBUILDER" followed by a project descriptor
        /// path.
        /// </summary>
        public static FrmUsbMain Start(params string[] args)
        {
            // Sets the working directory to the test output folder, so any relative path the
            // program uses resolves there.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // Main is private and static, hence NonPublic | Static. If the type is not found,
            // GetType returns null and GetMethod throws.
            MethodInfo main = typeof(FrmUsbMain).Assembly.GetType("SytaRex.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // The args array is wrapped in object[] so it reaches Main as its single string[]
            // parameter. IsBackground keeps a hung UI thread from holding the test process open.
            m_uiThread = new Thread(() => main.Invoke(null, new object[] { args })) { IsBackground = true };
            // Must be set before Start. Windows Forms and its dialogs need a single-threaded
            // apartment.
            m_uiThread.SetApartmentState(ApartmentState.STA);
            m_uiThread.Start();
            FrmUsbMain form = null;
            // ToArray snapshots OpenForms because the UI thread can change it during enumeration.
            // A created handle is required before any Invoke on the form can work.
            WaitFor(() => (form = Application.OpenForms.OfType<FrmUsbMain>().ToArray().FirstOrDefault(f => f.IsHandleCreated && !f.IsDisposed)) != null, 20000);
            // Shown で一覧が作られ、その後のリフレッシュが終わるまで待つ
            FieldInfo list = typeof(FrmUsbMain).GetField("m_usbDownloadDataList", BindingFlags.NonPublic | BindingFlags.Instance);
            // The field is read through Invoke on the UI thread. It stays null until the list
            // exists.
            WaitFor(() => OnUi(form, () => list.GetValue(form)) != null, 20000);
            // An empty Invoke returns only after the UI thread has handled the messages posted
            // before it.
            OnUi(form, () => { });
            return form;
        }

        public static void Close(Form form)
        {
            // 一覧の更新(updateListViewMain の DoEvents)が終わってから閉じる
            Thread.Sleep(500);
            // BeginInvoke keeps this thread from blocking on close handlers. Join succeeds once
            // Main returns after the main form closes. On failure, the message lists each open
            // form as type:visible:disposed.
            form.BeginInvoke(new Action(form.Close));
            Assert.True(m_uiThread.Join(20000), "the window did not close: " + string.Join(",", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + ":" + f.Visible + ":" + f.IsDisposed)));
        }

        public static void OnUi(Control control, Action action)
        {
            // Blocks until the action has run on the control's UI thread. Exceptions thrown there
            // are rethrown here.
            control.Invoke(action);
        }

        public static T OnUi<T>(Control control, Func<T> func)
        {
            // Invoke returns object, so the result is cast back to T.
            return (T)control.Invoke(func);
        }

        public static void WaitFor(Func<bool> condition, int timeout)
        {
            // The timeout is in milliseconds. The condition is tested before the deadline, so a
            // condition that is already true returns at once, even with timeout 0. Otherwise it
            // polls every 50 ms and fails with "timed out".
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Waits for the port's row to be a new one with a panel answering, as after the panel rebooted.
        /// </summary>
        public static UsbDownloadInfo WaitForRow(FrmUsbMain form, string port, UsbDownloadInfo before)
        {
            UsbDownloadInfo row = null;
            // Needs a row object that differs from before by reference, is non-null and has a
            // SerialNo. Passing null for before accepts any answering row.
            WaitFor(() => (row = OnUi(form, () => form.GetUsbDownloadInfo(port))) != before && row != null && row.SerialNo != null, 30000);
            return row;
        }

        /// <summary>
        /// What the row's button and the transfer dialog hand on, then DownloadUsbProc on its thread.
        /// </summary>
        public static UsbDownloadInfo Download(FrmUsbMain form, string port, string projectDir, bool backup)
        {
            UsbDownloadInfo info = OnUi(form, () => form.GetUsbDownloadInfo(port));
            info.DlStatus = UsbDownloadInfo.DownloadStatus.InitialCheck;
            info.CompileProjName = "Sample";
            info.ProjectName = "Sample.ISprj";
            info.ProjSourcePath = projectDir;
            info.ProjBackup = backup;
            // RetainBackup is always the opposite of backup. This matches the dialog, where
            // checking backup clears the retain box.
            info.RetainBackup = !backup;
            info.UsbDownloaderObj = new UsbDownloader();
            // The download runs on its own background thread. Callers can join info.DownloadThread
            // to wait for it.
            info.DownloadThread = new Thread(() => info.UsbDownloaderObj.DownloadUsbProc(projectDir, "", port, form)) { IsBackground = true };
            info.DownloadThread.Start();
            return info;
        }
    }
}
