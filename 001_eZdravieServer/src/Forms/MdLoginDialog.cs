/*
 * Lets the user choose a TalvatixMD server, either from the list found by
 * SysTrayApp._bonjourService or by typing a URL, and sends the entered credentials to
 * TalvatixMdAuthManager. In pinning mode it adds a pinned server instead of logging in. While the
 * dialog is open it listens to the discovery service's ServersChanged event and rebuilds the combo
 * box, marshalling each rebuild to the form's thread, and it unsubscribes in OnFormClosed.
 * UpdateControlState works out which inputs are enabled from the radio buttons, and SetBusy
 * overrides that state for the length of a request. On success the dialog closes with
 * DialogResult.OK; on failure the message stays in lblError and the inputs are enabled again.
 */
using NLog;
using System;
using System.Windows.Forms;
using eZdravieServer.Resources;

namespace eZdravieServer
{
    /// <summary>
    /// Login dialog for connecting to a discovered TalvatixMD server.
    /// In pinning mode it adds a TalvatixMD URL to the pinned list instead of
    /// logging in.
    /// </summary>
    public partial class MdLoginDialog : Form
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly string _prefilledUrl;
        /// <summary>
        /// Decides both the window title and whether btnConnect_Click calls AddPinnedTalvatixAsync
        /// or LoginAsync.
        /// </summary>
        private readonly bool _pinningMode;
        /// <summary>
        /// Holds the exact delegate that was subscribed, so OnFormClosed can remove that same
        /// instance from the event.
        /// </summary>
        private EventHandler _serversChangedHandler;
        /// <summary>
        /// True from SetBusy(true) until SetBusy(false). RefreshBonjourServers reads it so that a
        /// discovery event arriving mid-request does not re-enable inputs that SetBusy disabled.
        /// </summary>
        private bool _busy;

        public MdLoginDialog(string mdUrl = null, bool pinningMode = false)
        {
            InitializeComponent();
            Helpers.ApplyAppIcon(this);

            // Apply the shared UI theme.
            this.Font = eZdravieServer.Ui.UiTheme.Body;
            this.BackColor = eZdravieServer.Ui.UiTheme.BgPanel;
            eZdravieServer.Ui.FlatButtonStyle.ApplyPrimary(btnConnect);
            eZdravieServer.Ui.FlatButtonStyle.ApplySecondary(btnRefresh);
            eZdravieServer.Ui.FlatButtonStyle.ApplySecondary(btnUseSelected);
            eZdravieServer.Ui.FlatButtonStyle.ApplySecondary(btnCancel);

            // Configure tooltip to stay visible
            serverToolTip.ShowAlways = true;
            serverToolTip.InitialDelay = 300;
            serverToolTip.ReshowDelay = 100;
            serverToolTip.AutoPopDelay = 15000; // 15 seconds

            // ApplyLocalizedText sets the title to MdLogin_Title, so the pinning title below has
            // to be applied after it or it would be overwritten.
            ApplyLocalizedText();
            _prefilledUrl = mdUrl;
            _pinningMode = pinningMode;

            if (_pinningMode)
            {
                this.Text = Strings.MdLogin_Title_Pinning;
            }

            // Trigger a fresh browse so the combo box has something to show,
            // then render whatever we already know about.
            SysTrayApp._bonjourService?.QueryMdServers();
            // Fills the list with the servers already known. Answers to the query above come in
            // later through ServersChanged.
            RefreshBonjourServers();

            // Pre-fill with mdUrl if provided
            if (!string.IsNullOrEmpty(mdUrl))
            {
                // Checking a radio button raises CheckedChanged, which calls UpdateControlState.
                // The call below also sets the state explicitly after both branches.
                radioCustom.Checked = true;
                txtUrl.Text = mdUrl;
            }
            else
            {
                radioBonjour.Checked = true;
            }

            UpdateControlState();

            // Live-update the list as mDNS responders come and go while we're open.
            if (SysTrayApp._bonjourService != null)
            {
                _serversChangedHandler = OnBonjourServersChanged;
                // Subscribed only after the first render, and only when the service exists, so
                // _serversChangedHandler stays null otherwise and OnFormClosed has nothing to
                // remove.
                SysTrayApp._bonjourService.ServersChanged += _serversChangedHandler;
            }
        }

