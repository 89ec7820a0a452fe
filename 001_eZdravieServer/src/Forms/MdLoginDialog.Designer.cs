using System.Windows.Forms;

namespace eZdravieServer
{
    partial class MdLoginDialog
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
            this.serverToolTip = new System.Windows.Forms.ToolTip(this.components);
            
            this.btnUseSelected = new System.Windows.Forms.Button();
            this.radioBonjour = new System.Windows.Forms.RadioButton();
            this.cmbServers = new System.Windows.Forms.ComboBox();
            this.radioCustom = new System.Windows.Forms.RadioButton();
            this.txtUrl = new System.Windows.Forms.TextBox();
            this.lblUsername = new System.Windows.Forms.Label();
            this.txtUsername = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.btnConnect = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.lblError = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.grpServer = new System.Windows.Forms.GroupBox();
            this.grpCredentials = new System.Windows.Forms.GroupBox();
            this.btnRefresh = new System.Windows.Forms.Button();
            this.grpServer.SuspendLayout();
            this.grpCredentials.SuspendLayout();
            this.SuspendLayout();

            // grpServer (containing radio buttons and server selection Bonjour)
            this.grpServer.Controls.Add(this.radioBonjour);
            this.grpServer.Controls.Add(this.cmbServers);
            this.grpServer.Controls.Add(this.btnRefresh);
            this.grpServer.Controls.Add(this.btnUseSelected);
            this.grpServer.Controls.Add(this.radioCustom);
            this.grpServer.Controls.Add(this.txtUrl);
            this.grpServer.Location = new System.Drawing.Point(12, 12);
            this.grpServer.Name = "grpServer";
            this.grpServer.Size = new System.Drawing.Size(360, 110);
            this.grpServer.TabIndex = 0;
            this.grpServer.TabStop = false;
            this.grpServer.Text = "Talvatix Server";

            // radioBonjour (Server list mode)
            this.radioBonjour.AutoSize = true;
            this.radioBonjour.Location = new System.Drawing.Point(10, 22);
            this.radioBonjour.Name = "radioBonjour";
            this.radioBonjour.Size = new System.Drawing.Size(120, 17);
            this.radioBonjour.TabIndex = 0;
            this.radioBonjour.Text = "Nájdené servery";
            this.radioBonjour.UseVisualStyleBackColor = true;
            this.radioBonjour.CheckedChanged += new System.EventHandler(this.radioBonjour_CheckedChanged);

            // cmbServers (Dropdown for Bonjour servers)
            this.cmbServers.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbServers.Location = new System.Drawing.Point(140, 20);
            this.cmbServers.Name = "cmbServers";
            this.cmbServers.Size = new System.Drawing.Size(144, 21);
            this.cmbServers.TabIndex = 1;
            this.cmbServers.SelectedIndexChanged += new System.EventHandler(this.cmbServers_SelectedIndexChanged);

