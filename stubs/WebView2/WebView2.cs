// A plain stand-in for the Edge WebView2 runtime, which exists only on Windows and is a browser engine that is
// not rebuilt here. It has only the members Dravania calls. It fetches and renders no page: it shows the text
// of HTML given to NavigateToString, or the address after Navigate, in a read-only text box.
using System;
using System.Drawing;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
    public class CoreWebView2Environment {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null) { return Task.FromResult(new CoreWebView2Environment()); }
    }
    public class CoreWebView2Settings {
        public bool AreDevToolsEnabled { get; set; } = true;
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2Stand-in";
    }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }
    public class CoreWebView2 {
        private readonly TextBox view;
        internal CoreWebView2(TextBox view) { this.view = view; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public void Navigate(string uri) { if (Starting(uri)) view.Text = uri; }
        public void NavigateToString(string html) {
            if (!Starting("about:blank")) return;
            var text = Regex.Replace(html, "<(style|script)[^>]*>.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, "<(br|/div|/p|/h\\d|/pre)[^>]*>", "\r\n", RegexOptions.IgnoreCase);
            view.Text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));
        }
        /// <summary>The page's side: what window.open or a target=_blank link in a page raises.</summary>
        public void RequestNewWindow(string uri) { NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = uri }); }
        private bool Starting(string uri) { var a = new CoreWebView2NavigationStartingEventArgs { Uri = uri }; NavigationStarting?.Invoke(this, a); return !a.Cancel; }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        private readonly TextBox view = new TextBox { ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None };
        public WebView2() { Controls.Add(view); }
        // Sized by hand: Mono does not lay out a docked child of a plain Control on its first sizing.
        protected override void OnResize(EventArgs e) { base.OnResize(e); view.Bounds = ClientRectangle; }
        public Color DefaultBackgroundColor { get { return view.BackColor; } set { view.BackColor = value; } }
        /// <summary>Null until EnsureCoreWebView2Async has run, as in the real control.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) { if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(view); return Task.FromResult(0); }
    }
}
