/*
 * Shows a window that lists connected USB devices. Each row holds the model, serial, status,
 * backup flag, an embedded download button and a progress bar. The constructor also registers a
 * COM object that declines shell AutoPlay queries. Device-change notifications from
 * UsbDeviceDetect reach DetectUsbSerial, which compares them with m_usbDownloadDataList under a
 * lock and queues row additions and removals onto the form with BeginInvoke. BtnRefresh_Click
 * builds the list once after the form is shown. A row's button runs ListViewOnButtonClick, which
 * either opens FrmUsbTransfer and starts a background download thread or marks the download as
 * cancelled. Rows are matched to list entries by the serial text in column 1, and embedded
 * controls are found by column and row index, so the order of the items and the order of their
 * controls must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using InfoSOSA_Platform;
using System.Runtime.InteropServices.ComTypes;

using System.Linq;
using SytaRex.Model;
using SytaRex.View;
using SytaRex.CustomControls;
using System.Threading;

namespace SytaRex
{
    /// <summary>
    /// FrmUsbMain
    /// </summary>
    public partial class FrmUsbMain : Form
    {
        /// <summary>
        /// Device entries shown in the list. The list is created in FrmUsbMain_Shown, and
        /// DetectUsbSerial and BtnRefresh_Click lock on it while they add or remove entries.
        /// </summary>
        private List<UsbDownloadInfo> m_usbDownloadDataList;
        public static Form mainWindow { get; private set; }

        public delegate void updateListViewDelegate(UsbDownloadInfo devInfo);
        /// <summary>
        /// Public delegate bound to updateListViewMain in the constructor, so other code can
        /// marshal a row refresh onto the form, for example with Invoke.
        /// </summary>
        public updateListViewDelegate updateListView;

        /// <summary>
        /// Gate for BtnRefresh_Click. FrmUsbMain_Shown sets it just before PerformClick, and the
        /// handler clears it on entry, so the refresh body runs once per time the flag is set.
        /// </summary>
        private bool isPerformClick = false;
        /// <summary>
        /// Measures the time since the last list refresh, and updateListViewMain uses it for
        /// throttling. It is started in the constructor, so the first refresh can happen once 100
        /// ms have passed since construction.
        /// </summary>
        private Stopwatch m_ListUpdateWait = new Stopwatch();

        public UsbDownloadInfo GetUsbDownloadInfo(string locationID)
        {
            // Returns the first entry whose LocationID matches, or null if no entry matches.
            return m_usbDownloadDataList.Find(x => x.LocationID == locationID);
        }

        /// <summary>
        /// 処理中の機器が存在するかどうかを確認する
        /// </summary>
        public bool CheckDevicesBusy()
        {
            // An empty list means nothing is running, so the result is false.
            if (m_usbDownloadDataList.Count <= 0)
            {
                return false;
            }

            // A device counts as busy in every state except Idle and Error. This includes the
            // composite and complete states, so closing and refreshing are blocked until each
            // device is back to Idle or Error.
            UsbDownloadInfo busyDevice = m_usbDownloadDataList.Find(x => x.DlStatus != UsbDownloadInfo.DownloadStatus.Idle && x.DlStatus != UsbDownloadInfo.DownloadStatus.Error);
            if (busyDevice != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 一定間隔ごとにリスト表示を更新する
        /// </summary>
        private void updateListViewMain(UsbDownloadInfo devInfo)
        {
            // Throttles the work to at most once per 100 ms. For example, calls arriving every 30
            // ms redraw only about every fourth call, and the calls in between are dropped rather
            // than queued.
            if (m_ListUpdateWait.ElapsedMilliseconds > 100)
            {
                // Restarts the measured interval from zero, so the next redraw needs another full
                // 100 ms.
                m_ListUpdateWait.Reset();
                m_ListUpdateWait.Start();

                UpdateNoItemLabel();
                // A null argument refreshes only the empty-list label, and the row texts stay as
                // they are.
                if (devInfo != null)
                {
                    UpdateListViewItems(devInfo);
                }
            }
            // Runs on every call, even throttled ones, so the UI keeps pumping messages while a
            // caller loops.
            Application.DoEvents();
        }

        public FrmUsbMain()
        {
            InitializeComponent();

            // Exposes updateListViewMain through the public delegate field.
            updateListView = new updateListViewDelegate(updateListViewMain);

            // The instance is not kept in a field. The ROT registration made in its constructor
            // uses the keep-alive flag, so the running object table holds a reference and the
            // object stays reachable for AutoPlay queries.
            Autoplay autoplay = new Autoplay();

            m_ListUpdateWait.Start();
            // The row icons shown through ImageKey ("loader" plus a number) come from this image
            // list, for both small and large views.
            LstUsbDownloadView.SmallImageList = ImgLstLoader;
            LstUsbDownloadView.LargeImageList = ImgLstLoader;
        }

        /// <summary>
        /// リソースから文字列を取得して画面に表示する。
        /// </summary>
        private void SetResourceString()
        {
            //FORM
            this.Text = MessageTable.GetResString(this.Name, this.Name);

            // ListView
            hdrModel.Text = MessageTable.GetResString(this.Name, "OlvColModel");
            // Column header texts are read from resources keyed by the form name plus a column
            // key.
            hdrSerial.Text = MessageTable.GetResString(this.Name, "OlvColSerial");
            hdrStatus.Text = MessageTable.GetResString(this.Name, "OlvColStatus");
            hdrBackup.Text = MessageTable.GetResString(this.Name, "OlvColBackup");
            hdrDownload.Text = MessageTable.GetResString(this.Name, "OlvColDownload");
            hdrProgress.Text = MessageTable.GetResString(this.Name, "OlvColProgress");

            // COMMAND
            BtnRefresh.Text = MessageTable.GetResString(this.Name, BtnRefresh.Name);
            BtnCancel.Text = MessageTable.GetResString(this.Name, BtnCancel.Name);
        }


        /// <summary>
        /// 画面初期表示時に必要な部品のセットアップを行う
        /// </summary>
        private void SetupColumns()
        {
            //ListView Watermark
            lblNoItem.Text = Environment.NewLine + MessageTable.GetMessage("STR_63_0002") + Environment.NewLine + " ";
        }

        /// <summary>
        /// Starts device monitoring before hooking OnUpdateStatus, and subscribes to Shown so the
        /// first refresh runs after the window is visible.
        /// </summary>
        private void FrmUsbMain_Load(object sender, EventArgs e)
        {
            //  画面デザイン作成部品の配置を行う。
            SetupColumns();

            // start detect USB port serial no
            UsbDeviceDetect.StartMonitoring();
            // DetectUsbSerial receives each change notification. It may touch
            // m_usbDownloadDataList, which stays null until FrmUsbMain_Shown runs. Any exception
            // there is caught and written to the console.
            UsbDeviceDetect.OnUpdateStatus += DetectUsbSerial;

            // Loads captions from resources after the monitor is running, so headers and buttons
            // show localized text before the window appears.
            SetResourceString();
            Shown += FrmUsbMain_Shown;
        }

        /// <summary>
        /// Windowロードが完了した直後の呼ばれる
        /// </summary>
        void FrmUsbMain_Shown(object sender, EventArgs e)
        {
            // Creates the list once, so a repeated Shown event keeps the entries it already has.
            if(m_usbDownloadDataList == null)
            {
                m_usbDownloadDataList = new List<UsbDownloadInfo>();
            }
            // Arms the refresh gate, so the simulated click below actually rebuilds the list.
            isPerformClick = true;
            BtnRefresh.PerformClick();
        }

        /// <summary>
        /// ダウンロード終了ボタンクリック
        /// </summary>
        private void BtnCancel_Click(object sender, EventArgs e)
        {
            // Closing goes through FrmUsbMain_FormClosing, which can refuse the close while a
            // device is busy.
            this.Close();
        }

        /// <summary>
        /// 機器の一覧を再表示する
        /// </summary>
        private void BtnRefresh_Click(object sender, EventArgs e)
        {
            // Ignores clicks unless the flag was armed, and disarms it right away, so each arming
            // allows one rebuild.
            if (!isPerformClick) return;
            isPerformClick = false;

            // A rebuild would discard rows whose download is running, so it is skipped while any
            // device is busy.
            if (CheckDevicesBusy())
            {
                return;
            }

            // Takes a fresh snapshot of the connected devices directly, instead of waiting for a
            // change notification.
            List<UsbDeviceInfo> lstDev = UsbDeviceDetect.GetConnectedUsbDevices();

            List<UsbDownloadInfo> currentDevList = new List<UsbDownloadInfo>();

            foreach (UsbDeviceInfo item in lstDev)
            {
                currentDevList.Add(UsbDownloadInfo.FromUsbDeviceInfo(item));
            }

            // With no device connected, the method returns before clearing, so the rows already
            // shown are left in place.
            if (currentDevList.Count <= 0)
            {
                return;
            }

            //Clear all data first
            m_usbDownloadDataList.Clear();
            // rowNo tracks the index of the embedded controls, so each row's button and progress
            // bar are removed together with its item.
            int rowNo = 0;
            foreach (ListViewItem item in LstUsbDownloadView.Items)
            {
                LstUsbDownloadView.RemoveEmbeddedControlAtRow(rowNo);
                LstUsbDownloadView.Items.Remove(item);
                rowNo++;
            }

            foreach (UsbDownloadInfo currentDevItem in currentDevList)
            {
                // Fills in model details from the serial before the serial is checked, so an entry
                // that stays without a serial after this lookup is skipped and gets no row.
                currentDevItem.GetModelInfobySerial();

                if (string.IsNullOrEmpty(currentDevItem.SerialNo))
                {
                    continue;
                }

                if (m_usbDownloadDataList != null)
                {
                    // Avoids duplicate rows. A device with the same serial and model as an entry
                    // already added in this pass is left out.
                    UsbDownloadInfo bufferDevice = m_usbDownloadDataList.Find(x => x.SerialNo == currentDevItem.SerialNo && x.Model == currentDevItem.Model);
                    if (bufferDevice == null)
                    {
                        // Holds the same lock as DetectUsbSerial, so a change notification cannot
                        // edit the list halfway through an add.
                        lock (m_usbDownloadDataList)
                        {
                            m_usbDownloadDataList.Add(currentDevItem);
                            this.AddListViewItems(currentDevItem);
                        }
                    }
                }
                else
                {
                    // Adds the entry and its row without taking the lock.
                    m_usbDownloadDataList.Add(currentDevItem);
                    this.AddListViewItems(currentDevItem);
                }
            }

            // Runs the throttled refresh synchronously on the form thread. With a null argument
            // only the empty-list label is updated, and only if 100 ms have passed.
            this.Invoke(new Action(delegate ()
            {
                updateListViewMain(null);
            }));
        }

        /// <summary>
        /// USBポートのシリアルNOを検出する
        /// </summary>
        private void DetectUsbSerial(PortsChangedArgs e)
        {
            // Any exception in this handler is written to the console and swallowed, so a failed
            // notification leaves the list unchanged from that point on.
            try
            {
                // ポートの 削除 / 追加 判定
                UsbDownloadInfo.UsbDeviceComparer comparer = new UsbDownloadInfo.UsbDeviceComparer();

                // Converts the reported devices into download entries, so they can be compared
                // with the stored ones using UsbDeviceComparer.
                List<UsbDownloadInfo> currentDevList = new List<UsbDownloadInfo>();

                foreach (UsbDeviceInfo item in e.UsbDevices)
                {
                    currentDevList.Add(UsbDownloadInfo.FromUsbDeviceInfo(item));
                }

                // Compares as a multiset, so order does not matter and counts do. If every stored
                // entry matches a new one under the comparer, the notification is ignored.
                if (ScrambledEquals(m_usbDownloadDataList, currentDevList, comparer))
                {
                    //no change
                    Console.WriteLine("---======== N O  C H A N G E ========---");
                    return;
                }
                else
                {
                    Console.WriteLine("************** U p d a t e   N o w !! **************  old({0})::new({1})", m_usbDownloadDataList.Count, e.UsbDevices.Count);
                }
                // The whole diff runs under the list lock, so BtnRefresh_Click cannot add entries
                // at the same time.
                lock (m_usbDownloadDataList)
                {

                    // Removals are collected first and applied after the loop, because removing
                    // from m_usbDownloadDataList while enumerating it would throw.
                    List<UsbDownloadInfo> waitToDelete = new List<UsbDownloadInfo>();
                    foreach (UsbDownloadInfo item in m_usbDownloadDataList)
                    {
                        // m_usbDownloadDataListで脱抜したdevNodeが、削除済みのUSBポートかどうかを確認する
                        //
                        UsbDownloadInfo findUsbPortItem = null;

                        // A device is considered still present when some reported device has the
                        // same LocationID.
                        foreach (UsbDownloadInfo itemInNewList in currentDevList)
                        {
                            if (itemInNewList.LocationID == item.LocationID)
                            {
                                findUsbPortItem = itemInNewList;
                                break;
                            }
                        }

                        //findUsbPortItem == null の場合、一度ポートが検出されなかった場合がある。
                        //WaitComposite / EndComposite の状態だった場合、このまま消さないでおき、次回の更新処理で存在確認を行う。
                        if (findUsbPortItem == null &&
                            item.DlStatus != UsbDownloadInfo.DownloadStatus.WaitComposite &&
                            item.DlStatus != UsbDownloadInfo.DownloadStatus.EndComposite
                            || item.DlStatus == UsbDownloadInfo.DownloadStatus.Error 
                            )
                        {
                            // 削除済みUSBポート
                            waitToDelete.Add(item);
                        }
                    }

                    // Only entries outside the two composite states are removed here. Each removed
                    // entry has its port closed first, then it is dropped from the list, and its
                    // row is removed later on the form thread.
                    foreach (UsbDownloadInfo devToDelete in waitToDelete)
                    {
                        if (devToDelete.DlStatus != UsbDownloadInfo.DownloadStatus.WaitComposite &&
                            devToDelete.DlStatus != UsbDownloadInfo.DownloadStatus.EndComposite)
                        {
                            // The same thread already holds this lock, and Monitor locks are
                            // reentrant, so this nested lock does not block.
                            lock (m_usbDownloadDataList)
                            {
                                devToDelete.FSProtocol.PortClose(true);
                                m_usbDownloadDataList.Remove(devToDelete);

                                // BeginInvoke queues the row removal onto the form's thread
                                // without waiting for it, so the list and the ListView can briefly
                                // differ.
                                this.BeginInvoke(new Action(() =>
                                {
                                    this.RemoveListViewItems(devToDelete);
                                }));
                            }
                        }
                    }

                    // Second pass: updates the entries that are still plugged in and adds the new
                    // ones. Devices without a LocationID are skipped, since LocationID is the
                    // matching key.
                    if (currentDevList != null)
                    {
                        foreach (UsbDownloadInfo currentDevItem in currentDevList)
                        {
                            if (string.IsNullOrEmpty(currentDevItem.LocationID))
                            {
                                continue;
                            }

                            // 接続済みUSBポート
                            UsbDownloadInfo bufferDevice = null;
                            foreach (var item in m_usbDownloadDataList)
                            {
                                if (currentDevItem.LocationID.Equals(item.LocationID))
                                {
                                    bufferDevice = item;
                                    break;
                                }
                            }

                            if (bufferDevice != null)
                            {
                                // An unchanged InstanceIDSerial at the same location means the
                                // same device instance is still there. The entry is refreshed
                                // anyway when its download was cancelled.
                                if ((bufferDevice.InstanceIDSerial == currentDevItem.InstanceIDSerial) && (!bufferDevice.CancelDownload))
                                {
                                    continue;
                                }
                                // Copies the new port identity (instances, drive letter, COM port)
                                // onto the stored entry, so a device that re-enumerates keeps its
                                // entry and its status.
                                bufferDevice.InstanceIDSerial = currentDevItem.InstanceIDSerial;
                                bufferDevice.InstanceIDStorage = currentDevItem.InstanceIDStorage;
                                bufferDevice.DriveLetter = currentDevItem.DriveLetter;
                                bufferDevice.ComPort = currentDevItem.ComPort;
                                bufferDevice.GetModelInfobySerial();
                                // A device that reappears while in a composite wait moves on:
                                // WaitComposite becomes AuthComplete and EndComposite becomes
                                // WriteComplete. This is why those states were kept through a
                                // missed detection above.
                                if (bufferDevice.DlStatus == UsbDownloadInfo.DownloadStatus.WaitComposite)
                                {
                                    bufferDevice.DlStatus = UsbDownloadInfo.DownloadStatus.AuthComplete;
                                }
                                if (bufferDevice.DlStatus == UsbDownloadInfo.DownloadStatus.EndComposite)
                                {
                                    bufferDevice.DlStatus = UsbDownloadInfo.DownloadStatus.WriteComplete;
                                }
                            }
                            else
                            {
                                //デバイスが存在していない場合でも、シリアルNoと機種名が同じで、LocationIDが違う場合、無視する
                                bool sameDevice = false;
                                foreach (var item in m_usbDownloadDataList)
                                {
                                    // A device whose serial and model code match an existing entry
                                    // at a different location is treated as the same device and is
                                    // not added a second time.
                                    if (!string.IsNullOrEmpty(item.SerialNo) && item.SerialNo.Equals(currentDevItem.SerialNo)
                                    && item.ModelCode.Equals(currentDevItem.ModelCode)
                                    && !item.LocationID.Equals(currentDevItem.LocationID))
                                    {
                                        //すでに存在しているので追加しない
                                        sameDevice = true;
                                        break;
                                    }
                                    // An entry already at this location also blocks the add.
                                    if (item.LocationID == currentDevItem.LocationID)
                                    {
                                        //すでに存在しているので追加しない
                                        sameDevice = true;
                                        break;
                                    }
                                }

                                if (!sameDevice)
                                {
                                    // Model details are resolved before the entry is stored, so
                                    // the row added below shows model and serial.
                                    currentDevItem.GetModelInfobySerial();
                                    m_usbDownloadDataList.Add(currentDevItem);
                                    // The entry is copied into its own local, so the queued lambda
                                    // captures that reference rather than the loop variable.
                                    UsbDownloadInfo addDevice = currentDevItem;

                                    this.BeginInvoke(new Action(() =>
                                    {
                                        this.AddListViewItems(addDevice);
                                    }));
                                }
                            }
                        }
                    }
                    // Queues one throttled refresh after all changes. With a null argument it only
                    // updates the empty-list label.
                    this.BeginInvoke(new Action(delegate ()
                    {
                        updateListViewMain(null);
                    }));
                }
            }
            catch(Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Blocks closing while any device is not Idle or Error, and shows a message instead.
        /// Otherwise it stops device monitoring before the form closes.
        /// </summary>
        private void FrmUsbMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (CheckDevicesBusy())
            {
                MessageBox.Show(MessageTable.GetMessage("ERR_52_0023"),
                                 MessageTable.GetResString(this.Name, this.Name),
                                 MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                e.Cancel = true;
            }
            else
            { 
				UsbDeviceDetect.CleanUp();
            }
        }

        /// <summary>
        /// 機器情報が構築されていない場合の表示ラベルの表示制御
        /// </summary>
        private void lblNoItem_Paint(object sender, PaintEventArgs e)
        {
            // Draws a dark red solid border around the label's display area on each paint.
            ControlPaint.DrawBorder(e.Graphics, lblNoItem.DisplayRectangle, Color.DarkRed, ButtonBorderStyle.Solid);
        }

        /// <summary>
        /// 機器情報が構築されていない場合の表示ラベルの表示制御
        /// </summary>
        private void UpdateNoItemLabel()
        {
            // The label acts as a watermark. It is shown only while the ListView has no rows.
            if (LstUsbDownloadView.Items.Count > 0)
            {
                lblNoItem.Visible = false;
            }
            else
            {
                lblNoItem.Visible = true;
            }
        }

        /// <summary>
        /// カラムの移動ができないようにキャンセルする
        /// </summary>
        private void LstUsbDownloadView_ColumnWidthChanging(object sender, ColumnWidthChangingEventArgs e)
        {
            // Cancel the user from resizing the columns.
            e.Cancel = true;
            // The requested width is replaced with the current width, so columns keep their
            // widths. The bounds of the embedded button and progress bar are computed once from
            // the cell bounds in AddListViewItems, so fixed widths keep cells and controls
            // matching.
            e.NewWidth = LstUsbDownloadView.Columns[e.ColumnIndex].Width;
        }

        /// <summary>
        /// Tests whether two sequences hold the same elements with the same counts, ignoring order,
        /// with equality decided by the comparer. For example, {A,A,B} and {A,B,B} give counts A:1
        /// and B:-1, so the result is false. An element of list2 that is missing from list1 returns
        /// false right away.
        /// </summary>
        public static bool ScrambledEquals<T>(IEnumerable<T> list1, IEnumerable<T> list2, IEqualityComparer<T> comparer)
        {
            // The dictionary is built on the supplied comparer, so a key lookup uses the
            // comparer's equality and hash instead of the type's own.
            var cnt = new Dictionary<T, int>(comparer);
            foreach (T s in list1)
            {
                if (cnt.ContainsKey(s))
                {
                    cnt[s]++;
                }
                else
                {
                    cnt.Add(s, 1);
                }
            }
            foreach (T s in list2)
            {
                if (cnt.ContainsKey(s))
                {
                    cnt[s]--;
                }
                else
                {
                    return false;
                }
            }
            // The sequences are equal only if every count returns to zero, meaning list1 had no
            // element that list2 lacked.
            return cnt.Values.All(c => c == 0);
        }

        /// <summary>
        /// 行に埋め込まれたダウンロードボタンがクリックされた際に
        /// ・ダウンロードを開始する
        /// ・ダウンロード中の場合はキャンセルする
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ListViewOnButtonClick(object sender, EventArgs e)
        {
            // Returns early when the ListView has more rows than there are stored entries.
            if (LstUsbDownloadView.Items.Count < 0 || LstUsbDownloadView.Items.Count > m_usbDownloadDataList.Count)
            {
                // 処理の必要なし
                return;
            }
            try
            {
                UsbDownloadInfo clickedInfo = null;

                // どのUsbDownloadInfoがクリックされたかを判断する
                foreach (UsbDownloadInfo usbDownloadInfo in m_usbDownloadDataList)
                {
                    // The button Tag holds the row's serial, set in AddListViewItems. The loop has
                    // no break, so if two entries share a serial, the last one wins.
                    if (usbDownloadInfo.SerialNo == ((Button)sender).Tag.ToString())
                    {
                        clickedInfo = usbDownloadInfo;
                    }
                }
                if (clickedInfo == null)
                {
                    return;
                }

                // The device's OsdVersion is compared with this minimum as a string using
                // CompareTo, not as numbers. A lower value marks the device Error and refreshes
                // its row without starting anything.
                string productLowestVer = "2.6.0.1";
                if (clickedInfo.OsdVersion.CompareTo(productLowestVer) < 0)
                {
                    MessageBox.Show(
                        string.Format(MessageTable.GetMessage("ERR_52_0027"), clickedInfo.OsdVersion),
                        MessageTable.GetResString(this.Name, this.Name),
                        MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    clickedInfo.DlStatus = UsbDownloadInfo.DownloadStatus.Error;
                    UpdateListViewItems(clickedInfo);
                    return;
                }

                // The download target is the device's drive letter, as recorded by detection or
                // refresh.
                string dstPath = clickedInfo.DriveLetter;

                // Usbdowndloaderインスタンス
                if (clickedInfo.UsbDownloaderObj == null)
                {
                    // Creates the downloader once per entry and reuses it on later clicks.
                    clickedInfo.UsbDownloaderObj = new Model.UsbDownloader();
                }

                // The thread is created on every click but started only after the project dialog
                // is confirmed. It passes the form itself and the LocationID, which is the key
                // GetUsbDownloadInfo uses. As a background thread, it does not keep the process
                // alive after the form closes.
                clickedInfo.DownloadThread = new Thread(delegate () { clickedInfo.UsbDownloaderObj.DownloadUsbProc(clickedInfo.ProjSourcePath, dstPath, clickedInfo.LocationID, this); });
                clickedInfo.DownloadThread.IsBackground = true;

                // The current state decides the click's meaning: Idle and Error start a new
                // download, the active and composite states offer cancellation, and any other
                // state does nothing.
                switch (clickedInfo.DlStatus)
                {
                    case UsbDownloadInfo.DownloadStatus.Idle:
                    case UsbDownloadInfo.DownloadStatus.Error:

                        //プロジェクト選択メニュー表示
                        FrmUsbTransfer frmU = new FrmUsbTransfer();
                        frmU.SetUsbDownloadInfo(clickedInfo);

                        // The dialog is modal. Only OK sets InitialCheck, copies the chosen
                        // project names and starts the thread, so CheckDevicesBusy reports the
                        // device as busy from then on.
                        DialogResult result = frmU.ShowDialog();

                        if (result == DialogResult.OK)
                        {
                            clickedInfo.DlStatus = UsbDownloadInfo.DownloadStatus.InitialCheck;
                            clickedInfo.CompileProjName = frmU.GetCompileProjectName();
                            clickedInfo.ProjectName = frmU.GetProjectName();

                            //RunThread開始
                            clickedInfo.DownloadThread.Start();
                        }
                        else
                        {
                            return;
                        }
                        break;

                    case UsbDownloadInfo.DownloadStatus.WaitComposite:
                    case UsbDownloadInfo.DownloadStatus.AuthComplete:
                    case UsbDownloadInfo.DownloadStatus.Write:
                    case UsbDownloadInfo.DownloadStatus.Verify:
                    case UsbDownloadInfo.DownloadStatus.EndComposite:
                    case UsbDownloadInfo.DownloadStatus.WriteComplete:
                    case UsbDownloadInfo.DownloadStatus.Erase:
                        // Cancellation needs a Yes answer. Any other answer leaves the download
                        // running.
                        DialogResult confirmResult = MessageBox.Show(MessageTable.GetMessage("CFM_52_0000"),
                                                        MessageTable.GetResString(this.Name, this.Name),
                                                        MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (confirmResult != DialogResult.Yes)
                        {
                            return;
                        }

                        // Relies on the numeric order of DownloadStatus. States at or after
                        // Complete cannot be cancelled, and show an information message instead.
                        if (clickedInfo.DlStatus >= UsbDownloadInfo.DownloadStatus.Complete)
                        {
                            MessageBox.Show(MessageTable.GetMessage("STR_52_0001"),
                                            MessageTable.GetResString(this.Name, this.Name),
                                            MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            return;
                        }
                        
                        //ダウンロードをキャンセルする
                        clickedInfo.CancelDownload = true;
                        // Resets the button caption to the transfer text, stores Stopped, and
                        // raises CancelDownload. DetectUsbSerial also checks CancelDownload, so
                        // the entry is refreshed on the next notification even if its instance ID
                        // is unchanged.
                        clickedInfo.BtnTrans = MessageTable.GetResString("Common", "UsbTrans", 0);
                        clickedInfo.DlStatus = UsbDownloadInfo.DownloadStatus.Stopped;
                        break;
                    default:
                        break;
                }

            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// リスト情報にデータ行を追加する
        /// </summary>
        /// <param name="_usbdlItem"></param>
        /// <returns>[result]</returns>
        private bool AddListViewItems(UsbDownloadInfo _usbdlItem)
        {
            // The status text is looked up from resources by the enum's numeric value. If the
            // device has a drive letter it is appended, so a drive letter "E:" turns the text into
            // text followed by "[E:]".
            string dlString = MessageTable.GetResString(this.Name, "DlStatus", (int)_usbdlItem.DlStatus);
            if (!string.IsNullOrEmpty(_usbdlItem.DriveLetter))
            {
                dlString += "[" + _usbdlItem.DriveLetter + "]";
            }

            // リストにデータを追加する
            string[] data = { _usbdlItem.Model,
                              _usbdlItem.SerialNo,
                              dlString,
                              MessageTable.GetResString(this.Name, "ProjBackup", Convert.ToInt32(_usbdlItem.ProjBackup)),
                              _usbdlItem.BtnTrans,
                              "" };

            // The sub-item order is fixed: 0 model, 1 serial, 2 status, 3 backup, 4 button text, 5
            // progress. Other methods read serial from index 1 and find controls by columns 4 and
            // 5.
            ListViewItem lsvItem = new ListViewItem(data);
            LstUsbDownloadView.Items.Add(lsvItem);

            // ダウンロードボタン(画面表示用)を行に追加する
            Button button = new Button();
            // The button is inset within cell 4. For a 100x24 cell at (200,40) it is placed at
            // (204,42) with size 92x20.
            Rectangle rect = lsvItem.SubItems[4].Bounds;
            button.SetBounds(rect.X + 4, rect.Y + 2, rect.Width - 8, rect.Height - 4);
            button.Text = _usbdlItem.BtnTrans;
            button.BackColor = SystemColors.Control;
            button.Font = this.Font;
            // Stores the serial, which ListViewOnButtonClick uses to find the entry when the
            // button is clicked.
            button.Tag = _usbdlItem.SerialNo;
            button.Click += new EventHandler(ListViewOnButtonClick);
            // The new row is the last one, so its index is Count-1. This row index is what
            // GetEmbeddedControl and RemoveEmbeddedControlAtRow use later.
            LstUsbDownloadView.AddEmbeddedControl(button, 4, LstUsbDownloadView.Items.Count - 1);

            // プログレスバー(画面表示用)を行に追加する
            ProgressBarEx pBar = new ProgressBarEx();

            // The progress bar is inset 8 px on each side of cell 5. For a 120x30 cell it becomes
            // 104x14.
            rect = lsvItem.SubItems[5].Bounds;
            pBar.SetBounds(rect.X + 8, rect.Y + 8, rect.Width - 16, rect.Height - 16);
            pBar.Minimum = 0;
            pBar.Maximum = 100;
            pBar.Value = 0;
            pBar.ForeColor = System.Drawing.Color.Green;
            LstUsbDownloadView.AddEmbeddedControl(pBar, 5, LstUsbDownloadView.Items.Count - 1);

            return true;
        }

        /// <summary>
        /// Restores normal text color and enables the embedded button on every row whose serial
        /// matches. rowIndex counts rows so the button lookup uses the same index the control was
        /// added with.
        /// </summary>
        public void enableListviewRow(UsbDownloadInfo rowModel)
        {
            int rowIndex = 0;
            foreach (ListViewItem lsvItem in LstUsbDownloadView.Items)
            {
                string serialNo = lsvItem.SubItems[1].Text;
                if(serialNo == rowModel.SerialNo)
                {
                    lsvItem.ForeColor = SystemColors.WindowText;

                    Button btnEmbedded = LstUsbDownloadView.GetEmbeddedControl(4, rowIndex) as Button;
                    btnEmbedded.Enabled = true;
                }
                rowIndex++;
            }
        }

        /// <summary>
        /// Grays the text and disables the embedded button on every row whose serial matches. This
        /// stops the user from starting or cancelling a download on that row.
        /// </summary>
        public void disableListviewRow(UsbDownloadInfo rowModel)
        {
            int rowIndex = 0;
            foreach (ListViewItem lsvItem in LstUsbDownloadView.Items)
            {
                string serialNo = lsvItem.SubItems[1].Text;
                if (serialNo == rowModel.SerialNo)
                {
                    lsvItem.ForeColor = SystemColors.GrayText;

                    Button btnEmbedded = LstUsbDownloadView.GetEmbeddedControl(4, rowIndex) as Button;
                    btnEmbedded.Enabled = false;
                }
                rowIndex++;
            }
        }

        /// <summary>
        /// Copies an entry's current state into every row with the same serial, including the
        /// embedded button caption and progress bar. Exceptions are logged and swallowed, and the
        /// method returns true in every case.
        /// </summary>
        public bool UpdateListViewItems(UsbDownloadInfo _usbdlItem)
        {
            //保存してある情報をListViewに反映させる
            try
            {
                int rowIndex = 0;
                foreach (ListViewItem listViewField in LstUsbDownloadView.Items)
                {
                    string serialNo = listViewField.SubItems[1].Text;
                    if (serialNo == _usbdlItem.SerialNo)
                    {
                        // 該当するデータがあるので、追記を行う
                        listViewField.Text = _usbdlItem.Model;
                        listViewField.SubItems[1].Text = _usbdlItem.SerialNo;

                        // The status text is built the same way as in AddListViewItems, so a row
                        // looks the same whether it was just added or updated.
                        string dlString = MessageTable.GetResString(this.Name, "DlStatus", (int)_usbdlItem.DlStatus);
                        if (!string.IsNullOrEmpty(_usbdlItem.DriveLetter))
                        {
                            dlString += "[" + _usbdlItem.DriveLetter + "]";
                        }
                        listViewField.SubItems[2].Text = dlString;
                        listViewField.SubItems[3].Text = MessageTable.GetResString(this.Name, "ProjBackup", Convert.ToInt32(_usbdlItem.ProjBackup));
                        listViewField.SubItems[4].Text = _usbdlItem.BtnTrans;
                        listViewField.SubItems[5].Text = _usbdlItem.ProgressTrans.ToString();
                        // Error rows get dark red text. Every other state resets the text to
                        // black.
                        if (_usbdlItem.DlStatus == UsbDownloadInfo.DownloadStatus.Error)
                        {
                            listViewField.ForeColor = Color.DarkRed;
                        }
                        else
                        {
                            listViewField.ForeColor = Color.Black;
                        }

                        Button btnEmbedded = (LstUsbDownloadView.GetEmbeddedControl(4, rowIndex)) as Button;
                        if (btnEmbedded != null)
                        {
                            btnEmbedded.Text = _usbdlItem.BtnTrans;
                        }

                        ProgressBarEx pgbEmbedded = (LstUsbDownloadView.GetEmbeddedControl(5, rowIndex)) as ProgressBarEx;
                        if (pgbEmbedded != null)
                        {
                            pgbEmbedded.Value = _usbdlItem.ProgressTrans;
                            // Relies on the numeric order of DownloadStatus. Verify and later
                            // states give red, Write up to Verify gives orange, and earlier states
                            // give green.
                            if (_usbdlItem.DlStatus >= UsbDownloadInfo.DownloadStatus.Verify)
                            {
                                pgbEmbedded.ForeColor = Color.Red;
                            }
                            else if (_usbdlItem.DlStatus >= UsbDownloadInfo.DownloadStatus.Write)
                            {
                                pgbEmbedded.ForeColor = Color.Orange;
                            }
                            else
                            {
                                pgbEmbedded.ForeColor = Color.Green;
                            }
                        }

                        // A value of 0 or more picks the image "loader" plus the number from
                        // ImgLstLoader, so 3 selects "loader3". A negative value clears the icon.
                        if (_usbdlItem.ProgressWait >= 0)
                        {
                            LstUsbDownloadView.Items[rowIndex].ImageKey = "loader" + _usbdlItem.ProgressWait.ToString();
                        }
                        else
                        {
                            LstUsbDownloadView.Items[rowIndex].ImageKey = "";
                        }
                    }
                    rowIndex++;
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
            return true;
        }

        /// <summary>
        /// リストから指定情報の行を削除する
        /// </summary>
        /// <param name="_usbdlItem"></param>
        /// <returns>[result]</returns>
        private bool RemoveListViewItems(UsbDownloadInfo _usbdlItem)
        {
            // Removes every row whose serial matches, together with the embedded controls at that
            // row index. Exceptions are logged and swallowed, and the method returns true in every
            // case.
            try
            {
                int rowIndex = 0;
                foreach (ListViewItem listViewField in LstUsbDownloadView.Items)
                {
                    string serialNo = listViewField.SubItems[1].Text;
                    if (serialNo == _usbdlItem.SerialNo)
                    {
                        // 該当するデータがあるので、削除を行う
                        LstUsbDownloadView.RemoveEmbeddedControlAtRow(rowIndex);
                        LstUsbDownloadView.Items.Remove(listViewField);
                    }

                    rowIndex++;
                }

            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
            return true;
        }

        // This Class implements a ROT entry.
        public class RunningObjectTableEntry : IDisposable
        {
            /// <summary>
            /// Registration flag value 1, strong registration. The table then holds a reference
            /// that keeps the registered object alive until Revoke.
            /// </summary>
            private const int ROTFLAGS_REGISTRATIONKEEPSALIVE = 1;

            /// <summary>
            /// Running object table pointer. It is obtained in the constructor and released in
            /// Dispose after the entry is revoked.
            /// </summary>
            private IRunningObjectTable rot = null;

            private IMoniker moniker = null;

            /// <summary>
            /// Token returned by Register. Revoke needs it to remove exactly this entry.
            /// </summary>
            private int cookie;

            // This function returns a pointer to the IRunningObjectTable interface.

            [DllImport("ole32.dll")]
            private static extern int GetRunningObjectTable([MarshalAs(UnmanagedType.U4)] int reserved,
                                                            out IRunningObjectTable pprot);

            // This function converts the given GUID class ID for a moniker class.

            [DllImport("ole32.dll")]
            private static extern int CreateClassMoniker(ref Guid g, out IMoniker ppmk);

            // Because the class has no default constructor we have to prevent the
            // compiler from generating any.

            private RunningObjectTableEntry() : base()
            {
                // do nothing
            }

            /// <summary>
            /// Creates a new ROT entry out of the given COM object.
            /// </summary>
            public RunningObjectTableEntry(object obj)
            {
                // A nonzero HRESULT aborts construction with a COMException, before anything is
                // registered.
                int hr = GetRunningObjectTable(0, out rot);
                if (hr != 0)
                {
                    throw new COMException("Could not retreive running object table!", hr);
                }
                // The moniker is built from the object's class GUID, which for Autoplay comes from
                // its GuidAttribute.
                Guid clsid = obj.GetType().GUID;
                hr = CreateClassMoniker(ref clsid, out moniker);
                if (hr != 0)
                {
                    // Releases the table pointer already obtained before throwing, since Dispose
                    // will not run on an object whose constructor failed.
                    Marshal.ReleaseComObject(rot);
                    throw new COMException("Could not create moniker for CLSID/IID \"" + clsid + "\"!", hr);
                }
                cookie = rot.Register(
                                 ROTFLAGS_REGISTRATIONKEEPSALIVE,
                                 obj,
                                 moniker);
            }

            /// <summary>
            /// Releases the moniker, revokes the registration by cookie, and then releases the
            /// table. After this the registered object is no longer kept alive by the table.
            /// </summary>
            public void Dispose()
            {
                Marshal.ReleaseComObject(moniker);
                rot.Revoke(cookie);
                Marshal.ReleaseComObject(rot);
            }
        }

        [Flags()]
        public enum AutorunContent
        {
            /// <summary>
            /// Flags passed to AllowAutoPlay describing the content type. Because of [Flags],
            /// several values can be combined, and ToString("x") prints the combination in hex.
            /// </summary>
            AutorunInf = 0x00000002,
            AudioCD = 0x00000004,
            DVDMovie = 0x00000008,
            BlankCD = 0x00000010,
            BlankDVD = 0x00000020,
            UnknownContent = 0x00000040,
            AutoPlayPictures = 0x00000080,
            AutoPlayMusics = 0x00000100,
            AutoPlayMovies = 0x00000200,
        }

        [ComImportAttribute()]
        [ComVisible(true)]
        [GuidAttribute("DDEFE873-6997-4e68-BE26-39B633ADBE12")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IQueryCancelAutoPlay
        {
            /// <summary>
            /// PreserveSig makes the int return value the raw HRESULT seen by the COM caller,
            /// instead of being turned into an exception.
            /// </summary>
            [PreserveSig]
            int AllowAutoPlay(
                [MarshalAs(UnmanagedType.LPWStr)] string pszPath,
                [MarshalAs(UnmanagedType.U4)] AutorunContent dwContentType,
                [MarshalAs(UnmanagedType.LPWStr)] string pszLabel,
                [MarshalAs(UnmanagedType.U4)] int dwSerialNumber);
        }

        [ComVisible(true)]
        [GuidAttribute("331F1768-05A9-4ddd-B86E-DAE34DDC998A")]
        [ClassInterface(ClassInterfaceType.None)]
        public class Autoplay : IQueryCancelAutoPlay
        {
            /// <summary>
            /// Registration created in the constructor. Because of the keep-alive flag, the table
            /// keeps this object alive until Dispose revokes it.
            /// </summary>
            private RunningObjectTableEntry rotEntry;

            public Autoplay()
            {
                // Registers this instance under its class GUID as soon as it is constructed. Any
                // failure to get the table or create the moniker throws out of the constructor.
                rotEntry = new RunningObjectTableEntry(this);
            }

            public int AllowAutoPlay(string pszPath, AutorunContent dwContentType, string pszLabel, int dwSerialNumber)
            {
                // Writes each AutoPlay query (path, content flags in hex, label and serial) to the
                // console for diagnosis.
                Console.WriteLine("QueryCancelAutoPlay:");
                Console.WriteLine("   " + pszPath);
                Console.WriteLine("   " + dwContentType.ToString("x"));
                Console.WriteLine("   " + pszLabel);
                Console.WriteLine("   " + dwSerialNumber.ToString());

                //S_OK の関数が成功したことを示す
                //S_FALSE コンテンツが許可されないことを示す
                return 1;
            }

            /// <summary>
            /// Revokes the ROT registration, after which AutoPlay queries no longer reach this
            /// object.
            /// </summary>
            public void Dispose()
            {
                rotEntry.Dispose();
            }
        }
    }
}
