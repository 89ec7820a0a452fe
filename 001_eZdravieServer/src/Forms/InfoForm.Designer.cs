namespace eZdravieServer
{
    partial class InfoForm
    {
        private System.ComponentModel.IContainer components = null;

        // ---- Header ----
        private System.Windows.Forms.Panel panelHeader;
        private System.Windows.Forms.Label lblBrand;
        private System.Windows.Forms.Label lblVersion;
        private System.Windows.Forms.Label lblEnv;
        private System.Windows.Forms.Label lblStatusPill;
        private System.Windows.Forms.Label lblHpro;

        // ---- Sidebar + content ----
        private System.Windows.Forms.Panel panelSidebar;
        private System.Windows.Forms.ListBox listSidebar;
        private System.Windows.Forms.Panel panelContent;
        private System.Windows.Forms.WebBrowser htmlInfo;

        // Loading overlay shown while a section is rendering. Lives on top of htmlInfo
        // because WebBrowser is a native HWND that any Label sibling paints BELOW.
        private System.Windows.Forms.Panel pnlOverlay;
        private System.Windows.Forms.Label lblOverlayTitle;
        private System.Windows.Forms.Label lblOverlayHint;
        private System.Windows.Forms.ProgressBar progOverlay;

        // ---- Action bar (bottom) ----
        private System.Windows.Forms.Panel panelActions;
        private System.Windows.Forms.Button btnSendBundle;
        private System.Windows.Forms.Button btnActions;   // dropdown
        private System.Windows.Forms.ContextMenuStrip ctxActions;
        private System.Windows.Forms.Button btnPatient;
        private System.Windows.Forms.Button btnCard;
        private System.Windows.Forms.Button btnClose;

        // ---- Hidden helpers (kept for logic) ----
        private System.ComponentModel.BackgroundWorker backgroundWorker;
        private System.Windows.Forms.SaveFileDialog saveFileDialog;
        private System.Windows.Forms.ToolTip toolTip;
        private Ookii.Dialogs.WinForms.InputDialog inputDialog1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStripEID;
        private System.Windows.Forms.ToolStripMenuItem menuEidZistitUdaje;
        private System.Windows.Forms.ToolStripMenuItem menuEidSuhlasPatient;
        private System.Windows.Forms.ToolStripMenuItem menuEidSumar;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();

            // ---------------- Header ----------------
            this.panelHeader = new System.Windows.Forms.Panel();
            this.lblBrand = new System.Windows.Forms.Label();
            this.lblVersion = new System.Windows.Forms.Label();
            this.lblEnv = new System.Windows.Forms.Label();
            this.lblStatusPill = new System.Windows.Forms.Label();
            this.lblHpro = new System.Windows.Forms.Label();

            this.panelHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelHeader.Height = 40;
            this.panelHeader.BackColor = Ui.UiTheme.BgPanel;
            this.panelHeader.Padding = new System.Windows.Forms.Padding(12, 8, 12, 8);

            this.lblBrand.AutoSize = true;
            this.lblBrand.Font = Ui.UiTheme.BodyBold;
            this.lblBrand.ForeColor = Ui.UiTheme.TextPrimary;
            this.lblBrand.Location = new System.Drawing.Point(12, 12);
            this.lblBrand.Text = "eZdravie";

            this.lblVersion.AutoSize = true;
            this.lblVersion.Font = Ui.UiTheme.Body;
            this.lblVersion.ForeColor = Ui.UiTheme.TextSecondary;
            this.lblVersion.Location = new System.Drawing.Point(80, 12);
            this.lblVersion.Text = "0.0.0";

            this.lblEnv.AutoSize = true;
            this.lblEnv.Font = Ui.UiTheme.Body;
            this.lblEnv.ForeColor = Ui.UiTheme.TextSecondary;
            this.lblEnv.Location = new System.Drawing.Point(140, 12);
            this.lblEnv.Text = "ENV";

            this.lblStatusPill.AutoSize = true;
            this.lblStatusPill.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.lblStatusPill.Font = Ui.UiTheme.BodyBold;
            this.lblStatusPill.ForeColor = Ui.UiTheme.StatusOk;
            this.lblStatusPill.Text = "● —";

            this.lblHpro.AutoSize = true;
            this.lblHpro.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.lblHpro.Font = Ui.UiTheme.Body;
            this.lblHpro.ForeColor = Ui.UiTheme.TextSecondary;
            this.lblHpro.Text = "—";

            this.panelHeader.Controls.Add(this.lblBrand);
            this.panelHeader.Controls.Add(this.lblVersion);
            this.panelHeader.Controls.Add(this.lblEnv);
            this.panelHeader.Controls.Add(this.lblStatusPill);
            this.panelHeader.Controls.Add(this.lblHpro);
            this.panelHeader.Resize += new System.EventHandler(this.PanelHeader_Resize);

            // ---------------- Sidebar ----------------
            this.panelSidebar = new System.Windows.Forms.Panel();
            this.listSidebar = new System.Windows.Forms.ListBox();
            this.panelSidebar.Dock = System.Windows.Forms.DockStyle.Left;
            this.panelSidebar.Width = 180;
            this.panelSidebar.BackColor = Ui.UiTheme.BgSection;
            this.panelSidebar.Padding = new System.Windows.Forms.Padding(0, 8, 0, 8);

            this.listSidebar.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listSidebar.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.listSidebar.BackColor = Ui.UiTheme.BgSection;
            this.listSidebar.ForeColor = Ui.UiTheme.TextPrimary;
            this.listSidebar.Font = Ui.UiTheme.Body;
            this.listSidebar.IntegralHeight = false;
            this.listSidebar.ItemHeight = 26;
            this.listSidebar.SelectionMode = System.Windows.Forms.SelectionMode.One;
            this.listSidebar.SelectedIndexChanged += new System.EventHandler(this.ListSidebar_SelectedIndexChanged);

            this.panelSidebar.Controls.Add(this.listSidebar);

            // ---------------- Action bar ----------------
            this.panelActions = new System.Windows.Forms.Panel();
            this.btnSendBundle = new System.Windows.Forms.Button();
            this.btnActions = new System.Windows.Forms.Button();
            this.ctxActions = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.btnPatient = new System.Windows.Forms.Button();
            this.btnCard = new System.Windows.Forms.Button();
            this.btnClose = new System.Windows.Forms.Button();

            this.panelActions.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelActions.Height = 48;
            this.panelActions.BackColor = Ui.UiTheme.BgPanel;
            this.panelActions.Padding = new System.Windows.Forms.Padding(12, 8, 12, 12);

            // Dock order matters. Visual result we want:
            // [Send Bundle | Actions | ... gap ... | Patient | Card | Close].
            this.btnSendBundle.Width = 220;
            this.btnSendBundle.Dock = System.Windows.Forms.DockStyle.Left;
            this.btnSendBundle.Text = "[send bundle]";
            this.btnSendBundle.Click += new System.EventHandler(this.BtnSendBundle_Click);

            this.btnActions.Width = 110;
            this.btnActions.Dock = System.Windows.Forms.DockStyle.Left;
            this.btnActions.Text = "Actions ▾";
            this.btnActions.Click += new System.EventHandler(this.BtnActions_Click);

            this.btnClose.Width = 100;
            this.btnClose.Dock = System.Windows.Forms.DockStyle.Right;
            this.btnClose.Text = "Close";
            this.btnClose.Click += new System.EventHandler(this.btClose_Click);

            this.btnCard.Width = 100;
            this.btnCard.Dock = System.Windows.Forms.DockStyle.Right;
            this.btnCard.Text = "Card";
            this.btnCard.Click += new System.EventHandler(this.BtnCard_Click);

            this.btnPatient.Width = 100;
            this.btnPatient.Dock = System.Windows.Forms.DockStyle.Right;
            this.btnPatient.Text = "Patient";
            this.btnPatient.Click += new System.EventHandler(this.btPacient_Click);

            this.panelActions.Controls.Add(this.btnActions);
            this.panelActions.Controls.Add(this.btnSendBundle);
            this.panelActions.Controls.Add(this.btnPatient);
            this.panelActions.Controls.Add(this.btnCard);
            this.panelActions.Controls.Add(this.btnClose);

            // ---------------- Content (WebBrowser) ----------------
            this.panelContent = new System.Windows.Forms.Panel();
            this.panelContent.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelContent.BackColor = System.Drawing.Color.White;

            this.htmlInfo = new System.Windows.Forms.WebBrowser();
            this.htmlInfo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.htmlInfo.IsWebBrowserContextMenuEnabled = true;
            this.htmlInfo.WebBrowserShortcutsEnabled = true;
            this.htmlInfo.AllowWebBrowserDrop = false;
            this.htmlInfo.ScriptErrorsSuppressed = true;

            // Overlay panel covers the whole content area while a render is in flight.
            // Must live INSIDE panelContent AFTER htmlInfo is added so Dock=Fill + BringToFront
            // both leave it on top of the WebBrowser (panel children z-order matters).
            this.pnlOverlay = new System.Windows.Forms.Panel();
            this.pnlOverlay.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlOverlay.BackColor = System.Drawing.Color.FromArgb(248, 249, 251);
            this.pnlOverlay.Visible = false;

            this.lblOverlayTitle = new System.Windows.Forms.Label();
            this.lblOverlayTitle.AutoSize = true;
            this.lblOverlayTitle.Font = Ui.UiTheme.SectionHeader;
            this.lblOverlayTitle.ForeColor = Ui.UiTheme.TextPrimary;
            this.lblOverlayTitle.Text = "—";
            this.lblOverlayTitle.Location = new System.Drawing.Point(40, 40);

            this.lblOverlayHint = new System.Windows.Forms.Label();
            this.lblOverlayHint.AutoSize = true;
            this.lblOverlayHint.Font = Ui.UiTheme.Body;
            this.lblOverlayHint.ForeColor = Ui.UiTheme.TextSecondary;
            this.lblOverlayHint.Text = "Načítavam…";
            this.lblOverlayHint.Location = new System.Drawing.Point(40, 70);

            this.progOverlay = new System.Windows.Forms.ProgressBar();
            this.progOverlay.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progOverlay.MarqueeAnimationSpeed = 30;
            this.progOverlay.Width = 280;
            this.progOverlay.Height = 6;
            this.progOverlay.Location = new System.Drawing.Point(40, 100);

            this.pnlOverlay.Controls.Add(this.lblOverlayTitle);
            this.pnlOverlay.Controls.Add(this.lblOverlayHint);
            this.pnlOverlay.Controls.Add(this.progOverlay);

            this.panelContent.Controls.Add(this.htmlInfo);
            this.panelContent.Controls.Add(this.pnlOverlay);

            // Initial render hook.
            this.Shown += new System.EventHandler(this.InfoForm_Shown);

            // ---------------- Background worker (kept) ----------------
            this.backgroundWorker = new System.ComponentModel.BackgroundWorker();
            this.backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker_DoWork);
            this.backgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker_RunWorkerCompleted);
            this.backgroundWorker.WorkerSupportsCancellation = true;

            // ---------------- Hidden helpers (kept) ----------------
            this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.inputDialog1 = new Ookii.Dialogs.WinForms.InputDialog(this.components);

            this.contextMenuStripEID = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.menuEidZistitUdaje = new System.Windows.Forms.ToolStripMenuItem();
            this.menuEidSuhlasPatient = new System.Windows.Forms.ToolStripMenuItem();
            this.menuEidSumar = new System.Windows.Forms.ToolStripMenuItem();

            this.menuEidZistitUdaje.Text = "Zistiť údaje pacienta";
            this.menuEidZistitUdaje.Click += new System.EventHandler(this.menuEidZistitUdaje_Click);
            this.menuEidSuhlasPatient.Text = "Súhlas pacienta";
            this.menuEidSuhlasPatient.Click += new System.EventHandler(this.menuEidSuhlasPatient_Click);
            this.menuEidSumar.Text = "Načítať sumár";
            this.menuEidSumar.Click += new System.EventHandler(this.menuEidSumar_Click);

            this.contextMenuStripEID.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.menuEidZistitUdaje, this.menuEidSuhlasPatient, this.menuEidSumar});

            // ---------------- Form ----------------
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(900, 600);
            this.MinimumSize = new System.Drawing.Size(700, 400);
            this.Text = "Informácie";
            this.BackColor = Ui.UiTheme.BgPanel;
            this.Font = Ui.UiTheme.Body;

            // Add the Fill panel first so the docked panels take precedence.
            this.Controls.Add(this.panelContent);
            this.Controls.Add(this.panelSidebar);
            this.Controls.Add(this.panelActions);
            this.Controls.Add(this.panelHeader);
        }
    }
}
