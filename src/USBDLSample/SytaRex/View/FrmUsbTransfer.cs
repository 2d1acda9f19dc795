/*
 * Lets the user choose which project data goes to the device over USB and whether it is backed up,
 * then writes those choices into the UsbDownloadInfo given through SetUsbDownloadInfo and into the
 * shared InfoManager singleton. SetUsbDownloadInfo has to run before the start button or any
 * protocol button is used, since both rely on the fields it sets. Load seeds the controls from
 * InfoManager, the browse button validates and adopts a chosen .IScpi file, and the start button
 * commits the settings and returns OK. Hidden, disabled buttons each send one protocol request and
 * show the result.
 */
using System;
using System.IO;
using System.Windows.Forms;

using SytaRex.Model;
using InfoSOSA_Platform;

namespace SytaRex.View
{
    /// <summary>
    /// USBダウンロード転送データ決定フォーム。
    /// </summary>
    public partial class FrmUsbTransfer : Form
    {
        /// <summary>
        /// Target of the start button's writes; it stays null until SetUsbDownloadInfo runs.
        /// </summary>
        private UsbDownloadInfo m_currUsbDevInfo;
        /// <summary>
        /// Taken from the download info; every protocol button in this form calls through it.
        /// </summary>
        private FileSysProtocol m_fileProtocol;
        /// <summary>
        /// Filled by reference through GenerateProjInfo on load, browse or current-project start,
        /// and read back by GetCompileProjectName; it stays empty if none of those paths reaches
        /// GenerateProjInfo.
        /// </summary>
        private String m_CompileProjectName = "";
        private String m_ProjectName = "";

        /// <summary>
        /// コンストラクタ。
        /// </summary>
        public FrmUsbTransfer()
        {
            // The controls must exist before SetResourceString replaces their designer text.
            InitializeComponent();
            SetResourceString();
        }

        #region イベント
        /// <summary>
        /// 参照、プロジェクト混同可能
        /// </summary>
        /// <param name="bIsCurrentProject">編集中プロジェクトの場合はtrue</param>
        private void SetProjectPathMode(bool bIsCurrentProject)
        {
            // Current-project mode locks the browse button and path box, while browsed mode
            // unlocks them; both branches set the Window back color so the read-only path box
            // looks the same either way.
            if (bIsCurrentProject)
            {
                BtnBrowse.Enabled = false;
                TxtSourcePath.Enabled = false;
                TxtSourcePath.BackColor = System.Drawing.SystemColors.Window;
            }
            else
            {
                BtnBrowse.Enabled = true;
                TxtSourcePath.Enabled = true;
                TxtSourcePath.BackColor = System.Drawing.SystemColors.Window;
            }
        }

        /// <summary>
        /// コンパイルプロジェクト名を返す
        /// </summary>
        /// <returns>コンパイルプロジェクト名</returns>
        public string GetCompileProjectName()
        {
            return m_CompileProjectName;
        }

        /// <summary>
        /// プロジェクト名を返す
        /// </summary>
        /// <returns>プロジェクト名</returns>
        public string GetProjectName()
        {
            return m_ProjectName;
        }

        /// <summary>
        /// Must be called before the form is used: the start button writes into the stored info,
        /// and the protocol buttons use its FSProtocol.
        /// </summary>
        public void SetUsbDownloadInfo(UsbDownloadInfo _deviceInfo)
        {
            m_currUsbDevInfo = _deviceInfo;
            m_fileProtocol = _deviceInfo.FSProtocol;
        }

        /// <summary>
        /// 言語テーブルから文字列をセット
        /// </summary>
        private void SetResourceString()
        {
            // Each text is looked up by the form's Name plus the control's Name, for example
            // FrmUsbTransfer and BtnBrowse, replacing the text set in the designer.
            this.Text = MessageTable.GetResString(this.Name, this.Name);
            this.TabSourcePage1.Text = MessageTable.GetResString(this.Name, this.TabSourcePage1.Name);
            this.LblCurrentProject.Text = MessageTable.GetResString(this.Name, this.LblCurrentProject.Name);
            this.RbtnProjSrcCurrent.Text = MessageTable.GetResString(this.Name, this.RbtnProjSrcCurrent.Name);
            this.RbtnProjSrcBrowse.Text = MessageTable.GetResString(this.Name, this.RbtnProjSrcBrowse.Name);
            this.BtnBrowse.Text = MessageTable.GetResString(this.Name, this.BtnBrowse.Name);
            this.TabBackupPage1.Text = MessageTable.GetResString(this.Name, this.TabBackupPage1.Name);
            this.CbxProjBackup.Text = MessageTable.GetResString(this.Name, this.CbxProjBackup.Name);
            this.LblProjBackup1.Text = MessageTable.GetResString(this.Name, this.LblProjBackup1.Name);
            this.LblProjBackup2.Text = MessageTable.GetResString(this.Name, this.LblProjBackup2.Name);
            this.CbxRetainBackup.Text = MessageTable.GetResString(this.Name, this.CbxRetainBackup.Name);
            this.BtnStartDownload.Text = MessageTable.GetResString(this.Name, this.BtnStartDownload.Name);
            this.BtnCancelDownload.Text = MessageTable.GetResString(this.Name, this.BtnCancelDownload.Name);
        }

