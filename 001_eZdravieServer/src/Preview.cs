/*
 * Shows a given markup string in a WebView2 control inside a dialog whose two buttons close it
 * with OK or Cancel. On load it creates a WebView2 environment with its data folder under the
 * user's app data path, then navigates to the string.
 */
using Microsoft.Web.WebView2.Core;
using ValdaTro;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace eZdravieServer
{
    public partial class Preview : Form
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private string _xml;

        public Preview(String xml)
        {
            InitializeComponent();
            Helpers.ApplyAppIcon(this);
            this.Text = eZdravieServer.Resources.Strings.Preview_Title;

            _xml = xml;
        }

        /// <summary>
        /// Async void as an event handler, so every exception is caught and logged here; the dialog
        /// stays open with an empty view.
        /// </summary>
        private async void Preview_Load(object sender, EventArgs e)
        {
            try
            {
                await LoadPreviewAsync();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error loading preview");
            }
        }

        private async Task LoadPreviewAsync()
        {
            // Create WebView2 environment with custom user data folder
            var env = await CoreWebView2Environment.CreateAsync(
                browserExecutableFolder: null,
                userDataFolder: Path.Combine(Application.UserAppDataPath, "webview")
            );

            // CoreWebView2 must be initialised before NavigateToString can be called.
            await webView.EnsureCoreWebView2Async(env);
            
            // Navigate to the HTML content
            webView.NavigateToString(_xml);
        }
    }
}
