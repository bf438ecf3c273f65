/*
 * Builds the main window: a bar of two buttons docked above a web view, which loads the site once
 * the shared environment is ready. The quick pop-up is made on the first click and reused, while
 * each screen ask captures the desktop into a new bitmap for a new form.
 */
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace Dravania {
    /// <summary>The main window: the Dravania site, under a bar that opens the quick pop-up and the screen ask.</summary>
    internal class MainForm : Form {
        private readonly WebView2 web = new WebView2();
        /// <summary>Created once: the pop-up hides and is shown again, never closed.</summary>
        private QuickForm quick;

        public MainForm() {
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Dravania"; BackColor = App.Cream; Size = new Size(1040, 760); StartPosition = FormStartPosition.CenterScreen;
            var bar = new Panel { Dock = DockStyle.Top, Height = 58, Padding = new Padding(14, 10, 14, 10), BackColor = App.Cream };
            var quickAsk = new BarButton("Quick Ask", true) { Dock = DockStyle.Left };
            var screenAsk = new BarButton("Ask about my screen", false) { Dock = DockStyle.Left };
            quickAsk.Click += (s, e) => (quick ?? (quick = new QuickForm())).ShowNear();
            // The new form owns the bitmap and disposes it when it closes.
            screenAsk.Click += (s, e) => new ScreenAskForm(CaptureScreen()).Show();
            // Docking takes the last-added control first, so Quick Ask sits leftmost with the
            // screen button to its right.
            bar.Controls.Add(screenAsk); bar.Controls.Add(quickAsk);
            web.Dock = DockStyle.Fill; web.DefaultBackgroundColor = App.Cream;
            // The web view is added first so the bar, docked before it, keeps its top strip and
            // the view fills the rest.
            Controls.Add(web); Controls.Add(bar);
            Load += async (s, e) => {
                try {
                    // A failure here is swallowed and leaves CoreWebView2 null, so Go then does
                    // nothing.
                    await web.EnsureCoreWebView2Async(await App.Environment2());
                    web.CoreWebView2.Navigate("https://dravania.example/ai/?source=windows-app");
                } catch { }
            };
        }

        public void Go(string uri) { if (web.CoreWebView2 != null) web.CoreWebView2.Navigate(uri); }
        public void ShowFromTray() { Show(); if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Activate(); }
        private static Bitmap CaptureScreen() {
            // The virtual screen spans every monitor and its origin can be negative, so copying
            // starts at its location and lands at the bitmap's corner.
            var r = SystemInformation.VirtualScreen; var bmp = new Bitmap(r.Width, r.Height);
            using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
            return bmp;
        }
    }
}
