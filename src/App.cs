using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Dravania {
    internal static class App {
        /// <summary>The background of the Html() pages, so a window and its web view meet without a seam.</summary>
        public static readonly Color Cream = Color.FromArgb(0xfa, 0xf8, 0xf4);
        public static readonly Color Line = Color.FromArgb(0xcf, 0xc8, 0xbb);
        public static MainForm MainWindow { get; set; }
        private static Task<CoreWebView2Environment> environment;

        [STAThread]
        private static void Main() {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            MainWindow = new MainForm();
            Application.Run(MainWindow);
        }

        /// <summary>One environment for every window, so they share the profile, and with it the sign-in.</summary>
        public static Task<CoreWebView2Environment> Environment2() {
            return environment ?? (environment = CoreWebView2Environment.CreateAsync(null, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dravania")));
        }
        public static bool IsDravaniaHost(string uri) {
            Uri u;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out u) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)) return false;
            return u.Host == "dravania.example" || u.Host.EndsWith(".dravania.example");
        }
        public static void OpenExternal(string uri) {
            // Mono's shell execute of an address fails even where it finds xdg-open, so there xdg-open is called itself.
            if (Environment.OSVersion.Platform == PlatformID.Unix) Process.Start("xdg-open", "\"" + uri.Replace("\"", "%22") + "\"");
            else Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindowNative(IntPtr hwnd);
        /// <summary>A failing call is swallowed (user32 is missing under Mono), and the window is still shown.</summary>
        public static void SetForegroundWindow(IntPtr hwnd) { try { SetForegroundWindowNative(hwnd); } catch { } }
    }
}
