// Stand-in for the two phone services the plug-in's messenger posts to, which cannot be reached here:
// Pushover's `POST {base}/1/messages.json` and Telegram's Bot API `POST {base}/bot{token}/sendMessage`
// and `/sendPhoto`. It listens on 127.0.0.1 on a free port, keeps every request it was sent and answers
// with the replies the services give and the channels read. Point the messenger at it with the
// environment variable NIGHTFRONT_MESSAGING_URL set to BaseUrl.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;

namespace NightFrontPhoneServices {
    /// <summary>One request the stand-in was sent.</summary>
    public sealed class PhoneRequest {
        /// <summary>"Pushover", "Telegram", or null for a path neither service has.</summary>
        public string Service { get; init; }

        public string Path { get; init; }

        /// <summary>Telegram's method (sendMessage, sendPhoto); null for Pushover.</summary>
        public string Method { get; init; }

        /// <summary>Telegram's bot token, read from the path; null for Pushover.</summary>
        public string Token { get; init; }

        /// <summary>The form's text fields by name.</summary>
        public IReadOnlyDictionary<string, string> Fields { get; init; }

        /// <summary>The form's file parts by field name (attachment, photo), as their bytes.</summary>
        public IReadOnlyDictionary<string, byte[]> Files { get; init; }
    }

    /// <summary>Pushover and Telegram on one local address, answering from the requests it is sent.</summary>
    public sealed class PhoneServicesStandIn : IDisposable {
        private readonly HttpListener listener = new HttpListener();
        private readonly object gate = new object();
        private readonly List<PhoneRequest> requests = new List<PhoneRequest>();
        private readonly Queue<(int Status, string Body)> scripted = new Queue<(int, string)>();
        private readonly Dictionary<string, string> movedChats = new Dictionary<string, string>(StringComparer.Ordinal);
        private int messageId;

        /// <summary>Starts listening on a free port of 127.0.0.1.</summary>
        public PhoneServicesStandIn() {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            _ = Task.Run(Serve);
        }

        /// <summary>The address both services answer at.</summary>
        public string BaseUrl { get; }

        /// <summary>Every request so far, in the order it came.</summary>
        public IReadOnlyList<PhoneRequest> Requests {
            get { lock (gate) { return requests.ToList(); } }
        }

        /// <summary>The next request, whatever it asks, is answered with this status and body instead.</summary>
        public void ReplyNext(int status, string body) {
            lock (gate) { scripted.Enqueue((status, body)); }
        }

        /// <summary>
        /// Telegram has upgraded this group chat to a supergroup under a new id: sends to the old id
        /// are refused with the new id named, as Telegram does.
        /// </summary>
        public void MoveChat(string fromChatId, string toChatId) {
            lock (gate) { movedChats[fromChatId] = toChatId; }
        }

        public void Dispose() {
            listener.Close();
        }

        private async Task Serve() {
            while (listener.IsListening) {
                HttpListenerContext context;
                try {
                    context = await listener.GetContextAsync();
                } catch (Exception) {
                    return;
                }
                try {
                    var (status, body) = Answer(context.Request);
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    context.Response.ContentLength64 = bytes.Length;
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                } catch (Exception) {
                    context.Response.Abort();
                }
            }
        }

        private (int Status, string Body) Answer(HttpListenerRequest http) {
            var path = http.Url.AbsolutePath;
            var (fields, files) = ReadForm(http);
            var segments = path.Trim('/').Split('/');
            var telegram = segments.Length == 2 && segments[0].StartsWith("bot", StringComparison.Ordinal);
            var request = new PhoneRequest {
                Service = path == "/1/messages.json" ? "Pushover" : telegram ? "Telegram" : null,
                Path = path,
                Method = telegram ? segments[1] : null,
                Token = telegram ? segments[0].Substring(3) : null,
                Fields = fields,
                Files = files,
            };
            lock (gate) {
                requests.Add(request);
                if (scripted.Count > 0) {
                    return scripted.Dequeue();
                }
                if (http.HttpMethod != "POST") {
                    return (405, "{}");
                }
                switch (request.Service) {
                    case "Pushover":
                        return Pushover(fields);
                    case "Telegram":
                        return Telegram(request);
                    default:
                        return (404, "{\"ok\":false,\"error_code\":404,\"description\":\"Not Found\"}");
                }
            }
        }

