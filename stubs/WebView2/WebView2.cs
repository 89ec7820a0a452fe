// Zástupca za Microsoft.Web.WebView2 (WinForms ovládací prvok nad Edge WebView2 Runtime, ktorý je len na Windows):
// ovládací prvok si drží HTML alebo URI, ktoré dostal, a pri navigácii hlási NavigationStarting a NavigationCompleted;
// nič nevykresľuje a nespúšťa JavaScript, takže WebMessageReceived nepríde.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        private CoreWebView2Environment()
        {
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
            => Task.FromResult(new CoreWebView2Environment());
    }

    public class CoreWebView2
    {
        internal CoreWebView2()
        {
        }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        internal void Navigate(string uri)
        {
            NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs(uri));
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true, CoreWebView2WebErrorStatus.Unknown));
        }
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;

        internal CoreWebView2WebMessageReceivedEventArgs(string message)
        {
            _message = message;
        }

        public string TryGetWebMessageAsString() => _message;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
        }

        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class CoreWebView2CreationProperties
    {
    }

    public class WebView2 : Control, ISupportInitialize
    {
        private Uri _source;

        public bool AllowExternalDrop { get; set; }
        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public Color DefaultBackgroundColor { get; set; }
        public double ZoomFactor { get; set; } = 1;
        public CoreWebView2 CoreWebView2 { get; private set; }

        // Posledné HTML z NavigateToString (len v zástupcovi, nech je vidno, čo by sa zobrazilo).
        public string Html { get; private set; }

        public Uri Source
        {
            get => _source;
            set
            {
                _source = value;
                Html = null;
                CoreWebView2?.Navigate(value.AbsoluteUri);
            }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2();
            return Task.CompletedTask;
        }

        public void NavigateToString(string htmlContent)
        {
            if (CoreWebView2 == null) throw new InvalidOperationException("CoreWebView2 is not initialized.");
            Html = htmlContent;
            _source = new Uri("about:blank");
            CoreWebView2.Navigate("about:blank");
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }
}
