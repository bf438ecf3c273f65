/*
 * Tests the main window and the Quick Ask popup by pressing their bar buttons and checking the
 * page each shows, where the popup sits and whether it is visible, and where outside links go; a
 * separate table tests the host check.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Dravania.Tests {
    public class MainFormTests {
        private const string Site = "https://dravania.example/ai/?source=windows-app";

        /// <summary>
        /// Sets App.MainWindow before Show, then hands Ui.Until the condition that the window's web
        /// view has a non-empty page, so callers get a window whose first page has loaded.
        /// </summary>
        private static MainForm Start() {
            App.MainWindow = new MainForm(); App.MainWindow.Show();
            Ui.Until(() => Ui.Page(Ui.Web(App.MainWindow)) != "");
            return App.MainWindow;
        }
        private static Button Button(Form form, string text) { return Ui.All(form).OfType<BarButton>().Single(b => b.Text == text); }

        [Fact]
        public void StartShowsTheSiteUnderTheBar() {
            Ui.Run(() => {
                var main = Start();
                Assert.Equal(Site, Ui.Page(Ui.Web(main)));
                Assert.Equal(new[] { "Ask about my screen", "Quick Ask" }, Ui.All(main).OfType<BarButton>().Select(b => b.Text).OrderBy(t => t));
            });
        }

        [Fact]
        public void QuickAskPopsUpNearTheCursorAndHandsLinksOn() {
            // Under Mono, App.OpenExternal hands the address to xdg-open from PATH: this one records it.
            string bin = Path.Combine(Path.GetTempPath(), "dravania-test-bin"), opened = Path.Combine(bin, "opened.txt");
            // The old record is deleted so the later wait only passes on this run's link; the
            // script writes its first argument to opened.txt, chmod makes it runnable, and putting
            // its folder first in PATH means it is found before any system xdg-open.
            Directory.CreateDirectory(bin); File.Delete(opened);
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > " + opened + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            Ui.Run(() => {
                var main = Start();
                Button(main, "Quick Ask").PerformClick();
                var quick = Application.OpenForms.OfType<QuickForm>().Single(); var web = Ui.Web(quick);
                var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
                // The popup is centred across the working area and sits 40 px above its bottom:
                // with left 0, width 1920, bottom 1040 and a 600 × 400 popup, it lands at (660,
                // 600).
                Assert.Equal(new Point(wa.Left + (wa.Width - quick.Width) / 2, wa.Bottom - quick.Height - 40), quick.Location);
                Assert.True(quick.Visible);
                Assert.Equal(Site + "&quick=1", Ui.Page(web));

                // A link to another host leaves the popup on its own page and goes to the external
                // opener, so the address shows up in opened.txt.
                web.CoreWebView2.Navigate("https://elsewhere.example/page");
                Assert.Equal(Site + "&quick=1", Ui.Page(web));
                Ui.Until(() => File.Exists(opened) && File.ReadAllText(opened) != "");
                Assert.Equal("https://elsewhere.example/page", File.ReadAllText(opened).Trim());

                // A new-window request for a site address opens in the main window and hides the
                // popup; pressing Quick Ask again shows that same form.
                web.CoreWebView2.RequestNewWindow("https://dravania.example/ai/chat/42");
                Assert.Equal("https://dravania.example/ai/chat/42", Ui.Page(Ui.Web(main)));
                Assert.False(quick.Visible);

                Button(main, "Quick Ask").PerformClick();
                Assert.Same(quick, Application.OpenForms.OfType<QuickForm>().Single());
                Assert.True(quick.Visible);
            });
        }

        /// <summary>
        /// Only the https subdomain passes; extra labels after the host, a name that merely ends
        /// with it, another scheme and unparsable text all fail.
        /// </summary>
        [Theory]
        [InlineData("https://app.dravania.example/x", true)]
        [InlineData("https://dravania.example.elsewhere.test/", false)]
        [InlineData("https://notdravania.example/", false)]
        [InlineData("ftp://dravania.example/", false)]
        [InlineData("not an address", false)]
        public void OnlyDravaniaAddressesCount(string uri, bool dravania) { Assert.Equal(dravania, App.IsDravaniaHost(uri)); }
    }
}