        /// <summary>Pushover takes a message with an application token and a user key, and a text.</summary>
        private static (int, string) Pushover(IReadOnlyDictionary<string, string> fields) {
            var errors = new JArray();
            if (string.IsNullOrWhiteSpace(Field(fields, "token"))) errors.Add("application token is invalid");
            if (string.IsNullOrWhiteSpace(Field(fields, "user"))) errors.Add("user identifier is invalid");
            if (string.IsNullOrWhiteSpace(Field(fields, "message"))) errors.Add("message cannot be blank");
            var reply = new JObject { ["request"] = Guid.NewGuid().ToString() };
            if (errors.Count > 0) {
                reply["status"] = 0;
                reply["errors"] = errors;
                return (400, reply.ToString());
            }
            reply["status"] = 1;
            return (200, reply.ToString());
        }

        /// <summary>Telegram sends a text or a photo to a chat, unless the chat has moved.</summary>
        private (int, string) Telegram(PhoneRequest request) {
            var chatId = Field(request.Fields, "chat_id");
            if (request.Method != "sendMessage" && request.Method != "sendPhoto") {
                return (404, "{\"ok\":false,\"error_code\":404,\"description\":\"Not Found\"}");
            }
            if (string.IsNullOrWhiteSpace(chatId)) {
                return (400, "{\"ok\":false,\"error_code\":400,\"description\":\"Bad Request: chat not found\"}");
            }
            if (movedChats.TryGetValue(chatId, out var moved)) {
                var refusal = new JObject {
                    ["ok"] = false,
                    ["error_code"] = 400,
                    ["description"] = "Bad Request: group chat was upgraded to a supergroup chat",
                    ["parameters"] = new JObject { ["migrate_to_chat_id"] = long.Parse(moved) },
                };
                return (400, refusal.ToString());
            }
            if (request.Method == "sendPhoto" && !request.Files.ContainsKey("photo")) {
                return (400, "{\"ok\":false,\"error_code\":400,\"description\":\"Bad Request: there is no photo in the request\"}");
            }
            var result = new JObject {
                ["message_id"] = ++messageId,
                ["chat"] = new JObject { ["id"] = long.TryParse(chatId, out var id) ? id : 0 },
            };
            return (200, new JObject { ["ok"] = true, ["result"] = result }.ToString());
        }

        private static string Field(IReadOnlyDictionary<string, string> fields, string name) =>
            fields.TryGetValue(name, out var value) ? value : null;

        /// <summary>A url-encoded or multipart form's text fields and file parts.</summary>
        private static (Dictionary<string, string>, Dictionary<string, byte[]>) ReadForm(HttpListenerRequest http) {
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            byte[] body;
            using (var buffer = new MemoryStream()) {
                http.InputStream.CopyTo(buffer);
                body = buffer.ToArray();
            }
            var type = http.ContentType ?? string.Empty;
            if (type.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase)) {
                foreach (var pair in Encoding.UTF8.GetString(body).Split('&', StringSplitOptions.RemoveEmptyEntries)) {
                    var parts = pair.Split('=', 2);
                    fields[WebUtility.UrlDecode(parts[0])] = parts.Length > 1 ? WebUtility.UrlDecode(parts[1]) : string.Empty;
                }
            } else if (type.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase)) {
                var boundary = type.Split("boundary=", 2)[1].Trim('"');
                // Latin-1 maps each byte to one character, so a file part's bytes come back whole.
                var text = Encoding.Latin1.GetString(body);
                foreach (var part in text.Split("--" + boundary)) {
                    var split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    if (split < 0) continue;
                    var headers = part.Substring(0, split);
                    var content = part.Substring(split + 4);
                    content = content.EndsWith("\r\n", StringComparison.Ordinal) ? content[..^2] : content;
                    var name = Parameter(headers, "name");
                    if (name == null) continue;
                    var bytes = Encoding.Latin1.GetBytes(content);
                    if (Parameter(headers, "filename") != null) {
                        files[name] = bytes;
                    } else {
                        fields[name] = Encoding.UTF8.GetString(bytes);
                    }
                }
            }
            return (fields, files);
        }

        /// <summary>A Content-Disposition parameter of a part's headers, quoted or not.</summary>
        private static string Parameter(string headers, string name) {
            foreach (var piece in headers.Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
                var pair = piece.Trim().Split('=', 2);
                if (pair.Length == 2 && string.Equals(pair[0], name, StringComparison.OrdinalIgnoreCase)) {
                    return pair[1].Trim('"');
                }
            }
            return null;
        }
    }
}
