using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace DorleLia.Tests
{
    // A stand-in from stubs/ run as its own process, with what it printed kept for the tests to read.
    class StandIn : IDisposable
    {
        readonly string exe, args, ready;
        readonly List<string> log = new List<string>();
        Process p;

        public StandIn(string exe, string args, string ready)
        {
            this.exe = exe; this.args = args; this.ready = ready;
            Start();
        }

        void Start()
        {
            lock (log) log.Clear();
            p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + args)
                { UseShellExecute = false, RedirectStandardOutput = true });
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (log) log.Add(e.Data); };
            p.BeginOutputReadLine();
            if (ready != null) WaitFor(ready, 30000);
        }

        public void Restart() { Stop(); Start(); }

        public string[] Lines() { lock (log) return log.ToArray(); }
        public void WaitFor(string line, int ms = 20000) { Wait.Until(() => Lines().Any(x => x.StartsWith(line)), ms); }

        // A stopped process keeps taking connections but answers none, which holds a download open.
        public void Pause() { Signal("STOP"); }
        public void Resume() { Signal("CONT"); }
        void Signal(string sig) { Process.Start("kill", "-" + sig + " " + p.Id).WaitForExit(); }

        void Stop()
        {
            try { Resume(); p.Kill(); p.WaitForExit(); } catch { }
        }

        public void Dispose() { Stop(); }
    }

    // The site stand-in on a copy of the sample site (stubs/site), so a test may change it.
    sealed class SiteRun : StandIn
    {
        public readonly string Folder;
        public readonly int Port;

        public SiteRun() : this(Scratch.Dir("site"), FreePort()) { }

        SiteRun(string folder, int port) : base("Site.exe", port + " \"" + Copy(Path.Combine(Repo(), "stubs", "site"), folder) + "\"", "site: serving")
        {
            Folder = folder; Port = port;
        }

        public string Url { get { return "http://127.0.0.1:" + Port; } }
        public string CatalogUrl { get { return Url + "/catalog.json"; } }
        public string BaseUrl { get { return Url + "/"; } }

        public Catalog Catalog() { return Json.Ser.Deserialize<Catalog>(Net.GetText(CatalogUrl)); }
        public CatalogGame Game(string id) { return Catalog().games.First(g => g.id == id); }

        // The chunk requests so far; the site prints before it answers, but its output comes in on
        // another thread, so it is given a moment to arrive.
        public string[] Chunks() { Thread.Sleep(300); return Lines().Where(x => x.Contains("/c/")).ToArray(); }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            return port;
        }

        public static string Repo()
        {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(d.FullName, "stubs", "site"))) d = d.Parent;
            return d.FullName;
        }

        static string Copy(string from, string to)
        {
            foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string t = Path.Combine(to, f.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(t));
                File.Copy(f, t);
            }
            return to;
        }
    }

    static class Wait
    {
        // Waits for a condition, keeping this thread's windows answering while it waits.
        public static void Until(Func<bool> done, int ms = 20000)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                if (sw.ElapsedMilliseconds > ms) throw new TimeoutException("waited " + ms + " ms");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static void Pump(int ms)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(20); }
        }

        public static Job Done(Job j) { Until(() => j.Done, 60000); return j; }

        // The library is shared by every test in the run: each starts from an empty one.
        public static void EmptyLibrary()
        {
            foreach (var id in Lib.Games.Keys.ToList()) Installer.Uninstall(id);
        }
    }
}
