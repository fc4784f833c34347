// Stand-in for the module portal: serves module lists, zipped module chunks, hashes and the change log.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Portal
{
    public class PortalServer
    {
        private readonly string _data;
        private readonly HttpListener _listener = new HttpListener();

        public PortalServer(string dataFolder, string prefix)
        {
            _data = Path.GetFullPath(dataFolder);
            _listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                try
                {
                    HttpListenerContext ctx = _listener.GetContext();
                    int status;
                    try
                    {
                        status = Handle(ctx);
                    }
                    catch (Exception ex)
                    {
                        status = Reply(ctx, 500, ex.Message);
                    }
                    Console.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url.AbsolutePath} -> {status}");
                }
                catch
                {
                    // listener stopped or client gone
                }
            }
        }

        private int Handle(HttpListenerContext ctx)
        {
            string[] parts = ctx.Request.Url.AbsolutePath.Trim('/').Split('/');
            string path = string.Join("/", parts);
            JObject manifest = JObject.Parse(File.ReadAllText(Path.Combine(_data, "manifest.json")));
            var modules = manifest["modules"].Children<JObject>().ToList();
            JObject Find(int i) => parts.Length > i ? modules.FirstOrDefault(m => (string)m["name"] == parts[i]) : null;
            if (ctx.Request.HttpMethod != "GET")
                path = "";
            if (path == "modules/allHash")
                return Json(ctx, modules.ToDictionary(m => (string)m["name"], m => Hash((string)m["name"])));
            if (path == "log/CHANGELOG")
                return Reply(ctx, 200, $"Version {ctx.Request.QueryString["version"]}\n" + File.ReadAllText(Path.Combine(_data, "CHANGELOG")));
            if (parts.Length == 4 && path.StartsWith("api/modules/") && parts[3] == "hash")
                return Find(2) == null ? Reply(ctx, 404, "Not found") : Json(ctx, new { hash = Hash(parts[2]) });
            if (!path.StartsWith("api/"))
                return Reply(ctx, 404, "Not found");

            string auth = ctx.Request.Headers["Authorization"] ?? "";
            string token = auth.StartsWith("Bearer ") ? auth.Substring(7).Trim() : "";
            if (token == "")
                return Reply(ctx, 401, "Unauthorized");
            // Versions delivered per token, kept in <data>/delivered.json as { token: { module: version } }.
            string file = Path.Combine(_data, "delivered.json");
            JObject delivered = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
            if (delivered[token] == null)
                delivered[token] = new JObject();
            int chunkSize = (int?)manifest["chunkSize"] ?? 512;

            if (path == "api/modules")
            {
                var list = modules.Select(m =>
                {
                    string name = (string)m["name"];
                    JObject item = (JObject)m.DeepClone();
                    item["bundle"] = name;
                    item["checksum"] = Hash(name);
                    item["chunks"] = (Zip(name).Length + chunkSize - 1) / chunkSize;
                    item["start"] = 0;
                    item["serverVersion"] = m["version"];
                    item["localVersion"] = (string)delivered[token][name] ?? "0.0";
                    return item;
                });
                return Json(ctx, new { environment = manifest["environment"], licenses = new object[0], modules = list });
            }
            JObject module = Find(3);
            if (parts.Length == 5 && path.StartsWith("api/modules/chunk/") && module != null && int.TryParse(parts[4], out int n))
            {
                byte[] zip = Zip(parts[3]);
                int total = (zip.Length + chunkSize - 1) / chunkSize;
                if (n == -1)
                    return Json(ctx, new { bundle = parts[3], chunk = -1, totalChunks = total });
                if (n >= 0 && n < total)
                {
                    int start = n * chunkSize;
                    string content = Convert.ToBase64String(zip, start, Math.Min(chunkSize, zip.Length - start));
                    if (n == total - 1)
                    {
                        delivered[token][parts[3]] = module["version"];
                        File.WriteAllText(file, delivered.ToString());
                    }
                    return Json(ctx, new { bundle = parts[3], chunk = n, totalChunks = total, content });
                }
            }
            return Reply(ctx, 404, "Not found");
        }

        // Relative paths ('/' separators) of a module folder's files, sorted ordinally.
        private string[] Files(string dir)
        {
            if (!Directory.Exists(dir))
                return new string[0];
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(dir.Length + 1).Replace('\\', '/'))
                .OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        private string Hash(string name)
        {
            string dir = Path.Combine(_data, "modules", name);
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder sb = new StringBuilder();
                foreach (string file in Files(dir))
                    sb.Append(file + ":" + Convert.ToBase64String(md5.ComputeHash(File.ReadAllBytes(Path.Combine(dir, file)))) + "\n");
                return Convert.ToBase64String(md5.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())));
            }
        }

        // The module folder zipped in memory; fixed entry dates keep the bytes stable between requests.
        private byte[] Zip(string name)
        {
            string dir = Path.Combine(_data, "modules", name);
            using (MemoryStream ms = new MemoryStream())
            {
                using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    foreach (string file in Files(dir))
                    {
                        ZipArchiveEntry entry = zip.CreateEntry(file);
                        entry.LastWriteTime = new DateTime(2000, 1, 1);
                        byte[] bytes = File.ReadAllBytes(Path.Combine(dir, file));
                        using (Stream s = entry.Open())
                            s.Write(bytes, 0, bytes.Length);
                    }
                }
                return ms.ToArray();
            }
        }

        private static int Json(HttpListenerContext ctx, object body)
        {
            return Reply(ctx, 200, JsonConvert.SerializeObject(body), "application/json");
        }

        private static int Reply(HttpListenerContext ctx, int status, string body, string type = "text/plain")
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type + "; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.OutputStream.Close();
            return status;
        }

        // Usage: Portal.exe <dataFolder> [port=8089] [--wait]. Serves until stdin reaches end of input,
        // or with --wait until the process is killed (for background runs or stdin from /dev/null).
        static void Main(string[] args)
        {
            string prefix = $"http://127.0.0.1:{(args.Length > 1 ? args[1] : "8089")}/";
            PortalServer server = new PortalServer(args.Length > 0 ? args[0] : "data", prefix);
            server.Start();
            Console.WriteLine($"Portal listening on {prefix}");
            if (args.Length > 2 && args[2] == "--wait")
                Thread.Sleep(Timeout.Infinite);
            else
                Console.In.ReadToEnd();
            server.Stop();
        }
    }
}
