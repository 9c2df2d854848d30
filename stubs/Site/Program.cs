// Stand-in for the DorleLia site, which can't be had here: the catalog, the games' manifests and
// sealed chunks, and the account API, served on 127.0.0.1.
//
//   Site.exe <port> <sample folder>
//
// At start every download game of the sample's catalog.json is published from
// <sample>/games/<id>/ the way the launcher's Installer reads it, so a changed file or version and
// a restart make an update. "{site}" in catalog.json stands for this site's own address.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace DorleLia.Site
{
    static class Program
    {
        static string sample, site;
        static readonly Dictionary<string, byte[]> published = new Dictionary<string, byte[]>();
        static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();

        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            sample = Path.GetFullPath(args[1]);
            site = "http://127.0.0.1:" + port;
            var cat = Json.Ser.Deserialize<Catalog>(Catalog());
            foreach (var g in cat.games.Where(g => g.type == "download"))
                Publish(g);

            var http = new HttpListener();
            http.Prefixes.Add(site + "/");
            http.Start();
            Console.WriteLine("site: serving " + sample + " on " + site);
            while (true)
            {
                var c = http.GetContext();
                try { Serve(c); }
                catch (Exception e) { Console.WriteLine("  failed: " + e.Message); }
                finally { c.Response.Close(); }
            }
        }

        static string Catalog()
        {
            return File.ReadAllText(Path.Combine(sample, "catalog.json")).Replace("{site}", site);
        }

        static void Publish(CatalogGame g)
        {
            string dir = Path.Combine(sample, "games", g.id);
            var key = new byte[32];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(key);
            var m = new Manifest { game = g.id, title = g.title, version = g.version, k = Convert.ToBase64String(key) };
            var buf = new byte[Chunks.Size];
            foreach (string full in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                var f = new ManifestFile { p = full.Substring(dir.Length + 1).Replace('\\', '/'), s = new FileInfo(full).Length, h = Chunks.FileSha(full) };
                using (var fs = File.OpenRead(full))
                    for (int n; (n = Fill(fs, buf)) > 0; )
                    {
                        string id = Chunks.Sha(buf, n);
                        published["/" + g.id + "/c/" + id + ".dsc"] = Chunks.Seal(buf, n, key);
                        f.c.Add(id);
                    }
                if (m.exe == null && f.p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) m.exe = f.p;
                m.files.Add(f);
                m.size += f.s;
            }
            published["/" + g.id + "/manifest.json"] = Encoding.UTF8.GetBytes(m.ToJson());
            Console.WriteLine("site: published " + g.id + " " + g.version + " (" + m.files.Count + " files)");
        }

        static int Fill(Stream s, byte[] b)
        {
            int got = 0;
            for (int n; got < b.Length && (n = s.Read(b, got, b.Length - got)) > 0; ) got += n;
            return got;
        }

        static void Serve(HttpListenerContext c)
        {
            string path = c.Request.Url.AbsolutePath;
            Console.WriteLine(c.Request.HttpMethod + " " + path);
            byte[] bytes;
            string file = Path.GetFullPath(Path.Combine(sample, path.TrimStart('/')));
            if (path == "/api/login" && c.Request.HttpMethod == "POST") LogIn(c);
            else if (path == "/api/me") Me(c);
            else if (path == "/catalog.json") Reply(c, 200, Encoding.UTF8.GetBytes(Catalog()));
            else if (published.TryGetValue(path, out bytes)) Reply(c, 200, bytes);
            else if (file.StartsWith(sample + Path.DirectorySeparatorChar) && Path.GetFileName(file) != "users.json" && File.Exists(file))
                Reply(c, 200, File.ReadAllBytes(file));
            else Reply(c, 404, Encoding.UTF8.GetBytes("not found"));
        }

        // A login is a user name or an email; users.json lists {name, email, password}.
        static void LogIn(HttpListenerContext c)
        {
            string body;
            using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            var form = Json.Ser.Deserialize<Dictionary<string, string>>(body);
            var users = Json.Ser.Deserialize<List<Dictionary<string, string>>>(File.ReadAllText(Path.Combine(sample, "users.json")));
            string login = form["login"] ?? "";
            var u = users.FirstOrDefault(x => (string.Equals(x["name"], login, StringComparison.OrdinalIgnoreCase) || string.Equals(x["email"], login, StringComparison.OrdinalIgnoreCase)) && x["password"] == form["password"]);
            if (u == null) { Answer(c, 401, new Dictionary<string, string> { { "error", "Wrong username or password." } }); return; }
            string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            lock (tokens) tokens[token] = u["name"];
            Answer(c, 200, new Dictionary<string, string> { { "token", token }, { "name", u["name"] } });
        }

        static void Me(HttpListenerContext c)
        {
            string auth = c.Request.Headers["Authorization"] ?? "", name = null;
            lock (tokens)
                if (!auth.StartsWith("Bearer ") || !tokens.TryGetValue(auth.Substring(7), out name))
                { Answer(c, 401, new Dictionary<string, string> { { "error", "Please log in again." } }); return; }
            Answer(c, 200, new Dictionary<string, string> { { "name", name } });
        }

        static void Answer(HttpListenerContext c, int code, object json)
        {
            c.Response.ContentType = "application/json";
            Reply(c, code, Encoding.UTF8.GetBytes(Json.Ser.Serialize(json)));
        }

        static void Reply(HttpListenerContext c, int code, byte[] bytes)
        {
            c.Response.StatusCode = code;
            c.Response.ContentLength64 = bytes.Length;
            c.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
