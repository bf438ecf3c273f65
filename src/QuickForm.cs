using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace Dravania {
    /// <summary>A small, focused borderless window with the same Dravania Ai in quick mode.</summary>
    internal class QuickForm : Form {
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
        private readonly WebView2 web = new WebView2();
        private bool ready;
        public QuickForm() {
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.None; TopMost = true; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual;
            Size = new Size(640, 560); BackColor = App.Cream; KeyPreview = true; Padding = new Padding(1);
            web.Dock = DockStyle.Fill; web.DefaultBackgroundColor = App.Cream; Controls.Add(web);
            // Clicking anywhere outside dismisses the pop-up. The Visible check skips Hide when
            // deactivation reaches an already hidden window.
            Deactivate += (s, e) => { if (Visible) Hide(); };
            // A failing call is swallowed, and its return code is never read, so the window simply
            // stays square-cornered.
            HandleCreated += (s, e) => { try { int r = 2; DwmSetWindowAttribute(Handle, 33, ref r, 4); } catch { } };  // rounded corners
            Load += async (s, e) => {
                try {
                    await web.EnsureCoreWebView2Async(await App.Environment2());
                    web.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    web.CoreWebView2.Settings.UserAgent += " DravaniaDesktop/2.0.0";
                    web.CoreWebView2.NewWindowRequested += (o, a) => {
                        a.Handled = true;
                        // Handled is set first so WebView2 never opens its own pop-up window.
                        // Dravania links move to the main window and this pop-up closes; other
                        // links go to the system browser.
                        if (App.IsDravaniaHost(a.Uri)) { App.MainWindow.ShowFromTray(); App.MainWindow.Go(a.Uri); Hide(); }
                        else App.OpenExternal(a.Uri);
                    };
                    // Any navigation off the Dravania host is cancelled and handed to the browser,
                    // so this pop-up only ever shows Dravania pages.
                    web.CoreWebView2.NavigationStarting += (o, a) => { if (!App.IsDravaniaHost(a.Uri)) { a.Cancel = true; App.OpenExternal(a.Uri); } };
                    web.CoreWebView2.Navigate("https://dravania.example/ai/?source=windows-app&quick=1");
                    // This is reached only when every setup step succeeded. If any step throws,
                    // ready stays false and ShowNear does not focus the web view.
                    ready = true;
                } catch { }
            };
        }
        /// <summary>
        /// Padding of 1 keeps the docked web view off the outer pixel ring, so this border stays
        /// visible.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); using (var p = new Pen(App.Line)) e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1); }
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) { if (keyData == Keys.Escape) { Hide(); return true; } return base.ProcessCmdKey(ref msg, keyData); }
        public void ShowNear() {
            var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            // This centres horizontally, 40 px above the bottom of the working area on the
            // cursor's screen. Example: a working area of 1920x1040 at 0,0 gives x = (1920-640)/2
            // = 640 and y = 1040-560-40 = 440.
            Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Bottom - Height - 40);
            Show(); Activate(); App.SetForegroundWindow(Handle); if (ready) web.Focus();
        }
    }
}
