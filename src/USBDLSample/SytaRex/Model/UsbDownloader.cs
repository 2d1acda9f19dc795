/*
 * Downloads a compiled project, its data resources, an optional runtime image and an optional
 * project backup to a USB-connected device. It runs on a worker thread and reports status and
 * progress through a shared UsbDownloadInfo and list-view refreshes queued on the form.
 * DownloadUsbProc runs three tasks in order (an initial check, a start handshake and the serial
 * transfer) and retries a failed task. The transfer in DownloadProc first compares the device's
 * resource list with the local .dat files, sends only new or changed files and batches device-only
 * resources for deletion. It then sends the runtime, project and backup, and finally runs a start,
 * exec, wait and stop write sequence for each. Every protocol step threads one ref sequence
 * number, checks for a cancel after its exchange and, on cancel, sends a matching abort command,
 * while file lists, resource tables and the cancel and end flags live in instance fields shared by
 * the steps.
 */
using InfoSOSA_Platform;
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Xml;

namespace SytaRex.Model
{
    /// <summary>
    /// Holds the state of one download in fields that the tasks fill and read in a fixed order.
    /// TaskInitialCheck sets the file paths and the sorted .dat list. ResourceTProc and
    /// ResourceNProc fill toInfo from the device, ResourceSProc fills frInfo from disk and
    /// ResourceMProc marks both, and the transfer steps then read them. Because this state is
    /// shared, the steps only give correct results when called in that order on the same instance.
    /// </summary>
    public class UsbDownloader
    {
        /// <summary>
        /// Protocol string that HardwareProc requires as the first four characters of the device's
        /// reply at bytes 12..15; any other value fails the hardware check with ERR_CODE_REVERSAL
        /// and a message that shows both strings.
        /// </summary>
        private const String PROTOCOL_VER = "0100";

        private const int RETRYTRANSMAX = 3;
        /// <summary>
        /// Number of extra attempts DownloadUsbProc gives a failed task. The counter counts
        /// consecutive failures and returns to 0 after each success, so with 3 one task can run at
        /// most four times in a row before the download ends in error.
        /// </summary>
        private const int RETRYTASKMAX = 3;
        /// <summary>
        /// Upper bound of DownloadUsbProc's outer loop. The loop starts retryTask at 1 and runs
        /// while it is below this value, so with 2 the body runs once; the catch in that body
        /// compares retryTask against the same bound.
        /// </summary>
        private const int RETRYCATCHMAX = 2;

        private const int READWAITTIME = 10000;
        private const int RETRYWAITTIME = 10000;
        private const int AUTHTIMEOUT = 15000;
        /// <summary>
        /// Pause in milliseconds, passed to Thread.Sleep, after the device answers CMD_USD with
        /// code 1 and before the next task talks to it.
        /// </summary>
        private const int RESETWAITTIME = 1000;
        private const int STOPTIMEOUT = 15000;

        /// <summary>
        /// Progress-bar percentages written to ProgressTrans. Resource files move the bar from
        /// PROGRESS_AUTH (2) up to at most 46 (the cap of 44 plus 2). The later stages then raise
        /// it to at least 46, 48 and 50 for the runtime, project and backup transfers. The resource
        /// write can move it from 50 up to 92, the runtime, project and backup writes raise it to
        /// at least 94, 96 and 98, and PROGRESS_COMPLETE is set only after success.
        /// </summary>
        private const int PROGRESS_AUTH = 2;
        private const int PROGRESS_TRANSFER = 44;
        private const int PROGRESS_TRANSFER_FIRMWARE = 46;
        private const int PROGRESS_TRANSFER_DATALIST = 48;
        private const int PROGRESS_TRANSFER_BACKUP = 50;
        private const int PROGRESS_WRITE = 92;
        private const int PROGRESS_WRITE_FIRMWARE = 94;
        private const int PROGRESS_WRITE_DATALIST = 96;
        private const int PROGRESS_WRITE_BACKUP = 98;
        private const int PROGRESS_SETTINGS = 88;
        private const int PROGRESS_COMPLETE = 100;

        /// <summary>
        /// Timeouts passed to SENDandRECV and RecvData. T_O_NOACC is the usual wait for one
        /// command. T_O_INACC is used for CMD_GPH and CMD_USD. T_O_INACC_W is the long wait for
        /// each progress frame during erase and write and for the write aborts.
        /// </summary>
        private const int T_O_NOACC = 4000;
        private const int T_O_INACC = 10000;
        private const int T_O_INACC_W = 80000;
        private const int RETRYCNTMAX = 3;
        /// <summary>
        /// Serves both as the wait for the hardware query in HardwareProc and as the Thread.Sleep
        /// delay in milliseconds between closing and reopening the port after a NACK in
        /// TaskUSBSerialDownload.
        /// </summary>
        private const int T_O_MC_CONF = 3000;

        public const byte SRAM_INIT = 1;

        //バースト転送を行う際の事前送信パケット数
        public const int PRE_SEND_PACKS = 1;

        //最後に実行された進捗バーのタスク
        private DownloadTask m_CurrentTask;

        //デバイスとの通信タスク
        public enum DownloadTask { INIT_CHECK, START_DOWNLOAD, USB_SERIAL_DOWNLOAD };

        //ダウンロード処理の段階
        public enum DownloadProcMode { DOWNLOAD_MODE_NONE, DOWNLOAD_MODE_INIT, DOWNLOAD_MODE_TRANS, DOWNLOAD_MODE_WRITE };

        //ウェイトインジケーターを制御するストップウォッチ
        private System.Diagnostics.Stopwatch m_ProgressWait = new Stopwatch();

        //キャンセルのチェック用
        private bool cancelFlag = false;
        /// <summary>
        /// Set by TaskUSBSerialDownload when a write step's wait loop ended with a negative count.
        /// DownloadUsbProc then sets retryTaskCnt to RETRYTASKMAX, so that failure is not retried.
        /// Cleared in DownloadUsbProc's finally so it does not carry over to the next run.
        /// </summary>
        private bool endFlag = false;
        /// <summary>
        /// Sum of the .dat file lengths, recomputed from 0 by each TaskInitialCheck.
        /// </summary>
        private long TrnsSize = 0;
        /// <summary>
        /// Full paths of the .dat files under sourcePath\data, sorted by ascending length in
        /// TaskInitialCheck. This order fixes the indexes of frInfo and therefore the order in
        /// which new or changed files are sent.
        /// </summary>
        private String[] TrnsFiles = null;

        /// <summary>
        /// Scratch FileInfo that TaskInitialCheck's loop reassigns for each .dat file; after the
        /// loop it refers to the last file examined.
        /// </summary>
        private FileInfo TrnsFileInfo;
        /// <summary>
        /// Created in TaskInitialCheck from runtimeFileName; the transfer steps open the path
        /// string themselves.
        /// </summary>
        private FileInfo RuntimeFileInfo;
        /// <summary>
        /// Created in TaskInitialCheck from projectFileName and projectBackupFileName; the transfer
        /// and CRC steps read the files again through those path strings.
        /// </summary>
        private FileInfo ProjectFileInfo;
        private FileInfo ProjectBackupFileInfo;

        //プロジェクトデータバイナリの総数
        private int toCount = 0;

        //リソースファイルの総数
        private int frCount = 0;

        //送信すべきファイルリスト
        private ResourceInfo[] frInfo = null;

        //受信したファイルリスト
        private ResourceInfo[] toInfo = null;

        /// <summary>
        /// Set to 1 before the resource files are sent and incremented once by each data-streaming
        /// step: resource files, runtime, project and, when ProjBackup is set, backup.
        /// </summary>
        private int sendcount = 0;

        /// <summary>
        /// Folder of the .dat files, passed to FileIO.GetFileSizeOnDisk together with each full
        /// path when the on-device size is totalled.
        /// </summary>
        private String srcDIR = "";
        /// <summary>
        /// Paths set by TaskInitialCheck: the compiled .IScpi in sourcePath, and
        /// sourcePath\project\&lt;ProjectName&gt; for the backup.
        /// </summary>
        private String projectFileName = "";
        private String projectBackupFileName = "";
        /// <summary>
        /// Fixed name is7_runtime.bin inside sourcePath, read only when the device asked for a
        /// runtime transfer.
        /// </summary>
        private String runtimeFileName = "";
        /// <summary>
        /// Version string of the Runtime item that the firmware selection found for the device's
        /// model.
        /// </summary>
        private String runtimeVersion = "";
        /// <summary>
        /// Flash capacity read by GetFROMSize. CheckTotalSizeOnDevice refuses the download when the
        /// cluster-rounded total of the .dat files exceeds it. If the settings file cannot be read
        /// it keeps its previous value, which is 0 for a new instance.
        /// </summary>
        private int FromSize = 0;

        /// <summary>
        /// Recomputed from ProjectRegulation.PROJECT_DATA_VERSION_VALUE at the start of each
        /// DownloadUsbProc; these initial values hold only until then.
        /// </summary>
        private int SYS_MAJOR_VER = 2;
        private int SYS_FORWARD_VER = 0;
        private int SYS_BACKWARD_VER = 0;

        /// <summary>
        /// リソース情報を格納する構造体
        /// </summary>
        private class ResourceInfo
        {
            /// <summary>
            /// Transfer mode set by ResourceMProc. A device entry gets 2 when no local file has its
            /// code, 9 when a local file matches it in size and CRC, and 1 when the code matches
            /// but size or CRC differs. A local entry gets 0 when the device lacks the code, 9 on a
            /// full match and 1 otherwise. Local entries with 0 or 1 are sent, and device entries
            /// with 2 are batched by TransStartNProc.
            /// </summary>
            public int tMode;
            /// <summary>
            /// For local entries, the full .dat path. For device entries, the resource code as
            /// eight uppercase hex digits, so code 26 becomes 0000001A.
            /// </summary>
            public string fName;
            /// <summary>
            /// Resource code, read from the first four bytes of a .dat file or from the device's
            /// list. Local and device entries are paired only on this value.
            /// </summary>
            public int rCode;
            /// <summary>
            /// Size and CRC as stated in the .dat header or in the device's list. ResourceMProc
            /// compares the stated values and does not recompute them from file contents.
            /// </summary>
            public int bCount;
            public int CRC32;

            public ResourceInfo()
            {
            }
        };

