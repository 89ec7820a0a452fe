namespace eZdravieServer
{
    partial class LogViewerForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.DataGridViewCellStyle alternatingRowsStyle = new System.Windows.Forms.DataGridViewCellStyle();
            this.panelTop = new System.Windows.Forms.Panel();
            this.btnRefresh = new System.Windows.Forms.Button();
            this.chkOnlyErrors = new System.Windows.Forms.CheckBox();
            this.lblServiceFilter = new System.Windows.Forms.Label();
            this.cmbServiceFilter = new System.Windows.Forms.ComboBox();
            this.lblSeverityFilter = new System.Windows.Forms.Label();
            this.cmbSeverityFilter = new System.Windows.Forms.ComboBox();
            this.lblTimeFilter = new System.Windows.Forms.Label();
            this.cmbTimeFilter = new System.Windows.Forms.ComboBox();
            this.lblLogDate = new System.Windows.Forms.Label();
            this.dtpLogDate = new System.Windows.Forms.DateTimePicker();
            this.panelSeparator = new System.Windows.Forms.Panel();
            this.panelBottom = new System.Windows.Forms.Panel();
            this.btnClose = new System.Windows.Forms.Button();
            this.btnSendSupport = new System.Windows.Forms.Button();
            this.btnExport = new System.Windows.Forms.Button();
            this.btnOpenFolder = new System.Windows.Forms.Button();
            this.btnStatistics = new System.Windows.Forms.Button();
            this.lblZipInfo = new System.Windows.Forms.Label();
            this.splitContainerMain = new System.Windows.Forms.SplitContainer();
            this.webBrowserLog = new System.Windows.Forms.WebBrowser();
            this.splitContainerCalls = new System.Windows.Forms.SplitContainer();
            this.panelCallsHeader = new System.Windows.Forms.Panel();
            this.btnSelectNone = new System.Windows.Forms.Button();
            this.btnSelectAll = new System.Windows.Forms.Button();
            this.lblCallsCount = new System.Windows.Forms.Label();
            this.dataGridViewCalls = new System.Windows.Forms.DataGridView();
            this.colSelect = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.colTimestamp = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colStatus = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colHpro = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colService = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colError = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.webBrowserDetail = new System.Windows.Forms.WebBrowser();
            this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.panelTop.SuspendLayout();
            this.panelBottom.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerMain)).BeginInit();
            this.splitContainerMain.Panel1.SuspendLayout();
            this.splitContainerMain.Panel2.SuspendLayout();
            this.splitContainerMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerCalls)).BeginInit();
            this.splitContainerCalls.Panel1.SuspendLayout();
            this.splitContainerCalls.Panel2.SuspendLayout();
            this.splitContainerCalls.SuspendLayout();
            this.panelCallsHeader.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewCalls)).BeginInit();
            this.SuspendLayout();
            // 
            // panelTop
            // 
            this.panelTop.Controls.Add(this.btnRefresh);
            this.panelTop.Controls.Add(this.chkOnlyErrors);
            this.panelTop.Controls.Add(this.lblServiceFilter);
            this.panelTop.Controls.Add(this.cmbServiceFilter);
            this.panelTop.Controls.Add(this.lblTimeFilter);
            this.panelTop.Controls.Add(this.cmbTimeFilter);
            this.panelTop.Controls.Add(this.panelSeparator);
            this.panelTop.Controls.Add(this.lblSeverityFilter);
            this.panelTop.Controls.Add(this.cmbSeverityFilter);
            this.panelTop.Controls.Add(this.lblLogDate);
            this.panelTop.Controls.Add(this.dtpLogDate);
            this.panelTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelTop.Location = new System.Drawing.Point(0, 0);
            this.panelTop.Name = "panelTop";
            this.panelTop.Padding = new System.Windows.Forms.Padding(8);
            this.panelTop.Size = new System.Drawing.Size(1200, 60);
            this.panelTop.TabIndex = 0;
            // 
            // lblLogDate
            // 
            this.lblLogDate.AutoSize = true;
            this.lblLogDate.Location = new System.Drawing.Point(11, 8);
            this.lblLogDate.Name = "lblLogDate";
            this.lblLogDate.Size = new System.Drawing.Size(62, 13);
            this.lblLogDate.TabIndex = 0;
            this.lblLogDate.Text = "Log zo dňa:";
            // 
            // dtpLogDate
            // 
            this.dtpLogDate.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.dtpLogDate.Location = new System.Drawing.Point(11, 26);
            this.dtpLogDate.Name = "dtpLogDate";
            this.dtpLogDate.Size = new System.Drawing.Size(120, 20);
            this.dtpLogDate.TabIndex = 1;
            this.dtpLogDate.ValueChanged += new System.EventHandler(this.dtpLogDate_ValueChanged);
            // 
            // lblSeverityFilter
            // 
            this.lblSeverityFilter.AutoSize = true;
            this.lblSeverityFilter.Location = new System.Drawing.Point(145, 8);
            this.lblSeverityFilter.Name = "lblSeverityFilter";
            this.lblSeverityFilter.Size = new System.Drawing.Size(60, 13);
            this.lblSeverityFilter.TabIndex = 2;
            this.lblSeverityFilter.Text = "Závažnosť:";
            // 
            // cmbSeverityFilter
            // 
            this.cmbSeverityFilter.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbSeverityFilter.FormattingEnabled = true;
            this.cmbSeverityFilter.Location = new System.Drawing.Point(145, 26);
            this.cmbSeverityFilter.Name = "cmbSeverityFilter";
            this.cmbSeverityFilter.Size = new System.Drawing.Size(130, 21);
            this.cmbSeverityFilter.TabIndex = 3;
            this.cmbSeverityFilter.SelectedIndexChanged += new System.EventHandler(this.cmbSeverityFilter_SelectedIndexChanged);
            // 
            // panelSeparator
            // 
            this.panelSeparator.BackColor = System.Drawing.SystemColors.ControlDark;
            this.panelSeparator.Location = new System.Drawing.Point(454, 6);
            this.panelSeparator.Name = "panelSeparator";
            this.panelSeparator.Size = new System.Drawing.Size(1, 48);
            this.panelSeparator.TabIndex = 4;
            // 
            // lblTimeFilter
            // 
            this.lblTimeFilter.AutoSize = true;
            this.lblTimeFilter.Location = new System.Drawing.Point(465, 8);
            this.lblTimeFilter.Name = "lblTimeFilter";
            this.lblTimeFilter.Size = new System.Drawing.Size(88, 13);
            this.lblTimeFilter.TabIndex = 5;
            this.lblTimeFilter.Text = "Časové obdobie:";
            // 
            // cmbTimeFilter
            // 
            this.cmbTimeFilter.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbTimeFilter.FormattingEnabled = true;
            this.cmbTimeFilter.Location = new System.Drawing.Point(465, 26);
            this.cmbTimeFilter.Name = "cmbTimeFilter";
            this.cmbTimeFilter.Size = new System.Drawing.Size(140, 21);
            this.cmbTimeFilter.TabIndex = 6;
            this.cmbTimeFilter.SelectedIndexChanged += new System.EventHandler(this.cmbTimeFilter_SelectedIndexChanged);
            // 
            // lblServiceFilter
            // 
            this.lblServiceFilter.AutoSize = true;
            this.lblServiceFilter.Location = new System.Drawing.Point(620, 8);
            this.lblServiceFilter.Name = "lblServiceFilter";
            this.lblServiceFilter.Size = new System.Drawing.Size(65, 13);
            this.lblServiceFilter.TabIndex = 7;
            this.lblServiceFilter.Text = "Typ volania:";
            // 
            // cmbServiceFilter
            // 
            this.cmbServiceFilter.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbServiceFilter.FormattingEnabled = true;
            this.cmbServiceFilter.Location = new System.Drawing.Point(620, 26);
            this.cmbServiceFilter.Name = "cmbServiceFilter";
            this.cmbServiceFilter.Size = new System.Drawing.Size(170, 21);
            this.cmbServiceFilter.TabIndex = 8;
            this.cmbServiceFilter.SelectedIndexChanged += new System.EventHandler(this.cmbServiceFilter_SelectedIndexChanged);
            // 
            // chkOnlyErrors
            // 
            this.chkOnlyErrors.AutoSize = true;
            this.chkOnlyErrors.Location = new System.Drawing.Point(805, 28);
            this.chkOnlyErrors.Name = "chkOnlyErrors";
            this.chkOnlyErrors.Size = new System.Drawing.Size(140, 17);
            this.chkOnlyErrors.TabIndex = 9;
            this.chkOnlyErrors.Text = "Len neúspešné volania";
            this.chkOnlyErrors.UseVisualStyleBackColor = true;
            this.chkOnlyErrors.CheckedChanged += new System.EventHandler(this.chkOnlyErrors_CheckedChanged);
            // 
            // btnRefresh
            // 
            this.btnRefresh.Location = new System.Drawing.Point(960, 24);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new System.Drawing.Size(90, 23);
            this.btnRefresh.TabIndex = 10;
            this.btnRefresh.Text = "Obnoviť";
            this.btnRefresh.UseVisualStyleBackColor = true;
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
            // 
            // panelBottom
            // 
            this.panelBottom.Controls.Add(this.btnClose);
            this.panelBottom.Controls.Add(this.lblZipInfo);
            this.panelBottom.Controls.Add(this.btnStatistics);
            this.panelBottom.Controls.Add(this.btnOpenFolder);
            this.panelBottom.Controls.Add(this.btnSendSupport);
            this.panelBottom.Controls.Add(this.btnExport);
            this.panelBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelBottom.Location = new System.Drawing.Point(0, 660);
            this.panelBottom.Name = "panelBottom";
            this.panelBottom.Padding = new System.Windows.Forms.Padding(8);
            this.panelBottom.Size = new System.Drawing.Size(1200, 40);
            this.panelBottom.TabIndex = 1;
            // 
            // btnClose
            // 
            this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnClose.Location = new System.Drawing.Point(1117, 8);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 23);
            this.btnClose.TabIndex = 2;
            this.btnClose.Text = "Zavrieť";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // btnSendSupport
            // 
            this.btnSendSupport.Location = new System.Drawing.Point(158, 8);
            this.btnSendSupport.Name = "btnSendSupport";
            this.btnSendSupport.Size = new System.Drawing.Size(140, 23);
            this.btnSendSupport.TabIndex = 1;
            this.btnSendSupport.Text = "Odoslať podpore...";
            this.btnSendSupport.UseVisualStyleBackColor = true;
            this.btnSendSupport.Click += new System.EventHandler(this.btnSendSupport_Click);
            // 
            // btnExport
            // 
            this.btnExport.Location = new System.Drawing.Point(8, 8);
            this.btnExport.Name = "btnExport";
            this.btnExport.Size = new System.Drawing.Size(140, 23);
            this.btnExport.TabIndex = 0;
            this.btnExport.Text = "Exportovať vybrané...";
            this.btnExport.UseVisualStyleBackColor = true;
            this.btnExport.Click += new System.EventHandler(this.btnExport_Click);
            // 
            // btnOpenFolder
            // 
            this.btnOpenFolder.Location = new System.Drawing.Point(310, 8);
            this.btnOpenFolder.Name = "btnOpenFolder";
            this.btnOpenFolder.Size = new System.Drawing.Size(130, 23);
            this.btnOpenFolder.TabIndex = 3;
            this.btnOpenFolder.Text = "Otvoriť adresár...";
            this.btnOpenFolder.UseVisualStyleBackColor = true;
            this.btnOpenFolder.Click += new System.EventHandler(this.btnOpenFolder_Click);
            // 
            // btnStatistics
            // 
            this.btnStatistics.Location = new System.Drawing.Point(450, 8);
            this.btnStatistics.Name = "btnStatistics";
            this.btnStatistics.Size = new System.Drawing.Size(100, 23);
            this.btnStatistics.TabIndex = 5;
            this.btnStatistics.Text = "Štatistiky...";
            this.btnStatistics.UseVisualStyleBackColor = true;
            this.btnStatistics.Click += new System.EventHandler(this.btnStatistics_Click);
            // 
            // lblZipInfo
            // 
            this.lblZipInfo.AutoSize = true;
            this.lblZipInfo.ForeColor = System.Drawing.Color.Gray;
            this.lblZipInfo.Location = new System.Drawing.Point(560, 13);
            this.lblZipInfo.Name = "lblZipInfo";
            this.lblZipInfo.Size = new System.Drawing.Size(200, 13);
            this.lblZipInfo.TabIndex = 4;
            this.lblZipInfo.Text = "";
            // 
            // splitContainerMain
            // 
            this.splitContainerMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainerMain.Location = new System.Drawing.Point(0, 60);
            this.splitContainerMain.Name = "splitContainerMain";
            this.splitContainerMain.Panel1.Controls.Add(this.webBrowserLog);
            this.splitContainerMain.Panel1MinSize = 300;
            this.splitContainerMain.Panel2.Controls.Add(this.splitContainerCalls);
            this.splitContainerMain.Panel2MinSize = 400;
            this.splitContainerMain.Size = new System.Drawing.Size(1200, 600);
            this.splitContainerMain.SplitterDistance = 450;
            this.splitContainerMain.TabIndex = 2;
            // 
            // webBrowserLog
            // 
            this.webBrowserLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webBrowserLog.Location = new System.Drawing.Point(0, 0);
            this.webBrowserLog.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowserLog.Name = "webBrowserLog";
            this.webBrowserLog.Size = new System.Drawing.Size(450, 600);
            this.webBrowserLog.TabIndex = 0;
            // 
            // splitContainerCalls
            // 
            this.splitContainerCalls.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainerCalls.Location = new System.Drawing.Point(0, 0);
            this.splitContainerCalls.Name = "splitContainerCalls";
            this.splitContainerCalls.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.splitContainerCalls.Panel1.Controls.Add(this.dataGridViewCalls);
            this.splitContainerCalls.Panel1.Controls.Add(this.panelCallsHeader);
            this.splitContainerCalls.Panel1MinSize = 150;
            this.splitContainerCalls.Panel2.Controls.Add(this.webBrowserDetail);
            this.splitContainerCalls.Panel2MinSize = 150;
            this.splitContainerCalls.Size = new System.Drawing.Size(746, 600);
            this.splitContainerCalls.SplitterDistance = 280;
            this.splitContainerCalls.TabIndex = 0;
            // 
            // panelCallsHeader
            // 
            this.panelCallsHeader.Controls.Add(this.btnSelectNone);
            this.panelCallsHeader.Controls.Add(this.btnSelectAll);
            this.panelCallsHeader.Controls.Add(this.lblCallsCount);
            this.panelCallsHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelCallsHeader.Location = new System.Drawing.Point(0, 0);
            this.panelCallsHeader.Name = "panelCallsHeader";
            this.panelCallsHeader.Padding = new System.Windows.Forms.Padding(4);
            this.panelCallsHeader.Size = new System.Drawing.Size(746, 28);
            this.panelCallsHeader.TabIndex = 1;
            // 
            // btnSelectNone
            // 
            this.btnSelectNone.Location = new System.Drawing.Point(90, 2);
            this.btnSelectNone.Name = "btnSelectNone";
            this.btnSelectNone.Size = new System.Drawing.Size(80, 23);
            this.btnSelectNone.TabIndex = 2;
            this.btnSelectNone.Text = "Odznačiť";
            this.btnSelectNone.UseVisualStyleBackColor = true;
            this.btnSelectNone.Click += new System.EventHandler(this.btnSelectNone_Click);
            // 
            // btnSelectAll
            // 
            this.btnSelectAll.Location = new System.Drawing.Point(4, 2);
            this.btnSelectAll.Name = "btnSelectAll";
            this.btnSelectAll.Size = new System.Drawing.Size(80, 23);
            this.btnSelectAll.TabIndex = 1;
            this.btnSelectAll.Text = "Označiť všetky";
            this.btnSelectAll.UseVisualStyleBackColor = true;
            this.btnSelectAll.Click += new System.EventHandler(this.btnSelectAll_Click);
            // 
            // lblCallsCount
            // 
            this.lblCallsCount.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblCallsCount.Location = new System.Drawing.Point(546, 7);
            this.lblCallsCount.Name = "lblCallsCount";
            this.lblCallsCount.Size = new System.Drawing.Size(196, 13);
            this.lblCallsCount.TabIndex = 0;
            this.lblCallsCount.Text = "Volaní: 0 z 0";
            this.lblCallsCount.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // dataGridViewCalls
            // 
            this.dataGridViewCalls.AllowUserToAddRows = false;
            this.dataGridViewCalls.AllowUserToDeleteRows = false;
            this.dataGridViewCalls.AllowUserToResizeRows = false;
            alternatingRowsStyle.BackColor = System.Drawing.Color.FromArgb(245, 245, 245);
            this.dataGridViewCalls.AlternatingRowsDefaultCellStyle = alternatingRowsStyle;
            this.dataGridViewCalls.BackgroundColor = System.Drawing.SystemColors.Window;
            this.dataGridViewCalls.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.dataGridViewCalls.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.SingleHorizontal;
            this.dataGridViewCalls.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridViewCalls.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colSelect,
            this.colTimestamp,
            this.colStatus,
            this.colHpro,
            this.colService,
            this.colError});
            this.dataGridViewCalls.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridViewCalls.GridColor = System.Drawing.Color.FromArgb(224, 224, 224);
            this.dataGridViewCalls.Location = new System.Drawing.Point(0, 28);
            this.dataGridViewCalls.MultiSelect = false;
            this.dataGridViewCalls.Name = "dataGridViewCalls";
            this.dataGridViewCalls.ReadOnly = false;
            this.dataGridViewCalls.RowHeadersVisible = false;
            this.dataGridViewCalls.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dataGridViewCalls.Size = new System.Drawing.Size(746, 252);
            this.dataGridViewCalls.TabIndex = 0;
            this.dataGridViewCalls.SelectionChanged += new System.EventHandler(this.dataGridViewCalls_SelectionChanged);
            this.dataGridViewCalls.CellFormatting += new System.Windows.Forms.DataGridViewCellFormattingEventHandler(this.dataGridViewCalls_CellFormatting);
            // 
            // colSelect
            // 
            this.colSelect.HeaderText = "";
            this.colSelect.Name = "colSelect";
            this.colSelect.Width = 30;
            // 
            // colTimestamp
            // 
            this.colTimestamp.HeaderText = "Dátum a čas";
            this.colTimestamp.Name = "colTimestamp";
            this.colTimestamp.ReadOnly = true;
            this.colTimestamp.Width = 130;
            // 
            // colStatus
            // 
            this.colStatus.HeaderText = "Stav";
            this.colStatus.Name = "colStatus";
            this.colStatus.ReadOnly = true;
            this.colStatus.Width = 60;
            // 
            // colHpro
            // 
            this.colHpro.HeaderText = "Karta";
            this.colHpro.Name = "colHpro";
            this.colHpro.ReadOnly = true;
            this.colHpro.Width = 100;
            // 
            // colService
            // 
            this.colService.HeaderText = "Funkcia";
            this.colService.Name = "colService";
            this.colService.ReadOnly = true;
            this.colService.Width = 200;
            // 
            // colError
            // 
            this.colError.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.colError.HeaderText = "Chyba";
            this.colError.Name = "colError";
            this.colError.ReadOnly = true;
            // 
            // webBrowserDetail
            // 
            this.webBrowserDetail.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webBrowserDetail.Location = new System.Drawing.Point(0, 0);
            this.webBrowserDetail.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowserDetail.Name = "webBrowserDetail";
            this.webBrowserDetail.Size = new System.Drawing.Size(746, 336);
            this.webBrowserDetail.TabIndex = 0;
            // 
            // saveFileDialog
            // 
            this.saveFileDialog.DefaultExt = "zip";
            this.saveFileDialog.FileName = "ezdravie-export.zip";
            this.saveFileDialog.Filter = "ZIP archiv|*.zip";
            this.saveFileDialog.RestoreDirectory = true;
            this.saveFileDialog.Title = "Export logov a volaní";
            // 
            // LogViewerForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnClose;
            this.ClientSize = new System.Drawing.Size(1200, 700);
            this.Controls.Add(this.splitContainerMain);
            this.Controls.Add(this.panelBottom);
            this.Controls.Add(this.panelTop);
            this.MinimumSize = new System.Drawing.Size(900, 500);
            this.Name = "LogViewerForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Prehliadač logov - eZdravieServer";
            this.Load += new System.EventHandler(this.LogViewerForm_Load);
            this.panelTop.ResumeLayout(false);
            this.panelTop.PerformLayout();
            this.panelBottom.ResumeLayout(false);
            this.splitContainerMain.Panel1.ResumeLayout(false);
            this.splitContainerMain.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerMain)).EndInit();
            this.splitContainerMain.ResumeLayout(false);
            this.splitContainerCalls.Panel1.ResumeLayout(false);
            this.splitContainerCalls.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerCalls)).EndInit();
            this.splitContainerCalls.ResumeLayout(false);
            this.panelCallsHeader.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewCalls)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Panel panelTop;
        private System.Windows.Forms.Button btnRefresh;
        private System.Windows.Forms.CheckBox chkOnlyErrors;
        private System.Windows.Forms.Label lblServiceFilter;
        private System.Windows.Forms.ComboBox cmbServiceFilter;
        private System.Windows.Forms.Label lblSeverityFilter;
        private System.Windows.Forms.ComboBox cmbSeverityFilter;
        private System.Windows.Forms.Label lblTimeFilter;
        private System.Windows.Forms.ComboBox cmbTimeFilter;
        private System.Windows.Forms.Label lblLogDate;
        private System.Windows.Forms.DateTimePicker dtpLogDate;
        private System.Windows.Forms.Panel panelSeparator;
        private System.Windows.Forms.Panel panelBottom;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.Button btnSendSupport;
        private System.Windows.Forms.Button btnExport;
        private System.Windows.Forms.Button btnOpenFolder;
        private System.Windows.Forms.Button btnStatistics;
        private System.Windows.Forms.Label lblZipInfo;
        private System.Windows.Forms.SplitContainer splitContainerMain;
        private System.Windows.Forms.WebBrowser webBrowserLog;
        private System.Windows.Forms.SplitContainer splitContainerCalls;
        private System.Windows.Forms.Panel panelCallsHeader;
        private System.Windows.Forms.Button btnSelectNone;
        private System.Windows.Forms.Button btnSelectAll;
        private System.Windows.Forms.Label lblCallsCount;
        private System.Windows.Forms.DataGridView dataGridViewCalls;
        private System.Windows.Forms.DataGridViewCheckBoxColumn colSelect;
        private System.Windows.Forms.DataGridViewTextBoxColumn colTimestamp;
        private System.Windows.Forms.DataGridViewTextBoxColumn colStatus;
        private System.Windows.Forms.DataGridViewTextBoxColumn colHpro;
        private System.Windows.Forms.DataGridViewTextBoxColumn colService;
        private System.Windows.Forms.DataGridViewTextBoxColumn colError;
        private System.Windows.Forms.WebBrowser webBrowserDetail;
        private System.Windows.Forms.SaveFileDialog saveFileDialog;
        private System.Windows.Forms.ToolTip toolTip;
    }
}
