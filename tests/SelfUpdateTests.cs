/*
 * Tests the launcher's self-update end to end: each test copies the built launcher into a fresh
 * folder, points it at a site process whose catalog offers launcher 0.0.3 with a URL and SHA, and
 * runs the copy. A matching SHA must replace the exe and keep the old bytes in .old; a wrong one
 * must leave the exe and remove stale .old and .new files.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DorleLia.Tests
{
    // The launcher replaces its own exe, so each test runs a copy of it as a process of its own.
    public class SelfUpdateTests
    {
        static string Copy()
        {
            string dir = Scratch.Dir("app");
            foreach (var f in new[] { "DorleLia.exe", "DorleLia.exe.config" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, f), Path.Combine(dir, f));
            return Path.Combine(dir, "DorleLia.exe");
        }

        // The site names launcher 0.0.3: here the stand-in game's exe, which shows that it was
        // started and ends by itself.
        static SiteRun Site(string sha)
        {
            var site = new SiteRun();
            string served = Path.Combine(site.Folder, "launcher", "DorleLia.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(served));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Game.exe"), served);
            string cat = Path.Combine(site.Folder, "catalog.json");
            // Rewrites the sample catalog's launcher entry; a null sha puts in the served file's
            // real hash, so the update is accepted.
            File.WriteAllText(cat, File.ReadAllText(cat).Replace("\"launcher\": \"0.0.2\",",
                "\"launcher\": \"0.0.3\", \"launcherUrl\": \"{site}/launcher/DorleLia.exe\", \"launcherSha\": \"" + (sha ?? Chunks.FileSha(served)) + "\","));
            // Set in this process before the launcher copy starts, so the child started afterwards
            // inherits it.
            Environment.SetEnvironmentVariable("DORLELIA_CATALOG", site.CatalogUrl);
            return site;
        }

        [Fact]
        public void NewerLauncherReplacesTheExeAndRestarts()
        {
            string me = Copy();
            var old = File.ReadAllBytes(me);
            using (var site = Site(null))
            using (var app = new StandIn(me, "", null))
            {
                // The served exe is Game.exe, so its start line shows the launcher downloaded
                // itself, swapped and restarted into the new exe.
                app.WaitFor("game: started with", 60000);
                Assert.Equal(File.ReadAllBytes(Path.Combine(site.Folder, "launcher", "DorleLia.exe")), File.ReadAllBytes(me));
                Assert.Equal(old, File.ReadAllBytes(me + ".old"));
                app.WaitFor("game: closed");
            }
        }

        [Fact]
        public void WrongShaLeavesTheExeAlone()
        {
            string me = Copy();
            var old = File.ReadAllBytes(me);
            File.WriteAllText(me + ".old", "left from the last update");
            using (var site = Site(new string('0', 64)))
            using (var app = new StandIn(me, "", null))
            {
                // Waits for the download request, then gives the launcher two seconds to reject
                // the hash before checking.
                Wait.Until(() => site.Lines().Contains("GET /launcher/DorleLia.exe"), 60000);
                Wait.Pump(2000);
                Assert.Equal(old, File.ReadAllBytes(me));
                Assert.False(File.Exists(me + ".old"));
                Assert.False(File.Exists(me + ".new"));
            }
        }
    }
}
