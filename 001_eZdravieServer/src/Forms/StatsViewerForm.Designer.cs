using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace eZdravieServer
{
    partial class StatsViewerForm
    {
        private System.ComponentModel.IContainer components = null;
        private Panel panelTop;
        private Button btnRefresh;
        private Label lblMetricFilter;
        private ComboBox cmbMetricFilter;
        private Label lblServiceFilter;
        private ComboBox cmbServiceFilter;
        private Label lblTimeFilter;
        private ComboBox cmbTimeFilter;
        private Panel panelBottom;
        private Label lblStatus;
        private Button btnClose;
        private WebView2 webView;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            panelTop = new Panel();
            btnRefresh = new Button();
            lblMetricFilter = new Label();
            cmbMetricFilter = new ComboBox();
            lblServiceFilter = new Label();
            cmbServiceFilter = new ComboBox();
            lblTimeFilter = new Label();
            cmbTimeFilter = new ComboBox();
            panelBottom = new Panel();
            lblStatus = new Label();
            btnClose = new Button();
            webView = new WebView2();
            panelTop.SuspendLayout();
            panelBottom.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)webView).BeginInit();
            SuspendLayout();
            //
            // panelTop
            //
            panelTop.Controls.Add(btnRefresh);
            panelTop.Controls.Add(lblMetricFilter);
            panelTop.Controls.Add(cmbMetricFilter);
            panelTop.Controls.Add(lblServiceFilter);
            panelTop.Controls.Add(cmbServiceFilter);
            panelTop.Controls.Add(lblTimeFilter);
            panelTop.Controls.Add(cmbTimeFilter);
            panelTop.Dock = DockStyle.Top;
            panelTop.Location = new Point(0, 0);
            panelTop.Name = "panelTop";
            panelTop.Padding = new Padding(8);
            panelTop.Size = new Size(984, 40);
            panelTop.TabIndex = 0;
            //
            // btnRefresh
            //
            btnRefresh.Location = new Point(720, 8);
            btnRefresh.Name = "btnRefresh";
            btnRefresh.Size = new Size(90, 23);
            btnRefresh.TabIndex = 6;
            btnRefresh.Text = "Obnoviť";
            btnRefresh.UseVisualStyleBackColor = true;
            btnRefresh.Click += btnRefresh_Click;
            //
            // lblMetricFilter
            //
            lblMetricFilter.AutoSize = true;
            lblMetricFilter.Location = new Point(440, 13);
            lblMetricFilter.Name = "lblMetricFilter";
            lblMetricFilter.Size = new Size(45, 13);
            lblMetricFilter.TabIndex = 5;
            lblMetricFilter.Text = "Metrika:";
            //
            // cmbMetricFilter
            //
            cmbMetricFilter.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMetricFilter.FormattingEnabled = true;
            cmbMetricFilter.Location = new Point(490, 9);
            cmbMetricFilter.Name = "cmbMetricFilter";
            cmbMetricFilter.Size = new Size(210, 21);
            cmbMetricFilter.TabIndex = 4;
            cmbMetricFilter.SelectedIndexChanged += cmbMetricFilter_SelectedIndexChanged;
            //
            // lblServiceFilter
            //
            lblServiceFilter.AutoSize = true;
            lblServiceFilter.Location = new Point(230, 13);
            lblServiceFilter.Name = "lblServiceFilter";
            lblServiceFilter.Size = new Size(46, 13);
            lblServiceFilter.TabIndex = 3;
            lblServiceFilter.Text = "Služba:";
            //
            // cmbServiceFilter
            //
            cmbServiceFilter.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbServiceFilter.FormattingEnabled = true;
            cmbServiceFilter.Location = new Point(280, 9);
            cmbServiceFilter.Name = "cmbServiceFilter";
            cmbServiceFilter.Size = new Size(150, 21);
            cmbServiceFilter.TabIndex = 2;
            cmbServiceFilter.SelectedIndexChanged += cmbServiceFilter_SelectedIndexChanged;
            //
            // lblTimeFilter
            //
            lblTimeFilter.AutoSize = true;
            lblTimeFilter.Location = new Point(8, 13);
            lblTimeFilter.Name = "lblTimeFilter";
            lblTimeFilter.Size = new Size(49, 13);
            lblTimeFilter.TabIndex = 1;
            lblTimeFilter.Text = "Obdobie:";
            //
            // cmbTimeFilter
            //
            cmbTimeFilter.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbTimeFilter.FormattingEnabled = true;
            cmbTimeFilter.Location = new Point(65, 9);
            cmbTimeFilter.Name = "cmbTimeFilter";
            cmbTimeFilter.Size = new Size(150, 21);
            cmbTimeFilter.TabIndex = 0;
            cmbTimeFilter.SelectedIndexChanged += cmbTimeFilter_SelectedIndexChanged;
            //
            // panelBottom
            //
            panelBottom.Controls.Add(lblStatus);
            panelBottom.Controls.Add(btnClose);
            panelBottom.Dock = DockStyle.Bottom;
            panelBottom.Location = new Point(0, 611);
            panelBottom.Name = "panelBottom";
            panelBottom.Padding = new Padding(8);
            panelBottom.Size = new Size(984, 40);
            panelBottom.TabIndex = 1;
            //
            // lblStatus
            //
            lblStatus.AutoSize = true;
            lblStatus.ForeColor = Color.Gray;
            lblStatus.Location = new Point(8, 13);
            lblStatus.Name = "lblStatus";
            lblStatus.Size = new Size(0, 13);
            lblStatus.TabIndex = 1;
            //
            // btnClose
            //
            btnClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Location = new Point(901, 8);
            btnClose.Name = "btnClose";
            btnClose.Size = new Size(75, 23);
            btnClose.TabIndex = 0;
            btnClose.Text = "Zavrieť";
            btnClose.UseVisualStyleBackColor = true;
            btnClose.Click += btnClose_Click;
            //
            // webView
            //
            webView.AllowExternalDrop = false;
            webView.CreationProperties = null;
            webView.DefaultBackgroundColor = Color.White;
            webView.Dock = DockStyle.Fill;
            webView.Location = new Point(0, 40);
            webView.Name = "webView";
            webView.Size = new Size(984, 571);
            webView.TabIndex = 2;
            webView.ZoomFactor = 1D;
            //
            // StatsViewerForm
            //
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = btnClose;
            ClientSize = new Size(984, 651);
            Controls.Add(webView);
            Controls.Add(panelBottom);
            Controls.Add(panelTop);
            MinimizeBox = false;
            MinimumSize = new Size(800, 500);
            Name = "StatsViewerForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Štatistiky výkonnosti";
            Load += StatsViewerForm_Load;
            panelTop.ResumeLayout(false);
            panelTop.PerformLayout();
            panelBottom.ResumeLayout(false);
            panelBottom.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)webView).EndInit();
            ResumeLayout(false);
        }

        #endregion
    }
}