        /// <summary>
        /// FROM容量取得
        /// </summary>
        /// <param name="modelName">指定したモデル名</param>
        /// <returns>下記</returns>
        /// <remarks>
        /// <list type="table">
        ///  <item>
        ///   <term>読み込めたら</term>
        ///   <description>成功(true)が返ります。</description>
        ///  </item>
        ///  <item>
        ///   <term>読み込めなかったら</term>
        ///   <description>失敗(false)が返ります。</description>
        ///  </item>
        /// </list>
        /// </remarks>
        private bool GetFROMSize(string modelName)
        {
            // Reads the flash size for the model from an XML settings file and stores it in
            // FromSize. Returns false, leaving FromSize unchanged, when the file is missing or
            // unreadable or holds no parsable number.
            bool ret = true;

            XmlDocument xml = new XmlDocument();
            // The settings folder is resolved under the process's current working directory, which
            // can differ from the folder holding the executable.
            string pFilePath = Path.Combine(Directory.GetCurrentDirectory(), "HWSetting");
            try
            {
                // If Path.Combine throws for this model name, the catch below uses a fixed
                // fallback file name instead.
                pFilePath = Path.Combine(pFilePath, modelName + ".IShwi");
            }
            catch
            {
                pFilePath = Path.Combine(pFilePath, "IS701-4.IShwi");
            }

            try
            {
                string sizeText = "";
                xml.Load(pFilePath);
                // Every FROMSize node under /Data/Setting is visited and the last one's text wins.
                // With no such node sizeText stays empty, so int.Parse throws and the catch
                // returns false.
                XmlNodeList nodeList = xml.SelectNodes("/Data/Setting/FROMSize");
                foreach (XmlNode node in nodeList)
                {
                    sizeText = node.InnerText;
                }
                FromSize = int.Parse(sizeText);
            }
            catch
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Runs one whole download for the device at _deviceLocationId on the calling worker
        /// thread. It loads the compiled project, opens the port and steps m_CurrentTask through
        /// INIT_CHECK, START_DOWNLOAD and USB_SERIAL_DOWNLOAD, retrying a failed task. It ends by
        /// reporting success or _errorMessage in a message box queued on the form. The finally
        /// block clears the cancel and end flags, closes the port and restores the button caption
        /// on every exit, including the early returns.
        /// </summary>
        public void DownloadUsbProc(string sourcePath, string destinationPath, string _deviceLocationId, FrmUsbMain _formUsbMain)
        {
            // m_CurrentTask is a field and is left past USB_SERIAL_DOWNLOAD after a run, so it is
            // reset before each download.
            m_CurrentTask = DownloadTask.INIT_CHECK;
            String _errorMessage;

            UsbDownloadInfo _deviceInfo = _formUsbMain.GetUsbDownloadInfo(_deviceLocationId);
            if (_deviceInfo == null)
            {
                // Thread.Interrupt marks the current thread as interrupted, so its next blocking
                // call (Sleep, Join or a wait) throws ThreadInterruptedException. The method then
                // returns with nothing shown, because there is no device entry to update.
                Thread.CurrentThread.Interrupt();
                return;
            }

            // 対象モデルのフラッシュROM容量を取得する
            GetFROMSize(_deviceInfo.Model);

            //paraInfoのデフォルトとプロトコルで使用できる値
            SYS_MAJOR_VER = ProjectRegulation.PROJECT_DATA_VERSION_VALUE / 1000000;
            // Splits the packed version into decimal digit groups. For example, 2003004 gives a
            // major part of 2, a forward part of 3 (2003004 % 1000000 / 1000) and a backward part
            // of 4. GetFROMSize just above returns a bool that is not examined here, so a failed
            // read leaves FromSize as it was.
            SYS_FORWARD_VER = ProjectRegulation.PROJECT_DATA_VERSION_VALUE % 1000000 / 1000;
            SYS_BACKWARD_VER = ProjectRegulation.PROJECT_DATA_VERSION_VALUE % 1000;

            // Fallback text for failures that leave no more specific message. Each task can
            // overwrite it through its ref parameter, and the error popups show whatever it holds
            // at the end.
            _errorMessage = MessageTable.GetMessage("ERR_52_0020");

            int retryTaskCnt = 0;
            // With RETRYCATCHMAX at 2 this loop runs only for retryTask 1. Every path through its
            // try and catch returns, so the body executes once; task-level retries happen in the
            // inner for loop instead.
            for (int retryTask = 1; retryTask < RETRYCATCHMAX; retryTask++)
            {
                try
                {
                    // Caption index 1 is shown while the download runs and the bar starts at 0;
                    // the finally switches back to caption index 0.
                    _deviceInfo.BtnTrans = MessageTable.GetResString("Common", "UsbTrans", 1);
                    _deviceInfo.ProgressTrans = 0;

                    String modelName = _deviceInfo.Model;
                    String serialNumber = _deviceInfo.SerialNo;
                    bool completeFlag = false;

                    // The compiled .IScpi supplies the model code that TaskStartDownload checks
                    // and hands to FSProtocol. If it cannot be loaded, the device is marked Error
                    // and the method returns before the port is opened, although the finally still
                    // closes the port and refreshes the row.
                    InfoSOSA_CompiledProjectInfo ciprInfo = InfoSOSA_CompiledProjectInfo.LoadCompileDataFromFile(Path.Combine(sourcePath, _deviceInfo.CompileProjName + ".IScpi"));
                    if (ciprInfo == null)
                    {
                        // DLステータスをエラーにする。
                        _deviceInfo.DlStatus = UsbDownloadInfo.DownloadStatus.Error;
                        // BeginInvoke queues the message box on the form's UI thread and returns
                        // at once, so the worker carries on into the finally without waiting for
                        // the user.
                        _formUsbMain.BeginInvoke((Action)(() =>
                        {
                            MessageBox.Show(MessageTable.GetMessage("ERR_52_0022"), MessageTable.GetResString(_formUsbMain.Name, _formUsbMain.Name + "Error"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        }));
                        return;
                    }

                    //プログレースレッド開始
                    m_ProgressWait.Start();
                    // The port stays open through all three tasks. It is closed after success,
                    // inside the transfer around the NACK recovery, and again in the finally.
                    _deviceInfo.FSProtocol.PortOpen();

                    // Each pass runs one task and advances the enum. A failed task decrements it
                    // before continue, so the loop's increment lands on the same task again.
                    for (; m_CurrentTask <= DownloadTask.USB_SERIAL_DOWNLOAD; m_CurrentTask++)
                    {
                        bool result = true;

                        // A status of Idle at the top of a pass ends the loop with completeFlag
                        // still false, so the error branch below runs and shows the current
                        // message.
                        if (_deviceInfo.DlStatus == UsbDownloadInfo.DownloadStatus.Idle)
                        {
                            Thread.CurrentThread.Interrupt();
                            break;
                        }

                        switch (m_CurrentTask)
                        {
                            case DownloadTask.INIT_CHECK:
                                // Confirms the device answers CMD_GPH, then builds the file paths
                                // and the sorted .dat list that the later tasks depend on.
                                result = TaskInitialCheck(_deviceInfo, ref _errorMessage, sourcePath);
                                break;
                            case DownloadTask.START_DOWNLOAD:
                                // Checks project and device model compatibility and sends CMD_USD.
                                // A reply code of 1 sets TransRuntime, which decides later whether
                                // the runtime is sent and written.
                                result = TaskStartDownload(_deviceInfo, ref _errorMessage, _formUsbMain, _deviceLocationId, ciprInfo);
                                break;
                            case DownloadTask.USB_SERIAL_DOWNLOAD:
                                //転送開始
                                _deviceInfo.ProgressTrans = PROGRESS_AUTH;
                                // Runs the whole resource, runtime, project and backup transfer
                                // and write; only a true result here marks the download complete.
                                result = TaskUSBSerialDownload(_deviceInfo, ref _errorMessage, _formUsbMain, _deviceLocationId, ciprInfo);
                                if (result)
                                {
                                    completeFlag = true;
                                }

                                // A cancel seen during the transfer ends the method without a
                                // result popup. The abort step has already shown its own message
                                // and set DlStatus to Complete, and the finally closes the port
                                // and refreshes the row.
                                if (cancelFlag)
                                {
                                    Thread.CurrentThread.Interrupt();
                                    return;
                                }

                                // endFlag means the write stage failed with a nonzero
                                // DownloadProcFlag. Setting the counter to the limit makes the
                                // check below reach 4 > 3 and stop instead of retrying.
                                if (endFlag)
                                {
                                    retryTaskCnt = RETRYTASKMAX;
                                }

                                break;
                        }

                        // タスクに失敗したらリトライする
                        if (!result)
                        {
                            // Counts consecutive failures of the current task. Three failures
                            // still retry, and a fourth makes the counter 4 and breaks out with
                            // completeFlag false. A success resets the counter to 0, so each task
                            // gets its own three retries.
                            retryTaskCnt++;
                            if (retryTaskCnt <= RETRYTASKMAX)
                            {
                                m_CurrentTask--;
                                continue;
                            }
                            break;
                        }

                        retryTaskCnt = 0;
                    }

                    //インジケーターを非表示にする
                    m_ProgressWait.Stop();
                    // Setting ProgressWait to 0 after the stopwatch stops clears the spinner
                    // frame; AnimateWaitIndicator only ever sets frames 1 to 7.
                    _deviceInfo.ProgressWait = 0;

                    if (completeFlag)
                    {
                        //DLステータスを転送待ちにする
                        _deviceInfo.DlStatus = UsbDownloadInfo.DownloadStatus.Idle;
                        //転送ボタンを転送にする
                        _deviceInfo.BtnTrans = MessageTable.GetResString("Common", "UsbTrans", 0);
                        // The queued refresh runs later on the UI thread and reads _deviceInfo as
                        // it is at that time, normally after the status below has already become
                        // Complete.
                        _formUsbMain.BeginInvoke((Action)(() =>
                        {
                            //リストビューのボタンをかならず通常に戻す
                            _formUsbMain.updateListView(_deviceInfo);
                        }));

                        //転送完了
                        //DLステータスを完了にする
                        _deviceInfo.DlStatus = UsbDownloadInfo.DownloadStatus.Complete;
                        //表示を完了にする
                        _deviceInfo.ProgressTrans = PROGRESS_COMPLETE;
                        // Closes the port before the success popup; the finally closes it again as
                        // part of every exit.
                        _deviceInfo.FSProtocol.PortClose(true);
                        _formUsbMain.BeginInvoke((Action)(() =>
                        {
                            // The completion text is formatted with the model name and serial
                            // number captured before the tasks ran.
                            MessageBox.Show(string.Format(MessageTable.GetMessage("STR_63_0000"), modelName, serialNumber), MessageTable.GetResString(_formUsbMain.Name, _formUsbMain.Name), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        }));
                    }
                    else
                    {
                        //エラーポップアップを出す
                        _deviceInfo.DlStatus = UsbDownloadInfo.DownloadStatus.Error;
                        // Error path: shows the message the last failing task wrote, re-enables
                        // the device's row and refreshes it on the UI thread, then marks this
                        // thread as interrupted.
                        _formUsbMain.BeginInvoke((Action)(() =>
                        {
                            MessageBox.Show(_errorMessage, MessageTable.GetResString(_formUsbMain.Name, _formUsbMain.Name + "Error"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            _formUsbMain.enableListviewRow(_deviceInfo);
                            _formUsbMain.updateListView(_deviceInfo);
                        }));
                        Thread.CurrentThread.Interrupt();
                    }

                    return;
                }
                catch (Exception ex)
                {
                    // Exceptions that the task methods do not catch themselves, for example from
                    // opening the port, land here. They are written to the console and reported
                    // with the current _errorMessage.
                    Console.WriteLine(" ex.message:" + ex.Message);
                    // retryTask is 1 here, so this branch runs: the device is marked Error, the
                    // popup is queued and the method returns after the finally.
                    if (retryTask <= RETRYCATCHMAX)
                    {
                        _deviceInfo.DlStatus = UsbDownloadInfo.DownloadStatus.Error;
                        _formUsbMain.BeginInvoke((Action)(() =>
                        {
                            MessageBox.Show(_errorMessage, MessageTable.GetResString(_formUsbMain.Name, _formUsbMain.Name + "Error"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            _formUsbMain.enableListviewRow(_deviceInfo);
                            _formUsbMain.updateListView(_deviceInfo);
                        }));

                        return;
                    }
                }
                finally
                {
                    // The flags are fields shared by all steps, so clearing them here keeps a
                    // cancel or end from this run out of the next run on this instance.
                    cancelFlag = false;
                    endFlag = false;

                    //デバイスとの切断
                    _deviceInfo.FSProtocol.PortClose(true);

                    //リストビューのボタンをかならず通常に戻す
                    if (_deviceInfo != null)
                    {
                        // Caption index 0 restores the button's normal label on every exit,
                        // replacing the caption set at the start of the run.
                        _deviceInfo.BtnTrans = MessageTable.GetResString("Common", "UsbTrans", 0);
                    }

                    if (_formUsbMain != null)
                    {
                        // A final refresh on the UI thread makes the list view show the restored
                        // caption and the final status.
                        _formUsbMain.BeginInvoke((Action)(() =>
                        {
                            _formUsbMain.updateListView(_deviceInfo);
                        }));
                    }
                }

            }

        }
        /// <summary>
        /// Copies the device's CancelDownload request into the flag passed by ref. Every caller
        /// passes the cancelFlag field, so the shared field is what later steps read. The device
        /// entry is looked up again by location id on each call, so a cancel requested after the
        /// download started is seen at the next check. If the entry is gone, the thread is
        /// interrupted and the flag keeps its value.
        /// </summary>
        private void CheckPressedCancel(string _deviceLocationId, FrmUsbMain _formUsbMain, ref bool cancelFlag)
        {
            UsbDownloadInfo _deviceInfo = _formUsbMain.GetUsbDownloadInfo(_deviceLocationId);
            if (_deviceInfo == null)
            {
                Thread.CurrentThread.Interrupt();
                return;
            }
            cancelFlag = _deviceInfo.CancelDownload;
        }

        /// <summary>
        /// タスクの１．ダウンロード前判定処理
        /// </summary>
        /// <param name="ErrMessage">エラーメッセージ</param>
        /// <returns>下記</returns>
        /// <remarks>処理結果</remarks>
        private bool TaskInitialCheck(UsbDownloadInfo _deviceInfo, ref String ErrMessage, string sourcePath)
        {
            // Returns false with ErrMessage set when the device does not answer CMD_GPH properly
            // or sourcePath is missing. Otherwise it fills the path fields, the runtime version
            // and the .dat list. Exceptions, for example from a missing data folder or an unknown
            // firmware model, make it return false without changing ErrMessage.
            bool result = true;

            try
            {
                // 1024-byte buffer that receives the CMD_GPH reply for ParseResponseResult.
                byte[] byteArray = new byte[1024];

                //戻り値の初期化
                bool returnValue = false;

                int cmdResult = 0;

                //USB-DL条件判定対象データのチェック
                if (_deviceInfo == null)
                {
                    ErrMessage = MessageTable.GetMessage("ERR_52_0020");
                    return false;
                }

                InfoSOSA_CompiledProjectInfo ciprInfo = InfoSOSA_CompiledProjectInfo.LoadCompileDataFromFile(Path.Combine(sourcePath, _deviceInfo.CompileProjName + ".IScpi"));

                // CMD_GPH is exchanged before the source folder is checked, so a device that does
                // not answer within T_O_INACC fails the task with ERR_52_0012 even when the files
                // are present.
                int cmdret = _deviceInfo.FSProtocol.SENDandRECV(FileSysProtocol.CommandType.CMD_GPH, ref byteArray, T_O_INACC);
                if (cmdret != (int)CommUtil.ErrorCode.ERR_NONE)
                {
                    ErrMessage = MessageTable.GetMessage("ERR_52_0012");
                    return false;
                }

                //機体からの応答を解析する
                returnValue = _deviceInfo.FSProtocol.ParseResponseResult(byteArray, ref cmdResult);

                //機体から受け取ったデータと返却値がエラーかチェック
                if (returnValue)
                {
                    // A parsed result of 1 fails with ERR_52_0013, the same message as a reply
                    // that could not be parsed; any other parsed value lets the check continue.
                    if (cmdResult == 1)
                    {
                        ErrMessage = MessageTable.GetMessage("ERR_52_0013");
                        return false;
                    }
                }
                else
                {
                    ErrMessage = MessageTable.GetMessage("ERR_52_0013");
                    return false;
                }

                //sourcePathが存在しているかチェック
                if (Directory.Exists(sourcePath) == false)
                {
                    ErrMessage = MessageTable.GetMessage("ERR_52_0015");
                    return false;
                }

                //DLファイルパス作成
                projectFileName = Path.Combine(sourcePath, _deviceInfo.CompileProjName + ".IScpi");
                // The project path is the compiled .IScpi in sourcePath, and the backup path is
                // sourcePath\project\<ProjectName>. Both are only recorded here; the backup file
                // is opened later only when ProjBackup is set.
                ProjectFileInfo = new FileInfo(projectFileName);

                projectBackupFileName = Path.Combine(sourcePath, "project", _deviceInfo.ProjectName);
                ProjectBackupFileInfo = new FileInfo(projectBackupFileName);

                //〇ファイル取得
                runtimeFileName = Path.Combine(sourcePath, "is7_runtime.bin");
                // The runtime file name is fixed inside sourcePath and is read only when
                // TransRuntime is set.
                RuntimeFileInfo = new FileInfo(runtimeFileName);

                //ファームウェアインスタンス生成
                String pFirmBasePath = Path.Combine(Directory.GetCurrentDirectory(), "Firmware");
                // Firmware metadata is looked up under the Firmware folder of the working
                // directory. If FindModel or FindItem returns null, the next member access throws
                // and the catch returns false.
                FirmwareSelector firmwareSelector = new FirmwareSelector(pFirmBasePath);
                isfw_model pFirmModel = firmwareSelector.FindModel(_deviceInfo.Model);
                isfw_item pFirmItem = pFirmModel.FindItem("Runtime");

                //ファームウェアの取得
                runtimeVersion = pFirmItem.Version;

                //data内のdatファイルのファイルサイズを計算で送信待ち行列へ
                srcDIR = Path.Combine(sourcePath, "data");
                // GetFiles throws when the data folder is missing, which ends the task with false.
                // An empty folder gives an empty list, TrnsSize 0 and later no resource files to
                // send.
                TrnsFiles = Directory.GetFiles(srcDIR, "*.dat");
                TrnsSize = 0;
                // sortkeys holds each file's length at the same index as its path, and
                // Array.Sort(keys, items) reorders both arrays together so files go smallest
                // first. For example, lengths 300, 100 and 200 give the order 100, 200, 300. The
                // sort is not stable, so files of equal length may come out in either order.
                long[] sortkeys = new long[TrnsFiles.Length];
                int sortcount = 0;
                foreach (string TrnsFile in TrnsFiles)
                {
                    TrnsFileInfo = new FileInfo(TrnsFile);
                    TrnsSize += TrnsFileInfo.Length;
                    sortkeys[sortcount] = TrnsFileInfo.Length;
                    sortcount++;
                }
                Array.Sort(sortkeys, TrnsFiles);

            }
            catch (Exception ex)
            {
                // The message goes to the console only; ErrMessage keeps its previous or default
                // text.
                Console.WriteLine(ex.Message);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// タスクの１．ダウンロード開始条件設定(DLバッファクリア)
        /// </summary>
        /// <param name="ErrMessage">エラーメッセージ</param>
        /// <returns>下記</returns>
        /// <remarks>処理結果</remarks>
        private bool TaskStartDownload(UsbDownloadInfo _deviceInfo, ref String ErrMessage, FrmUsbMain _formUsbMain, String _deviceLocationId, InfoSOSA_CompiledProjectInfo ciprInfo, bool bIsStartAuth = true)
        {
            // Returns false with ErrMessage set when the models are incompatible or CMD_USD fails
            // or answers anything but code 1. Any exception, such as a model code that is not
            // hexadecimal, is logged and also gives false.
            bool result = true;
            try
            {
                byte[] byteArray = new byte[1024];

                //戻り値の初期化
                bool returnValue = false;

                int respCode = 0;
                String respRuntimeVersion = "";

                //USB-DL条件判定対象データのチェック
                if (_deviceInfo == null)
                {
                    ErrMessage = MessageTable.GetMessage("ERR_52_0020");
                    return false;
                }

                // FSProtocol keeps the project's model code; HardwareProc later checks the
                // device's reported code against it.
                _deviceInfo.FSProtocol.ModelCode = ciprInfo.cpi.Model.modelcode;

                // Status becomes WaitComposite and the spinner is nudged before the blocking
                // exchange.
                _deviceInfo.DlStatus = UsbDownloadInfo.DownloadStatus.WaitComposite;
                AnimateWaitIndicator(_formUsbMain, _deviceInfo);

                // CMD_USD is exchanged before the compatibility check and its result is tested
                // only after it. An incompatible project therefore reports ERR_52_0014, naming
                // both models, even when the command also failed.
                int cmdret = _deviceInfo.FSProtocol.SENDandRECV(FileSysProtocol.CommandType.CMD_USD, ref byteArray, T_O_INACC);
                // Both model codes are trimmed hexadecimal strings parsed into 64-bit values for
                // McodeUtil.IsDlAvailable; a string that is not hexadecimal throws and the catch
                // returns false.
                if (McodeUtil.IsDlAvailable(UInt64.Parse(ciprInfo.cpi.Model.modelcode.Trim(), System.Globalization.NumberStyles.HexNumber),
                                        UInt64.Parse(_deviceInfo.ModelCode.Trim(), System.Globalization.NumberStyles.HexNumber)) == false)
                {

                    ErrMessage = String.Format(MessageTable.GetMessage("ERR_52_0014"), ciprInfo.cpi.Model.name, _deviceInfo.Model);
                    return false;
                }
                if (cmdret != (int)CommUtil.ErrorCode.ERR_NONE)
                {
                    ErrMessage = MessageTable.GetMessage("ERR_52_0013");
                    return false;
                }
                returnValue = _deviceInfo.FSProtocol.ParseResponseUSD(byteArray, ref respCode, ref respRuntimeVersion);
                if (returnValue)
                {
                    // Only reply code 1 lets the download go on. It sets TransRuntime, which makes
                    // DownloadProc send and write the runtime image, and waits RESETWAITTIME
                    // milliseconds before returning.
                    if (respCode == 1)
                    {
                        _deviceInfo.TransRuntime = true;
                        Thread.Sleep(RESETWAITTIME);
                    }
                    else
                    {
                        ErrMessage = MessageTable.GetMessage("ERR_52_0013");
                        return false;
                    }
                }
                else
                {
                    ErrMessage = MessageTable.GetMessage("ERR_52_0013");
                    return false;
                }

                //転送開始
                _deviceInfo.ProgressTrans = PROGRESS_AUTH;
            }
            catch (Exception ex)
            {
                Console.WriteLine("TASK_START_DOWNLOAD:" + ex.Message);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// タスクの１．USBシリアルDL処理作成済みのプロジェクトデータ転送
        /// </summary>
        /// <param name="ErrMessage">エラーメッセージ</param>
        /// <returns>下記</returns>
        /// <remarks>処理結果</remarks>
        private bool TaskUSBSerialDownload(UsbDownloadInfo _deviceInfo, ref String ErrMessage, FrmUsbMain _formUsbMain, String _deviceLocationId, InfoSOSA_CompiledProjectInfo ciprInfo)
        {
            // Runs DownloadProc, recovers once from a NACK by erasing and running it again, and
            // turns the final code into true only for ERR_CODE_NONE. Write-stage failures that
            // carry a nonzero DownloadProcFlag also set endFlag and a stage-specific message so
            // that DownloadUsbProc does not retry.
            bool result = true;

            try
            {
                try
                {
                    // The sequence number and packet counters are locals passed by ref through
                    // every step, so each command continues from the value the previous one left.
                    int SendSeqNum = 1;
                    int ret = 0;
                    int SendRscNum = 0;
                    int RecvRscNum = 0;
                    int DownloadProcFlag = 0;
                    DownloadProcMode DownloadMode = DownloadProcMode.DOWNLOAD_MODE_NONE;

                    //USB-DL条件判定対象データのチェック
                    if (_deviceInfo == null)
                    {
                        ErrMessage = MessageTable.GetMessage("ERR_52_0020");
                        return false;
                    }

                    try
                    {
                        AnimateWaitIndicator(_formUsbMain, _deviceInfo);

                        // First attempt at the full transfer and write chain.
                        ret = DownloadProc(_deviceInfo, ref ErrMessage, _formUsbMain, _deviceLocationId, ciprInfo, ref SendSeqNum, ref SendRscNum, ref RecvRscNum,
                                                              ref DownloadProcFlag, ref DownloadMode);

                        // A NACK triggers a single recovery: close the port, wait T_O_MC_CONF
                        // milliseconds, reopen it, run FromClearProc from sequence 1 and, if that
                        // succeeds, run DownloadProc again from sequence 1.
                        if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NACK)
                        {
                            _deviceInfo.FSProtocol.PortClose(true);

                            //MC Configに考慮して時間を開ける
                            Thread.Sleep(T_O_MC_CONF);

                            _deviceInfo.FSProtocol.PortOpen();
                            AnimateWaitIndicator(_formUsbMain, _deviceInfo);
                            SendSeqNum = 1;
                            // The mode stays WRITE only if FromClearProc fails, because
                            // DownloadProc sets TRANS as its first action.
                            DownloadMode = DownloadProcMode.DOWNLOAD_MODE_WRITE;

                            ret = FromClearProc(_deviceInfo, ref ErrMessage, _formUsbMain, _deviceLocationId, ciprInfo, ref SendSeqNum);
                            if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                            {
                                SendSeqNum = 1;
                                AnimateWaitIndicator(_formUsbMain, _deviceInfo);
                                ret = DownloadProc(_deviceInfo, ref ErrMessage, _formUsbMain, _deviceLocationId, ciprInfo, ref SendSeqNum, ref SendRscNum, ref RecvRscNum,
                                                                      ref DownloadProcFlag, ref DownloadMode);
                            }
                        }

                        // DownloadProcFlag is nonzero only after a write wait loop ended with a
                        // negative count, because it is copied from the same bytes. In that case
                        // the message follows the stage recorded in DownloadMode and endFlag
                        // blocks further retries. ERR_CODE_SAME_DATA is excluded from this
                        // handling.
                        if (ret != (int)FileSysProtocol.ErrorCode.ERR_CODE_SAME_DATA && DownloadProcFlag != 0)
                        {
                            endFlag = true;
                            switch (DownloadMode)
                            {
                                case DownloadProcMode.DOWNLOAD_MODE_INIT:
                                    ErrMessage = MessageTable.GetMessage("ERR_52_0011");
                                    break;
                                case DownloadProcMode.DOWNLOAD_MODE_TRANS:
                                    ErrMessage = MessageTable.GetMessage("ERR_52_0009");
                                    break;
                                case DownloadProcMode.DOWNLOAD_MODE_WRITE:
                                    ErrMessage = MessageTable.GetMessage("ERR_52_0010");
                                    break;
                                default:
                                    ErrMessage = MessageTable.GetMessage("ERR_52_0008");
                                    break;
                            }
                        }

                        // ERR_CODE_NONE stores STR_52_0042 and keeps result true. Every other
                        // code, SAME_DATA included, fails the task with whatever message the
                        // failing step or the switch above left.
                        switch (ret)
                        {
                            case (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE:
                                ErrMessage = MessageTable.GetMessage("STR_52_0042");
                                break;
                            default:
                                result = false;
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("USB_SERIAL_DOWNLOAD:" + ex.Message);
                        result = false;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("USB_SERIAL_DOWNLOAD:" + ex.Message);
                    result = false;
                }
            }
            finally
            {
            }

            return result;
        }

        /// <summary>
        /// Advances the spinner frame at most once per 100 ms of the shared stopwatch, so the many
        /// calls inside loops cost only a time check. Frames cycle through 1 to 7: from 7 the
        /// increment gives 8, which wraps to 1. Until DownloadUsbProc starts the stopwatch, and
        /// after it stops it, the elapsed time never grows past 100, so nothing changes.
        /// </summary>
        private void AnimateWaitIndicator(FrmUsbMain _formUsbMain, UsbDownloadInfo _deviceInfo)
        {
            //100msクリアの処理
            if (100 < m_ProgressWait.ElapsedMilliseconds)
            {
                m_ProgressWait.Reset();
                m_ProgressWait.Start();

                //インジケーターの状態を1つ進めて8になったら1に戻す
                _deviceInfo.ProgressWait++;
                if (8 <= _deviceInfo.ProgressWait)
                {
                    _deviceInfo.ProgressWait = 1;
                }

                //描画を即更新
                _formUsbMain.BeginInvoke((Action)(() =>
                {
                    _formUsbMain.updateListView(_deviceInfo);
                }));
            }
        }

        /// <summary>
        /// Runs the hardware query and then the erase start, exec, wait and stop commands in order,
        /// each only if the previous one returned ERR_CODE_NONE, and returns the first failing
        /// code. The finally sets DlStatus back to WaitComposite on every exit, replacing Erase and
        /// also the Complete that an erase abort sets.
        /// </summary>
        private int FromClearProc(UsbDownloadInfo _deviceInfo, ref String ErrMessage, FrmUsbMain _formUsbMain, String _deviceLocationId, InfoSOSA_CompiledProjectInfo ciprInfo, ref int SendSeqNum)
        {
            try
            {
                // HardwareProc repeats the protocol, model and capacity checks, so a project that
                // no longer fits is refused before anything is erased.
                int ret = HardwareProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                _deviceInfo.DlStatus = UsbDownloadInfo.DownloadStatus.Erase;

                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    ret = EraseStartProc(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                }
                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    ret = EraseExecProc(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                }
                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    ret = EraseTrnsProc(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                }
                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    ret = EraseStopProc(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                }
                return ret;
            }
            finally
            {
                _deviceInfo.DlStatus = UsbDownloadInfo.DownloadStatus.WaitComposite;
            }
        }

        /// <summary>
        /// Adds the on-disk size of each .dat file to TotalSizeOnDisk, as FileIO.GetFileSizeOnDisk
        /// computes it for the device's cluster size, and returns false when the sum exceeds
        /// FromSize. The caller passes in 0 and uses the returned total in its error text. With
        /// FromSize 0 any nonzero total fails.
        /// </summary>
        private bool CheckTotalSizeOnDevice(UsbDownloadInfo _deviceInfo, uint clusterSize, ref long TotalSizeOnDisk)
        {
            bool ret = true;

            // DATファイル
            foreach (string TrnsFile in TrnsFiles)
            {
                TotalSizeOnDisk += FileIO.GetFileSizeOnDisk(srcDIR, TrnsFile, clusterSize, false);
            }

            if (TotalSizeOnDisk > FromSize)
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Sends the hardware query with no payload and, on success, decodes the 80-byte reply and
        /// runs three checks. The protocol string must match PROTOCOL_VER, McodeUtil.IsDlAvailable
        /// must accept the device's model code for the project's code, and the .dat files must fit
        /// in FromSize. Each failed check overwrites ErrMessage and sets ERR_CODE_REVERSAL, so when
        /// several fail the message describes the last one.
        /// </summary>
        private int HardwareProc(UsbDownloadInfo _deviceInfo, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int command_div = 1;
            int msgType = 33;// ＦＳへの要求種別固定値
            int cmdtype = 50;
            int cmddetail = 80;
            int DataSize = 80;
            byte[] DataField = new byte[DataSize];
            int DataLen = 0;
            // SendSize counts the 16-byte frame plus the payload length, here 16 + 0.
            int SendSize = DataLen + 16;

            AnimateWaitIndicator(_formUsbMain, _deviceInfo);

            int ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, null, DataLen, 0, SendSize,
                                        ref DataField, 0, DataSize, T_O_MC_CONF);
            // Reply fields are little-endian, with the lowest byte at the lowest index. The
            // protocol version is four bytes at offset 12, decoded with code page 932. The model
            // code is eight bytes at 16..23, so bytes 01 02 followed by six zeros give 0x0201.
            if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
            {
                ////調停結果の取得
                String protocolVersion = Encoding.GetEncoding(932).GetString(DataField, 12, 4);

                ////デバイス機体モデルコードデータを格納
                UInt64 SelModelCode = (UInt64)DataField[23] << 56
                                            | (UInt64)DataField[22] << 48
                                            | (UInt64)DataField[21] << 40
                                            | (UInt64)DataField[20] << 32
                                            | (UInt64)DataField[19] << 24
                                            | (UInt64)DataField[18] << 16
                                            | (UInt64)DataField[17] << 8
                                            | DataField[16];

                ////デバイス機体機能フラグデータを取得
                int RomAddr = DataField[27] << 24
                                            | DataField[26] << 16
                                            | DataField[25] << 8
                                            | DataField[24];

                int RamAddr = DataField[31] << 24
                                            | DataField[30] << 16
                                            | DataField[29] << 8
                                            | DataField[28];

                int DataFlashAddr = DataField[35] << 24
                                            | DataField[34] << 16
                                            | DataField[33] << 8
                                            | DataField[32];

                ////デバイス機体クラスタサイズデータを取得
                UInt32 ClusterSize = (UInt32)DataField[75] << 24
                                            | (UInt32)DataField[74] << 16
                                            | (UInt32)DataField[73] << 8
                                            | DataField[72];

                // The cluster size comes from bytes 72..75. TotalSizeOnDisk starts at 0 because
                // CheckTotalSizeOnDevice adds to it.
                long TotalSizeOnDisk = 0;
                // Substring(0, 4) after Trim throws ArgumentOutOfRangeException when the reply
                // trims to fewer than four characters. That exception leaves through DownloadProc
                // and is caught in TaskUSBSerialDownload.
                if (protocolVersion.Trim().Substring(0, 4).Equals(PROTOCOL_VER) == false)
                {
                    ErrMessage = MessageTable.GetMessage("ERR_52_0005") + "[" + protocolVersion + "][0100]";
                    ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_REVERSAL;
                }
                if (McodeUtil.IsDlAvailable(UInt64.Parse(_deviceInfo.FSProtocol.ModelCode.Trim(), System.Globalization.NumberStyles.HexNumber)
                                                , SelModelCode) == false)
                {
                    // The message shows the device's code as 16 hex digits followed by the
                    // project's code string.
                    ErrMessage = MessageTable.GetMessage("ERR_52_0003") + "[" + SelModelCode.ToString("X16") + "][" + _deviceInfo.FSProtocol.ModelCode.Trim() + "]";
                    ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_REVERSAL;
                }
                if (CheckTotalSizeOnDevice(_deviceInfo, ClusterSize, ref TotalSizeOnDisk) == false)
                {
                    // The size message is ERR_52_0025 followed by ERR_52_0026, formatted with the
                    // cluster-rounded total and the capacity from FromSize.
                    ErrMessage = MessageTable.GetMessage("ERR_52_0025") + "\r" + String.Format(MessageTable.GetMessage("ERR_52_0026"), TotalSizeOnDisk.ToString(), FromSize.ToString());
                    ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_REVERSAL;
                }
            }

            // When the exchange itself fails, its code is returned unchanged and none of the
            // checks run.
            return ret;
        }


        /// <summary>
        /// Sets DlStatus to AuthComplete, asks for the number of resources on the device and reads
        /// the count from reply bytes 12..15, so bytes C2 01 00 00 give 450. It then allocates
        /// toInfo with that many empty entries for ResourceNProc to fill. A negative count makes
        /// the allocation throw OverflowException, which TaskUSBSerialDownload catches.
        /// </summary>
        private int ResourceTProc(UsbDownloadInfo _deviceInfo, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int ret = 0;

            int command_div = 1;
            int msgType = 34;// ＦＳへの要求種別固定値
            int cmdtype = 50;
            int cmddetail = 80;
            int DataSize = 20;
            byte[] DataField = new byte[DataSize];
            int DataLen = 0;
            int SendSize = DataLen + 16;

            // 処理中のステータスを更新
            _deviceInfo.DlStatus = UsbDownloadInfo.DownloadStatus.AuthComplete;

            AnimateWaitIndicator(_formUsbMain, _deviceInfo);

            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, null, DataLen, 0, SendSize,
                                        ref DataField, 0, DataSize, T_O_NOACC);
            if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
            {
                ////機体のリソース数の取得
                toCount = DataField[15] << 24
                                            | DataField[14] << 16
                                            | DataField[13] << 8
                                            | DataField[12];
                toInfo = new ResourceInfo[toCount];
                for (int toi = 0; toi < toCount; toi++)
                {
                    toInfo[toi] = new ResourceInfo();
                }
            }

            return ret;
        }

        /// <summary>
        /// Reads the device's resource list in pages of up to 200 entries. Each request payload
        /// holds the start index and the count as two 4-byte values. The reply holds the returned
        /// count at bytes 12..15 and 12-byte entries from byte 16. For toCount 450 the requests are
        /// (0, 200), (200, 200) and (400, 50), and the last expects 20 + 50 × 12 = 620 bytes.
        /// </summary>
        private int ResourceNProc(UsbDownloadInfo _deviceInfo, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int ret = 0;

            // Receive buffer sized for a full page: 20 + 12 × 200 = 2420 bytes; the expected
            // length per page is passed separately as toRecvSize.
            byte[] wkRecv = new byte[20 + 12 * 200];
            byte[] wkSend = new byte[8];

            //サイズ分ループさせて解析
            for (int toi = 0; toi < toCount; toi = toi + 200)
            {
                // The last page is cut to what remains, so 450 entries give a final count of 450 −
                // 400 = 50.
                int toResCnt = 200;
                if (toResCnt > toCount - toi)
                {
                    toResCnt = toCount - toi;
                }

                wkSend.Initialize();
                DownloadUtil.SetBuffFromInt(ref wkSend, 0, toi, 4);
                DownloadUtil.SetBuffFromInt(ref wkSend, 4, toResCnt, 4);

                int toRecvSize = 20 + toResCnt * 12;

                AnimateWaitIndicator(_formUsbMain, _deviceInfo);

                // The header values are passed as literals here. The 8-byte payload goes out in a
                // 24-byte frame.
                ret = _deviceInfo.FSProtocol.SENDandRECV(1, 34, 50, 87, ref SendSeqNum, wkSend, wkSend.Length, 0, wkSend.Length + 16,
                                        ref wkRecv, 0, toRecvSize, T_O_NOACC);

                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    int recvrez = DownloadUtil.GetIntFromBuff(wkRecv, 12, 4);

                    // A returned count outside 0..200 is treated as bad data and ends the loop
                    // with RECV_DATA. A count below the page size leaves the rest of that page's
                    // entries at their defaults: code 0 and a null name.
                    if (0 <= recvrez && recvrez <= 200)
                    {
                        for (int reci = 0; reci < recvrez; reci++)
                        {
                            int toNum = toi + reci;
                            // Entry i of a page starts at byte 16 + 12·i with code, size and CRC
                            // in turn; the third entry (i = 2) starts at byte 40.
                            int bytenum = 16 + reci * 12;
                            toInfo[toNum].rCode = DownloadUtil.GetIntFromBuff(wkRecv, bytenum, 4);
                            toInfo[toNum].bCount = DownloadUtil.GetIntFromBuff(wkRecv, bytenum + 4, 4);
                            toInfo[toNum].CRC32 = DownloadUtil.GetIntFromBuff(wkRecv, bytenum + 8, 4);
                            toInfo[toNum].fName = toInfo[toNum].rCode.ToString("X8");
                        }
                    }
                    else
                    {
                        ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_RECV_DATA;
                    }
                }

                // Any failure stops paging; entries not yet read keep their defaults.
                if (ret != (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    break;
                }
            }

            return ret;

        }

        /// <summary>
        /// Builds frInfo from the sorted .dat list. The first 12 bytes of each file are read as
        /// three Int32 values (code, size, CRC), which BinaryReader reads in little-endian order. A
        /// file shorter than 12 bytes makes ReadInt32 throw EndOfStreamException, which reaches
        /// TaskUSBSerialDownload's catch.
        /// </summary>
        private void ResourceSProc(UsbDownloadInfo _deviceInfo, FrmUsbMain _formUsbMain, ref String ErrMessage)
        {
            //送信リストファイルカウント
            frCount = TrnsFiles.Length;
            frInfo = new ResourceInfo[frCount];

            //送信リストの初期化
            int fri = 0;
            for (; fri < frCount; fri++)
            {
                AnimateWaitIndicator(_formUsbMain, _deviceInfo);
                frInfo[fri] = new ResourceInfo();
            }

            //送信リストファイルの取得
            fri = 0;
            // fri advances with the foreach, so frInfo keeps the same order as the sorted file
            // list.
            foreach (string TrnsFile in TrnsFiles)
            {
                AnimateWaitIndicator(_formUsbMain, _deviceInfo);
                frInfo[fri].fName = TrnsFile;
                FileStream fs = new FileStream(TrnsFile, FileMode.Open);
                BinaryReader br = new BinaryReader(fs);

                // These header values feed ResourceMProc's comparison and TransStartProc's
                // announcement; the data later streamed for the file starts after them at offset
                // 12.
                frInfo[fri].rCode = br.ReadInt32();
                frInfo[fri].bCount = br.ReadInt32();
                frInfo[fri].CRC32 = br.ReadInt32();

                br.Close();
                fs.Close();
                fri++;
            }

        }

        /// <summary>
        /// Marks both lists by resource code, using nested linear scans of about toCount × frCount
        /// comparisons in each direction. The first entry with a matching code decides the mark.
        /// Example: the device holds A (size 10) and B, and the local files are A (size 12) and C.
        /// The device entries become A=1 and B=2 and the local ones A=1 and C=0, so A and C are
        /// sent and B is batched by TransStartNProc.
        /// </summary>
        private void ResourceMProc(UsbDownloadInfo _deviceInfo, FrmUsbMain _formUsbMain, ref String ErrMessage)
        {
            //機体リストループ
            for (int toi = 0; toi < toCount; toi++)
            {
                AnimateWaitIndicator(_formUsbMain, _deviceInfo);
                // Starts at 2, which stays when no local file carries this code.
                toInfo[toi].tMode = 2;

                //送信リストループ
                for (int fri = 0; fri < frCount; fri++)
                {
                    if (toInfo[toi].rCode == frInfo[fri].rCode)
                    {
                        if (toInfo[toi].bCount == frInfo[fri].bCount
                                        && toInfo[toi].CRC32 == frInfo[fri].CRC32)
                        {
                            toInfo[toi].tMode = 9;
                        }
                        else
                        {
                            toInfo[toi].tMode = 1;
                        }
                        // Only the first entry with a matching code counts; a duplicate code later
                        // in the other list is never compared.
                        break;
                    }
                }

            }

            // 送信リストループ
            for (int fri = 0; fri < frCount; fri++)
            {
                AnimateWaitIndicator(_formUsbMain, _deviceInfo);
                // Starts at 0, which stays when the device has no resource with this code.
                frInfo[fri].tMode = 0;

                //機体リストループ
                for (int toi = 0; toi < toCount; toi++)
                {
                    if (frInfo[fri].rCode == toInfo[toi].rCode)
                    {
                        if (frInfo[fri].bCount == toInfo[toi].bCount
                                        && frInfo[fri].CRC32 == toInfo[toi].CRC32)
                        {
                            frInfo[fri].tMode = 9;
                        }
                        else
                        {
                            frInfo[fri].tMode = 1;
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Sends the closing command of the resource listing (msgType 34, cmdtype 53) with no
        /// payload. A failure here stops DownloadProc before any file is sent.
        /// </summary>
        private int ResourceEndProc(UsbDownloadInfo _deviceInfo, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int ret = 0;

            int command_div = 1;
            int msgType = 34;// ＦＳへの要求種別固定値
            int cmdtype = 53;
            int cmddetail = 80;
            int DataSize = 16;
            byte[] DataField = new byte[DataSize];
            int DataLen = 0;
            int SendSize = DataLen + 16;

            AnimateWaitIndicator(_formUsbMain, _deviceInfo);

            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, null, DataLen, 0, SendSize,
                                        ref DataField, 0, DataSize, T_O_NOACC);

            return ret;
        }

        /// <summary>
        /// Announces one resource before its data. The payload is tMode, code, size and CRC, each 4
        /// bytes little-endian, sent in a 32-byte frame; tMode 1, for example, goes out as 01 00 00
        /// 00. DlStatus becomes Write. A cancel seen after the exchange sends TransAbortProc for
        /// this resource and returns ERR_CODE_CANCEL, and any other code is returned without an
        /// abort.
        /// </summary>
        private int TransStartProc(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum, ResourceInfo p_Info)
        {
            // 処理中のステータスを更新
            _deviceInfo.DlStatus = UsbDownloadInfo.DownloadStatus.Write;

            int ret = 0;

            int command_div = 1;
            int msgType = 35;// ＦＳへの要求種別固定値
            int cmdtype = 49;
            int cmddetail = 82;
            int DataSize_r = 24;
            int DataSize_s = 16;
            byte[] DataField_r = new byte[DataSize_r];
            byte[] DataField_s = new byte[DataSize_s];
            DataField_s[0] = (byte)(p_Info.tMode >> 0 & 0x000000FF);
            DataField_s[1] = (byte)(p_Info.tMode >> 8 & 0x000000FF);
            DataField_s[2] = (byte)(p_Info.tMode >> 16 & 0x000000FF);
            DataField_s[3] = (byte)(p_Info.tMode >> 24 & 0x000000FF);
            DataField_s[4] = (byte)(p_Info.rCode >> 0 & 0x000000FF);
            DataField_s[5] = (byte)(p_Info.rCode >> 8 & 0x000000FF);
            DataField_s[6] = (byte)(p_Info.rCode >> 16 & 0x000000FF);
            DataField_s[7] = (byte)(p_Info.rCode >> 24 & 0x000000FF);
            DataField_s[8] = (byte)(p_Info.bCount >> 0 & 0x000000FF);
            DataField_s[9] = (byte)(p_Info.bCount >> 8 & 0x000000FF);
            DataField_s[10] = (byte)(p_Info.bCount >> 16 & 0x000000FF);
            DataField_s[11] = (byte)(p_Info.bCount >> 24 & 0x000000FF);
            DataField_s[12] = (byte)(p_Info.CRC32 >> 0 & 0x000000FF);
            DataField_s[13] = (byte)(p_Info.CRC32 >> 8 & 0x000000FF);
            DataField_s[14] = (byte)(p_Info.CRC32 >> 16 & 0x000000FF);
            DataField_s[15] = (byte)(p_Info.CRC32 >> 24 & 0x000000FF);
            int SendSize = DataSize_s + 16;

            AnimateWaitIndicator(_formUsbMain, _deviceInfo);
            //送信
            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, DataField_s, DataSize_s, 0, SendSize,
                                        ref DataField_r, 0, DataSize_r, T_O_NOACC);

            // The cancel check replaces the exchange's result, so a pending cancel wins even when
            // the command itself failed.
            CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
            if (cancelFlag)
            {
                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
            }

            switch (ret)
            {
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE:
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL:
                    // The abort's own result is not used; ERR_CODE_CANCEL is returned either way.
                    if (TransAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum, p_Info) == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                    {
                    }
                    break;
                default:
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Sends the device entries marked 2 in batches of at most 200, scanning toInfo from the
        /// last index down. Each batch payload holds the value 2, the entry count and then code,
        /// size and CRC per entry, and its wait grows with the batch as T_O_NOACC × count. For
        /// example, 450 marked entries go as batches of 200, 200 and 50, with the first wait being
        /// 800000. With an empty device list, or with no entry marked 2, nothing is sent and ret
        /// stays 0.
        /// </summary>
        private int TransStartNProc(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum, ResourceInfo[] p_Info)
        {
            int SendSize = 0;
            int ret = 0;
            int wcnt = 0;

            int command_div = 1;
            int msgType = 35;// ＦＳへの要求種別固定値
            int cmdtype = 49;
            int cmddetail = 82;
            int DataSize_r = 24;
            int HeaderSize = 16;
            byte[] DataField_r = new byte[DataSize_r];
            // Room for the leading value and count (4 + 4), 12 bytes for each of 200 entries, and
            // 16 more bytes.
            byte[] DataField_s = new byte[4 + 4 + 12 * 200 + 16];

            if (toCount == 0)
            {
                return ret;
            }

            //削除対象のリソースをまとめて送信
            int ptr = toCount - 1;
            for (; ; )
            {
                // Fill phase: entries are taken while the batch has room and entries remain, and
                // ptr moves down on every pass whether or not the entry is taken.
                if (wcnt < 200 && 0 <= ptr)
                {
                    if (p_Info[ptr].tMode == 2)
                    {
                        int datanum = 4 + 4 + 12 * wcnt;
                        DownloadUtil.SetBuffFromInt(ref DataField_s, datanum, p_Info[ptr].rCode, 4);
                        DownloadUtil.SetBuffFromInt(ref DataField_s, datanum + 4, p_Info[ptr].bCount, 4);
                        DownloadUtil.SetBuffFromInt(ref DataField_s, datanum + 8, p_Info[ptr].CRC32, 4);
                        wcnt++;
                        ptr--;
                    }
                    else
                    {
                        ptr--;
                    }
                }
                else
                {
                    // Send phase: reached when the batch is full or the scan has passed index 0.
                    // An empty batch at that point ends the loop.
                    if (wcnt == 0)
                    {
                        break;
                    }

                    DownloadUtil.SetBuffFromInt(ref DataField_s, 0, 2, 4);
                    DownloadUtil.SetBuffFromInt(ref DataField_s, 4, wcnt, 4);
                    // This call passes the frame length including the 16-byte header as the send
                    // length and 0 as the frame size, unlike the other calls. Three entries, for
                    // example, give 16 + 8 + 36 = 60.
                    SendSize = HeaderSize + 4 + 4 + 12 * wcnt;
                    int WaitTime = T_O_NOACC * wcnt;

                    AnimateWaitIndicator(_formUsbMain, _deviceInfo);
                    ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, DataField_s, SendSize, 0, 0,
                                        ref DataField_r, 0, DataSize_r, (uint)WaitTime);

                    CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
                    if (cancelFlag)
                    {
                        ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
                        // On cancel the abort names the entry at ptr, clamped to 0 once the scan
                        // has gone past the start.
                        TransAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum, p_Info[Math.Max(ptr, 0)]);
                    }

                    // Clears the count to start the next batch; the loop ends once the scan is
                    // exhausted, and otherwise filling resumes at ptr.
                    wcnt = 0;

                    if (ptr < 0)
                    {
                        break;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Streams one .dat file's data, everything after its 12-byte header, in packets of up to
        /// 65463 bytes. Each packet starts with 9 bytes: the resource code, a packet number counted
        /// from 1, and a flag byte of 165 on the last packet and 0 otherwise. SendRscNum counts
        /// packets sent and RecvRscNum counts responses checked, and responses may lag behind
        /// sends, so the remainder is drained at the end. Cancel sends TransAbortProc, and NACK
        /// sets ErrMessage from the device's reason before the abort.
        /// </summary>
        private int TransTrnsVPackProc(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum, ResourceInfo p_Info, ref int SendRscNum, ref int RecvRscNum)
        {
            int ret = 0;

            sendcount++;

            int command_div = 2;
            int msgType = 35;// ＦＳへの要求種別固定値
            int cmdtype = 51;
            int cmddetail = 84;
            int DataSize_r = 28;
            byte[] DataField_r = new byte[DataSize_r];
            //ファイル内容を一次配列に格納
            FileStream fs = new FileStream(p_Info.fName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            // The whole file is loaded into memory before packing.
            byte[] FileDataN = new byte[fs.Length];
            fs.Read(FileDataN, 0, FileDataN.Length);
            fs.Close();

            //自身の送信シーケンス番号を取得
            int outSeqNum = SendSeqNum;

            //初期化
            SendRscNum = 0;
            RecvRscNum = 0;

            // Offset 12 skips the code, size and CRC header that ResourceSProc read.
            int FileOffset = 12;
            int FileSize = FileDataN.Length - 12;
            // 65463 data bytes plus the 9-byte prefix make 65472 bytes per packet, the same total
            // as the 65467 + 5 used for the runtime, project and backup.
            int PackSize = 65463;
            // Packet count is FileSize / PackSize + 1. A payload of 100000 bytes gives 2 packets
            // of 65463 and 34537 bytes. A payload of exactly 65463 also gives 2, the second
            // holding only the prefix with the last flag, and an empty payload gives one
            // prefix-only packet.
            int CntNum = FileSize / PackSize + 1;
            byte[] wkbyteArray = new byte[PackSize + 9];

            //送信サイズ単位でFileDataNリソースから配列化して送信
            for (int wkCnt = 0; wkCnt < CntNum; wkCnt++)
            {
                // Packet numbers start at 1 because SendRscNum was set to 0 above.
                SendRscNum++;
                int PakgSize = FileSize >= PackSize ? PackSize : FileSize;
                // The array is resized to this packet's exact length and passed to SENDandRECV
                // without a separate length.
                Array.Resize(ref wkbyteArray, PakgSize + 9);
                DownloadUtil.SetBuffFromInt(ref wkbyteArray, 0, p_Info.rCode, 4);
                DownloadUtil.SetBuffFromInt(ref wkbyteArray, 4, SendRscNum, 4);
                if (wkCnt == CntNum - 1)
                {
                    //最終送信データとして
                    wkbyteArray[8] = 165;
                }
                else
                {
                    wkbyteArray[8] = 0;
                }
                Array.ConstrainedCopy(FileDataN, FileOffset, wkbyteArray, 9, PakgSize);
                FileOffset += PakgSize;
                FileSize -= PakgSize;
                PakgSize += 9;

                bool sent = false;
                // The same packet is sent again only after a sequence-number error that the drain
                // resolved. Every other outcome leaves sent true, and the code check below decides
                // whether to continue.
                while (!sent)
                {
                    AnimateWaitIndicator(_formUsbMain, _deviceInfo);
                    //送信
                    ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, wkbyteArray, ref DataField_r, 0, ref outSeqNum);

                    CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
                    if (cancelFlag)
                    {
                        ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
                    }

                    sent = true;
                    switch (ret)
                    {
                        case (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE:
                            // On success the response's bytes 16..19 must equal the incremented
                            // RecvRscNum: the n-th response must carry n, or RECV_DATA ends this
                            // file.
                            int RecvNum = DataField_r[19] << 24
                                                | DataField_r[18] << 16
                                                | DataField_r[17] << 8
                                                | DataField_r[16];
                            RecvRscNum++;

                            if (RecvNum != RecvRscNum)
                            {
                                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_RECV_DATA;
                            }
                            break;
                        case (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL:
                            break;
                        // The packet was not accepted, so the count steps back to the packets
                        // actually in flight, outstanding responses are drained, and then the
                        // count steps forward and the same packet goes again. For example, with 5
                        // sent and 3 received the count becomes 4, one response numbered 4 is
                        // awaited, and packet 5 is resent.
                        case (int)FileSysProtocol.ErrorCode.ERR_CODE_SEQ_NUM:

                            ////送信したはずの番号にずらす
                            SendRscNum--;

                            ret = TransTrnsVPackProcSub_RecvRes(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, command_div, msgType, cmdtype, cmddetail,
                                                    ref SendSeqNum, ref outSeqNum, ref SendRscNum, ref RecvRscNum, ref DataField_r);

                            ////受信が追いついたら再送信
                            if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                            {
                                SendRscNum++;
                                sent = false;
                            }
                            break;
                        // With no response outstanding the timeout counts as success; otherwise
                        // the drain's result becomes this packet's result.
                        case (int)FileSysProtocol.ErrorCode.ERR_CODE_TIMEOUT:

                            if (SendRscNum - RecvRscNum < 1)
                            {
                                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE;
                            }
                            else
                            {
                                ret = TransTrnsVPackProcSub_RecvRes(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, command_div, msgType, cmdtype, cmddetail,
                                                        ref SendSeqNum, ref outSeqNum, ref SendRscNum, ref RecvRscNum, ref DataField_r);
                            }
                            break;
                        default:
                            break;
                    }
                }

                if (ret != (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    break;
                }
            }
            //全送信が終わった後の受信部分
            if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
            {
                // After the last packet, every response still outstanding is awaited before the
                // file counts as sent.
                ret = TransTrnsVPackProcSub_RecvRes(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, command_div, msgType, cmdtype, cmddetail,
                                        ref SendSeqNum, ref outSeqNum, ref SendRscNum, ref RecvRscNum, ref DataField_r);
            }

            switch (ret)
            {
                // Cancel sends the abort for this resource, which also shows the cancel message
                // and sets DlStatus to Complete.
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL:
                    TransAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum, p_Info);
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NACK:
                    // On NACK the last response's bytes 16..19 hold the device's reason, which
                    // NackErrDisp turns into ErrMessage before the same abort, so the user also
                    // sees the cancel message.
                    int pResult = DataField_r[19] << 24
                                                | DataField_r[18] << 16
                                                | DataField_r[17] << 8
                                                | DataField_r[16];
                    NackErrDisp(pResult, ref ErrMessage);
                    TransAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum, p_Info);
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Receives responses without sending (null data) until RecvRscNum catches up with
        /// SendRscNum or an error occurs. RecvSeqNum is the caller's outSeqNum, passed on to
        /// SENDandRECV for these receives. Each response must carry the next expected count at
        /// bytes 16..19. A cancel is checked after each wait and becomes ERR_CODE_CANCEL.
        /// </summary>
        private int TransTrnsVPackProcSub_RecvRes(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, int msg, int mode, int cmd, int type,
            ref int SendSeqNum, ref int RecvSeqNum, ref int SendRscNum, ref int RecvRscNum, ref byte[] byteArray)
        {
            // When the counts are already equal on entry the loop never runs and 0 is returned.
            int ret = 0;

            //SendRscNum と RecvRscNumがずれている間は
            while (SendRscNum != RecvRscNum && ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
            {
                AnimateWaitIndicator(_formUsbMain, _deviceInfo);
                //RecvSeqNumから受信待ちをする
                ret = _deviceInfo.FSProtocol.SENDandRECV(msg, mode, cmd, type, ref SendSeqNum, null, ref byteArray, T_O_NOACC, ref RecvSeqNum);

                CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
                if (cancelFlag)
                {
                    ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
                }

                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    int recvNum = byteArray[19] << 24
                                                | byteArray[18] << 16
                                                | byteArray[17] << 8
                                                | byteArray[16];
                    RecvRscNum++;
                    if (recvNum != RecvRscNum)
                    {
                        ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_RECV_DATA;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Sends the transfer abort naming the resource code as 4 little-endian bytes. Whatever the
        /// reply, it then shows the cancel message and sets DlStatus to Complete. MessageBox.Show
        /// is called directly on this worker thread, so the download waits until the box is closed.
        /// </summary>
        private int TransAbortProc(UsbDownloadInfo _deviceInfo, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum, ResourceInfo p_Info)
        {
            int ret = 0;

            int command_div = 1;
            int msgType = 35;// ＦＳへの要求種別固定値
            int cmdtype = 52;
            int cmddetail = 85;
            int DataSize_r = 24;
            int DataSize_s = 4;
            byte[] DataField_r = new byte[DataSize_r];
            byte[] DataField_s = new byte[DataSize_s];
            DataField_s.Initialize();
            DataField_s[0] = (byte)(p_Info.rCode >> 0 & 0x000000FF);
            DataField_s[1] = (byte)(p_Info.rCode >> 8 & 0x000000FF);
            DataField_s[2] = (byte)(p_Info.rCode >> 16 & 0x000000FF);
            DataField_s[3] = (byte)(p_Info.rCode >> 24 & 0x000000FF);
            int SendSize = DataSize_s + 16;

            AnimateWaitIndicator(_formUsbMain, _deviceInfo);
            //送信
            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, DataField_s, DataSize_s, 0, SendSize,
                                        ref DataField_r, 0, DataSize_r, T_O_NOACC);

            ////ユーザーキャンセルのメッセージ
            System.Windows.Forms.MessageBox.Show(MessageTable.GetMessage("STR_52_0043"), MessageTable.GetResString(_formUsbMain.Name, _formUsbMain.Name), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            _deviceInfo.DlStatus = UsbDownloadInfo.DownloadStatus.Complete;

            return ret;
        }

        /// <summary>
        /// Announces the runtime image under msgType 38. The payload is the file's length and its
        /// CRC32 from CommonUtilBase.GetCalcCRC32, each as 4 little-endian bytes, so only the low
        /// 32 bits of the length are sent. A cancel after the exchange sends TransRuntimeAbortProc
        /// and returns ERR_CODE_CANCEL.
        /// </summary>
        private int TransRuntimeStartProc(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int ret = 0;

            int command_div = 1;
            int msgType = 38;// ＦＳへの要求種別固定値
            int cmdtype = 49;
            int cmddetail = 82;
            int DataSize_r = 24;
            int DataSize_s = 8;
            byte[] DataField_r = new byte[DataSize_r];
            byte[] DataField_s = new byte[DataSize_s];
            int SendSize = DataSize_s + 16;

            //ランタイムファイル内容を一次配列に格納
            FileStream fs = new FileStream(runtimeFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            long runtimeSize = fs.Length;
            byte[] FileDataN = new byte[runtimeSize];
            fs.Read(FileDataN, 0, FileDataN.Length);
            fs.Close();

            //ランタイムCRC32をコードにして格納
            int codeCRC32 = (int)CommonUtilBase.GetCalcCRC32(FileDataN, (uint)runtimeSize);
            // Example: a 300000-byte image (0x000493E0) is sent as E0 93 04 00.
            DataField_s[0] = (byte)((runtimeSize >> 0) & 0x000000ff);
            DataField_s[1] = (byte)((runtimeSize >> 8) & 0x000000ff);
            DataField_s[2] = (byte)((runtimeSize >> 16) & 0x000000ff);
            DataField_s[3] = (byte)((runtimeSize >> 24) & 0x000000ff);
            DataField_s[4] = (byte)((codeCRC32 >> 0) & 0x000000ff);
            DataField_s[5] = (byte)((codeCRC32 >> 8) & 0x000000ff);
            DataField_s[6] = (byte)((codeCRC32 >> 16) & 0x000000ff);
            DataField_s[7] = (byte)((codeCRC32 >> 24) & 0x000000ff);

            AnimateWaitIndicator(_formUsbMain, _deviceInfo);
            //送信
            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, DataField_s, DataSize_s, 0, SendSize,
                                        ref DataField_r, 0, DataSize_r, T_O_NOACC);

            CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
            if (cancelFlag)
            {
                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
            }

            switch (ret)
            {
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE:
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL:
                    if (TransRuntimeAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum) == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                    {
                    }
                    break;
                default:
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Sends is7_runtime.bin with the packet scheme of TransTrnsVPackProc, but from offset 0
        /// and with a 5-byte prefix of packet number and last-packet flag and no resource code,
        /// under msgType 38. Response counts are read from bytes 12..15 instead of 16..19, and the
        /// loop pauses 10 ms after each packet that ends with ERR_CODE_NONE.
        /// </summary>
        private int TransRuntimeTrnsVPackProc(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum, ref int SendRscNum, ref int RecvRscNum)
        {
            int ret = 0;

            sendcount++;

            int command_div = 2;
            int msgType = 38;// ＦＳへの要求種別固定値
            int cmdtype = 51;
            int cmddetail = 84;
            int DataSize_r = 28;
            byte[] DataField_r = new byte[DataSize_r];
            //ファイル内容を一次配列に格納
            FileStream fs = new FileStream(runtimeFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            byte[] FileDataN = new byte[fs.Length];
            fs.Read(FileDataN, 0, FileDataN.Length);
            fs.Close();

            //自身の送信シーケンス番号を取得
            int outSeqNum = SendSeqNum;

            //初期化
            SendRscNum = 0;
            RecvRscNum = 0;

            // No header to skip: the whole runtime file is sent as data.
            int FileOffset = 0;
            int FileSize = FileDataN.Length - FileOffset;
            // 65467 data bytes plus the 5-byte prefix make 65472 per packet. A 200000-byte image
            // takes 200000 / 65467 + 1 = 4 packets: three of 65467 bytes and one of 3599.
            int PackSize = 65467;
            int CntNum = FileSize / PackSize + 1;
            byte[] wkbyteArray = new byte[PackSize + 5];

            //送信サイズ単位でFileDataNリソースから配列化して送信
            for (int wkCnt = 0; wkCnt < CntNum; wkCnt++)
            {
                SendRscNum++;
                int PakgSize = FileSize >= PackSize ? PackSize : FileSize;
                Array.Resize(ref wkbyteArray, PakgSize + 5);
                DownloadUtil.SetBuffFromInt(ref wkbyteArray, 0, SendRscNum, 4);
                if (wkCnt == CntNum - 1)
                {
                    //最終送信データとして
                    wkbyteArray[4] = 165;
                }
                else
                {
                    wkbyteArray[4] = 0;
                }
                Array.ConstrainedCopy(FileDataN, FileOffset, wkbyteArray, 5, PakgSize);
                FileOffset += PakgSize;
                FileSize -= PakgSize;
                PakgSize += 5;

                bool sent = false;
                while (!sent)
                {
                    AnimateWaitIndicator(_formUsbMain, _deviceInfo);
                    //送信
                    ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, wkbyteArray, ref DataField_r, 0, ref outSeqNum);

                    CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
                    if (cancelFlag)
                    {
                        ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
                    }

                    Console.WriteLine(wkbyteArray.Length);

                    sent = true;
                    switch (ret)
                    {
                        case (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE:
                            // Response count read from bytes 12..15 for this transfer.
                            int RecvNum = DataField_r[15] << 24
                                                | DataField_r[14] << 16
                                                | DataField_r[13] << 8
                                                | DataField_r[12];
                            RecvRscNum++;

                            if (RecvNum != RecvRscNum)
                            {
                                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_RECV_DATA;
                            }
                            break;
                        case (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL:
                            break;
                        case (int)FileSysProtocol.ErrorCode.ERR_CODE_SEQ_NUM:

                            ////送信したはずの番号にずらす
                            SendRscNum--;

                            ret = TransRuntimeTrnsVPackProcSub_RecvRes(_deviceInfo, _deviceLocationId, _formUsbMain, command_div, msgType, cmdtype, cmddetail,
                                                    ref SendSeqNum, ref outSeqNum, ref SendRscNum, ref RecvRscNum, ref DataField_r);

                            ////受信が追いついたら再送信
                            if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                            {
                                SendRscNum++;
                                sent = false;
                            }
                            break;
                        case (int)FileSysProtocol.ErrorCode.ERR_CODE_TIMEOUT:

                            if (SendRscNum - RecvRscNum < 1)
                            {
                                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE;
                            }
                            else
                            {
                                ret = TransRuntimeTrnsVPackProcSub_RecvRes(_deviceInfo, _deviceLocationId, _formUsbMain, command_div, msgType, cmdtype, cmddetail,
                                                        ref SendSeqNum, ref outSeqNum, ref SendRscNum, ref RecvRscNum, ref DataField_r);
                            }
                            break;
                        default:
                            break;
                    }
                }

                if (ret != (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    break;
                }
                // The 10 ms pause comes only after a packet that ended with ERR_CODE_NONE, since
                // failures break out just above.
                Thread.Sleep(10);
            }
            //全送信が終わった後の受信部分
            if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
            {
                ret = TransRuntimeTrnsVPackProcSub_RecvRes(_deviceInfo, _deviceLocationId, _formUsbMain, command_div, msgType, cmdtype, cmddetail,
                                        ref SendSeqNum, ref outSeqNum, ref SendRscNum, ref RecvRscNum, ref DataField_r);
            }

            switch (ret)
            {
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL:
                    TransRuntimeAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NACK:
                    // The NACK reason is still read from bytes 16..19 of the last response.
                    int pResult = DataField_r[19] << 24
                                                | DataField_r[18] << 16
                                                | DataField_r[17] << 8
                                                | DataField_r[16];
                    NackErrDisp(pResult, ref ErrMessage);
                    TransRuntimeAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Same drain loop as TransTrnsVPackProcSub_RecvRes, checking for a cancel after each wait,
        /// but without an ErrMessage parameter and reading the count from bytes 12..15.
        /// </summary>
        private int TransRuntimeTrnsVPackProcSub_RecvRes(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, int msg, int mode, int cmd, int type,
            ref int SendSeqNum, ref int RecvSeqNum, ref int SendRscNum, ref int RecvRscNum, ref byte[] byteArray)
        {
            int ret = 0;

            //SendRscNum と RecvRscNumがずれている間は
            while (SendRscNum != RecvRscNum && ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
            {
                AnimateWaitIndicator(_formUsbMain, _deviceInfo);
                //RecvSeqNumから受信待ちをする
                ret = _deviceInfo.FSProtocol.SENDandRECV(msg, mode, cmd, type, ref SendSeqNum, null, ref byteArray, T_O_NOACC, ref RecvSeqNum);

                CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
                if (cancelFlag)
                {
                    ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
                }

                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    int recvNum = byteArray[15] << 24
                                                | byteArray[14] << 16
                                                | byteArray[13] << 8
                                                | byteArray[12];
                    RecvRscNum++;
                    if (recvNum != RecvRscNum)
                    {
                        ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_RECV_DATA;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Aborts the runtime transfer with a 4-byte zero payload under msgType 38. Whatever the
        /// reply, it then shows the cancel message on this worker thread and sets DlStatus to
        /// Complete.
        /// </summary>
        private int TransRuntimeAbortProc(UsbDownloadInfo _deviceInfo, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int ret = 0;

            int command_div = 1;
            int msgType = 38;// ＦＳへの要求種別固定値
            int cmdtype = 52;
            int cmddetail = 85;
            int DataSize_r = 24;
            int DataSize_s = 4;
            byte[] DataField_r = new byte[DataSize_r];
            byte[] DataField_s = new byte[DataSize_s];
            DataField_s.Initialize();
            DataField_s[0] = 0;
            DataField_s[1] = 0;
            DataField_s[2] = 0;
            DataField_s[3] = 0;
            int SendSize = DataSize_s + 16;

            AnimateWaitIndicator(_formUsbMain, _deviceInfo);
            //送信
            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, DataField_s, DataSize_s, 0, SendSize,
                                        ref DataField_r, 0, DataSize_r, T_O_NOACC);

            ////ユーザーキャンセルのメッセージ
            System.Windows.Forms.MessageBox.Show(MessageTable.GetMessage("STR_52_0043"), MessageTable.GetResString(_formUsbMain.Name, _formUsbMain.Name), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            _deviceInfo.DlStatus = UsbDownloadInfo.DownloadStatus.Complete;

            return ret;
        }

        /// <summary>
        /// Announces the compiled project file under msgType 40: a 4-byte length and a 4-byte
        /// CRC32, then the name &lt;CompileProjName&gt;.IScpi written by ByteUtil.CopyStrToByteSJIS
        /// at offset 8. The 32768-byte buffer is then cut to 8 plus the byte count the copy
        /// returns. For example, 10 bytes of name give DataSize 18 and SendSize 34. A cancel after
        /// the exchange sends TransIscpiAbortProc.
        /// </summary>
        private int TransIscpiStartProc(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int ret = 0;

            int command_div = 1;
            int msgType = 40;// ＦＳへの要求種別固定値
            int cmdtype = 49;
            int cmddetail = 82;
            int DataSize_r = 24;
            int DataSize = 8;
            byte[] DataField_r = new byte[DataSize_r];
            byte[] DataField_s = new byte[32768];

            //プロジェクトファイル内容を一次配列に格納
            FileStream fs = new FileStream(projectFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            long projectSize = fs.Length;
            byte[] FileDataN = new byte[projectSize];
            fs.Read(FileDataN, 0, FileDataN.Length);
            fs.Close();

            //プロジェクトCRC32をコードにして格納
            int codeCRC32 = (int)CommonUtilBase.GetCalcCRC32(FileDataN, (uint)projectSize);
            DataField_s[0] = (byte)((projectSize >> 0) & 0x000000ff);
            DataField_s[1] = (byte)((projectSize >> 8) & 0x000000ff);
            DataField_s[2] = (byte)((projectSize >> 16) & 0x000000ff);
            DataField_s[3] = (byte)((projectSize >> 24) & 0x000000ff);
            DataField_s[4] = (byte)((codeCRC32 >> 0) & 0x000000ff);
            DataField_s[5] = (byte)((codeCRC32 >> 8) & 0x000000ff);
            DataField_s[6] = (byte)((codeCRC32 >> 16) & 0x000000ff);
            DataField_s[7] = (byte)((codeCRC32 >> 24) & 0x000000ff);
            String filename = _deviceInfo.CompileProjName + ".IScpi";
            // The length passed in is the name's character count, while the returned byte count is
            // what sizes the payload.
            int namesize = ByteUtil.CopyStrToByteSJIS(ref filename, ref DataField_s, 8, filename.Length);
            DataSize += namesize;
            Array.Resize(ref DataField_s, DataSize);
            int SendSize = DataSize + 16;

            AnimateWaitIndicator(_formUsbMain, _deviceInfo);
            //送信
            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, DataField_s, DataSize, 0, SendSize,
                                        ref DataField_r, 0, DataSize_r, T_O_NOACC);

            CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
            if (cancelFlag)
            {
                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
            }

            switch (ret)
            {
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE:
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL:
                    if (TransIscpiAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum) == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                    {
                    }
                    break;
                default:
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Sends the .IScpi file under msgType 40 with the runtime's 5-byte packet scheme and
        /// response counts at bytes 12..15. Its drain helper does not check for a cancel, so during
        /// a drain a cancel is noticed only after the next send returns.
        /// </summary>
        private int TransIscpiTrnsVPackProc(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum, ref int SendRscNum, ref int RecvRscNum)
        {
            int ret = 0;

            sendcount++;

            int command_div = 2;
            int msgType = 40;// ＦＳへの要求種別固定値
            int cmdtype = 51;
            int cmddetail = 84;
            int DataSize_r = 28;
            byte[] DataField_r = new byte[DataSize_r];
            //ファイル内容を一次配列に格納
            FileStream fs = new FileStream(projectFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            byte[] FileDataN = new byte[fs.Length];
            fs.Read(FileDataN, 0, FileDataN.Length);
            fs.Close();

            //自身の送信シーケンス番号を取得
            int outSeqNum = SendSeqNum;

            //初期化
            SendRscNum = 0;
            RecvRscNum = 0;

            int FileOffset = 0;
            int FileSize = FileDataN.Length - FileOffset;
            int PackSize = 65467;
            int CntNum = FileSize / PackSize + 1;
            byte[] wkbyteArray = new byte[PackSize + 5];

            //送信サイズ単位でFileDataNリソースから配列化して送信
            for (int wkCnt = 0; wkCnt < CntNum; wkCnt++)
            {
                SendRscNum++;
                int PakgSize = FileSize >= PackSize ? PackSize : FileSize;
                Array.Resize(ref wkbyteArray, PakgSize + 5);
                DownloadUtil.SetBuffFromInt(ref wkbyteArray, 0, SendRscNum, 4);
                if (wkCnt == CntNum - 1)
                {
                    //最終送信データとして
                    wkbyteArray[4] = 165;
                }
                else
                {
                    wkbyteArray[4] = 0;
                }
                Array.ConstrainedCopy(FileDataN, FileOffset, wkbyteArray, 5, PakgSize);
                FileOffset += PakgSize;
                FileSize -= PakgSize;
                PakgSize += 5;

                bool sent = false;
                while (!sent)
                {
                    AnimateWaitIndicator(_formUsbMain, _deviceInfo);
                    //送信
                    ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, wkbyteArray, ref DataField_r, 0, ref outSeqNum);

                    CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
                    if (cancelFlag)
                    {
                        ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
                    }

                    Console.WriteLine(wkbyteArray.Length);

                    sent = true;
                    switch (ret)
                    {
                        case (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE:
                            int RecvNum = DataField_r[15] << 24
                                                | DataField_r[14] << 16
                                                | DataField_r[13] << 8
                                                | DataField_r[12];
                            RecvRscNum++;

                            if (RecvNum != RecvRscNum)
                            {
                                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_RECV_DATA;
                            }
                            break;
                        case (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL:
                            break;
                        case (int)FileSysProtocol.ErrorCode.ERR_CODE_SEQ_NUM:

                            ////送信したはずの番号にずらす
                            SendRscNum--;

                            ret = TransIscpiTrnsVPackProcSub_RecvRes(_deviceInfo, _formUsbMain, command_div, msgType, cmdtype, cmddetail,
                                                    ref SendSeqNum, ref outSeqNum, ref SendRscNum, ref RecvRscNum, ref DataField_r);

                            ////受信が追いついたら再送信
                            if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                            {
                                SendRscNum++;
                                sent = false;
                            }
                            break;
                        case (int)FileSysProtocol.ErrorCode.ERR_CODE_TIMEOUT:

                            if (SendRscNum - RecvRscNum < 1)
                            {
                                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE;
                            }
                            else
                            {
                                ret = TransIscpiTrnsVPackProcSub_RecvRes(_deviceInfo, _formUsbMain, command_div, msgType, cmdtype, cmddetail,
                                                        ref SendSeqNum, ref outSeqNum, ref SendRscNum, ref RecvRscNum, ref DataField_r);
                            }
                            break;
                        default:
                            break;
                    }
                }

                if (ret != (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    break;
                }
            }
            //全送信が終わった後の受信部分
            if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
            {
                ret = TransIscpiTrnsVPackProcSub_RecvRes(_deviceInfo, _formUsbMain, command_div, msgType, cmdtype, cmddetail,
                                        ref SendSeqNum, ref outSeqNum, ref SendRscNum, ref RecvRscNum, ref DataField_r);
            }

            switch (ret)
            {
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL:
                    TransIscpiAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NACK:
                    int pResult = DataField_r[19] << 24
                                                | DataField_r[18] << 16
                                                | DataField_r[17] << 8
                                                | DataField_r[16];
                    NackErrDisp(pResult, ref ErrMessage);
                    TransIscpiAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Drain loop for the project transfer. It matches the runtime one but has no cancel check,
        /// so it ends only when the counts meet or an exchange or count error occurs.
        /// </summary>
        private int TransIscpiTrnsVPackProcSub_RecvRes(UsbDownloadInfo _deviceInfo, FrmUsbMain _formUsbMain, int msg, int mode, int cmd, int type,
            ref int SendSeqNum, ref int RecvSeqNum, ref int SendRscNum, ref int RecvRscNum, ref byte[] byteArray)
        {
            int ret = 0;

            //SendRscNum と RecvRscNumがずれている間は
            while (SendRscNum != RecvRscNum && ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
            {
                AnimateWaitIndicator(_formUsbMain, _deviceInfo);
                //RecvSeqNumから受信待ちをする
                ret = _deviceInfo.FSProtocol.SENDandRECV(msg, mode, cmd, type, ref SendSeqNum, null, ref byteArray, T_O_NOACC, ref RecvSeqNum);

                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    int recvNum = byteArray[15] << 24
                                                | byteArray[14] << 16
                                                | byteArray[13] << 8
                                                | byteArray[12];
                    RecvRscNum++;
                    if (recvNum != RecvRscNum)
                    {
                        ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_RECV_DATA;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Aborts the project transfer with a 4-byte zero payload under msgType 40, then shows the
        /// cancel message on this worker thread and sets DlStatus to Complete whatever the reply.
        /// </summary>
        private int TransIscpiAbortProc(UsbDownloadInfo _deviceInfo, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int ret = 0;

            int command_div = 1;
            int msgType = 40;// ＦＳへの要求種別固定値
            int cmdtype = 52;
            int cmddetail = 85;
            int DataSize_r = 24;
            int DataSize_s = 4;
            byte[] DataField_r = new byte[DataSize_r];
            byte[] DataField_s = new byte[DataSize_s];
            DataField_s.Initialize();
            DataField_s[0] = 0;
            DataField_s[1] = 0;
            DataField_s[2] = 0;
            DataField_s[3] = 0;
            int SendSize = DataSize_s + 16;

            AnimateWaitIndicator(_formUsbMain, _deviceInfo);
            //送信
            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, DataField_s, DataSize_s, 0, SendSize,
                                        ref DataField_r, 0, DataSize_r, T_O_NOACC);

            ////ユーザーキャンセルのメッセージ
            System.Windows.Forms.MessageBox.Show(MessageTable.GetMessage("STR_52_0043"), MessageTable.GetResString(_formUsbMain.Name, _formUsbMain.Name), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            _deviceInfo.DlStatus = UsbDownloadInfo.DownloadStatus.Complete;

            return ret;
        }

        /// <summary>
        /// Announces the backup under msgType 42 with a 12-byte head of type, size and CRC,
        /// followed by the name project\&lt;ProjectName&gt;. When ProjBackup is set, the type is 1
        /// with the file's size and CRC, and TransBackup becomes true. Otherwise, if RetainBackup
        /// is false, the type is 2 with size and CRC 0 and TransBackup is true. If neither holds,
        /// nothing is sent, TransBackup becomes false and ERR_CODE_NONE is returned.
        /// </summary>
        private int TransBackupStartProc(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int ret = 0;

            int command_div = 1;
            int msgType = 42;// ＦＳへの要求種別固定値
            int cmdtype = 49;
            int cmddetail = 82;
            int DataSize_r = 24;
            int DataSize = 12;
            byte[] DataField_r = new byte[DataSize_r];
            byte[] DataField_s = new byte[32768];

            // 9 is only a starting value; every path that reaches the send has set 1 or 2.
            int backupType = 9;
            long backupSize = 0;
            int backupCRC32 = 0;

            //バックアップファイル内容を一次配列に格納
            if (_deviceInfo.ProjBackup)
            {
                FileStream fs = new FileStream(projectBackupFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                backupSize = fs.Length;
                byte[] FileDataN = new byte[backupSize];
                fs.Read(FileDataN, 0, FileDataN.Length);
                fs.Close();

                backupCRC32 = (int)CommonUtilBase.GetCalcCRC32(FileDataN, (uint)backupSize);

                backupType = 1;
                // TransBackup later decides whether DownloadProc runs the backup write steps and
                // which wait WriteIscpiStopProc uses.
                _deviceInfo.TransBackup = true;
            }
            else
            {
                if (_deviceInfo.RetainBackup == false)
                {
                    backupType = 2;
                    _deviceInfo.TransBackup = true;
                }
                else
                {
                    _deviceInfo.TransBackup = false;
                    //送信しない
                    return (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE;
                }
            }

            DataField_s[0] = (byte)((backupType >> 0) & 0x000000ff);
            DataField_s[1] = (byte)((backupType >> 8) & 0x000000ff);
            DataField_s[2] = (byte)((backupType >> 16) & 0x000000ff);
            DataField_s[3] = (byte)((backupType >> 24) & 0x000000ff);
            DataField_s[4] = (byte)((backupSize >> 0) & 0x000000ff);
            DataField_s[5] = (byte)((backupSize >> 8) & 0x000000ff);
            DataField_s[6] = (byte)((backupSize >> 16) & 0x000000ff);
            DataField_s[7] = (byte)((backupSize >> 24) & 0x000000ff);
            DataField_s[8] = (byte)((backupCRC32 >> 0) & 0x000000ff);
            DataField_s[9] = (byte)((backupCRC32 >> 8) & 0x000000ff);
            DataField_s[10] = (byte)((backupCRC32 >> 16) & 0x000000ff);
            DataField_s[11] = (byte)((backupCRC32 >> 24) & 0x000000ff);
            String filename = "project\\" + _deviceInfo.ProjectName;
            int namesize = ByteUtil.CopyStrToByteSJIS(ref filename, ref DataField_s, 12, filename.Length);
            DataSize += namesize;
            Array.Resize(ref DataField_s, DataSize);
            int SendSize = DataSize + 16;

            AnimateWaitIndicator(_formUsbMain, _deviceInfo);
            //送信
            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, DataField_s, DataSize, 0, SendSize,
                                        ref DataField_r, 0, DataSize_r, T_O_NOACC);
            CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
            if (cancelFlag)
            {
                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
            }

            switch (ret)
            {
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE:
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL:
                    if (TransBackupAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum) == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                    {
                    }
                    break;
                default:
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Streams the backup file only when ProjBackup is set; for type 2, and when no backup
        /// start was sent, it returns 0 without sending. Otherwise it uses the same 5-byte packet
        /// scheme under msgType 42, with a drain helper that does not check for a cancel.
        /// </summary>
        private int TransBackupTrnsVPackProc(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum, ref int SendRscNum, ref int RecvRscNum)
        {
            int ret = 0;

            if (_deviceInfo.ProjBackup == false)
            {
                return ret;
            }

            sendcount++;

            int command_div = 2;
            int msgType = 42;// ＦＳへの要求種別固定値
            int cmdtype = 51;
            int cmddetail = 84;
            int DataSize_r = 28;
            byte[] DataField_r = new byte[DataSize_r];
            //ファイル内容を一次配列に格納
            FileStream fs = new FileStream(projectBackupFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            byte[] FileDataN = new byte[fs.Length];
            fs.Read(FileDataN, 0, FileDataN.Length);
            fs.Close();

            //自身の送信シーケンス番号を取得
            int outSeqNum = SendSeqNum;

            //初期化
            SendRscNum = 0;
            RecvRscNum = 0;

            int FileOffset = 0;
            int FileSize = FileDataN.Length - FileOffset;
            int PackSize = 65467;
            int CntNum = FileSize / PackSize + 1;
            byte[] wkbyteArray = new byte[PackSize + 5];

            //送信サイズ単位でFileDataNリソースから配列化して送信
            for (int wkCnt = 0; wkCnt < CntNum; wkCnt++)
            {
                SendRscNum++;
                int PakgSize = FileSize >= PackSize ? PackSize : FileSize;
                Array.Resize(ref wkbyteArray, PakgSize + 5);
                DownloadUtil.SetBuffFromInt(ref wkbyteArray, 0, SendRscNum, 4);
                if (wkCnt == CntNum - 1)
                {
                    //最終送信データとして
                    wkbyteArray[4] = 165;
                }
                else
                {
                    wkbyteArray[4] = 0;
                }
                Array.ConstrainedCopy(FileDataN, FileOffset, wkbyteArray, 5, PakgSize);
                FileOffset += PakgSize;
                FileSize -= PakgSize;
                PakgSize += 5;

                bool sent = false;
                while (!sent)
                {
                    AnimateWaitIndicator(_formUsbMain, _deviceInfo);
                    //送信
                    ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, wkbyteArray, ref DataField_r, 0, ref outSeqNum);

                    CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
                    if (cancelFlag)
                    {
                        ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
                    }

                    Console.WriteLine(wkbyteArray.Length);

                    sent = true;
                    switch (ret)
                    {
                        case (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE:
                            int RecvNum = DataField_r[15] << 24
                                                | DataField_r[14] << 16
                                                | DataField_r[13] << 8
                                                | DataField_r[12];
                            RecvRscNum++;

                            if (RecvNum != RecvRscNum)
                            {
                                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_RECV_DATA;
                            }
                            break;
                        case (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL:
                            break;
                        case (int)FileSysProtocol.ErrorCode.ERR_CODE_SEQ_NUM:

                            ////送信したはずの番号にずらす
                            SendRscNum--;

                            ret = TransBackupTrnsVPackProcSub_RecvRes(_deviceInfo, _formUsbMain, command_div, msgType, cmdtype, cmddetail,
                                                    ref SendSeqNum, ref outSeqNum, ref SendRscNum, ref RecvRscNum, ref DataField_r);

                            ////受信が追いついたら再送信
                            if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                            {
                                SendRscNum++;
                                sent = false;
                            }
                            break;
                        case (int)FileSysProtocol.ErrorCode.ERR_CODE_TIMEOUT:

                            if (SendRscNum - RecvRscNum < 1)
                            {
                                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE;
                            }
                            else
                            {
                                ret = TransBackupTrnsVPackProcSub_RecvRes(_deviceInfo, _formUsbMain, command_div, msgType, cmdtype, cmddetail,
                                                        ref SendSeqNum, ref outSeqNum, ref SendRscNum, ref RecvRscNum, ref DataField_r);
                            }
                            break;
                        default:
                            break;
                    }
                }

                if (ret != (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    break;
                }
            }
            //全送信が終わった後の受信部分
            if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
            {
                ret = TransBackupTrnsVPackProcSub_RecvRes(_deviceInfo, _formUsbMain, command_div, msgType, cmdtype, cmddetail,
                                        ref SendSeqNum, ref outSeqNum, ref SendRscNum, ref RecvRscNum, ref DataField_r);
            }

            switch (ret)
            {
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL:
                    TransBackupAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NACK:
                    int pResult = DataField_r[19] << 24
                                                | DataField_r[18] << 16
                                                | DataField_r[17] << 8
                                                | DataField_r[16];
                    NackErrDisp(pResult, ref ErrMessage);
                    TransBackupAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Drain loop for the backup transfer, identical to the project one. It has no cancel check
        /// and reads the count from bytes 12..15.
        /// </summary>
        private int TransBackupTrnsVPackProcSub_RecvRes(UsbDownloadInfo _deviceInfo, FrmUsbMain _formUsbMain, int msg, int mode, int cmd, int type,
            ref int SendSeqNum, ref int RecvSeqNum, ref int SendRscNum, ref int RecvRscNum, ref byte[] byteArray)
        {
            int ret = 0;

            //SendRscNum と RecvRscNumがずれている間は
            while (SendRscNum != RecvRscNum && ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
            {
                AnimateWaitIndicator(_formUsbMain, _deviceInfo);
                //RecvSeqNumから受信待ちをする
                ret = _deviceInfo.FSProtocol.SENDandRECV(msg, mode, cmd, type, ref SendSeqNum, null, ref byteArray, T_O_NOACC, ref RecvSeqNum);

                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    int recvNum = byteArray[15] << 24
                                                | byteArray[14] << 16
                                                | byteArray[13] << 8
                                                | byteArray[12];
                    RecvRscNum++;
                    if (recvNum != RecvRscNum)
                    {
                        ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_RECV_DATA;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Aborts the backup transfer with a 4-byte zero payload under msgType 42, then shows the
        /// cancel message on this worker thread and sets DlStatus to Complete.
        /// </summary>
        private int TransBackupAbortProc(UsbDownloadInfo _deviceInfo, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int ret = 0;

            int command_div = 1;
            int msgType = 42;// ＦＳへの要求種別固定値
            int cmdtype = 52;
            int cmddetail = 85;
            int DataSize_r = 24;
            int DataSize_s = 4;
            byte[] DataField_r = new byte[DataSize_r];
            byte[] DataField_s = new byte[DataSize_s];
            DataField_s.Initialize();
            DataField_s[0] = 0;
            DataField_s[1] = 0;
            DataField_s[2] = 0;
            DataField_s[3] = 0;
            int SendSize = DataSize_s + 16;

            AnimateWaitIndicator(_formUsbMain, _deviceInfo);
            //送信
            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, DataField_s, DataSize_s, 0, SendSize,
                                        ref DataField_r, 0, DataSize_r, T_O_NOACC);

            ////ユーザーキャンセルのメッセージ
            System.Windows.Forms.MessageBox.Show(MessageTable.GetMessage("STR_52_0043"), MessageTable.GetResString(_formUsbMain.Name, _formUsbMain.Name), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            _deviceInfo.DlStatus = UsbDownloadInfo.DownloadStatus.Complete;

            return ret;
        }

        /// <summary>
        /// EraseStartProc, EraseExecProc, EraseTrnsProc, EraseAbortProc and EraseStopProc use
        /// msgType 36 with cmdtype 49, 50, 51, 52 and 53. This one sets DlStatus to Erase, sends
        /// with no payload and, on a cancel, sends the erase abort itself and returns
        /// ERR_CODE_CANCEL; other failures return without an abort.
        /// </summary>
        private int EraseStartProc(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int ret = 0;

            int command_div = 1;
            int msgType = 36;// ＦＳへの要求種別固定値
            int cmdtype = 49;
            int cmddetail = 80;
            int DataSize = 20;
            byte[] DataField = new byte[DataSize];
            int DataLen = 0;
            int SendSize = DataLen + 16;

            // 処理中のステータスを更新
            _deviceInfo.DlStatus = UsbDownloadInfo.DownloadStatus.Erase;
            AnimateWaitIndicator(_formUsbMain, _deviceInfo);

            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, null, DataLen, 0, SendSize,
                                        ref DataField, 0, DataSize, T_O_NOACC);

            CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
            if (cancelFlag)
            {
                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
                EraseAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
            }

            return ret;
        }

        /// <summary>
        /// Sends the second erase command with no payload. A cancel or a NACK triggers
        /// EraseAbortProc, and other failure codes return without an abort.
        /// </summary>
        private int EraseExecProc(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int ret = 0;

            int command_div = 1;
            int msgType = 36;// ＦＳへの要求種別固定値
            int cmdtype = 50;
            int cmddetail = 80;
            int DataSize = 20;
            byte[] DataField = new byte[DataSize];
            int DataLen = 0;
            int SendSize = DataLen + 16;

            AnimateWaitIndicator(_formUsbMain, _deviceInfo);

            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, null, DataLen, 0, SendSize,
                                        ref DataField, 0, DataSize, T_O_NOACC);
            
            CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
            if (cancelFlag)
            {
                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
            }

            switch (ret)
            {
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE:
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL:
                    EraseAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NACK:
                    EraseAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
                default:
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Waits, without sending, for erase progress frames, allowing up to T_O_INACC_W for each.
        /// ReceiveDataCheck checks each frame against msgType 36, cmdtype 51 and sendseq. The count
        /// at bytes 12..15 decides: 2 keeps waiting, a negative value ends with NACK and any other
        /// value ends the wait with the current result. A timeout, cancel, receive error,
        /// unexpected frame or exception ends it with the matching code.
        /// </summary>
        private int EraseTrnsProc(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            CommUtil.ErrorCode pErrCode = 0;
            int ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE;

            // sendseq is SendSeqNum minus one and is the value ReceiveDataCheck compares the
            // frames against; this wait does not change SendSeqNum.
            int sendseq = SendSeqNum - 1;
            int wcount = 1;
            // rcount starts at 2 so the loop runs at least once.
            int rcount = 2;
            int datarez = 0;
            int pResult = 0;
            int command_div = 1;
            int msgType = 36;// ＦＳへの要求種別固定値
            int cmdtype = 51;
            int cmddetail = 80;
            int DataSize = 28;
            byte[] DataField = new byte[DataSize];
            while (rcount == 2 && ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
            {
                try
                {
                    AnimateWaitIndicator(_formUsbMain, _deviceInfo);
                    //受信
                    pErrCode = _deviceInfo.FSProtocol.RecvData(ref DataField, 0, T_O_INACC_W, ref cancelFlag);

                    // RecvData is also given the cancelFlag field by ref. The explicit check
                    // afterwards turns a pending cancel into ERR_CANCEL even when a frame did
                    // arrive.
                    CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
                    if (cancelFlag)
                    {
                        pErrCode = CommUtil.ErrorCode.ERR_CANCEL;
                    }

                    if (pErrCode != CommUtil.ErrorCode.ERR_NONE)
                    {
                        if (pErrCode == CommUtil.ErrorCode.ERR_TIMEOUT)
                        {
                            ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_TIMEOUT;
                            break;
                        }
                        else if (pErrCode == CommUtil.ErrorCode.ERR_CANCEL)
                        {
                            ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
                            break;
                        }
                        else
                        {
                            ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_RECV_DATA;
                            break;
                        }
                    }

                    switch (FileSysProtocol.ReceiveDataCheck(DataField, command_div, msgType, cmdtype, cmddetail, sendseq))
                    {
                        case (int)FileSysProtocol.RecvMsgType.MSG_ACK:
                            // MSG_ACK carries the count at 12 and two more values at 16 and 20,
                            // which WriteTrnsProc uses for the progress bar; MSG_ACK_NUM carries
                            // only the count.
                            rcount = DataField[15] << 24
                                            | DataField[14] << 16
                                            | DataField[13] << 8
                                            | DataField[12];

                            pResult = DataField[19] << 24
                                            | DataField[18] << 16
                                            | DataField[17] << 8
                                            | DataField[16];

                            datarez = DataField[23] << 24
                                            | DataField[22] << 16
                                            | DataField[21] << 8
                                            | DataField[20];

                            if (wcount == 1)
                            {
                                wcount = 0;
                            }
                            break;
                        case (int)FileSysProtocol.RecvMsgType.MSG_ACK_NUM:
                            rcount = DataField[15] << 24
                                            | DataField[14] << 16
                                            | DataField[13] << 8
                                            | DataField[12];
                            break;
                        default:
                            ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_RECV_DATA;
                            break;
                    }
                }
                catch
                {
                    // Exceptions while reading a frame set RECV_DATA, which ends the while
                    // condition on the next check.
                    ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_RECV_DATA;
                }
            }

            // A final negative count, for example -1, becomes NACK and sends the erase abort.
            if (rcount < 0)
            {
                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_NACK;
            }

            switch (ret)
            {
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE:
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL:
                    EraseAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NACK:
                    EraseAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
                default:
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Sends the erase abort with no payload, then shows the cancel message on this worker
        /// thread and sets DlStatus to Complete. FromClearProc's finally later replaces that status
        /// with WaitComposite.
        /// </summary>
        private int EraseAbortProc(UsbDownloadInfo _deviceInfo, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int ret = 0;

            int command_div = 1;
            int msgType = 36;// ＦＳへの要求種別固定値
            int cmdtype = 52;
            int cmddetail = 80;
            int DataSize = 20;
            byte[] DataField = new byte[DataSize];
            int DataLen = 0;
            int SendSize = DataLen + 16;

            AnimateWaitIndicator(_formUsbMain, _deviceInfo);
            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, null, DataLen, 0, SendSize,
                                        ref DataField, 0, DataSize, T_O_NOACC);

            ////ユーザーキャンセルのメッセージ
            System.Windows.Forms.MessageBox.Show(MessageTable.GetMessage("STR_52_0043"), MessageTable.GetResString(_formUsbMain.Name, _formUsbMain.Name), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            _deviceInfo.DlStatus = UsbDownloadInfo.DownloadStatus.Complete;

            return ret;
        }

        /// <summary>
        /// Sends the erase stop with no payload; a cancel or a NACK sends the erase abort.
        /// </summary>
        private int EraseStopProc(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int ret = 0;

            int command_div = 1;
            int msgType = 36;// ＦＳへの要求種別固定値
            int cmdtype = 53;
            int cmddetail = 80;
            int DataSize = 20;
            byte[] DataField = new byte[DataSize];
            int DataLen = 0;
            int SendSize = DataLen + 16;
            AnimateWaitIndicator(_formUsbMain, _deviceInfo);

            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, null, DataLen, 0, SendSize,
                                        ref DataField, 0, DataSize, T_O_NOACC);

            CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
            if (cancelFlag)
            {
                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
            }

            switch (ret)
            {
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE:
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL:
                    EraseAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NACK:
                    EraseAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
                default:
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Starts the resource write under msgType 37 (cmdtype 49 to 53 for start, exec, wait,
        /// abort and stop). It sets DlStatus to EndComposite and, on a cancel, sends WriteAbortProc
        /// itself and returns ERR_CODE_CANCEL.
        /// </summary>
        private int WriteStartProc(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int ret = 0;

            int command_div = 1;
            int msgType = 37;// ＦＳへの要求種別固定値
            int cmdtype = 49;
            int cmddetail = 80;
            int DataSize = 20;
            byte[] DataField = new byte[DataSize];
            int DataLen = 0;
            int SendSize = DataLen + 16;
            // 処理中のステータスを更新
            _deviceInfo.DlStatus = UsbDownloadInfo.DownloadStatus.EndComposite;

            AnimateWaitIndicator(_formUsbMain, _deviceInfo);
            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, null, DataLen, 0, SendSize,
                                        ref DataField, 0, DataSize, T_O_NOACC);

            CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
            if (cancelFlag)
            {
                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
                WriteAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
            }

            return ret;
        }

        /// <summary>
        /// Sends the second write command with no payload; a cancel or a NACK sends WriteAbortProc.
        /// </summary>
        private int WriteExecProc(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int ret = 0;

            int command_div = 1;
            int msgType = 37;// ＦＳへの要求種別固定値
            int cmdtype = 50;
            int cmddetail = 80;
            int DataSize = 20;
            byte[] DataField = new byte[DataSize];
            int DataLen = 0;
            int SendSize = DataLen + 16;

            AnimateWaitIndicator(_formUsbMain, _deviceInfo);

            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, null, DataLen, 0, SendSize,
                                        ref DataField, 0, DataSize, T_O_NOACC);

            CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
            if (cancelFlag)
            {
                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
            }

            switch (ret)
            {
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE:
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL:
                    WriteAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NACK:
                    WriteAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
                default:
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Wait loop for the resource write, built like EraseTrnsProc for msgType 37, which also
        /// moves the progress bar. On a negative final count it copies bytes 12..15, the same
        /// negative count, into DownloadProcFlag and sends no abort, leaving TaskUSBSerialDownload
        /// to pick the message and stop retries. DownloadProcFlag is cleared on entry.
        /// </summary>
        private int WriteTrnsProc(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum, ref int DownloadProcFlag)
        {
            int sendseq = SendSeqNum - 1;
            int ret = 0;
            CommUtil.ErrorCode pErrCode = 0;
            int wcount = 1;
            int rcount = 2;
            int datarez = 0;
            int pResult = 0;
            DownloadProcFlag = 0;
            int command_div = 1;
            int msgType = 37;// ＦＳへの要求種別固定値
            int cmdtype = 51;
            int cmddetail = 80;
            int DataSize = 28;
            byte[] DataField = new byte[DataSize];
            while (rcount == 2 && ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
            {
                try
                {
                    AnimateWaitIndicator(_formUsbMain, _deviceInfo);
                    //受信
                    pErrCode = _deviceInfo.FSProtocol.RecvData(ref DataField, 0, T_O_INACC_W, ref cancelFlag);

                    CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
                    if (cancelFlag)
                    {
                        pErrCode = CommUtil.ErrorCode.ERR_CANCEL;
                    }

                    if (pErrCode != CommUtil.ErrorCode.ERR_NONE)
                    {
                        if (pErrCode == CommUtil.ErrorCode.ERR_TIMEOUT)
                        {
                            ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_TIMEOUT;
                            break;
                        }
                        else if (pErrCode == CommUtil.ErrorCode.ERR_CANCEL)
                        {
                            ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
                            break;
                        }
                        else
                        {
                            ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_RECV_DATA;
                            break;
                        }
                    }

                    switch (FileSysProtocol.ReceiveDataCheck(DataField, command_div, msgType, cmdtype, cmddetail, sendseq))
                    {
                        case (int)FileSysProtocol.RecvMsgType.MSG_ACK:
                            rcount = DataField[15] << 24
                                            | DataField[14] << 16
                                            | DataField[13] << 8
                                            | DataField[12];

                            pResult = DataField[19] << 24
                                            | DataField[18] << 16
                                            | DataField[17] << 8
                                            | DataField[16];

                            datarez = DataField[23] << 24
                                            | DataField[22] << 16
                                            | DataField[21] << 8
                                            | DataField[20];

                            if (wcount == 1)
                            {
                                wcount = 0;
                            }

                            // Maps the ratio of the value at bytes 20..23 to the one at 16..19
                            // onto the 42 points between 50 and 92, capped at 92 before 50 is
                            // added. For example, 30 of 60 gives 0.5 × 42 = 21, so the bar shows
                            // 71.
                            float rez = (float)datarez / pResult * (PROGRESS_WRITE - PROGRESS_TRANSFER_BACKUP);
                            if (rez > PROGRESS_WRITE)
                            {
                                rez = PROGRESS_WRITE;
                            }
                            _deviceInfo.ProgressTrans = PROGRESS_TRANSFER_BACKUP + (int)rez;

                            break;
                        case (int)FileSysProtocol.RecvMsgType.MSG_ACK_NUM:
                            rcount = DataField[15] << 24
                                            | DataField[14] << 16
                                            | DataField[13] << 8
                                            | DataField[12];
                            break;
                        default:
                            ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_RECV_DATA;
                            break;
                    }
                }
                catch (Exception)
                {
                    ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_RECV_DATA;
                }
            }

            if (rcount < 0)
            {
                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_NACK;
            }

            switch (ret)
            {
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE:
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL:
                    WriteAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NACK:
                    // Bytes 12..15 hold the count that was negative, so DownloadProcFlag ends up
                    // nonzero; -1 here, for example, makes TaskUSBSerialDownload set endFlag.
                    DownloadProcFlag = DataField[15] << 24
                                                | DataField[14] << 16
                                                | DataField[13] << 8
                                                | DataField[12];
                    break;
                default:
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Sets SendSeqNum to 1 before sending the write abort, and the ref passes that reset back
        /// to the caller. It waits up to T_O_INACC_W, then shows the cancel message on this worker
        /// thread and sets DlStatus to Complete.
        /// </summary>
        private int WriteAbortProc(UsbDownloadInfo _deviceInfo, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int ret = 0;

            int command_div = 1;
            int msgType = 37;// ＦＳへの要求種別固定値
            int cmdtype = 52;
            int cmddetail = 80;
            int DataSize = 20;
            byte[] DataField = new byte[DataSize];
            int DataLen = 0;
            int SendSize = DataLen + 16;
            SendSeqNum = 1;
            AnimateWaitIndicator(_formUsbMain, _deviceInfo);
            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, null, DataLen, 0, SendSize,
                                        ref DataField, 0, DataSize, T_O_INACC_W);

            ////ユーザーキャンセルのメッセージ
            System.Windows.Forms.MessageBox.Show(MessageTable.GetMessage("STR_52_0043"), MessageTable.GetResString(_formUsbMain.Name, _formUsbMain.Name), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            _deviceInfo.DlStatus = UsbDownloadInfo.DownloadStatus.Complete;
            return ret;
        }

        /// <summary>
        /// Ends the resource write with no payload; a cancel or a NACK sends WriteAbortProc.
        /// </summary>
        private int WriteStopProc(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int ret = 0;

            int command_div = 1;
            int msgType = 37;// ＦＳへの要求種別固定値
            int cmdtype = 53;
            int cmddetail = 80;
            int DataSize = 20;
            byte[] DataField = new byte[DataSize];
            int DataLen = 0;
            int SendSize = DataLen + 16;

            AnimateWaitIndicator(_formUsbMain, _deviceInfo);

            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, null, DataLen, 0, SendSize,
                                        ref DataField, 0, DataSize, T_O_NOACC);

            CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
            if (cancelFlag)
            {
                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
            }

            switch (ret)
            {
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE:
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL:
                    WriteAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NACK:
                    WriteAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
                default:
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Begins the runtime write under msgType 39 with a reply wait of 40000, longer than
        /// T_O_NOACC. A cancel sends WriteRuntimeAbortProc and returns ERR_CODE_CANCEL.
        /// </summary>
        private int WriteRuntimeStartProc(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int ret = 0;

            int command_div = 1;
            int msgType = 39;// ＦＳへの要求種別固定値
            int cmdtype = 49;
            int cmddetail = 80;
            int DataSize = 20;
            byte[] DataField = new byte[DataSize];
            int DataLen = 0;
            int SendSize = DataLen + 16;

            AnimateWaitIndicator(_formUsbMain, _deviceInfo);

            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, null, DataLen, 0, SendSize,
                                        ref DataField, 0, DataSize, 40000);

            CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
            if (cancelFlag)
            {
                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
                WriteRuntimeAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
            }

            return ret;
        }

        /// <summary>
        /// Sends the second runtime-write command with no payload; a cancel or a NACK sends
        /// WriteRuntimeAbortProc.
        /// </summary>
        private int WriteRuntimeExecProc(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int ret = 0;

            int command_div = 1;
            int msgType = 39;// ＦＳへの要求種別固定値
            int cmdtype = 50;
            int cmddetail = 80;
            int DataSize = 20;
            byte[] DataField = new byte[DataSize];
            int DataLen = 0;
            int SendSize = DataLen + 16;

            AnimateWaitIndicator(_formUsbMain, _deviceInfo);

            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, null, DataLen, 0, SendSize,
                                        ref DataField, 0, DataSize, T_O_NOACC);

            CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
            if (cancelFlag)
            {
                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
            }

            switch (ret)
            {
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE:
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL:
                    WriteRuntimeAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NACK:
                    WriteRuntimeAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
                default:
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Runtime-write wait loop for msgType 39. It works like WriteTrnsProc but does not update
        /// the progress bar, and a negative count is copied into DownloadProcFlag without an abort.
        /// </summary>
        private int WriteRuntimeTrnsProc(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum, ref int DownloadProcFlag)
        {
            int sendseq = SendSeqNum - 1;
            int ret = 0;
            CommUtil.ErrorCode pErrCode = 0;
            int wcount = 1;
            int rcount = 2;
            int datarez = 0;
            int pResult = 0;
            DownloadProcFlag = 0;
            int command_div = 1;
            int msgType = 39;// ＦＳへの要求種別固定値
            int cmdtype = 51;
            int cmddetail = 80;
            int DataSize = 28;

            byte[] DataField = new byte[DataSize];
            while (rcount == 2 && ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
            {
                try
                {
                    AnimateWaitIndicator(_formUsbMain, _deviceInfo);
                    //受信
                    pErrCode = _deviceInfo.FSProtocol.RecvData(ref DataField, 0, T_O_INACC_W, ref cancelFlag);

                    CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
                    if (cancelFlag)
                    {
                        pErrCode = CommUtil.ErrorCode.ERR_CANCEL;
                    }

                    if (pErrCode != CommUtil.ErrorCode.ERR_NONE)
                    {
                        if (pErrCode == CommUtil.ErrorCode.ERR_TIMEOUT)
                        {
                            ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_TIMEOUT;
                            break;
                        }
                        else if (pErrCode == CommUtil.ErrorCode.ERR_CANCEL)
                        {
                            ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
                            break;
                        }
                        else
                        {
                            ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_RECV_DATA;
                            break;
                        }
                    }

                    switch (FileSysProtocol.ReceiveDataCheck(DataField, command_div, msgType, cmdtype, cmddetail, sendseq))
                    {
                        case (int)FileSysProtocol.RecvMsgType.MSG_ACK:
                            rcount = DataField[15] << 24
                                            | DataField[14] << 16
                                            | DataField[13] << 8
                                            | DataField[12];

                            pResult = DataField[19] << 24
                                            | DataField[18] << 16
                                            | DataField[17] << 8
                                            | DataField[16];

                            datarez = DataField[23] << 24
                                            | DataField[22] << 16
                                            | DataField[21] << 8
                                            | DataField[20];

                            if (wcount == 1)
                            {
                                wcount = 0;
                            }
                            break;
                        case (int)FileSysProtocol.RecvMsgType.MSG_ACK_NUM:
                            rcount = DataField[15] << 24
                                            | DataField[14] << 16
                                            | DataField[13] << 8
                                            | DataField[12];
                            break;
                        default:
                            ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_RECV_DATA;
                            break;
                    }
                }
                catch (Exception)
                {
                    ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_RECV_DATA;
                }
            }

            if (rcount < 0)
            {
                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_NACK;
            }

            switch (ret)
            {
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE:
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL:
                    WriteRuntimeAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NACK:
                    DownloadProcFlag = DataField[15] << 24
                                                | DataField[14] << 16
                                                | DataField[13] << 8
                                                | DataField[12];
                    break;
                default:
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Sets SendSeqNum to 1, sends the runtime-write abort with a T_O_INACC_W wait, then shows
        /// the cancel message on this worker thread and sets DlStatus to Complete.
        /// </summary>
        private int WriteRuntimeAbortProc(UsbDownloadInfo _deviceInfo, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int ret = 0;

            int command_div = 1;
            int msgType = 39;// ＦＳへの要求種別固定値
            int cmdtype = 52;
            int cmddetail = 80;
            int DataSize = 20;
            byte[] DataField = new byte[DataSize];
            int DataLen = 0;
            int SendSize = DataLen + 16;

            SendSeqNum = 1;
            AnimateWaitIndicator(_formUsbMain, _deviceInfo);
            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, null, DataLen, 0, SendSize,
                                        ref DataField, 0, DataSize, T_O_INACC_W);

            ////ユーザーキャンセルのメッセージ
            System.Windows.Forms.MessageBox.Show(MessageTable.GetMessage("STR_52_0043"), MessageTable.GetResString(_formUsbMain.Name, _formUsbMain.Name), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            _deviceInfo.DlStatus = UsbDownloadInfo.DownloadStatus.Complete;
            return ret;
        }

        /// <summary>
        /// Ends the runtime write with no payload; a cancel or a NACK sends WriteRuntimeAbortProc.
        /// </summary>
        private int WriteRuntimeStopProc(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int ret = 0;

            int command_div = 1;
            int msgType = 39;// ＦＳへの要求種別固定値
            int cmdtype = 53;
            int cmddetail = 80;
            int DataSize = 20;
            byte[] DataField = new byte[DataSize];
            int DataLen = 0;
            int SendSize = DataLen + 16;

            AnimateWaitIndicator(_formUsbMain, _deviceInfo);

            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, null, DataLen, 0, SendSize,
                                        ref DataField, 0, DataSize, T_O_NOACC);

            CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
            if (cancelFlag)
            {
                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
            }

            switch (ret)
            {
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE:
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL:
                    WriteRuntimeAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NACK:
                    WriteRuntimeAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
                default:
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Begins the project write under msgType 41 with a 40000 wait. Unlike the other start
        /// steps, a cancel is acted on only when this command succeeded; a failed start returns its
        /// own code without an abort.
        /// </summary>
        private int WriteIscpiStartProc(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int ret = 0;

            int command_div = 1;
            int msgType = 41;// ＦＳへの要求種別固定値
            int cmdtype = 49;
            int cmddetail = 80;
            int DataSize = 20;
            byte[] DataField = new byte[DataSize];
            int DataLen = 0;
            int SendSize = DataLen + 16;

            AnimateWaitIndicator(_formUsbMain, _deviceInfo);

            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, null, DataLen, 0, SendSize,
                                        ref DataField, 0, DataSize, 40000);

            CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
            if (cancelFlag && ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
            {
                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
                WriteIscpiAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
            }

            return ret;
        }

        /// <summary>
        /// Sends the second project-write command with no payload; a cancel or a NACK sends
        /// WriteIscpiAbortProc.
        /// </summary>
        private int WriteIscpiExecProc(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int ret = 0;

            int command_div = 1;
            int msgType = 41;// ＦＳへの要求種別固定値
            int cmdtype = 50;
            int cmddetail = 80;
            int DataSize = 20;
            byte[] DataField = new byte[DataSize];
            int DataLen = 0;
            int SendSize = DataLen + 16;

            AnimateWaitIndicator(_formUsbMain, _deviceInfo);

            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, null, DataLen, 0, SendSize,
                                        ref DataField, 0, DataSize, T_O_NOACC);

            CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
            if (cancelFlag)
            {
                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
            }

            switch (ret)
            {
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE:
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL:
                    WriteIscpiAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NACK:
                    WriteIscpiAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
                default:
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Project-write wait loop for msgType 41. It works like the runtime one: no progress
        /// update, and a negative final count is copied into DownloadProcFlag without an abort.
        /// </summary>
        private int WriteIscpiTrnsProc(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum, ref int DownloadProcFlag)
        {
            int sendseq = SendSeqNum - 1;
            int ret = 0;
            CommUtil.ErrorCode pErrCode = 0;
            int wcount = 1;
            int rcount = 2;
            int datarez = 0;
            int pResult = 0;
            DownloadProcFlag = 0;
            int command_div = 1;
            int msgType = 41;// ＦＳへの要求種別固定値
            int cmdtype = 51;
            int cmddetail = 80;
            int DataSize = 28;

            byte[] DataField = new byte[DataSize];
            while (rcount == 2 && ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
            {
                try
                {
                    AnimateWaitIndicator(_formUsbMain, _deviceInfo);
                    //受信
                    pErrCode = _deviceInfo.FSProtocol.RecvData(ref DataField, 0, T_O_INACC_W, ref cancelFlag);

                    CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
                    if (cancelFlag)
                    {
                        pErrCode = CommUtil.ErrorCode.ERR_CANCEL;
                    }

                    if (pErrCode != CommUtil.ErrorCode.ERR_NONE)
                    {
                        if (pErrCode == CommUtil.ErrorCode.ERR_TIMEOUT)
                        {
                            ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_TIMEOUT;
                            break;
                        }
                        else if (pErrCode == CommUtil.ErrorCode.ERR_CANCEL)
                        {
                            ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
                            break;
                        }
                        else
                        {
                            ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_RECV_DATA;
                            break;
                        }
                    }

                    switch (FileSysProtocol.ReceiveDataCheck(DataField, command_div, msgType, cmdtype, cmddetail, sendseq))
                    {
                        case (int)FileSysProtocol.RecvMsgType.MSG_ACK:
                            rcount = DataField[15] << 24
                                            | DataField[14] << 16
                                            | DataField[13] << 8
                                            | DataField[12];

                            pResult = DataField[19] << 24
                                            | DataField[18] << 16
                                            | DataField[17] << 8
                                            | DataField[16];

                            datarez = DataField[23] << 24
                                            | DataField[22] << 16
                                            | DataField[21] << 8
                                            | DataField[20];

                            if (wcount == 1)
                            {
                                wcount = 0;
                            }
                            break;
                        case (int)FileSysProtocol.RecvMsgType.MSG_ACK_NUM:
                            rcount = DataField[15] << 24
                                            | DataField[14] << 16
                                            | DataField[13] << 8
                                            | DataField[12];
                            break;
                        default:
                            ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_RECV_DATA;
                            break;
                    }
                }
                catch (Exception)
                {
                    ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_RECV_DATA;
                }
            }

            if (rcount < 0)
            {
                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_NACK;
            }

            switch (ret)
            {
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE:
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL:
                    WriteIscpiAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NACK:
                    DownloadProcFlag = DataField[15] << 24
                                                | DataField[14] << 16
                                                | DataField[13] << 8
                                                | DataField[12];
                    break;
                default:
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Sets SendSeqNum to 1, sends the project-write abort with a T_O_INACC_W wait, then shows
        /// the cancel message on this worker thread and sets DlStatus to Complete.
        /// </summary>
        private int WriteIscpiAbortProc(UsbDownloadInfo _deviceInfo, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int ret = 0;

            int command_div = 1;
            int msgType = 41;// ＦＳへの要求種別固定値
            int cmdtype = 52;
            int cmddetail = 80;
            int DataSize = 20;
            byte[] DataField = new byte[DataSize];
            int DataLen = 0;
            int SendSize = DataLen + 16;

            SendSeqNum = 1;
            AnimateWaitIndicator(_formUsbMain, _deviceInfo);
            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, null, DataLen, 0, SendSize,
                                        ref DataField, 0, DataSize, T_O_INACC_W);

            ////ユーザーキャンセルのメッセージ
            System.Windows.Forms.MessageBox.Show(MessageTable.GetMessage("STR_52_0043"), MessageTable.GetResString(_formUsbMain.Name, _formUsbMain.Name), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            _deviceInfo.DlStatus = UsbDownloadInfo.DownloadStatus.Complete;
            return ret;
        }

        /// <summary>
        /// Ends the project write. It waits T_O_NOACC when a backup write follows (TransBackup
        /// true) and T_O_INACC_W when none does. A cancel or a NACK sends WriteIscpiAbortProc.
        /// </summary>
        private int WriteIscpiStopProc(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int ret = 0;

            int command_div = 1;
            int msgType = 41;// ＦＳへの要求種別固定値
            int cmdtype = 53;
            int cmddetail = 80;
            int DataSize = 20;
            byte[] DataField = new byte[DataSize];
            int DataLen = 0;
            int SendSize = DataLen + 16;
            uint wait_timeout = T_O_NOACC;

            AnimateWaitIndicator(_formUsbMain, _deviceInfo);
            if (_deviceInfo.TransBackup == false)
            {
                wait_timeout = T_O_INACC_W;
            }
            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, null, DataLen, 0, SendSize,
                                        ref DataField, 0, DataSize, wait_timeout);

            CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
            if (cancelFlag)
            {
                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
            }

            switch (ret)
            {
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE:
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL:
                    WriteIscpiAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NACK:
                    WriteIscpiAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
                default:
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Begins the backup write under msgType 43 with a 40000 wait; a cancel sends
        /// WriteBackupAbortProc and returns ERR_CODE_CANCEL.
        /// </summary>
        private int WriteBackupStartProc(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int ret = 0;

            int command_div = 1;
            int msgType = 43;// ＦＳへの要求種別固定値
            int cmdtype = 49;
            int cmddetail = 80;
            int DataSize = 20;
            byte[] DataField = new byte[DataSize];
            int DataLen = 0;
            int SendSize = DataLen + 16;

            AnimateWaitIndicator(_formUsbMain, _deviceInfo);

            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, null, DataLen, 0, SendSize,
                                        ref DataField, 0, DataSize, 40000);

            CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
            if (cancelFlag)
            {
                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
                WriteBackupAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
            }

            return ret;
        }

        /// <summary>
        /// Sends the second backup-write command with no payload; a cancel or a NACK sends
        /// WriteBackupAbortProc.
        /// </summary>
        private int WriteBackupExecProc(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int ret = 0;

            int command_div = 1;
            int msgType = 43;// ＦＳへの要求種別固定値
            int cmdtype = 50;
            int cmddetail = 80;
            int DataSize = 20;
            byte[] DataField = new byte[DataSize];
            int DataLen = 0;
            int SendSize = DataLen + 16;

            AnimateWaitIndicator(_formUsbMain, _deviceInfo);

            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, null, DataLen, 0, SendSize,
                                        ref DataField, 0, DataSize, T_O_NOACC);

            CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
            if (cancelFlag)
            {
                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
            }

            switch (ret)
            {
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE:
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL:
                    WriteBackupAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NACK:
                    WriteBackupAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
                default:
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Backup-write wait loop for msgType 43, otherwise like the project one, with a negative
        /// final count copied into DownloadProcFlag.
        /// </summary>
        private int WriteBackupTrnsProc(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum, ref int DownloadProcFlag)
        {
            int sendseq = SendSeqNum - 1;
            int ret = 0;
            CommUtil.ErrorCode pErrCode = 0;
            int wcount = 1;
            int rcount = 2;
            int datarez = 0;
            int pResult = 0;
            DownloadProcFlag = 0;
            int command_div = 1;
            int msgType = 43;// ＦＳへの要求種別固定値
            int cmdtype = 51;
            int cmddetail = 80;
            int DataSize = 28;

            byte[] DataField = new byte[DataSize];
            while (rcount == 2 && ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
            {
                try
                {
                    AnimateWaitIndicator(_formUsbMain, _deviceInfo);
                    //受信
                    pErrCode = _deviceInfo.FSProtocol.RecvData(ref DataField, 0, T_O_INACC_W, ref cancelFlag);

                    CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);

                    // Here a cancel sets ret rather than pErrCode, so a frame that did arrive is
                    // still examined before the loop ends on the changed ret. A negative count in
                    // that frame then turns the result into NACK instead of CANCEL.
                    if (cancelFlag)
                    {
                        ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
                    }

                    if (pErrCode != CommUtil.ErrorCode.ERR_NONE)
                    {
                        if (pErrCode == CommUtil.ErrorCode.ERR_TIMEOUT)
                        {
                            ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_TIMEOUT;
                            break;
                        }
                        else if (pErrCode == CommUtil.ErrorCode.ERR_CANCEL)
                        {
                            ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
                            break;
                        }
                        else
                        {
                            ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_RECV_DATA;
                            break;
                        }
                    }

                    switch (FileSysProtocol.ReceiveDataCheck(DataField, command_div, msgType, cmdtype, cmddetail, sendseq))
                    {
                        case (int)FileSysProtocol.RecvMsgType.MSG_ACK:
                            rcount = DataField[15] << 24
                                            | DataField[14] << 16
                                            | DataField[13] << 8
                                            | DataField[12];

                            pResult = DataField[19] << 24
                                            | DataField[18] << 16
                                            | DataField[17] << 8
                                            | DataField[16];

                            datarez = DataField[23] << 24
                                            | DataField[22] << 16
                                            | DataField[21] << 8
                                            | DataField[20];

                            if (wcount == 1)
                            {
                                wcount = 0;
                            }
                            break;
                        case (int)FileSysProtocol.RecvMsgType.MSG_ACK_NUM:
                            rcount = DataField[15] << 24
                                            | DataField[14] << 16
                                            | DataField[13] << 8
                                            | DataField[12];
                            break;
                        default:
                            ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_RECV_DATA;
                            break;
                    }
                }
                catch (Exception)
                {
                    ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_RECV_DATA;
                }
            }

            if (rcount < 0)
            {
                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_NACK;
            }

            switch (ret)
            {
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE:
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL:
                    WriteBackupAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NACK:
                    DownloadProcFlag = DataField[15] << 24
                                                | DataField[14] << 16
                                                | DataField[13] << 8
                                                | DataField[12];
                    break;
                default:
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Sets SendSeqNum to 1, sends the backup-write abort with a T_O_INACC_W wait, then shows
        /// the cancel message on this worker thread and sets DlStatus to Complete.
        /// </summary>
        private int WriteBackupAbortProc(UsbDownloadInfo _deviceInfo, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int ret = 0;

            int command_div = 1;
            int msgType = 43;// ＦＳへの要求種別固定値
            int cmdtype = 52;
            int cmddetail = 80;
            int DataSize = 20;
            byte[] DataField = new byte[DataSize];
            int DataLen = 0;
            int SendSize = DataLen + 16;

            SendSeqNum = 1;
            AnimateWaitIndicator(_formUsbMain, _deviceInfo);
            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, null, DataLen, 0, SendSize,
                                        ref DataField, 0, DataSize, T_O_INACC_W);

            ////ユーザーキャンセルのメッセージ
            System.Windows.Forms.MessageBox.Show(MessageTable.GetMessage("STR_52_0043"), MessageTable.GetResString(_formUsbMain.Name, _formUsbMain.Name), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            _deviceInfo.DlStatus = UsbDownloadInfo.DownloadStatus.Complete;
            return ret;
        }

        /// <summary>
        /// Ends the backup write, waiting T_O_INACC_W for the reply; a cancel or a NACK sends
        /// WriteBackupAbortProc.
        /// </summary>
        private int WriteBackupStopProc(UsbDownloadInfo _deviceInfo, String _deviceLocationId, FrmUsbMain _formUsbMain, ref String ErrMessage, ref int SendSeqNum)
        {
            int ret = 0;

            int command_div = 1;
            int msgType = 43;// ＦＳへの要求種別固定値
            int cmdtype = 53;
            int cmddetail = 80;
            int DataSize = 20;
            byte[] DataField = new byte[DataSize];
            int DataLen = 0;
            int SendSize = DataLen + 16;

            AnimateWaitIndicator(_formUsbMain, _deviceInfo);

            ret = _deviceInfo.FSProtocol.SENDandRECV(command_div, msgType, cmdtype, cmddetail, ref SendSeqNum, null, DataLen, 0, SendSize,
                                        ref DataField, 0, DataSize, T_O_INACC_W);

            CheckPressedCancel(_deviceLocationId, _formUsbMain, ref cancelFlag);
            if (cancelFlag)
            {
                ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL;
            }

            switch (ret)
            {
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE:
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_CANCEL:
                    WriteBackupAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
                case (int)FileSysProtocol.ErrorCode.ERR_CODE_NACK:
                    WriteBackupAbortProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    break;
                default:
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Maps the NACK reason from a transfer response to one of the STR_55 messages. A value not
        /// listed leaves ErrMessage as it was, so the caller's earlier text is what the user sees.
        /// </summary>
        private void NackErrDisp(int pResult, ref String ErrMessage)
        {
            switch (pResult)
            {
                case (int)FileSysProtocol.DownloadNackResult.ERR_CODE_SIZE:
                    ErrMessage = MessageTable.GetMessage("STR_55_0001");
                    break;
                case (int)FileSysProtocol.DownloadNackResult.ERR_CODE_CRC32:
                    ErrMessage = MessageTable.GetMessage("STR_55_0002");
                    break;
                case (int)FileSysProtocol.DownloadNackResult.ERR_CODE_BUFFER_FULL:
                    ErrMessage = MessageTable.GetMessage("STR_55_0003");
                    break;
                case (int)FileSysProtocol.DownloadNackResult.ERR_CODE_BIN_SIZE_OVER:
                    ErrMessage = MessageTable.GetMessage("STR_55_0004");
                    break;
                case (int)FileSysProtocol.DownloadNackResult.ERR_CODE_BIN_NUM_OVER:
                    ErrMessage = MessageTable.GetMessage("STR_55_0005");
                    break;
                case (int)FileSysProtocol.DownloadNackResult.ERR_CODE_ARGMENT:
                    ErrMessage = MessageTable.GetMessage("STR_55_0006");
                    break;
                case (int)FileSysProtocol.DownloadNackResult.ERR_CODE_CODE_NAME:
                    ErrMessage = MessageTable.GetMessage("STR_55_0007");
                    break;
                case (int)FileSysProtocol.DownloadNackResult.ERR_CODE_STATE:
                    ErrMessage = MessageTable.GetMessage("STR_55_0008");
                    break;
                case (int)FileSysProtocol.DownloadNackResult.ERR_CODE_EEPROM_READ:
                    ErrMessage = MessageTable.GetMessage("STR_55_0009");
                    break;
                case (int)FileSysProtocol.DownloadNackResult.ERR_CODE_EEPROM_WRITE:
                    ErrMessage = MessageTable.GetMessage("STR_55_0010");
                    break;
                case (int)FileSysProtocol.DownloadNackResult.ERR_CODE_CLEAR_DEVINFO:
                    ErrMessage = MessageTable.GetMessage("STR_55_0011");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// タスクの２．USBシリアルDL開始処理(ダウンロード)
        /// </summary>
        /// <param name="ErrMessage">エラーメッセージ</param>
        /// <returns>下記</returns>
        /// <remarks>処理結果</remarks>
        private int DownloadProc(UsbDownloadInfo _deviceInfo, ref String ErrMessage, FrmUsbMain _formUsbMain, String _deviceLocationId, InfoSOSA_CompiledProjectInfo ciprInfo,
                                        ref int SendSeqNum, ref int SendRscNum, ref int RecvRscNum, ref int DownloadProcFlag, ref DownloadProcMode DownloadMode)
        {
            // Runs the whole chain in a fixed order, each step only while ret is ERR_CODE_NONE,
            // and returns the first failing code. The steps are: hardware check, resource listing
            // and comparison, sending of new or changed files, device-only deletions, runtime (if
            // TransRuntime), project, backup, then the write sequences for resources, runtime,
            // project and backup. A NACK from any step is what TaskUSBSerialDownload answers with
            // its single erase-and-retry.
            try
            {
                int ret = (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE;

                AnimateWaitIndicator(_formUsbMain, _deviceInfo);

                // Mode is TRANS for every sending step and switches to WRITE at the first write
                // command, so TaskUSBSerialDownload can name the stage that failed.
                DownloadMode = DownloadProcMode.DOWNLOAD_MODE_TRANS;
                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    // Each run starts the sequence at 1, and the ref then carries it through every
                    // later step.
                    SendSeqNum = 1;
                    ret = HardwareProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                }
                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    ret = ResourceTProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                }
                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    ret = ResourceNProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                }
                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    // ResourceSProc and ResourceMProc do not talk to the device and return
                    // nothing, so ret is unchanged across them; exceptions they throw leave
                    // through the finally to TaskUSBSerialDownload.
                    ResourceSProc(_deviceInfo, _formUsbMain, ref ErrMessage);
                }
                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    ResourceMProc(_deviceInfo, _formUsbMain, ref ErrMessage);
                }
                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    ret = ResourceEndProc(_deviceInfo, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                }
                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    int transCount = 0;

                    // transCount is the number of local files to send, those marked 0 or 1.
                    sendcount = 1;
                    for (int i = 0; i < frCount; i++)
                    {
                        AnimateWaitIndicator(_formUsbMain, _deviceInfo);
                        if (frInfo[i].tMode == 0 || frInfo[i].tMode == 1)
                        {
                            transCount++;
                        }
                    }

                    // The bar is computed before each file from transNum, which starts at 1 and is
                    // raised first, so it runs one file ahead. With 4 files, file 1 gives 2/4 × 42
                    // = 21 and shows 23. File 4 gives 5/4 × 42 = 52.5, capped at 44, and shows 46.
                    // With transCount 0 the loop never reaches the division.
                    float transNum = 1;
                    for (int i = 0; i < frCount; i++)
                    {
                        AnimateWaitIndicator(_formUsbMain, _deviceInfo);
                        if (frInfo[i].tMode == 0 || frInfo[i].tMode == 1)
                        {
                            transNum++;
                            float rez = transNum / transCount * (PROGRESS_TRANSFER - PROGRESS_AUTH);
                            if (rez > PROGRESS_TRANSFER)
                            {
                                rez = PROGRESS_TRANSFER;
                            }
                            _deviceInfo.ProgressTrans = PROGRESS_AUTH + (int)rez;


                            // Each new or changed file is announced and then streamed; the first
                            // failure ends the loop and skips every later step.
                            ret = TransStartProc(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, ref SendSeqNum, frInfo[i]);
                            if (ret != (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                            {
                                break;
                            }
                            ret = TransTrnsVPackProc(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, ref SendSeqNum, frInfo[i], ref SendRscNum, ref RecvRscNum);
                            if (ret != (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                            {
                                break;
                            }
                        }
                    }
                }
                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    // Device-only resources are batched only after every local file has been sent.
                    ret = TransStartNProc(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, ref SendSeqNum, toInfo);
                }
                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    // Each later stage raises the bar to at least its milestone and never lowers
                    // it.
                    if (_deviceInfo.ProgressTrans < PROGRESS_TRANSFER_FIRMWARE)
                    {
                        _deviceInfo.ProgressTrans = PROGRESS_TRANSFER_FIRMWARE;
                    }

                    // The runtime is sent only when CMD_USD answered code 1 in TaskStartDownload.
                    if (_deviceInfo.TransRuntime)
                    {
                        ret = TransRuntimeStartProc(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                        if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                        {
                            ret = TransRuntimeTrnsVPackProc(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, ref SendSeqNum, ref SendRscNum, ref RecvRscNum);
                        }
                    }
                }
                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    if (_deviceInfo.ProgressTrans < PROGRESS_TRANSFER_DATALIST)
                    {
                        _deviceInfo.ProgressTrans = PROGRESS_TRANSFER_DATALIST;
                    }

                    // The compiled project is announced and streamed whenever the earlier steps
                    // succeeded.
                    ret = TransIscpiStartProc(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                    {
                        ret = TransIscpiTrnsVPackProc(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, ref SendSeqNum, ref SendRscNum, ref RecvRscNum);
                    }
                }
                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    if (_deviceInfo.ProgressTrans < PROGRESS_TRANSFER_BACKUP)
                    {
                        _deviceInfo.ProgressTrans = PROGRESS_TRANSFER_BACKUP;
                    }
                    //バックアップDL処理

                    ret = TransBackupStartProc(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                    if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                    {
                        ret = TransBackupTrnsVPackProc(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, ref SendSeqNum, ref SendRscNum, ref RecvRscNum);
                    }
                }
                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    // From here on a failure is reported as a write-stage error.
                    DownloadMode = DownloadProcMode.DOWNLOAD_MODE_WRITE;
                    ret = WriteStartProc(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                }
                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    ret = WriteExecProc(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                }
                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    ret = WriteTrnsProc(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, ref SendSeqNum, ref DownloadProcFlag);
                }
                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    ret = WriteStopProc(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                }
                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    if (_deviceInfo.ProgressTrans < PROGRESS_WRITE_FIRMWARE)
                    {
                        _deviceInfo.ProgressTrans = PROGRESS_WRITE_FIRMWARE;
                    }
                    // Runtime write steps run only when the runtime was sent.
                    if (_deviceInfo.TransRuntime)
                    {
                        ret = WriteRuntimeStartProc(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                        if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                        {
                            ret = WriteRuntimeExecProc(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                        }
                        if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                        {
                            ret = WriteRuntimeTrnsProc(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, ref SendSeqNum, ref DownloadProcFlag);
                        }
                        if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                        {
                            ret = WriteRuntimeStopProc(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                        }
                    }
                }
                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    if (_deviceInfo.ProgressTrans < PROGRESS_WRITE_DATALIST)
                    {
                        _deviceInfo.ProgressTrans = PROGRESS_WRITE_DATALIST;
                    }
                    ret = WriteIscpiStartProc(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                }
                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    ret = WriteIscpiExecProc(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                }
                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    ret = WriteIscpiTrnsProc(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, ref SendSeqNum, ref DownloadProcFlag);
                }
                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    ret = WriteIscpiStopProc(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                }
                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    if (_deviceInfo.ProgressTrans < PROGRESS_WRITE_BACKUP)
                    {
                        _deviceInfo.ProgressTrans = PROGRESS_WRITE_BACKUP;
                    }
                    // Backup write steps run whenever TransBackupStartProc sent a start, which is
                    // type 1 or 2; for type 2 no data was streamed, but the write sequence still
                    // runs.
                    if (_deviceInfo.TransBackup)
                    {
                        //バックアップDL書き込み処理

                        if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                        {
                            ret = WriteBackupStartProc(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                        }
                        if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                        {
                            ret = WriteBackupExecProc(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                        }
                        if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                        {
                            ret = WriteBackupTrnsProc(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, ref SendSeqNum, ref DownloadProcFlag);
                        }
                        if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                        {
                            ret = WriteBackupStopProc(_deviceInfo, _deviceLocationId, _formUsbMain, ref ErrMessage, ref SendSeqNum);
                        }

                    }
                }
                // Success clears the mode and sets WriteComplete; DownloadUsbProc then sets
                // Complete and 100 percent.
                if (ret == (int)FileSysProtocol.ErrorCode.ERR_CODE_NONE)
                {
                    DownloadMode = DownloadProcMode.DOWNLOAD_MODE_NONE;
                    _deviceInfo.DlStatus = UsbDownloadInfo.DownloadStatus.WriteComplete;
                }

                return ret;
            }
            finally
            {
            }
        }
    }

}
