using System.Windows.Forms;

namespace SytaRex.View
{
    /// <summary>
    /// フォームクラス
    /// </summary>
    partial class FrmUsbTransfer : Form
    {
        /// <summary>
        /// 必要なデザイナー変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースが破棄される場合 true、破棄されない場合は false です。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナーで生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlCommand = new System.Windows.Forms.Panel();
            this.BtnStartDownload = new System.Windows.Forms.Button();
            this.BtnCancelDownload = new System.Windows.Forms.Button();
            this.TabProjBackup = new System.Windows.Forms.TabControl();
            this.TabBackupPage1 = new System.Windows.Forms.TabPage();
            this.CbxRetainBackup = new System.Windows.Forms.CheckBox();
            this.LblProjBackup2 = new System.Windows.Forms.Label();
            this.LblProjBackup1 = new System.Windows.Forms.Label();
            this.CbxProjBackup = new System.Windows.Forms.CheckBox();
            this.TabProjSource = new System.Windows.Forms.TabControl();
            this.TabSourcePage1 = new System.Windows.Forms.TabPage();
            this.LblCurrentProject = new System.Windows.Forms.Label();
            this.BtnBrowse = new System.Windows.Forms.Button();
            this.TxtSourcePath = new System.Windows.Forms.TextBox();
            this.RbtnProjSrcBrowse = new System.Windows.Forms.RadioButton();
            this.RbtnProjSrcCurrent = new System.Windows.Forms.RadioButton();
            this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.btnSYB = new System.Windows.Forms.Button();
            this.btnSYS = new System.Windows.Forms.Button();
            this.btnGHS = new System.Windows.Forms.Button();
            this.btnGPH = new System.Windows.Forms.Button();
            this.btnEAC = new System.Windows.Forms.Button();
            this.btnSAC = new System.Windows.Forms.Button();
            this.btnGMI = new System.Windows.Forms.Button();
            this.pnlCommand.SuspendLayout();
            this.TabProjBackup.SuspendLayout();
            this.TabBackupPage1.SuspendLayout();
            this.TabProjSource.SuspendLayout();
            this.TabSourcePage1.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlCommand
            // 
            this.pnlCommand.Controls.Add(this.BtnStartDownload);
            this.pnlCommand.Controls.Add(this.BtnCancelDownload);
            this.pnlCommand.Location = new System.Drawing.Point(12, 247);
            this.pnlCommand.Name = "pnlCommand";
            this.pnlCommand.Padding = new System.Windows.Forms.Padding(10);
            this.pnlCommand.Size = new System.Drawing.Size(521, 46);
            this.pnlCommand.TabIndex = 5;
            // 
            // BtnStartDownload
            // 
            this.BtnStartDownload.Location = new System.Drawing.Point(281, 13);
            this.BtnStartDownload.Name = "BtnStartDownload";
            this.BtnStartDownload.Size = new System.Drawing.Size(100, 23);
            this.BtnStartDownload.TabIndex = 0;
            this.BtnStartDownload.Text = "転送開始";
            this.BtnStartDownload.UseVisualStyleBackColor = true;
            this.BtnStartDownload.Click += new System.EventHandler(this.BtnStartDownload_Click);
            // 
            // BtnCancelDownload
            // 
            this.BtnCancelDownload.Location = new System.Drawing.Point(408, 13);
            this.BtnCancelDownload.Name = "BtnCancelDownload";
            this.BtnCancelDownload.Size = new System.Drawing.Size(100, 23);
            this.BtnCancelDownload.TabIndex = 2;
            this.BtnCancelDownload.Text = "キャンセル";
            this.BtnCancelDownload.UseVisualStyleBackColor = true;
            this.BtnCancelDownload.Click += new System.EventHandler(this.BtnCancelDownload_Click);
            // 
            // TabProjBackup
            // 
            this.TabProjBackup.Controls.Add(this.TabBackupPage1);
            this.TabProjBackup.Location = new System.Drawing.Point(12, 110);
            this.TabProjBackup.Name = "TabProjBackup";
            this.TabProjBackup.SelectedIndex = 0;
            this.TabProjBackup.Size = new System.Drawing.Size(521, 131);
            this.TabProjBackup.TabIndex = 15;
            // 
            // TabBackupPage1
            // 
            this.TabBackupPage1.Controls.Add(this.CbxRetainBackup);
            this.TabBackupPage1.Controls.Add(this.LblProjBackup2);
            this.TabBackupPage1.Controls.Add(this.LblProjBackup1);
            this.TabBackupPage1.Controls.Add(this.CbxProjBackup);
            this.TabBackupPage1.Location = new System.Drawing.Point(4, 22);
            this.TabBackupPage1.Name = "TabBackupPage1";
            this.TabBackupPage1.Padding = new System.Windows.Forms.Padding(3);
            this.TabBackupPage1.Size = new System.Drawing.Size(513, 105);
            this.TabBackupPage1.TabIndex = 0;
            this.TabBackupPage1.Text = "転送のオプション";
            this.TabBackupPage1.UseVisualStyleBackColor = true;
            this.TabBackupPage1.Click += new System.EventHandler(this.TabBackupPage1_Click);
            // 
            // CbxRetainBackup
            // 
            this.CbxRetainBackup.AutoSize = true;
            this.CbxRetainBackup.Location = new System.Drawing.Point(19, 77);
            this.CbxRetainBackup.Name = "CbxRetainBackup";
            this.CbxRetainBackup.Size = new System.Drawing.Size(246, 16);
            this.CbxRetainBackup.TabIndex = 18;
            this.CbxRetainBackup.Text = "以前のバックアップが有る場合は、ファイルを残す";
            this.CbxRetainBackup.UseVisualStyleBackColor = true;
            this.CbxRetainBackup.CheckedChanged += new System.EventHandler(this.CbxRetainBackup_CheckedChanged);
            // 
            // LblProjBackup2
            // 
            this.LblProjBackup2.AutoSize = true;
            this.LblProjBackup2.Location = new System.Drawing.Point(41, 53);
            this.LblProjBackup2.Name = "LblProjBackup2";
            this.LblProjBackup2.Size = new System.Drawing.Size(330, 12);
            this.LblProjBackup2.TabIndex = 17;
            this.LblProjBackup2.Text = "画面データサイズによってはバックアップが使用出来ない場合があります";
            // 
            // LblProjBackup1
            // 
            this.LblProjBackup1.AutoSize = true;
            this.LblProjBackup1.Location = new System.Drawing.Point(41, 32);
            this.LblProjBackup1.Name = "LblProjBackup1";
            this.LblProjBackup1.Size = new System.Drawing.Size(222, 12);
            this.LblProjBackup1.TabIndex = 16;
            this.LblProjBackup1.Text = "※バックアップには追加の本体容量が必要です";
            // 
            // CbxProjBackup
            // 
            this.CbxProjBackup.AutoSize = true;
            this.CbxProjBackup.Location = new System.Drawing.Point(19, 13);
            this.CbxProjBackup.Name = "CbxProjBackup";
            this.CbxProjBackup.Size = new System.Drawing.Size(214, 16);
            this.CbxProjBackup.TabIndex = 15;
            this.CbxProjBackup.Text = "プロジェクトデータを本体にバックアップする";
            this.CbxProjBackup.UseVisualStyleBackColor = true;
            this.CbxProjBackup.CheckedChanged += new System.EventHandler(this.CbxProjBackup_CheckedChanged);
            // 
            // TabProjSource
            // 
            this.TabProjSource.Controls.Add(this.TabSourcePage1);
            this.TabProjSource.Location = new System.Drawing.Point(12, 12);
            this.TabProjSource.Name = "TabProjSource";
            this.TabProjSource.SelectedIndex = 0;
            this.TabProjSource.Size = new System.Drawing.Size(521, 92);
            this.TabProjSource.TabIndex = 16;
            // 
            // TabSourcePage1
            // 
            this.TabSourcePage1.Controls.Add(this.LblCurrentProject);
            this.TabSourcePage1.Controls.Add(this.BtnBrowse);
            this.TabSourcePage1.Controls.Add(this.TxtSourcePath);
            this.TabSourcePage1.Controls.Add(this.RbtnProjSrcBrowse);
            this.TabSourcePage1.Controls.Add(this.RbtnProjSrcCurrent);
            this.TabSourcePage1.Location = new System.Drawing.Point(4, 22);
            this.TabSourcePage1.Name = "TabSourcePage1";
            this.TabSourcePage1.Padding = new System.Windows.Forms.Padding(3);
            this.TabSourcePage1.Size = new System.Drawing.Size(513, 66);
            this.TabSourcePage1.TabIndex = 0;
            this.TabSourcePage1.Text = "プロジェクト";
            this.TabSourcePage1.UseVisualStyleBackColor = true;
            this.TabSourcePage1.Click += new System.EventHandler(this.TabSourcePage1_Click);
            // 
            // LblCurrentProject
            // 
            this.LblCurrentProject.AutoSize = true;
            this.LblCurrentProject.Location = new System.Drawing.Point(17, 15);
            this.LblCurrentProject.Name = "LblCurrentProject";
            this.LblCurrentProject.Size = new System.Drawing.Size(141, 12);
            this.LblCurrentProject.TabIndex = 17;
            this.LblCurrentProject.Text = "現在ダウンロードプロジェクト：";
            // 
            // BtnBrowse
            // 
            this.BtnBrowse.Location = new System.Drawing.Point(404, 33);
            this.BtnBrowse.Name = "BtnBrowse";
            this.BtnBrowse.Size = new System.Drawing.Size(100, 23);
            this.BtnBrowse.TabIndex = 15;
            this.BtnBrowse.Text = "参照";
            this.BtnBrowse.UseVisualStyleBackColor = true;
            this.BtnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
            // 
            // TxtSourcePath
            // 
            this.TxtSourcePath.Location = new System.Drawing.Point(19, 35);
            this.TxtSourcePath.Name = "TxtSourcePath";
            this.TxtSourcePath.ReadOnly = true;
            this.TxtSourcePath.Size = new System.Drawing.Size(379, 19);
            this.TxtSourcePath.TabIndex = 14;
            // 
            // RbtnProjSrcBrowse
            // 
            this.RbtnProjSrcBrowse.AutoSize = true;
            this.RbtnProjSrcBrowse.Location = new System.Drawing.Point(359, 13);
            this.RbtnProjSrcBrowse.Name = "RbtnProjSrcBrowse";
            this.RbtnProjSrcBrowse.Size = new System.Drawing.Size(108, 16);
            this.RbtnProjSrcBrowse.TabIndex = 13;
            this.RbtnProjSrcBrowse.Text = "保存済みのデータ";
            this.RbtnProjSrcBrowse.UseVisualStyleBackColor = true;
            this.RbtnProjSrcBrowse.Visible = false;
            this.RbtnProjSrcBrowse.CheckedChanged += new System.EventHandler(this.rbtnProjSrcBrowse_CheckedChanged_1);
            // 
            // RbtnProjSrcCurrent
            // 
            this.RbtnProjSrcCurrent.AutoSize = true;
            this.RbtnProjSrcCurrent.Checked = true;
            this.RbtnProjSrcCurrent.Location = new System.Drawing.Point(199, 13);
            this.RbtnProjSrcCurrent.Name = "RbtnProjSrcCurrent";
            this.RbtnProjSrcCurrent.Size = new System.Drawing.Size(144, 16);
            this.RbtnProjSrcCurrent.TabIndex = 12;
            this.RbtnProjSrcCurrent.TabStop = true;
            this.RbtnProjSrcCurrent.Text = "現在編集中のプロジェクト";
            this.RbtnProjSrcCurrent.UseVisualStyleBackColor = true;
            this.RbtnProjSrcCurrent.Visible = false;
            this.RbtnProjSrcCurrent.CheckedChanged += new System.EventHandler(this.rbtnProjSrcCurrent_CheckedChanged);
            // 
            // btnSYB
            // 
            this.btnSYB.Enabled = false;
            this.btnSYB.Location = new System.Drawing.Point(293, 352);
            this.btnSYB.Name = "btnSYB";
            this.btnSYB.Size = new System.Drawing.Size(41, 23);
            this.btnSYB.TabIndex = 37;
            this.btnSYB.TabStop = false;
            this.btnSYB.Text = "ROR";
            this.btnSYB.UseVisualStyleBackColor = true;
            this.btnSYB.Visible = false;
            this.btnSYB.Click += new System.EventHandler(this.btnSYB_Click);
            // 
            // btnSYS
            // 
            this.btnSYS.Enabled = false;
            this.btnSYS.Location = new System.Drawing.Point(246, 352);
            this.btnSYS.Name = "btnSYS";
            this.btnSYS.Size = new System.Drawing.Size(41, 23);
            this.btnSYS.TabIndex = 36;
            this.btnSYS.TabStop = false;
            this.btnSYS.Text = "SYS";
            this.btnSYS.UseVisualStyleBackColor = true;
            this.btnSYS.Visible = false;
            this.btnSYS.Click += new System.EventHandler(this.btnSYS_Click);
            // 
            // btnGHS
            // 
            this.btnGHS.Enabled = false;
            this.btnGHS.Location = new System.Drawing.Point(199, 352);
            this.btnGHS.Name = "btnGHS";
            this.btnGHS.Size = new System.Drawing.Size(41, 23);
            this.btnGHS.TabIndex = 35;
            this.btnGHS.TabStop = false;
            this.btnGHS.Text = "GHS";
            this.btnGHS.UseVisualStyleBackColor = true;
            this.btnGHS.Visible = false;
            this.btnGHS.Click += new System.EventHandler(this.btnGHS_Click);
            // 
            // btnGPH
            // 
            this.btnGPH.Enabled = false;
            this.btnGPH.Location = new System.Drawing.Point(152, 352);
            this.btnGPH.Name = "btnGPH";
            this.btnGPH.Size = new System.Drawing.Size(41, 23);
            this.btnGPH.TabIndex = 34;
            this.btnGPH.TabStop = false;
            this.btnGPH.Text = "GPH";
            this.btnGPH.UseVisualStyleBackColor = true;
            this.btnGPH.Visible = false;
            this.btnGPH.Click += new System.EventHandler(this.btnGPH_Click);
            // 
            // btnEAC
            // 
            this.btnEAC.Enabled = false;
            this.btnEAC.Location = new System.Drawing.Point(105, 352);
            this.btnEAC.Name = "btnEAC";
            this.btnEAC.Size = new System.Drawing.Size(41, 23);
            this.btnEAC.TabIndex = 33;
            this.btnEAC.TabStop = false;
            this.btnEAC.Text = "EAC";
            this.btnEAC.UseVisualStyleBackColor = true;
            this.btnEAC.Visible = false;
            this.btnEAC.Click += new System.EventHandler(this.btnEAC_Click);
            // 
            // btnSAC
            // 
            this.btnSAC.Enabled = false;
            this.btnSAC.Location = new System.Drawing.Point(58, 352);
            this.btnSAC.Name = "btnSAC";
            this.btnSAC.Size = new System.Drawing.Size(41, 23);
            this.btnSAC.TabIndex = 32;
            this.btnSAC.TabStop = false;
            this.btnSAC.Text = "SAC";
            this.btnSAC.UseVisualStyleBackColor = true;
            this.btnSAC.Visible = false;
            this.btnSAC.Click += new System.EventHandler(this.btnSAC_Click);
            // 
            // btnGMI
            // 
            this.btnGMI.Enabled = false;
            this.btnGMI.Location = new System.Drawing.Point(11, 352);
            this.btnGMI.Name = "btnGMI";
            this.btnGMI.Size = new System.Drawing.Size(41, 23);
            this.btnGMI.TabIndex = 31;
            this.btnGMI.TabStop = false;
            this.btnGMI.Text = "GMI";
            this.btnGMI.UseVisualStyleBackColor = true;
            this.btnGMI.Visible = false;
            this.btnGMI.Click += new System.EventHandler(this.btnGMI_Click);
            // 
            // FrmUsbTransfer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(545, 304);
            this.Controls.Add(this.btnGHS);
            this.Controls.Add(this.btnGPH);
            this.Controls.Add(this.btnSYB);
            this.Controls.Add(this.btnEAC);
            this.Controls.Add(this.btnSAC);
            this.Controls.Add(this.btnGMI);
            this.Controls.Add(this.btnSYS);
            this.Controls.Add(this.TabProjSource);
            this.Controls.Add(this.TabProjBackup);
            this.Controls.Add(this.pnlCommand);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmUsbTransfer";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "転送データ設定";
            this.Load += new System.EventHandler(this.FrmUsbTransfer_Load);
            this.pnlCommand.ResumeLayout(false);
            this.TabProjBackup.ResumeLayout(false);
            this.TabBackupPage1.ResumeLayout(false);
            this.TabBackupPage1.PerformLayout();
            this.TabProjSource.ResumeLayout(false);
            this.TabSourcePage1.ResumeLayout(false);
            this.TabSourcePage1.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private Panel pnlCommand;
        private Button BtnStartDownload;
        private Button BtnCancelDownload;
        private TabControl TabProjBackup;
        private TabPage TabBackupPage1;
        private Label LblProjBackup2;
        private Label LblProjBackup1;
        private CheckBox CbxProjBackup;
        private TabControl TabProjSource;
        private TabPage TabSourcePage1;
        private Button BtnBrowse;
        private TextBox TxtSourcePath;
        private RadioButton RbtnProjSrcBrowse;
        private RadioButton RbtnProjSrcCurrent;
        private OpenFileDialog openFileDialog;
        private Button btnSYB;
        private Button btnSYS;
        private Button btnGHS;
        private Button btnGPH;
        private Button btnEAC;
        private Button btnSAC;
        private Button btnGMI;
        private Label LblCurrentProject;
        private CheckBox CbxRetainBackup;
    }
}
