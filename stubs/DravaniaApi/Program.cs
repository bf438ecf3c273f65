// A small stand-in for Dravania's API v2 (its AI model and accounts are the service's own and are not rebuilt):
// it serves the two calls of "Ask about my screen", files/upload and ai/ask, on http://127.0.0.1:<port>/api/v2/,
// and answers from what it was sent. Start: mono DravaniaApi.exe <port> <token>. One line per request is printed.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace DravaniaApi {
    internal static class Program {
        // Latin-1 maps every byte to one char and back, so a multipart body can be cut as a string.
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private static readonly Dictionary<string, Tuple<string, byte[]>> files = new Dictionary<string, Tuple<string, byte[]>>();

        private static void Main(string[] args) {
            var listener = new HttpListener(); string prefix = "http://127.0.0.1:" + args[0] + "/api/v2/";
            listener.Prefixes.Add(prefix); listener.Start();
            Console.WriteLine("DravaniaApi listening on " + prefix);
            while (true) {
                var c = listener.GetContext(); string path = c.Request.Url.AbsolutePath.Substring("/api/v2/".Length), said;
                try {
                    string body; using (var r = new StreamReader(c.Request.InputStream, Latin1, false)) body = r.ReadToEnd();
                    if (c.Request.Headers["authorization"] != "Bearer " + args[1]) said = Reply(c, 401, "application/json", Error("not signed in"), "refused the token");
                    else if (c.Request.HttpMethod == "POST" && path == "files/upload") said = Upload(c, body);
                    else if (c.Request.HttpMethod == "POST" && path == "ai/ask") said = Ask(c, Encoding.UTF8.GetString(Latin1.GetBytes(body)));
                    else said = Reply(c, 404, "application/json", Error("no such call"), "not found");
                } catch (Exception ex) {
                    // A request that the listener already answered (411 for a POST without a length) can't be answered again.
                    said = "failed: " + ex.Message; try { Reply(c, 500, "application/json", Error(ex.Message), said); } catch { }
                }
                Console.WriteLine(c.Request.HttpMethod + " " + path + ": " + said);
            }
        }

        private static string Upload(HttpListenerContext c, string body) {
            string boundary = Regex.Match(c.Request.ContentType ?? "", "boundary=\"?([^\";]+)").Groups[1].Value;
            foreach (var part in body.Split(new[] { "--" + boundary }, StringSplitOptions.None)) {
                int end = part.IndexOf("\r\n\r\n"); if (end < 0) continue;
                string head = Encoding.UTF8.GetString(Latin1.GetBytes(part.Substring(0, end)));
                if (!Regex.IsMatch(head, "name=\"file\"")) continue;
                string name = Regex.Match(head, "filename=\"([^\"]*)\"").Groups[1].Value, id = Guid.NewGuid().ToString();
                // The part's content ends with the CRLF that comes before the next boundary.
                byte[] data = Latin1.GetBytes(part.Substring(end + 4, part.Length - end - 6));
                files[id] = Tuple.Create(name, data);
                return Reply(c, 200, "application/json", "{\"id\":\"" + id + "\",\"name\":" + Json(name) + ",\"size\":" + data.Length + "}", "kept " + name + " (" + data.Length + " bytes) as " + id);
            }
            return Reply(c, 400, "application/json", Error("no file part"), "no file part");
        }

        private static string Ask(HttpListenerContext c, string body) {
            string message = Regex.Unescape(Regex.Match(body, "\"message\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"").Groups[1].Value);
            var md = new StringBuilder("## About your screenshot\n**You asked:** " + message + "\n\nAttached:\n");
            foreach (Match m in Regex.Matches(Regex.Match(body, "\"attachedFileIds\"\\s*:\\s*\\[([^\\]]*)\\]").Groups[1].Value, "\"([^\"]*)\"")) {
                Tuple<string, byte[]> f;
                if (!files.TryGetValue(m.Groups[1].Value, out f)) return Reply(c, 200, "text/event-stream", "data: {\"error\":" + Json("unknown file id " + m.Groups[1].Value) + "}\n\ndata: [DONE]\n\n", "unknown file id");
                using (var image = Image.FromStream(new MemoryStream(f.Item2))) md.Append("- `" + f.Item1 + "`: " + image.Width + " × " + image.Height + " pixels, " + f.Item2.Length + " bytes\n");
            }
            // The answer streams in frames of at most 40 characters, as a model's answer arrives in pieces.
            var sse = new StringBuilder(); string text = md.ToString();
            for (int i = 0; i < text.Length; i += 40) sse.Append("data: {\"delta\":" + Json(text.Substring(i, Math.Min(40, text.Length - i))) + "}\n\n");
            return Reply(c, 200, "text/event-stream", sse.Append("data: [DONE]\n\n").ToString(), "answered " + message.Length + " characters of question in " + (text.Length + 39) / 40 + " frames");
        }

        private static string Reply(HttpListenerContext c, int status, string type, string text, string said) {
            var data = Encoding.UTF8.GetBytes(text);
            c.Response.StatusCode = status; c.Response.ContentType = type; c.Response.OutputStream.Write(data, 0, data.Length); c.Response.Close();
            return status + ", " + said;
        }
        private static string Error(string message) { return "{\"error\":" + Json(message) + "}"; }
        private static string Json(string s) {
            var sb = new StringBuilder("\"");
            foreach (char ch in s) {
                if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch);
                else if (ch == '\n') sb.Append("\\n");
                else if (ch < 32 || ch > 126) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                else sb.Append(ch);
            }
            return sb.Append('"').ToString();
        }
    }
}
