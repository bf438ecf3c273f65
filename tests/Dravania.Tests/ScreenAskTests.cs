/*
 * Runs the API server program under mono on a free loopback port, points the app at it through
 * DRAVANIA_API2 and records every line it prints. Each test opens ScreenAskForm on a solid 320 ×
 * 200 bitmap with a chosen token, then checks what the form shows and which requests the server
 * logged. All tests in the class share one fixture and its Lines, so checks either count text that
 * only one test produces or compare against a baseline taken first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Dravania.Tests {
    /// <summary>The stand-in of Dravania's API, started on a free loopback port; Lines holds what it printed.</summary>
    public sealed class ApiServer : IDisposable {
        public const string Token = "test-token";
        public readonly List<string> Lines = new List<string>();
        private readonly Process process;
        public ApiServer() {
            // Port 0 lets the system pick a free port, and the listener is stopped at once so the
            // server process can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DravaniaApi.exe") + "\" " + port + " " + Token) { UseShellExecute = false, RedirectStandardOutput = true });
            // The handler runs off the test thread, which is why it takes the lock; null Data
            // marks the end of output.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Lines) Lines.Add(e.Data); };
            process.BeginOutputReadLine();
            // Blocks for up to 10 s until the server's ready line appears, so the address below is
            // set only once the server is listening.
            Said("listening");
            Environment.SetEnvironmentVariable("DRAVANIA_API2", "http://127.0.0.1:" + port + "/api/v2/");
        }
        /// <summary>How many lines the server printed that hold what, once it printed one or 10 s went by: it prints after it answers.</summary>
        public int Said(string what) { int n = 0; SpinWait.SpinUntil(() => { lock (Lines) n = Lines.Count(l => l.Contains(what)); return n > 0; }, 10000); return n; }
        public void Dispose() { process.Kill(); }
    }

    public class ScreenAskTests : IClassFixture<ApiServer> {
        private readonly ApiServer server;
        public ScreenAskTests(ApiServer server) { this.server = server; }

        /// <summary>
        /// Asks about a 320x200 screenshot as the main window's "Ask about my screen" does, with this token, waits until
        /// the Ask button is enabled again and returns what the form shows.
        /// </summary>
        private static string Ask(string token, string question) {
            // A null token removes the variable, and the no-token test relies on this.
            Environment.SetEnvironmentVariable("DRAVANIA_TOKEN", token);
            string page = null;
            Ui.Run(() => {
                var shot = new Bitmap(320, 200); using (var g = Graphics.FromImage(shot)) g.Clear(Color.SteelBlue);
                var form = new ScreenAskForm(shot); form.Show();
                var web = Ui.Web(form);
                Ui.Until(() => Ui.Page(web).Contains("until you press"));
                // The question box is the only TextBox inside the form's only Panel.
                form.Controls.OfType<Panel>().Single().Controls.OfType<TextBox>().Single().Text = question;
                var ask = (Button)form.AcceptButton;
                ask.PerformClick();
                Ui.Until(() => ask.Enabled);
                page = Ui.Page(web);
            });
            return page;
        }
        /// <summary>
        /// Screenshots saved to the temp folder under this pattern must be gone once an ask
        /// finishes, as the first test checks.
        /// </summary>
        private static string[] Shots() { return Directory.GetFiles(Path.GetTempPath(), "dravania-screen-*.jpg"); }

        [Fact]
        public void AnswerAboutTheScreenshotIsShownAsText() {
            var before = Shots();
            // The tags and quotes in the question must appear exactly as typed, and no Markdown
            // markers may be left in the answer.
            string page = Ask(ApiServer.Token, "Is <b>this</b> \"ok\"?");
            Assert.Contains("You asked: Is <b>this</b> \"ok\"?", page);
            Assert.Contains("About your screenshot", page);
            Assert.Contains("• screen.jpg: 320 × 200 pixels", page);
            Assert.DoesNotContain("**", page); Assert.DoesNotContain("#", page); Assert.DoesNotContain("`", page);
            Assert.Equal(before, Shots());
            Assert.Equal(1, server.Said("POST files/upload: 200")); Assert.Equal(1, server.Said("POST ai/ask: 200"));
        }

        [Fact]
        public void WithoutATokenNothingIsSent() {
            int said; lock (server.Lines) said = server.Lines.Count;
            Assert.Contains("Sign in first", Ask(null, "What is this?"));
            // Leaves 300 ms for any request to reach the server's log before the count is
            // compared.
            Thread.Sleep(300);
            lock (server.Lines) Assert.Equal(said, server.Lines.Count);
        }

        [Fact]
        public void RefusedTokenFailsTheUploadAndAskCanBePressedAgain() {
            Assert.Contains("Screenshot upload failed", Ask("wrong-token", "What is this?"));
            Assert.True(server.Said("refused the token") > 0);
        }
    }
}
