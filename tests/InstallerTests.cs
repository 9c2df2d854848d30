using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DorleLia.Tests
{
    public class InstallerTests
    {
        static string Local(string rel) { return Path.Combine(Lib.GamesDir, "ember-road", rel); }
        static string Published(SiteRun site, string rel) { return Path.Combine(site.Folder, "games", "ember-road", rel); }

        static Job Install(SiteRun site, bool verify = false)
        {
            return Wait.Done(Installer.Start(site.Game("ember-road"), site.BaseUrl, verify));
        }

        [Fact]
        public void InstallPutsEveryFileInsideTheGameFolder()
        {
            Wait.EmptyLibrary();
            using (var site = new SiteRun())
            {
                double most = 0;
                var job = Installer.Start(site.Game("ember-road"), site.BaseUrl, false);
                // Changed may fire many times; keeping the highest Progress shows the job reached
                // exactly 1, not just some value.
                job.Changed += () => most = Math.Max(most, job.Progress);
                Wait.Done(job);

                Assert.False(job.Failed, job.Text);
                Assert.Equal("Ready to play", job.Text);
                Assert.Equal(1, most);
                foreach (var rel in new[] { "bin/Game.exe", "bin/data.bin", "readme.txt" })
                    Assert.Equal(Chunks.FileSha(Published(site, rel)), Chunks.FileSha(Local(rel)));
                // Only these three entries may be in the game folder, so no leftover file or
                // folder of the install remains.
                Assert.Equal(new[] { ".dorlelia", "bin", "readme.txt" }, Directory.GetFileSystemEntries(Local("")).Select(Path.GetFileName).OrderBy(x => x));
                Assert.Equal("1.0.0", Lib.Games["ember-road"].version);
                Assert.Contains("ember-road", File.ReadAllText(Path.Combine(Lib.Root, "library.json")));
                Assert.Equal(Local("bin/Game.exe"), Installer.LocalExe("ember-road"));
            }
        }

        [Fact]
        public void UpdateFetchesOnlyTheChangedFileAndDropsTheRemovedOne()
        {
            Wait.EmptyLibrary();
            using (var site = new SiteRun())
            {
                Install(site);
                // Only data.bin's content changes. The site names each chunk by the hash of its
                // plain bytes before sealing it with the key it makes at each start, so Game.exe's
                // chunks keep their ids after Restart.
                File.AppendAllText(Published(site, "bin/data.bin"), "more\n");
                File.Delete(Published(site, "readme.txt"));
                File.WriteAllText(Path.Combine(site.Folder, "catalog.json"), File.ReadAllText(Path.Combine(site.Folder, "catalog.json")).Replace("\"1.0.0\"", "\"1.1.0\""));
                site.Restart();

                var job = Install(site);

                Assert.False(job.Failed, job.Text);
                // Exactly one chunk is fetched; Game.exe's unchanged chunks and the deleted
                // readme.txt need none.
                Assert.Single(site.Chunks());
                Assert.Equal(Chunks.FileSha(Published(site, "bin/data.bin")), Chunks.FileSha(Local("bin/data.bin")));
                Assert.True(File.Exists(Local("bin/Game.exe")));
                Assert.False(File.Exists(Local("readme.txt")));
                Assert.Equal("1.1.0", Installer.LocalVersion("ember-road"));
            }
        }

        [Fact]
        public void VerifyRepairsDamagedAndMissingFiles()
        {
            Wait.EmptyLibrary();
            using (var site = new SiteRun())
            {
                Install(site);
                // The file keeps its length but gets other bytes, so only its hash, not its size,
                // shows the damage.
                File.WriteAllText(Local("readme.txt"), new string('x', (int)new FileInfo(Local("readme.txt")).Length));
                File.Delete(Local("bin/data.bin"));
                int before = site.Chunks().Length;

                var job = Install(site, verify: true);

                Assert.Equal("All files checked - ready to play", job.Text);
                // Exactly two new chunk requests are made; the intact Game.exe is not downloaded
                // again.
                Assert.Equal(2, site.Chunks().Length - before);
                Assert.Equal(Chunks.FileSha(Published(site, "readme.txt")), Chunks.FileSha(Local("readme.txt")));
                Assert.Equal(Chunks.FileSha(Published(site, "bin/data.bin")), Chunks.FileSha(Local("bin/data.bin")));
            }
        }

        [Fact]
        public void StopEndsTheJobAsStopped()
        {
            Wait.EmptyLibrary();
            using (var site = new SiteRun())
            {
                var g = site.Game("ember-road");
                // Pausing keeps the job from finishing before Cancel is called; Resume then lets
                // it run on and notice the cancel.
                site.Pause();
                var job = Installer.Start(g, site.BaseUrl, false);
                job.Cancel.Cancel();
                site.Resume();
                Wait.Done(job);

                Assert.True(job.Failed);
                Assert.Equal("Stopped", job.Text);
                Assert.False(Lib.Has("ember-road"));
            }
        }

        // Manifests the site would never publish, served as plain files of the sample.
        [Theory]
        [InlineData("../x", 1L, "a file lies outside the game folder: ../x")]
        [InlineData("x", 1L << 60, "Not enough space on ")]
        public void ManifestIsRefused(string path, long size, string error)
        {
            Wait.EmptyLibrary();
            using (var site = new SiteRun())
            {
                Directory.CreateDirectory(Path.Combine(site.Folder, "odd"));
                // size sets the manifest's total bytes. 1L << 60 is 1,152,921,504,606,846,976,
                // more than the free space the check finds, while ../x climbs out of the game
                // folder.
                var m = new Manifest { game = "odd", version = "1", k = Convert.ToBase64String(new byte[32]), size = size };
                m.files.Add(new ManifestFile { p = path, s = 1, h = "00" });
                // Written under site.Folder/odd, it is served as a plain file of the sample, since
                // odd is not one of the games the site published.
                File.WriteAllText(Path.Combine(site.Folder, "odd", "manifest.json"), m.ToJson());

                var job = Wait.Done(Installer.Start(new CatalogGame { id = "odd", type = "download" }, site.BaseUrl, false));

                Assert.True(job.Failed);
                Assert.StartsWith("Something went wrong: " + error, job.Text);
                // GamesDir/x is where ../x would land from the odd folder, and GamesDir/odd/x is
                // where x would land; neither may exist.
                Assert.False(File.Exists(Path.Combine(Lib.GamesDir, "x")));
                Assert.False(File.Exists(Path.Combine(Lib.GamesDir, "odd", "x")));
            }
        }

        [Fact]
        public void UninstallDeletesTheFolderAndTheEntry()
        {
            Wait.EmptyLibrary();
            using (var site = new SiteRun())
            {
                Install(site);
                Installer.Uninstall("ember-road");

                Assert.False(Directory.Exists(Local("")));
                Assert.False(Lib.Has("ember-road"));
                Assert.DoesNotContain("ember-road", File.ReadAllText(Path.Combine(Lib.Root, "library.json")));

                // A folder outside the library that holds no install of ours is left alone.
                string elsewhere = Scratch.Dir("elsewhere");
                Lib.Games["stray"] = new Installed { version = "1", dir = elsewhere };
                Installer.Uninstall("stray");
                Assert.True(Directory.Exists(elsewhere));
                // The entry is dropped even though its folder is kept.
                Assert.False(Lib.Games.ContainsKey("stray"));
            }
        }
    }
}