        /// <summary>
        /// ｷｬﾝｾﾙﾎﾞﾀﾝクリック
        /// </summary>
        /// <param name="sender">送信元オブジェクト</param>
        /// <param name="e">イベント引数</param>
        private void BtnCancelDownload_Click(object sender, EventArgs e)
        {
            // Closes without setting DialogResult, so the caller never receives OK from this path.
            this.Close();
        }

        /// <summary>
        /// 転送開始ボタンクリック
        /// </summary>
        /// <param name="sender">送信元オブジェクト</param>
        /// <param name="e">イベント引数</param>
        private void BtnStartDownload_Click(object sender, EventArgs e)
        {
            // プロジェクト名設定用ワーク文字列
            String tmpProjectFullPath = "";

            //転送制御に情報をセット
            if (RbtnProjSrcBrowse.Checked)      // 保存済みのデータ
            {
                // Browsed data needs a non-empty path box; otherwise an error is shown and the
                // form stays open, with DataSource already switched to BrowsedData and
                // ProjSourcePath cleared.
                m_currUsbDevInfo.DataSource = UsbDownloadInfo.DownloadDataSource.BrowsedData;
                m_currUsbDevInfo.ProjSourcePath = "";
                if (TxtSourcePath.TextLength > 0)
                {
                    m_currUsbDevInfo.ProjSourcePath = TxtSourcePath.Text;
                }
                else
                {
                    MessageBox.Show(MessageTable.GetMessage("ERR_52_0015"), "USBダウンロードエラー", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }
            else            // 編集中プロジェクト
            {
                // プロジェクト名取得
                InfoManager.Instance.SelectedProjFullPath = InfoManager.Instance.CurrentProjFullPath;
                // Re-derives the project and compile names from the path recorded at startup; only
                // the two names are kept in fields.
                InfoManager.Instance.GenerateProjInfo(InfoManager.Instance.SelectedProjFullPath,
                                                      ref tmpProjectFullPath,
                                                      ref m_ProjectName,
                                                      ref m_CompileProjectName);

                m_currUsbDevInfo.DataSource = UsbDownloadInfo.DownloadDataSource.CurrentProject;
                // The source path is the project directory held in InfoManager, which the browse
                // button may have changed.
                m_currUsbDevInfo.ProjSourcePath = InfoManager.Instance.CurrentProjPath;
            }

            m_currUsbDevInfo.ProjBackup = CbxProjBackup.Checked;
            // Stored in InfoManager so the next Load of this form restores the box.
            InfoManager.Instance.IsProjBackup = CbxProjBackup.Checked;

            // Backing up and retaining the old backup exclude each other: with backup on,
            // RetainBackup is forced false whatever the retain box shows.
            if (CbxProjBackup.Checked)              // バックアップする場合
            {
                m_currUsbDevInfo.RetainBackup = false;
            }
            else
            {
                m_currUsbDevInfo.RetainBackup = CbxRetainBackup.Checked;
            }
            
            // The OK result is set after Close and replaces the result Close records, so a modal
            // caller reads OK.
            this.Close();
            this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// 参照ボタン押下
        /// </summary>
        /// <param name="sender">送信元オブジェクト</param>
        /// <param name="e">イベント引数</param>
        private void btnBrowse_Click(object sender, EventArgs e)
        {
            // The default start folder is a Download subfolder of the user's Documents folder,
            // used only when InfoManager has no current project directory.
            var fullPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Rentaza\\Download");

            if (String.IsNullOrEmpty(InfoManager.Instance.CurrentProjPath))
            {
                openFileDialog.InitialDirectory = fullPath;
            }
            else
            {
                openFileDialog.InitialDirectory = InfoManager.Instance.CurrentProjPath;
            }
            openFileDialog.DefaultExt = ".IScpi";
            openFileDialog.Filter = MessageTable.GetMessage("FILTER_52_0000");
            // The dialog's return value is not checked; the code goes on only when FileName is
            // non-empty.
            openFileDialog.ShowDialog(this);

            if (!String.IsNullOrEmpty(openFileDialog.FileName))
            {
                string projPath = "";
                bool bConsistency = true;

                // A file counts as valid only when it loads as compiled data and passes
                // CheckIScpiFileConsistency; a null load or a failed check shows an error and
                // changes no state.
                var CompileData = InfoSOSA_CompiledProjectInfo.LoadCompileDataFromFile( openFileDialog.FileName);
                if (CompileData != null)
                {
                    if (!CompileData.CheckIScpiFileConsistency(openFileDialog.FileName))
                    {
                        bConsistency = false;
                    }
                }
                else
                {
                    bConsistency = false;
                }
                if (!bConsistency)
                {
                    MessageBox.Show(MessageTable.GetMessage("ERR_52_0022"), "USBダウンロードエラー", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Adopting the file moves CurrentProjPath to its directory, which becomes the next
                // browse start folder and the current-project source path, while
                // SelectedProjFullPath lets the next Load restore this choice.
                InfoManager.Instance.CurrentProjPath = Path.GetDirectoryName(openFileDialog.FileName);

                InfoManager.Instance.SelectedProjFullPath = openFileDialog.FileName;
                InfoManager.Instance.GenerateProjInfo(openFileDialog.FileName,
                                                      ref projPath, 
                                                      ref m_ProjectName,
                                                      ref m_CompileProjectName);

                TxtSourcePath.Text = projPath;
            }
        }

        /// <summary>
        /// フォームロード
        /// </summary>
        /// <param name="sender">送信元オブジェクト</param>
        /// <param name="e">イベント引数</param>
        private void FrmUsbTransfer_Load(object sender, EventArgs e)
        {
            // Stand-alone runs default to browsed data with the current-project choice disabled;
            // builder runs fill the path box with the current project directory.
            RbtnProjSrcBrowse.Checked = InfoManager.Instance.IsStandAlone;
            // This explicit call fixes the final enable state, because both radio handlers apply
            // their mode on any change, including when their own button becomes unchecked.
            SetProjectPathMode(!InfoManager.Instance.IsStandAlone);

            if (InfoManager.Instance.IsStandAlone)
            {
                RbtnProjSrcCurrent.Enabled = false;
            }
            else
            {
                TxtSourcePath.Text = InfoManager.Instance.CurrentProjPath;
            }

            // フルパスがセットされていれば、参照モードの初期操作に設定する(同じディレクトリの複数編成対応)
            if (!String.IsNullOrEmpty(InfoManager.Instance.SelectedProjFullPath))
            {
                // A path recorded by an earlier browse or start overrides the text set above and
                // reloads both names.
                string projPath = "";

                InfoManager.Instance.GenerateProjInfo(InfoManager.Instance.SelectedProjFullPath,
                                                      ref projPath, 
                                                      ref m_ProjectName,
                                                      ref m_CompileProjectName);

                TxtSourcePath.Text = projPath;
            }

            // Order matters: the retain box is restored first, and setting the backup box then
            // fires its handler only if it changes from the unchecked default, so IsProjBackup
            // true clears and disables retain, while false keeps the stored retain value.
            CbxRetainBackup.Checked = InfoManager.Instance.IsRetainBackup;
            CbxProjBackup.Checked = InfoManager.Instance.IsProjBackup;
        }

        /// <summary>
        /// ラジオボタン状態チェンジ
        /// </summary>
        /// <param name="sender">送信元オブジェクト</param>
        /// <param name="e">イベント引数</param>
        private void rbtnProjSrcCurrent_CheckedChanged(object sender, EventArgs e)
        {
            // Runs on both checking and unchecking, since Checked is not tested.
            SetProjectPathMode(true);
        }

        /// <summary>
        /// ラジオボタン状態チェンジ
        /// </summary>
        /// <param name="sender">送信元オブジェクト</param>
        /// <param name="e">イベント引数</param>
        private void rbtnProjSrcBrowse_CheckedChanged_1(object sender, EventArgs e)
        {
            SetProjectPathMode(false);
        }

        /// <summary>
        /// GMIボタン押下
        /// </summary>
        /// <param name="sender">送信元オブジェクト</param>
        /// <param name="e">イベント引数</param>
        private void btnGMI_Click(object sender, EventArgs e)
        {
            try
            {
                // Opens the port, sends CMD_GMI with a 1024-byte receive buffer and a 3000
                // timeout, shows the returned value, then closes the port; any exception is
                // discarded.
                m_fileProtocol.PortOpen();

                byte[] readData = new byte[1024];
                MessageBox.Show(m_fileProtocol.SENDandRECV(FileSysProtocol.CommandType.CMD_GMI, ref readData, 3000).ToString());

                m_fileProtocol.PortClose(true);
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// SACボタン押下
        /// </summary>
        /// <param name="sender">送信元オブジェクト</param>
        /// <param name="e">イベント引数</param>
        private void btnSAC_Click(object sender, EventArgs e)
        {
            try
            {
                m_fileProtocol.PortOpen();

                int err = 0;

                // Sends the start-authentication request between PortOpen and PortClose; any
                // exception is discarded.
                m_fileProtocol.SendStartAuthentication(true);
                MessageBox.Show(err.ToString());

                m_fileProtocol.PortClose(true);
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// EACボタン押下
        /// </summary>
        /// <param name="sender">送信元オブジェクト</param>
        /// <param name="e">イベント引数</param>
        private void btnEAC_Click(object sender, EventArgs e)
        {
            try
            {
                m_fileProtocol.PortOpen();

                int err = 0;

                // Same pattern as the SAC button, with the end-authentication request.
                m_fileProtocol.SendEndAuthentication(true);
                MessageBox.Show(err.ToString());

                m_fileProtocol.PortClose(true);
            }
            catch (Exception)
            {
            }

        }


        /// <summary>
        /// GPHボタン押下
        /// </summary>
        /// <param name="sender">送信元オブジェクト</param>
        /// <param name="e">イベント引数</param>
        private void btnGPH_Click(object sender, EventArgs e)
        {
            try
            {
                m_fileProtocol.PortOpen();

                byte[] readData = new byte[1024];
                // Sends CMD_EAC through the generic send-and-receive call, with the same buffer
                // size and 3000 timeout as GMI.
                MessageBox.Show(m_fileProtocol.SENDandRECV(FileSysProtocol.CommandType.CMD_EAC, ref readData, 3000).ToString());

                m_fileProtocol.PortClose(true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// GHSボタン押下
        /// </summary>
        /// <param name="sender">送信元オブジェクト</param>
        /// <param name="e">イベント引数</param>
        private void btnGHS_Click(object sender, EventArgs e)
        {
            try
            {
                m_fileProtocol.PortOpen();

                byte[] readData = new byte[1024];
                // Sends CMD_SAC through the generic send-and-receive call, with buffer and timeout
                // as in GMI.
                MessageBox.Show(m_fileProtocol.SENDandRECV(FileSysProtocol.CommandType.CMD_SAC, ref readData, 3000).ToString());

                m_fileProtocol.PortClose(true);
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// SYSボタン押下
        /// </summary>
        /// <param name="sender">送信元オブジェクト</param>
        /// <param name="e">イベント引数</param>
        private void btnSYS_Click(object sender, EventArgs e)
        {
            // No PortOpen, PortClose or try block surrounds this call.
            m_fileProtocol.SendSystemSioChange();
        }

        /// <summary>
        /// SYBボタン押下
        /// </summary>
        /// <param name="sender">送信元オブジェクト</param>
        /// <param name="e">イベント引数</param>
        private void btnSYB_Click(object sender, EventArgs e)
        {
            try
            {
                m_fileProtocol.PortOpen();

                byte[] readData = new byte[1024];
                // Sends CMD_RST with a 5000 timeout, longer than the other commands.
                MessageBox.Show(m_fileProtocol.SENDandRECV(FileSysProtocol.CommandType.CMD_RST, ref readData, 5000).ToString());

                m_fileProtocol.PortClose(true);
            }
            catch (Exception)
            {
            }

        }

        private void CbxProjBackup_CheckedChanged(object sender, EventArgs e)
        {
            // Unchecking backup re-enables the retain box and checks it, so any earlier retain
            // choice becomes true.
            if (CbxProjBackup.Checked)      // ﾊﾞｯｸｱｯﾌﾟチェックされていれば、ﾘﾃｲﾝﾊﾞｯｸｱｯﾌﾟﾁｪｯｸを出来ないように
            {
                CbxRetainBackup.Enabled = false;
                CbxRetainBackup.Checked = false;
            }
            else
            {
                CbxRetainBackup.Enabled = true;
                CbxRetainBackup.Checked = true;
            }
        }

        private void CbxRetainBackup_CheckedChanged(object sender, EventArgs e)
        {

        }

        private void TabBackupPage1_Click(object sender, EventArgs e)
        {

        }

        private void TabSourcePage1_Click(object sender, EventArgs e)
        {

        }
        #endregion
    }
}
