namespace SytaRex
{
    partial class FrmUsbMain
    {
        /// <summary>
        /// 必要なデザイナー変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmUsbMain));
            this.panel1 = new System.Windows.Forms.Panel();
            this.lblNoItem = new System.Windows.Forms.Label();
            this.ImgLstLoader = new System.Windows.Forms.ImageList(this.components);
            this.PnlCommand = new System.Windows.Forms.Panel();
            this.BtnRefresh = new System.Windows.Forms.Button();
            this.BtnCancel = new System.Windows.Forms.Button();
            this.panel2 = new System.Windows.Forms.Panel();
            this.LstUsbDownloadView = new SytaRex.CustomControls.ListViewEx();
            this.hdrModel = new System.Windows.Forms.ColumnHeader();
            this.hdrSerial = new System.Windows.Forms.ColumnHeader();
            this.hdrStatus = new System.Windows.Forms.ColumnHeader();
            this.hdrBackup = new System.Windows.Forms.ColumnHeader();
            this.hdrDownload = new System.Windows.Forms.ColumnHeader();
            this.hdrProgress = new System.Windows.Forms.ColumnHeader();
            this.panel1.SuspendLayout();
            this.PnlCommand.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.lblNoItem);
            this.panel1.Controls.Add(this.LstUsbDownloadView);
            this.panel1.Location = new System.Drawing.Point(12, 12);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(696, 390);
            this.panel1.TabIndex = 0;
            // 
            // lblNoItem
            // 
            this.lblNoItem.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblNoItem.BackColor = System.Drawing.Color.WhiteSmoke;
            this.lblNoItem.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblNoItem.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lblNoItem.Font = new System.Drawing.Font("MS UI Gothic", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.lblNoItem.ForeColor = System.Drawing.Color.DarkRed;
            this.lblNoItem.Location = new System.Drawing.Point(189, 155);
            this.lblNoItem.Name = "lblNoItem";
            this.lblNoItem.Size = new System.Drawing.Size(335, 62);
            this.lblNoItem.TabIndex = 6;
            this.lblNoItem.Text = "機器をPCに接続してから電源を入れてください。\\n接続中の機器が一覧に表示されます。";
            this.lblNoItem.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblNoItem.Paint += new System.Windows.Forms.PaintEventHandler(this.lblNoItem_Paint);
            // 
            // ImgLstLoader
            // 
            this.ImgLstLoader.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ImgLstLoader.ImageStream")));
            this.ImgLstLoader.TransparentColor = System.Drawing.Color.Transparent;
            this.ImgLstLoader.Images.SetKeyName(0, "loader1");
            this.ImgLstLoader.Images.SetKeyName(1, "loader2");
            this.ImgLstLoader.Images.SetKeyName(2, "loader3");
            this.ImgLstLoader.Images.SetKeyName(3, "loader4");
            this.ImgLstLoader.Images.SetKeyName(4, "loader5");
            this.ImgLstLoader.Images.SetKeyName(5, "loader6");
            this.ImgLstLoader.Images.SetKeyName(6, "loader7");
            this.ImgLstLoader.Images.SetKeyName(7, "loader8");
            // 
            // PnlCommand
            // 
            this.PnlCommand.Controls.Add(this.panel2);
            this.PnlCommand.Controls.Add(this.BtnCancel);
            this.PnlCommand.Controls.Add(this.BtnRefresh);
            this.PnlCommand.Location = new System.Drawing.Point(13, 414);
            this.PnlCommand.Name = "PnlCommand";
            this.PnlCommand.Padding = new System.Windows.Forms.Padding(10);
            this.PnlCommand.Size = new System.Drawing.Size(696, 46);
            this.PnlCommand.TabIndex = 4;
            // 
            // BtnRefresh
            // 
            this.BtnRefresh.Location = new System.Drawing.Point(460, 13);
            this.BtnRefresh.Name = "BtnRefresh";
            this.BtnRefresh.Size = new System.Drawing.Size(100, 23);
            this.BtnRefresh.TabIndex = 0;
            this.BtnRefresh.Text = "リフレッシュ";
            this.BtnRefresh.UseVisualStyleBackColor = true;
            this.BtnRefresh.Click += new System.EventHandler(this.BtnRefresh_Click);
            // 
            // BtnCancel
            // 
            this.BtnCancel.Location = new System.Drawing.Point(583, 13);
            this.BtnCancel.Name = "BtnCancel";
            this.BtnCancel.Size = new System.Drawing.Size(100, 23);
            this.BtnCancel.TabIndex = 2;
            this.BtnCancel.Text = "閉じる";
            this.BtnCancel.UseVisualStyleBackColor = true;
            this.BtnCancel.Click += new System.EventHandler(this.BtnCancel_Click);
            // 
            // panel2
            // 
            this.panel2.Location = new System.Drawing.Point(426, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(134, 46);
            this.panel2.TabIndex = 7;
            // 
            // LstUsbDownloadView
            // 
            this.LstUsbDownloadView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.hdrModel,
            this.hdrSerial,
            this.hdrStatus,
            this.hdrBackup,
            this.hdrDownload,
            this.hdrProgress});
            this.LstUsbDownloadView.FullRowSelect = true;
            this.LstUsbDownloadView.GridLines = true;
            this.LstUsbDownloadView.HideSelection = false;
            this.LstUsbDownloadView.LargeImageList = this.ImgLstLoader;
            this.LstUsbDownloadView.Location = new System.Drawing.Point(0, 0);
            this.LstUsbDownloadView.Name = "LstUsbDownloadView";
            this.LstUsbDownloadView.Scrollable = false;
            this.LstUsbDownloadView.Size = new System.Drawing.Size(693, 387);
            this.LstUsbDownloadView.SmallImageList = this.ImgLstLoader;
            this.LstUsbDownloadView.TabIndex = 5;
            this.LstUsbDownloadView.UseCompatibleStateImageBehavior = false;
            this.LstUsbDownloadView.View = System.Windows.Forms.View.Details;
            this.LstUsbDownloadView.ColumnWidthChanging += new System.Windows.Forms.ColumnWidthChangingEventHandler(this.LstUsbDownloadView_ColumnWidthChanging);
            // 
            // hdrModel
            // 
            this.hdrModel.Tag = "Model";
            this.hdrModel.Text = "Model";
            this.hdrModel.Width = 150;
            // 
            // hdrSerial
            // 
            this.hdrSerial.Tag = "Serial";
            this.hdrSerial.Text = "Serial";
            this.hdrSerial.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.hdrSerial.Width = 100;
            // 
            // hdrStatus
            // 
            this.hdrStatus.Tag = "Status";
            this.hdrStatus.Text = "Status";
            this.hdrStatus.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.hdrStatus.Width = 140;
            // 
            // hdrBackup
            // 
            this.hdrBackup.Tag = "Backup";
            this.hdrBackup.Text = "Backup";
            this.hdrBackup.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.hdrBackup.Width = 80;
            // 
            // hdrDownload
            // 
            this.hdrDownload.Tag = "Download";
            this.hdrDownload.Text = "Download";
            this.hdrDownload.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.hdrDownload.Width = 80;
            // 
            // hdrProgress
            // 
            this.hdrProgress.Tag = "Progress";
            this.hdrProgress.Text = "Progress";
            this.hdrProgress.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.hdrProgress.Width = 130;
            // 
            // FrmUsbMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(721, 473);
            this.Controls.Add(this.PnlCommand);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmUsbMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "InfoSOSA ダウンロード(USB)";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FrmUsbMain_FormClosing);
            this.Load += new System.EventHandler(this.FrmUsbMain_Load);
            this.panel1.ResumeLayout(false);
            this.PnlCommand.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Panel PnlCommand;
        private System.Windows.Forms.Button BtnRefresh;
        private System.Windows.Forms.Button BtnCancel;
        private System.Windows.Forms.ImageList ImgLstLoader;
        private SytaRex.CustomControls.ListViewEx LstUsbDownloadView;
        private System.Windows.Forms.ColumnHeader hdrModel;
        private System.Windows.Forms.ColumnHeader hdrSerial;
        private System.Windows.Forms.ColumnHeader hdrStatus;
        private System.Windows.Forms.ColumnHeader hdrBackup;
        private System.Windows.Forms.ColumnHeader hdrDownload;
        private System.Windows.Forms.ColumnHeader hdrProgress;
        private System.Windows.Forms.Label lblNoItem;
        private System.Windows.Forms.Panel panel2;
    }
}