            // btnRefresh (Refresh Bonjour list)
            this.btnRefresh.Location = new System.Drawing.Point(288, 19);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new System.Drawing.Size(28, 23);
            this.btnRefresh.TabIndex = 6;
            this.btnRefresh.Text = "↻";
            this.btnRefresh.UseVisualStyleBackColor = true;
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);

            // btnUseSelected (Copy selected Bonjour url to custom field)
            this.btnUseSelected.Location = new System.Drawing.Point(320, 19);
            this.btnUseSelected.Name = "btnUseSelected";
            this.btnUseSelected.Size = new System.Drawing.Size(28, 23);
            this.btnUseSelected.TabIndex = 7;
            this.btnUseSelected.Text = "↓";
            this.btnUseSelected.UseVisualStyleBackColor = true;
            this.btnUseSelected.Click += new System.EventHandler(this.btnUseSelected_Click);

            // radioCustom (Manual URL mode)
            this.radioCustom.AutoSize = true;
            this.radioCustom.Location = new System.Drawing.Point(10, 55);
            this.radioCustom.Name = "radioCustom";
            this.radioCustom.Size = new System.Drawing.Size(105, 17);
            this.radioCustom.TabIndex = 2;
            this.radioCustom.Text = "Vlastná adresa";
            this.radioCustom.UseVisualStyleBackColor = true;
            this.radioCustom.CheckedChanged += new System.EventHandler(this.radioCustom_CheckedChanged);

            // txtUrl (Manual URL input field)
            this.txtUrl.Location = new System.Drawing.Point(140, 53);
            this.txtUrl.Name = "txtUrl";
            this.txtUrl.Size = new System.Drawing.Size(208, 20);
            this.txtUrl.TabIndex = 3;

            // grpCredentials
            this.grpCredentials.Controls.Add(this.lblUsername);
            this.grpCredentials.Controls.Add(this.txtUsername);
            this.grpCredentials.Controls.Add(this.lblPassword);
            this.grpCredentials.Controls.Add(this.txtPassword);
            this.grpCredentials.Location = new System.Drawing.Point(12, 130);
            this.grpCredentials.Name = "grpCredentials";
            this.grpCredentials.Size = new System.Drawing.Size(360, 80);
            this.grpCredentials.TabIndex = 1;
            this.grpCredentials.TabStop = false;
            this.grpCredentials.Text = "Prihlasovacie údaje Talvatix Server";

            // lblUsername
            this.lblUsername.AutoSize = true;
            this.lblUsername.Location = new System.Drawing.Point(10, 25);
            this.lblUsername.Name = "lblUsername";
            this.lblUsername.Size = new System.Drawing.Size(40, 13);
            this.lblUsername.TabIndex = 0;
            this.lblUsername.Text = "Meno:"; // Default Slovak, replaced by ApplyLocalizedText
            
            // txtUsername
            this.txtUsername.Location = new System.Drawing.Point(140, 22);
            this.txtUsername.Name = "txtUsername";
            this.txtUsername.Size = new System.Drawing.Size(210, 20);
            this.txtUsername.TabIndex = 1;

            // lblPassword
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new System.Drawing.Point(10, 51);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(40, 13);
            this.lblPassword.TabIndex = 2;
            this.lblPassword.Text = "Heslo:"; // Default Slovak, replaced by ApplyLocalizedText
            
            // txtPassword
            this.txtPassword.Location = new System.Drawing.Point(140, 48);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            this.txtPassword.Size = new System.Drawing.Size(210, 20);
            this.txtPassword.TabIndex = 3;

            // lblError
            this.lblError.ForeColor = System.Drawing.Color.Red;
            this.lblError.Location = new System.Drawing.Point(12, 220);
            this.lblError.Name = "lblError";
            this.lblError.Size = new System.Drawing.Size(360, 32);
            this.lblError.TabIndex = 2;

            // progressBar
            this.progressBar.Location = new System.Drawing.Point(12, 255);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(360, 10);
            this.progressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressBar.TabIndex = 3;
            this.progressBar.Visible = false;

            // btnConnect
            this.btnConnect.Location = new System.Drawing.Point(216, 270);
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.Size = new System.Drawing.Size(75, 25);
            this.btnConnect.TabIndex = 4;
            this.btnConnect.Text = "Pripojiť";
            this.btnConnect.UseVisualStyleBackColor = true;
            this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);

            // btnCancel
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(297, 270);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 25);
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "Zrušiť";
            this.btnCancel.UseVisualStyleBackColor = true;

            // MdLoginDialog
            this.AcceptButton = this.btnConnect;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(384, 305);
            this.Controls.Add(this.grpServer);
            this.Controls.Add(this.grpCredentials);
            this.Controls.Add(this.lblError);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.btnConnect);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MdLoginDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Pripojenie k Talvatix Server";
            
            this.grpServer.ResumeLayout(false);
            this.grpServer.PerformLayout();
            this.grpCredentials.ResumeLayout(false);
            this.grpCredentials.PerformLayout();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.GroupBox grpServer;
        private System.Windows.Forms.RadioButton radioBonjour;
        private System.Windows.Forms.ComboBox cmbServers;
        private System.Windows.Forms.RadioButton radioCustom;
        private System.Windows.Forms.TextBox txtUrl;
        private System.Windows.Forms.GroupBox grpCredentials;
        private System.Windows.Forms.Label lblUsername;
        private System.Windows.Forms.TextBox txtUsername;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.Label lblError;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Button btnConnect;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnRefresh;
        private System.Windows.Forms.Button btnUseSelected;
        private System.Windows.Forms.ToolTip serverToolTip;
    }
}
