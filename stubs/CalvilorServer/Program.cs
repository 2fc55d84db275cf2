// Stand-in for the vendor's server (CALVILOR_API), which cannot be had here. It answers the updater's
// version paths from FOLDER/plugins.json and serves FOLDER's files at /files/. For the executor it hands out
// temporary COS keys, keeps models and drawings in memory, and on the web socket of a drawing's ticket writes
// FOLDER/drawings/<drawId>.bin (what it was asked, since the real drawing engine cannot be had here), also to
// <prefix>/<uid>/<model>/<drawId>/output.bin when a local-data prefix is given.
// Start: mono CalvilorServer.exe PORT FOLDER [LOCAL_DATA_PREFIX]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace CalvilorServer
{
    class Program
    {
        static string _folder;
        static string _local_data;
        static readonly Dictionary<string, Model> _models = new Dictionary<string, Model>();
        static readonly Dictionary<string, Drawing> _drawings = new Dictionary<string, Drawing>();
        static readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        static void Main(string[] args)
        {
            _folder = args[1];
            _local_data = args.Length > 2 ? args[2] : null;
            var server = new HttpServer(IPAddress.Loopback, int.Parse(args[0]));
            EventHandler<HttpRequestEventArgs> handler = (sender, e) =>
            {
                try
                {
                    lock (_models) Handle(e);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    e.Response.StatusCode = 500;
                }
            };
            server.OnGet += handler;
            server.OnPost += handler;
            server.AddWebSocketService<Export>("/ws/export");
            server.Start();
            Console.WriteLine("CalvilorServer listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        static void Handle(HttpRequestEventArgs e)
        {
            var path = e.Request.Url.AbsolutePath;
            var query = e.Request.QueryString;
            var base_url = "http://" + e.Request.Headers["Host"];
            if (path.StartsWith("/files/"))
            {
                var file = Path.Combine(_folder, Uri.UnescapeDataString(path.Substring("/files/".Length)));
                if (!File.Exists(file))
                {
                    e.Response.StatusCode = 404;
                    return;
                }
                Send(e, File.ReadAllBytes(file), "application/octet-stream");
            }
            else if (path == "/api/version/plugin")
            {
                var plugin = Newest(query["type"]);
                Answer(e, plugin == null ? null : new
                {
                    versionNo = plugin.versionNo,
                    major = plugin.Version[0],
                    minor = plugin.Version[1],
                    build = plugin.Version[2],
                    preRelease = plugin.preRelease,
                    pluginType = plugin.pluginType,
                    updateContent = plugin.updateContent,
                    url = base_url + "/files/" + plugin.file,
                });
            }
            else if (path == "/api/version/plugin/upgrade")
            {
                var plugin = Newest(query["type"]);
                var asked = new[] { int.Parse(query["major"]), int.Parse(query["minor"]), int.Parse(query["build"]) };
                Answer(e, plugin == null ? null : new
                {
                    needUpgrade = Compare(plugin.Version, asked) > 0,
                    pluginType = plugin.pluginType,
                    version = new { major = plugin.Version[0], minor = plugin.Version[1], build = plugin.Version[2] },
                    preRelease = plugin.preRelease,
                    url = base_url + "/files/" + plugin.file,
                    updateContent = plugin.updateContent,
                });
            }
            else if (string.IsNullOrEmpty(e.Request.Headers["token"]))
            {
                Answer(e, null, false, 401, "未登录或登录信息已过期");
            }
            else if (path == "/api/cos/tmpkey/data" || path == "/api/cos/tmpkey/resource")
            {
                Answer(e, new
                {
                    tmpSecretId = Guid.NewGuid().ToString("N"),
                    tmpSecretKey = Guid.NewGuid().ToString("N"),
                    sessionToken = Guid.NewGuid().ToString("N"),
                    expiredTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 1800,
                });
            }
            else if (path == "/api/export/model" && e.Request.HttpMethod == "POST")
            {
                var asked = _serializer.Deserialize<Dictionary<string, object>>(new StreamReader(e.Request.InputStream, Encoding.UTF8).ReadToEnd());
                var model_id = (string)asked["id"];
                if (!_models.TryGetValue(model_id, out var model))
                    _models[model_id] = model = new Model { id = model_id };
                model.alias = asked["alias"] as string;
                model.modelVersion++;
                model.exist3d = true;
                Answer(e, model);
            }
            else if (path == "/api/export/model/config")
            {
                var parts = ReadParts(e);
                var model_id = parts.TryGetValue("modelId", out var id) ? Encoding.UTF8.GetString(id.Item2) : null;
                if (model_id == null || !_models.ContainsKey(model_id))
                {
                    Answer(e, null, false, 404, "模型不存在");
                    return;
                }
                var dir = Path.Combine(_folder, "models", model_id);
                Directory.CreateDirectory(dir);
                foreach (var part in parts.Values.Where(p => p.Item1 != null))
                    File.WriteAllBytes(Path.Combine(dir, part.Item1), part.Item2);
                Answer(e, null);
            }
            else if (path == "/api/export/drawing")
            {
                var parts = ReadParts(e);
                var asked = Encoding.UTF8.GetString(parts["drawing"].Item2);
                var drawing = _serializer.Deserialize<Drawing>(asked);
                if (drawing.modelId == null || !_models.ContainsKey(drawing.modelId))
                {
                    Answer(e, null, false, 404, "模型不存在");
                    return;
                }
                drawing.ticket = Guid.NewGuid().ToString("N");
                drawing.asked = asked + "\n" + (parts.TryGetValue("plan", out var plan) ? Encoding.UTF8.GetString(plan.Item2) : "")
                    + "\n" + (parts.TryGetValue("section", out var section) ? section.Item2.Length : 0);
                _drawings[drawing.id] = drawing;
                Answer(e, drawing.ticket);
            }
            else if (path.StartsWith("/api/export/drawing/"))
            {
                var draw_id = path.Substring("/api/export/drawing/".Length);
                if (!_drawings.TryGetValue(draw_id, out var drawing))
                    Answer(e, null, false, 404, "绘图不存在");
                else if (!drawing.ready)
                    Answer(e, null, false, 2001, "绘图尚未完成");
                else
                    Answer(e, base_url + "/files/drawings/" + draw_id + ".bin");
            }
            else if (path.StartsWith("/api/export/model/"))
            {
                if (_models.TryGetValue(path.Substring("/api/export/model/".Length), out var model))
                    Answer(e, model);
                else
                    Answer(e, null, false, 404, "模型不存在");
            }
            else
            {
                e.Response.StatusCode = 404;
            }
        }

        /// <summary>
        /// The multipart body's parts by name: the file name, if any, and the bytes.
        /// </summary>
        static Dictionary<string, Tuple<string, byte[]>> ReadParts(HttpRequestEventArgs e)
        {
            var content = new StreamContent(e.Request.InputStream);
            content.Headers.TryAddWithoutValidation("Content-Type", e.Request.ContentType);
            return content.ReadAsMultipartAsync().Result.Contents.ToDictionary(
                part => part.Headers.ContentDisposition.Name.Trim('"'),
                part => Tuple.Create(part.Headers.ContentDisposition.FileName?.Trim('"'), part.ReadAsByteArrayAsync().Result));
        }

        /// <summary>
        /// Draws what the ticket's drawing asked for: progress text, the output written, then the socket closed.
        /// </summary>
        class Export : WebSocketBehavior
        {
            protected override void OnOpen()
            {
                Drawing drawing;
                lock (_models)
                    drawing = _drawings.Values.FirstOrDefault(d => d.ticket == Context.QueryString["ticket"]);
                if (drawing == null)
                {
                    Context.WebSocket.Close(CloseStatusCode.PolicyViolation, "ticket无效");
                    return;
                }
                Send("绘图开始: " + drawing.id);
                var output = Encoding.UTF8.GetBytes(drawing.asked);
                Directory.CreateDirectory(Path.Combine(_folder, "drawings"));
                File.WriteAllBytes(Path.Combine(_folder, "drawings", drawing.id + ".bin"), output);
                if (_local_data != null && Directory.Exists(_local_data))
                {
                    foreach (var model_dir in Directory.GetDirectories(_local_data).Select(uid => Path.Combine(uid, drawing.modelId)).Where(Directory.Exists))
                    {
                        Directory.CreateDirectory(Path.Combine(model_dir, drawing.id));
                        File.WriteAllBytes(Path.Combine(model_dir, drawing.id, "output.bin"), output);
                    }
                }
                Send("绘图完成: " + drawing.id);
                lock (_models)
                    drawing.ready = true;
                // The client handles messages apart from the close, so it gets a moment to print them first.
                Thread.Sleep(100);
                Context.WebSocket.Close();
            }
        }

        static void Answer(HttpRequestEventArgs e, object data, bool success = true, int code = 0, string msg = null)
        {
            var json = _serializer.Serialize(new { success, code, msg, timestamp = DateTime.Now.ToString("s"), data });
            Send(e, Encoding.UTF8.GetBytes(json), "application/json; charset=utf-8");
        }

        static void Send(HttpRequestEventArgs e, byte[] body, string content_type)
        {
            e.Response.ContentType = content_type;
            e.Response.ContentLength64 = body.Length;
            e.Response.OutputStream.Write(body, 0, body.Length);
        }

        static Plugin Newest(string type)
        {
            var plugins = _serializer.Deserialize<List<Plugin>>(File.ReadAllText(Path.Combine(_folder, "plugins.json")));
            return plugins.Where(p => p.pluginType.ToString() == type)
                .OrderByDescending(p => p.Version, Comparer<int[]>.Create(Compare)).FirstOrDefault();
        }

        static int Compare(int[] a, int[] b)
        {
            for (int i = 0; i < 3; i++)
            {
                if (a[i] != b[i])
                    return a[i].CompareTo(b[i]);
            }
            return 0;
        }
    }

    class Model
    {
        public string id;
        public string alias;
        public int modelVersion;
        public bool exist3d;
    }

    class Drawing
    {
        public string id;
        public string modelId;
        public string ticket;
        public string asked;
        public bool ready;
    }

    class Plugin
    {
        public int pluginType;
        public string versionNo;
        public bool preRelease;
        public string file;
        public string updateContent;
        public int[] Version => versionNo.Split('.').Select(int.Parse).ToArray();
    }
}