        private void OnBonjourServersChanged(object sender, EventArgs e)
        {
            // Discovery callbacks may arrive on a background thread; UI
            // work must marshal to the form's thread. Without a window handle
            // there is no thread to marshal to: OnHandleCreated renders the list.
            if (this.IsDisposed || this.Disposing || !this.IsHandleCreated)
            {
                return;
            }
            try
            {
                if (this.InvokeRequired)
                {
                    // BeginInvoke queues the rebuild on the UI thread without making the discovery
                    // thread wait for it.
                    this.BeginInvoke(new Action(RefreshBonjourServers));
                }
                else
                {
                    RefreshBonjourServers();
                }
            }
            catch (ObjectDisposedException)
            {
                // Form closed between the check above and Invoke; nothing to do.
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Events that arrived before the handle existed were dropped by
            // OnBonjourServersChanged, so the list is rebuilt once the handle is available.
            RefreshBonjourServers();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (_serversChangedHandler != null && SysTrayApp._bonjourService != null)
            {
                // Removing the handler stops the shared service from holding a reference to this
                // closed form and calling into it on later changes.
                SysTrayApp._bonjourService.ServersChanged -= _serversChangedHandler;
                _serversChangedHandler = null;
            }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Applies localized strings to all UI controls.
        /// </summary>
        private void ApplyLocalizedText()
        {
            this.Text = Strings.MdLogin_Title;
            
            grpServer.Text = Strings.MdLogin_GroupServer;
            radioBonjour.Text = Strings.MdLogin_RadioBonjour;
            radioCustom.Text = Strings.MdLogin_RadioCustom;
            
            grpCredentials.Text = Strings.MdLogin_GroupCredentials;
            lblUsername.Text = Strings.MdLogin_LblUsername;
            lblPassword.Text = Strings.MdLogin_LblPassword;
            
            btnConnect.Text = Strings.MdLogin_BtnConnect;
            btnCancel.Text = Strings.MdLogin_BtnCancel;
            
            // Tooltips
            serverToolTip.SetToolTip(btnUseSelected, Strings.MdLogin_BtnUseSelected_Tooltip);
            serverToolTip.SetToolTip(btnRefresh, Strings.MdLogin_BtnRefresh_Tooltip);
        }

        #region Helpers

        /// <summary>
        /// Updates the tooltip for the server combobox to show details of the selected server.
        /// </summary>
        private void UpdateServerTooltip()
        {
            // This is null when the list is empty or nothing is selected, and in that case the
            // tooltip is removed.
            var selected = cmbServers.SelectedItem as DiscoveredServer;
            if (selected == null)
            {
                serverToolTip.SetToolTip(cmbServers, null);
                return;
            }

            var tooltipText = new System.Text.StringBuilder();
            tooltipText.AppendLine(Strings.MdLogin_ServerTip_Name + ": " + selected.Name);
            tooltipText.AppendLine(Strings.MdLogin_ServerTip_Address + ": " + selected.Address);
            tooltipText.AppendLine(Strings.MdLogin_ServerTip_Port + ": " + selected.Port);
            tooltipText.Append(Strings.MdLogin_ServerTip_Protocol + ": " + selected.Protocol);

            // Only the "version" and "instance" entries are shown; a missing key or an empty value
            // adds no line.
            if (selected.TxtRecords != null)
            {
                if (selected.TxtRecords.TryGetValue("version", out string version) && !string.IsNullOrEmpty(version))
                {
                    tooltipText.Append(Environment.NewLine + "version" + ": " + version);
                }
                if (selected.TxtRecords.TryGetValue("instance", out string instance) && !string.IsNullOrEmpty(instance))
                {
                    tooltipText.Append(Environment.NewLine + "instance" + ": " + instance);
                }
            }

            serverToolTip.SetToolTip(cmbServers, tooltipText.ToString());
        }

        private void cmbServers_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateServerTooltip();
        }

        private void btnUseSelected_Click(object sender, EventArgs e)
        {
            // The button is disabled when nothing is selected, but the check also protects direct
            // calls.
            var selected = cmbServers.SelectedItem as DiscoveredServer;
            if (selected == null)
            {
                lblError.Text = Strings.MdLogin_Error_NoServer;
                return;
            }
            
            // Fill the URL into custom field and switch to manual mode
            txtUrl.Text = selected.Url;
            // radioCustom and radioBonjour share grpServer, so checking one unchecks the other.
            radioCustom.Checked = true;
            UpdateControlState();
            
            lblError.Text = "";
            txtUrl.Focus();
            txtUrl.SelectAll();
        }

        /// <summary>
        /// Repopulates the Bonjour dropdown from the currently discovered MD servers,
        /// preserving the current selection by name (if none was selected, picks the
        /// first server). Called initially and on every ServersChanged event.
        /// </summary>
        private void RefreshBonjourServers()
        {
            // Captured before Clear, because clearing the items also clears the selection.
            DiscoveredServer previouslySelected = cmbServers.SelectedItem as DiscoveredServer;

            cmbServers.Items.Clear();
            if (SysTrayApp._bonjourService != null)
            {
                foreach (var server in SysTrayApp._bonjourService.DiscoveredMdServers)
                {
                    cmbServers.Items.Add(server);
                }
            }

            if (cmbServers.Items.Count == 0)
            {
                radioBonjour.Text = Strings.MdLogin_RadioBonjour_None;
            }
            else
            {
                radioBonjour.Text = string.Format(Strings.MdLogin_RadioBonjour_Count_Format, cmbServers.Items.Count);

                // Preserve the current selection by name. If the previously
                // selected server disappears or none was selected, fall back
                // to the first item.
                int reselectIndex = -1;
                if (previouslySelected != null)
                {
                    for (int i = 0; i < cmbServers.Items.Count; i++)
                    {
                        // Matching by Name keeps the same server selected even when the rebuilt
                        // list holds different objects for it.
                        if (cmbServers.Items[i] is DiscoveredServer candidate && candidate.Name == previouslySelected.Name)
                        {
                            reselectIndex = i;
                            break;
                        }
                    }
                }
                // For example, with "B" selected and a new list of [C, B], index 1 is reselected.
                // If B is missing, or nothing was selected, index 0 (C) is chosen.
                cmbServers.SelectedIndex = reselectIndex >= 0 ? reselectIndex : 0;
            }
            // Called directly because an empty list sets no index and so raises no
            // SelectedIndexChanged to refresh the tooltip.
            UpdateServerTooltip();
            if (!_busy)
            {
                UpdateControlState();
            }
        }

        private void UpdateControlState()
        {
            bool useBonjour = radioBonjour.Checked;
            // The two modes are exclusive: the combo box is usable only in Bonjour mode and txtUrl
            // only in custom mode.
            cmbServers.Enabled = useBonjour;
            // "Use Selected" only makes sense for an actually-selected Bonjour
            // entry; it's disabled in custom mode and with an empty list.
            btnUseSelected.Enabled = useBonjour && cmbServers.SelectedItem != null;
            txtUrl.Enabled = radioCustom.Checked;
        }

        #endregion

        #region Event Handlers

        private void radioBonjour_CheckedChanged(object sender, EventArgs e)
        {
            UpdateControlState();
        }

        private void radioCustom_CheckedChanged(object sender, EventArgs e)
        {
            UpdateControlState();
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            SysTrayApp._bonjourService?.QueryMdServers();
            // Shows the current list right away; servers that answer the new query are added
            // through ServersChanged.
            RefreshBonjourServers();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Gets the currently selected/entered URL based on mode.
        /// </summary>
        private string GetSelectedUrl()
        {
            // In Bonjour mode this returns null when nothing is selected. In custom mode it
            // returns the trimmed text, which may be empty.
            if (radioBonjour.Checked)
            {
                var selected = cmbServers.SelectedItem as DiscoveredServer;
                return selected?.Url;
            }
            else
            {
                return txtUrl.Text.Trim();
            }
        }

        #endregion

        #region Actions

        private async void btnConnect_Click(object sender, EventArgs e)
        {
            string url = GetSelectedUrl();

            // Both null and "" end here, with a message that matches the active mode.
            if (string.IsNullOrEmpty(url))
            {
                lblError.Text = radioBonjour.Checked ? Strings.MdLogin_Error_NoServer : Strings.MdLogin_Error_NoUrl;
                return;
            }

            if (string.IsNullOrWhiteSpace(txtUsername.Text))
            {
                lblError.Text = Strings.MdLogin_Error_NoUsername;
                return;
            }

            // Whitespace is checked only for validation; the untrimmed username and password are
            // what gets sent.
            if (string.IsNullOrWhiteSpace(txtPassword.Text))
            {
                lblError.Text = Strings.MdLogin_Error_NoPassword;
                return;
            }

            // Ensure URL has protocol
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = "http://" + url;
            }

            lblError.Text = "";
            SetBusy(true);

            try
            {
                // Both calls get the same normalised URL and credentials; only the operation
                // differs.
                if (_pinningMode)
                {
                    await TalvatixMdAuthManager.Instance.AddPinnedTalvatixAsync(url, txtUsername.Text, txtPassword.Text);
                }
                else
                {
                    await TalvatixMdAuthManager.Instance.LoginAsync(url, txtUsername.Text, txtPassword.Text);
                }
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (TalvatixMdAuthException ex)
            {
                lblError.Text = ex.Message;
                Logger.Warn("TalvatixMD login failed: {0}", ex.Message);
            }
            catch (Exception ex)
            {
                lblError.Text = Strings.MdLogin_Error_ConnectionFailed;
                Logger.Error(ex, "TalvatixMD login error");
            }
            finally
            {
                // Runs on success as well, after Close.
                SetBusy(false);
            }
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            btnConnect.Enabled = !busy;
            btnConnect.Text = busy ? Strings.MdLogin_BtnConnecting : Strings.MdLogin_BtnConnect;
            txtUsername.Enabled = !busy;
            txtPassword.Enabled = !busy;
            radioBonjour.Enabled = !busy;
            radioCustom.Enabled = !busy;
            btnRefresh.Enabled = !busy;
            progressBar.Visible = busy;
            this.Cursor = busy ? Cursors.WaitCursor : Cursors.Default;

            // While busy, the server inputs are disabled directly because UpdateControlState would
            // re-enable them based on the radio buttons. Once the request is done, that state is
            // worked out again from the current mode.
            if (busy)
            {
                cmbServers.Enabled = false;
                btnUseSelected.Enabled = false;
                txtUrl.Enabled = false;
            }
            else
            {
                UpdateControlState();
            }
        }

        #endregion
    }
}
