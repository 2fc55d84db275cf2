// Stand-in for the vendor's server (CALVILOR_API), which cannot be had here: it answers the updater's
// version paths from FOLDER/plugins.json and serves the files it names at /files/.
// Start: mono CalvilorServer.exe PORT FOLDER
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using WebSocketSharp.Server;

namespace CalvilorServer
{
    class Program
    {
        static string _folder;
        static readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        static void Main(string[] args)
        {
            _folder = args[1];
            var server = new HttpServer(IPAddress.Loopback, int.Parse(args[0]));
            server.OnGet += (sender, e) => { try { Handle(e); } catch (Exception ex) { Console.WriteLine(ex); } };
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
            else
            {
                e.Response.StatusCode = 404;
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
