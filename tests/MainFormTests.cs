using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace DorleLia.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void StoreLibraryAndNews()
        {
            Wait.EmptyLibrary();
            using (var site = new SiteRun())
                Ui.Run(() =>
                {
                    var f = Ui.Open(site.CatalogUrl);
                    var tiles = Ui.Find<Control>(f, "Tile").ToList();
                    Assert.Equal(new[] { "ember-road", "tiny-tanks", "word-rush" }, tiles.Select(t => Ui.Game(t).id));
                    // The store fills Lib.Root/cache while the test goes on, so it waits until a
                    // file appears there.
                    Wait.Until(() => Directory.Exists(Path.Combine(Lib.Root, "cache")) && Directory.GetFiles(Path.Combine(Lib.Root, "cache")).Any());

                    Ui.Click(Ui.Button(f, "LIBRARY"));
                    Assert.Empty(Ui.Find<Control>(f, "Tile"));
                    Assert.Contains("No games installed yet - get one from the Store.", Ui.Texts(f));

                    Wait.Done(Installer.Start(site.Game("tiny-tanks"), site.BaseUrl, false));
                    // Going to STORE and back rebuilds the library view so it shows the game
                    // installed outside the window.
                    Ui.Click(Ui.Button(f, "STORE"));
                    Ui.Click(Ui.Button(f, "LIBRARY"));
                    Assert.Equal(new[] { "tiny-tanks" }, Ui.Find<Control>(f, "Tile").Select(t => Ui.Game(t).id));

                    Ui.Click(Ui.Button(f, "NEWS"));
                    Assert.Contains("Ember Road 1.0 is out", Ui.Texts(f));
                    Assert.Contains("Word Rush in your browser", Ui.Texts(f));
                    f.Close();

                    f = Ui.Open("http://127.0.0.1:1/catalog.json");
                    Assert.Contains(Ui.Texts(f), t => t.StartsWith("Can't reach") && t.EndsWith("Installed games still work - open Library."));
                    // With the site down the Library still lists the installed game, titled from its manifest.
                    Ui.Click(Ui.Button(f, "LIBRARY"));
                    var offline = Ui.Game(Ui.Find<Control>(f, "Tile").Single());
                    Assert.Equal(new[] { "tiny-tanks", "Tiny Tanks", "download" }, new[] { offline.id, offline.title, offline.type });
                    // The offline tile has no catalog version to take, so version stays null.
                    Assert.Null(offline.version);
                    f.Close();
                });
        }

        [Fact]
        public void GamePageInstallAndPlay()
        {
            Wait.EmptyLibrary();
            using (var site = new SiteRun())
            using (var discord = new StandIn("Discord.exe", "", "discord: listening"))
            {
                Account.Api = site.Url;
                Assert.Null(Account.LogIn("ada", "letmein"));
                Ui.Run(() =>
                {
                    var f = Ui.Open(site.CatalogUrl);
                    var tile = Ui.Find<Control>(f, "Tile").First(t => Ui.Game(t).id == "ember-road");
                    var ember = Ui.Game(tile);
                    Ui.Click(tile);
                    Assert.Contains("Ember Road", Ui.Texts(f));
                    Assert.Contains("PC   ·   Rated T   ·   FREE", Ui.Texts(f));

                    Ui.Click(Ui.Button(f, "INSTALL"));
                    // The install runs while the window stays live, and the page's text turns to
                    // Ready to play when it ends.
                    Wait.Until(() => Ui.Texts(f).Contains("Ready to play"));
                    Assert.True(Lib.Has("ember-road"));

                    // A newer version published while the launcher runs is pulled once.
                    File.AppendAllText(Path.Combine(site.Folder, "games", "ember-road", "readme.txt"), "v2");
                    File.WriteAllText(Path.Combine(site.Folder, "catalog.json"), File.ReadAllText(Path.Combine(site.Folder, "catalog.json")).Replace("\"1.0.0\"", "\"1.1.0\""));
                    site.Restart();
                    Ui.Click(Ui.Button(f, "Check for update"));
                    Wait.Until(() => Ui.Texts(f).Contains("Ready to play"));
                    Wait.Pump(1000);
                    // Even after another second there is only one manifest request, so the update
                    // is not repeated.
                    Assert.Single(site.Lines(), l => l.EndsWith("manifest.json"));
                    Assert.Equal("1.1.0", Installer.LocalVersion("ember-road"));

                    Ui.Click(Ui.Button(f, "PLAY"));
                    Assert.Contains("Starting Ember Road...", Ui.Texts(f));
                    var game = Games().Single();
                    // The ticket must be the last argument: the game id, a number, 16 hex digits
                    // and a 64-hex-digit signature.
                    Assert.Matches(new Regex(@"--ds-ticket=ember-road\.\d+\.[0-9a-f]{16}\.[0-9a-f]{64}$"), game.Item2);
                    // Signed with the key that the setting gives, not one built into the launcher.
                    string ticket = game.Item2.Substring(game.Item2.IndexOf('=') + 1), signed = ticket.Substring(0, ticket.LastIndexOf('.'));
                    // signed is the ticket up to its last dot; the part after that dot must be the
                    // hex HMAC-SHA256 of signed, keyed with the UTF-8 bytes of
                    // DORLELIA_TICKET_SECRET.
                    using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(Environment.GetEnvironmentVariable("DORLELIA_TICKET_SECRET"))))
                        Assert.Equal(signed + "." + Chunks.Hex(h.ComputeHash(Encoding.UTF8.GetBytes(signed))), ticket);
                    // The game starts in its exe's folder, bin, not in the game's root.
                    Assert.Equal(Path.Combine(Lib.GamesDir, "ember-road", "bin"), game.Item3);
                    discord.WaitFor("discord: activity Playing Ember Road | on PC · DorleLia");
                    Wait.Until(() => discord.Lines().Last().StartsWith("discord: activity Browsing DorleLia"));

                    // explorer.exe, as the launcher finds it on PATH, here one that notes its folder.
                    string bin = Scratch.Dir("path"), opened = Path.Combine(bin, "opened");
                    // A shell script that writes its first argument into the file opened; the test
                    // runs on Linux, hence chmod and the ':' PATH separator.
                    File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$1\" > " + opened + "\n");
                    Process.Start("chmod", "+x " + bin + "/explorer.exe").WaitForExit();
                    Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
                    Ui.Click(Ui.Button(f, "Open folder"));
                    // Open folder opens the game's root, not bin.
                    Wait.Until(() => File.Exists(opened) && File.ReadAllText(opened).Trim() == Path.Combine(Lib.GamesDir, "ember-road"));

                    File.Delete(Path.Combine(Lib.GamesDir, "ember-road", "bin", "Game.exe"));
                    Ui.Click(Ui.Button(f, "PLAY"));
                    // With the exe deleted, PLAY only shows this hint.
                    Assert.Contains("Game files are missing - click Verify files to repair.", Ui.Texts(f));

                    // STOP ends an update for good: neither it nor the game it was to start begins again.
                    ember.version = "1.2.0";
                    // ember.version was just raised on the tile's own catalog object, which the
                    // reference comparison below finds again, so its page offers UPDATE + PLAY
                    // without the site publishing anything new.
                    Ui.Click(Ui.Button(f, "STORE"));
                    Ui.Click(Ui.Find<Control>(f, "Tile").First(t => Ui.Game(t) == ember));
                    site.Pause();
                    Ui.Click(Ui.Button(f, "UPDATE + PLAY"));
                    Ui.Click(Ui.Button(f, "STOP"));
                    site.Resume();
                    Wait.Until(() => Ui.Texts(f).Contains("Stopped"));
                    Wait.Pump(1500);
                    // There is one manifest request more than the single one above, from the
                    // stopped update; a retry after Resume would make a third.
                    Assert.Equal(2, site.Lines().Count(l => l.EndsWith("manifest.json")));
                    // No game process with a ticket is left running, and none was started after
                    // STOP.
                    Assert.Empty(Games());
                    f.Close();
                });
            }
        }

        [Fact]
        public void EveryOutdatedGameIsUpdatedAtStart()
        {
            Wait.EmptyLibrary();
            using (var site = new SiteRun())
            {
                Wait.Done(Installer.Start(site.Game("ember-road"), site.BaseUrl, false));
                Wait.Done(Installer.Start(site.Game("tiny-tanks"), site.BaseUrl, false));
                string cat = Path.Combine(site.Folder, "catalog.json");
                File.WriteAllText(cat, File.ReadAllText(cat).Replace("\"1.0.0\"", "\"1.0.1\"").Replace("\"0.9.0\"", "\"0.9.1\""));
                site.Restart();
                Ui.Run(() =>
                {
                    // No game page is open while the quiet updates run one after the other.
                    var f = Ui.Open(site.CatalogUrl);
                    // Waiting on tiny-tanks alone and then checking ember-road relies on the
                    // updates running one at a time, with ember-road first.
                    Wait.Until(() => Installer.LocalVersion("tiny-tanks") == "0.9.1");
                    Assert.Equal("1.0.1", Installer.LocalVersion("ember-road"));
                    f.Close();
                });
            }
        }

        [Fact]
        public void ClosingDuringADownloadAsksFirst()
        {
            Wait.EmptyLibrary();
            using (var site = new SiteRun())
            {
                Account.Api = site.Url;
                Assert.Null(Account.LogIn("ada", "letmein"));
                Ui.Run(() =>
                {
                    var f = Ui.Open(site.CatalogUrl);
                    Ui.Click(Ui.Find<Control>(f, "Tile").First(t => Ui.Game(t).id == "tiny-tanks"));
                    site.Pause();
                    Ui.Click(Ui.Button(f, "INSTALL"));
                    // Taken now so the test can still watch the same job after the window is
                    // closed.
                    var job = Installer.Current;

                    // Ui.Answer sets the reply to the next question the window asks; No keeps the
                    // window open and the job running.
                    Ui.Answer("No");
                    f.Close();
                    Assert.True(f.Visible);
                    Assert.False(job.Cancel.IsCancellationRequested);

                    Ui.Answer("Yes");
                    f.Close();
                    // Yes closes and disposes the window and cancels the job, which ends as
                    // Stopped once the site resumes.
                    Assert.True(f.IsDisposed);
                    Assert.True(job.Cancel.IsCancellationRequested);
                    site.Resume();
                    Assert.Equal("Stopped", Wait.Done(job).Text);
                });
            }
        }

        // The stand-in games now running: their pid, command line and working folder.
        static Tuple<int, string, string>[] Games()
        {
            // Each numeric folder of /proc is a process, and its cmdline holds NUL-separated
            // arguments, joined by spaces here. A process that ends or can't be read mid-scan
            // throws and is dropped as null.
            return Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(p => p.All(char.IsDigit))
                .Select(p => { try { return Tuple.Create(int.Parse(p), File.ReadAllText("/proc/" + p + "/cmdline").Replace('\0', ' ').Trim(), Cwd(p)); } catch { return null; } })
                .Where(t => t != null && t.Item2.Contains("--ds-ticket=")).ToArray();
        }

        static string Cwd(string pid)
        {
            // readlink on /proc/<pid>/cwd prints the process's working folder.
            var p = Process.Start(new ProcessStartInfo("readlink", "/proc/" + pid + "/cwd") { UseShellExecute = false, RedirectStandardOutput = true });
            string s = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            return s;
        }
    }
}
