/*
 * Lets the user ask Dravania a question about a screenshot, shown in a window with a preview, a
 * question box and a WebView2 answer pane. Ask saves the bitmap as a temporary JPEG, uploads it as
 * multipart form data to get a file id, then posts the question as JSON with that id attached. The
 * reply is read as server-sent event lines whose delta values are joined, turned into simple HTML
 * by Markdown, and shown through Show. The JSON helpers are small hand-written encoders and
 * extractors, not a general parser.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Dravania {
    /// <summary>
    /// "Ask Dravania about my screen". Nothing is sent until the user presses Ask, and only the
    /// screenshot shown in this window is sent with that question.
    /// </summary>
    internal partial class ScreenAskForm : Form {
        /// <summary>
        /// Owned by the form after construction; the preview shows it, Ask encodes it, and it is
        /// disposed when the form closes.
        /// </summary>
        private readonly Bitmap shot;
        private readonly TextBox question = new TextBox();
        private readonly WebView2 answer = new WebView2();
        private readonly BarButton ask = new BarButton("Ask Dravania", true);

        public ScreenAskForm(Bitmap image) {
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            shot = image;
            Text = "Ask about my screen · Dravania";
            BackColor = App.Cream;
            Size = new Size(760, 720); StartPosition = FormStartPosition.CenterScreen; TopMost = true;
            MinimumSize = new Size(520, 520);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Zoom keeps the screenshot's aspect ratio inside the fixed 250-pixel strip.
            var preview = new PictureBox { Image = shot, SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Top, Height = 250, BackColor = Color.FromArgb(236, 232, 224) };

            var bar = new Panel { Dock = DockStyle.Top, Height = 58, Padding = new Padding(14, 10, 14, 10), BackColor = App.Cream };
            question.Font = new Font("Segoe UI", 11F); question.Dock = DockStyle.Fill; question.BorderStyle = BorderStyle.FixedSingle;
            question.Text = "What is on my screen? Explain it and tell me what to do next.";
            ask.Dock = DockStyle.Right; ask.Margin = new Padding(8, 0, 0, 0);
            // The last control added is docked first, so the button takes the right edge and the
            // text box fills what is left.
            bar.Controls.Add(question); bar.Controls.Add(ask);

            answer.Dock = DockStyle.Fill; answer.DefaultBackgroundColor = App.Cream;
            // Same docking order: preview takes the top first, the bar sits below it, and the
            // answer pane fills the rest.
            Controls.Add(answer); Controls.Add(bar); Controls.Add(preview);

            // Enter in the question box triggers Ask through the button.
            AcceptButton = ask;
            ask.Click += async (s, e) => await Ask();
            Shown += async (s, e) => {
                question.SelectAll(); question.Focus();
                try {
                    await answer.EnsureCoreWebView2Async(await App.Environment2());
                    // Links starting with "http" go to the system browser, so the pane only ever
                    // shows HTML set through Show.
                    answer.CoreWebView2.NavigationStarting += (o, a) => { if (a.Uri.StartsWith("http")) { a.Cancel = true; App.OpenExternal(a.Uri); } };
                    Show(Html("<p class=muted>Your screenshot stays on this computer until you press <b>Ask Dravania</b>. Then it is sent to Dravania only to answer your question.</p>"));
                } catch { }
            };
            FormClosed += (s, e) => shot.Dispose();
        }

        /// <summary>
        /// Does nothing until the WebView2 core exists, so a message sent before Shown finishes
        /// initialising is dropped.
        /// </summary>
        private void Show(string html) { if (answer.CoreWebView2 != null) answer.CoreWebView2.NavigateToString(html); }
        private static string Html(string body) { return "<!doctype html><meta charset=utf-8><style>body{margin:0;padding:18px 22px;background:#faf8f4;color:#1d2a28;font:15px/1.6 'Segoe UI',sans-serif}@media(prefers-color-scheme:dark){body{background:#141817;color:#e8eeec}}code{background:#ece7dd;padding:1px 5px;border-radius:5px;font-family:Consolas,monospace}pre{background:#1d2a28;color:#e8eeec;padding:12px;border-radius:10px;overflow:auto}pre code{background:none;color:inherit}.muted{color:#6b7a76}h1,h2,h3{font-size:17px;margin:14px 0 6px}a{color:#00687a}</style>" + body; }
        /// <summary>
        /// The text is HTML-encoded before any tag is added, so server text can only produce the
        /// tags made here. Asterisks and backticks survive encoding, which is why bold and inline
        /// code are matched afterwards. Fences toggle a pre block, headings of one to three hashes
        /// all become h3, and "* " or "- " lines become bullets.
        /// </summary>
        private static string Markdown(string md) {
            var h = WebUtility.HtmlEncode(md ?? "");
            var sb = new StringBuilder(); bool inCode = false;
            foreach (var line0 in h.Replace("\r", "").Split('\n')) {
                var line = line0;
                if (line.TrimStart().StartsWith("```")) { sb.Append(inCode ? "</code></pre>" : "<pre><code>"); inCode = !inCode; continue; }
                if (inCode) { sb.Append(line).Append('\n'); continue; }
                line = Regex.Replace(line, @"\*\*(.+?)\*\*", "<b>$1</b>");
                line = Regex.Replace(line, "`([^`]+)`", "<code>$1</code>");
                if (line.StartsWith("### ") || line.StartsWith("## ") || line.StartsWith("# ")) sb.Append("<h3>" + line.TrimStart('#', ' ') + "</h3>");
                else if (line.TrimStart().StartsWith("* ") || line.TrimStart().StartsWith("- ")) sb.Append("<div>&bull; " + line.TrimStart().Substring(2) + "</div>");
                else if (line.Trim().Length == 0) sb.Append("<br>");
                else sb.Append("<div>" + line + "</div>");
            }
            // Closes a code block whose closing fence never arrived.
            if (inCode) sb.Append("</code></pre>");
            return sb.ToString();
        }

        /// <summary>
        /// Runs the whole request on each Ask click; the button stays disabled until the finally
        /// block.
        /// </summary>
        private async Task Ask() {
            // A fresh GUID per call keeps concurrent or repeated captures from sharing a temp
            // file.
            string path = Path.Combine(Path.GetTempPath(), "dravania-screen-" + Guid.NewGuid().ToString("N") + ".jpg");
            try {
                string q = question.Text.Trim();
                ask.Enabled = false;
                Show(Html("<p class=muted>Your screenshot stays on this computer. <b>Only this screenshot and your question are sent to Dravania.</b> <br><br><i>Dravania is thinking about your screen&hellip;</i></p>"));

                // Save the capture as a JPEG temp file.
                var jpegCodec = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.MimeType == "image/jpeg");
                // One encoder parameter: JPEG quality 87 out of 100.
                using (var ep = new EncoderParameters(1))
                {
                    ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 87L);
                    shot.Save(path, jpegCodec, ep);
                }
                string mime = "image/jpeg";

                string url = Config.Api2 + "ai/ask";
                string inst = "You are Dravania Ai looking at a screenshot from the user's screen. Describe what is shown, explain it, and give concrete next steps. If the screenshot shows text, commands, or code, quote them exactly. Do not invent details you cannot see.";
                string uploadUrl = Config.Api2 + "files/upload?autoAttach=1&restricted=1&source=screen_ask";

                string fileId = null;
                string body;
                string bearer = BearerToken();
                // A null token means no signed-in account; the temp file is still removed by the
                // finally block.
                if (bearer == null) { Show(Html("<p>Sign in first (use the <b>Sign in</b> button in the bar), then ask about your screen again.</p>")); ask.Enabled = true; return; }

                // 1) Upload the screenshot as the multipart "file" field.
                try {
                    using (var wc = new WebClient()) {
                        // The GUID makes the boundary text very unlikely to occur inside the JPEG
                        // bytes.
                        var boundary = "-----ScreenAskBoundary" + Guid.NewGuid().ToString("N");
                        wc.Headers["content-type"] = "multipart/form-data; boundary=" + boundary;
                        wc.Headers["authorization"] = "Bearer " + bearer;
                        var header = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"screen.jpg\"\r\ncontent-type: " + mime + "\r\n\r\n");
                        byte[] jpegBytes = File.ReadAllBytes(path);
                        var tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
                        // The body is header, image bytes, then the closing boundary; for a
                        // 50,000-byte image the array is header.Length + 50,000 + tail.Length.
                        var uploadBody = new byte[header.Length + jpegBytes.Length + tail.Length];
                        Buffer.BlockCopy(header, 0, uploadBody, 0, header.Length);
                        Buffer.BlockCopy(jpegBytes, 0, uploadBody, header.Length, jpegBytes.Length);
                        Buffer.BlockCopy(tail, 0, uploadBody, header.Length + jpegBytes.Length, tail.Length);
                        // This upload blocks until the server replies, unlike the ask request
                        // below, which runs on a worker thread.
                        string uploadResponse = Encoding.UTF8.GetString(wc.UploadData(uploadUrl, "POST", uploadBody));
                        // Takes the first "id" whose value is 36 characters of lowercase hex and
                        // dashes; other shapes count as failure.
                        var m = Regex.Match(uploadResponse, "\"id\"\\s*:\\s*\"([0-9a-f-]{36})\"");
                        // At most 240 characters of the reply are shown, encoded as text.
                        if (!m.Success) { Show(Html("<p><b>Could not attach screenshot:</b> " + WebUtility.HtmlEncode(uploadResponse.Length > 240 ? uploadResponse.Substring(0, 240) : uploadResponse) + "</p>")); ask.Enabled = true; return; }
                        fileId = m.Groups[1].Value;
                    }
                } catch (Exception ex) { Show(Html("<p><b>Screenshot upload failed:</b> " + WebUtility.HtmlEncode(ex.Message) + "</p>")); ask.Enabled = true; return; }

                // 2) Ask with the uploaded screenshot attached.
                body = "{\"mode\":\"ask\",\"message\":" + JsonString(q) + ",\"ideas\":[],\"history\":[],\"instructions\":" + JsonString(inst) + ",\"purpose\":\"other\",\"attachedFileIds\":[" + JsonString(fileId) + "]}";
                // The question text goes through JsonString, so quotes, backslashes and control
                // characters cannot break the JSON body.
                Show(Html("<p class=muted>Your screenshot stays on this computer. <b>Only this screenshot and your question are sent to Dravania.</b> <br><br><i>Dravania is reading your screen with Gemini&hellip;</i></p>"));
                // Task.Run keeps the UI responsive while WebClient waits for the full response.
                string result = await Task.Run(() => {
                        using (var wc = new WebClient()) {
                            wc.Headers["content-type"] = "application/json";
                            wc.Headers["authorization"] = "Bearer " + bearer;
                            return Encoding.UTF8.GetString(wc.UploadData(url, "POST", Encoding.UTF8.GetBytes(body)));
                        }
                    });

                // The endpoint emits SSE frames; concatenate every delta in order to rebuild the final text.
                var sb = new StringBuilder();
                string outText = result;
                // Lines without "data: " are skipped; a data line with "error" but no delta key
                // adds nothing, since JsonValue returns an empty string.
                if (result.Contains("delta")) {
                    foreach (var line in result.Split(new[]{'\n'}, StringSplitOptions.RemoveEmptyEntries)) {
                        if (!line.StartsWith("data: ")) continue;
                        if (line.IndexOf("\"delta\"") < 0 && line.IndexOf("\"error\"") < 0) continue;
                        sb.Append(JsonValue(line, "delta"));
                    }
                    // If no delta text was found, the raw response stays as the answer.
                    if (sb.Length > 0) outText = sb.ToString();
                }
                // An empty or blank answer falls back to the raw response, which Markdown encodes.
                if (string.IsNullOrWhiteSpace(outText))
                    outText = result.Contains("error") ? "**Sorry, the Dravania request failed.** " + result : "**Dravania did not return an answer.**\n\nRaw response:\n```\n" + result + "\n```";
                // Markdown encodes the raw response too, so fallback text is shown literally.
                Show(Html(Markdown(outText)));
            } catch (Exception ex) {
                // Catches failures from encoding, the ask request or reading its reply.
                Show(Html("<p><b>Could not contact Dravania.</b> " + WebUtility.HtmlEncode(ex.Message) + "</p><p>Open a chat window and sign in, then try again — Dravania Ai needs your account.</p>"));
            } finally {
                // Runs on every path, including the early returns, so the screenshot file never
                // stays in the temp folder.
                try { File.Delete(path); } catch { }
                ask.Enabled = true;
            }
        }
        private static string JsonString(string s) { var sb = new StringBuilder("\""); foreach (char c in s ?? "") { if (c == '"' || c == '\\') sb.Append('\\').Append(c); else if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c); } return sb.Append('"').ToString(); }
        /// <summary>
        /// Finds the first "key":" with no space around the colon and reads up to the next
        /// unescaped quote. Missing keys give an empty string.
        /// </summary>
        private static string JsonValue(string json, string key) {
            int i = json.IndexOf("\"" + key + "\":\""); if (i < 0) return "";
            // Skips quote, key, quote, colon and quote; for "delta" that is 5 + 4 = 9 characters.
            i += key.Length + 4; var sb = new StringBuilder();
            for (; i < json.Length; i++) { char c = json[i]; if (c == '"') break; if (c == '\\' && i + 1 < json.Length) { char n = json[++i]; if (n == 'n') sb.Append('\n'); else if (n == 't') sb.Append('\t'); else if (n != 'r') { if (n == 'u' && i + 4 < json.Length) { sb.Append((char)Convert.ToInt32(json.Substring(i + 1, 4), 16)); i += 4; } else sb.Append(n); } } else sb.Append(c); }
            return sb.ToString();
        }
    }
}
