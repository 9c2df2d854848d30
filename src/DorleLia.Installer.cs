using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DorleLia
{
    /// <summary>
    /// Written from worker threads and read by the UI without locking; Changed fires on whichever
    /// thread made the change.
    /// </summary>
    public class Job
    {
        public string GameId;
        public double Progress;          // 0..1 overall
        public string Text = "Starting...";
        public bool Done, Failed;
        public CancellationTokenSource Cancel = new CancellationTokenSource();
        public event Action Changed;                 // raised on worker threads
        public void Ping() { Changed?.Invoke(); }
    }

    public static class Installer
    {
        public static Job Current;

        public static Job Start(CatalogGame g, string baseUrl, bool verify)
        {
            var job = new Job { GameId = g.id };
            // Current is replaced on each Start; a job started earlier keeps running.
            Current = job;
            Task.Run(delegate
            {
                try
                {
                    Run(g, baseUrl, verify, job);
                    job.Text = verify ? "All files checked - ready to play" : "Ready to play";
                    job.Progress = 1;
                }
                catch (OperationCanceledException) { job.Text = "Stopped"; job.Failed = true; }
                catch (Exception e) { job.Text = "Something went wrong: " + e.Message; job.Failed = true; }
                // Done is set and Ping raised on every path, success, failure or cancel.
                job.Done = true;
                job.Ping();
            });
            return job;
        }

        static void Run(CatalogGame g, string baseUrl, bool verify, Job job)
        {
            var ct = job.Cancel.Token;
            job.Text = "Getting game info..."; job.Ping();
            string gameBase = baseUrl + g.id + "/";
            var m = Manifest.Parse(Net.GetText(gameBase + "manifest.json"));
            byte[] key = m.Key();

            // Already-installed state: previous file hashes mean an update only moves what
            // actually changed.
            Installed prev;
            // An existing install keeps its folder wherever it is; a new one goes under
            // GamesDir\<id>.
            string dir = Lib.Games.TryGetValue(g.id, out prev) ? prev.dir : Path.Combine(Lib.GamesDir, g.id);
            Directory.CreateDirectory(dir);
            string marker = Path.Combine(dir, ".dorlelia");
            Directory.CreateDirectory(marker);
            File.SetAttributes(marker, File.GetAttributes(marker) | FileAttributes.Hidden);

            Manifest had = null;
            // A missing or unreadable old manifest counts as a fresh install, so every present
            // file gets hashed.
            try { had = Manifest.Parse(File.ReadAllText(Path.Combine(marker, "manifest.json"))); } catch { }
            var have = had != null ? had.files.ToDictionary(f => f.p, f => f.h) : new Dictionary<string, string>();

            // Check there is room before touching anything. The shortfall only counts what is not
            // already here, which for a huge game is the difference between "can't" and "can".
            try
            {
                // DriveInfo throws ArgumentException on a root it can't take, such as a UNC share;
                // the space check is then skipped.
                var drive = new DriveInfo(Path.GetPathRoot(dir));
                // 10 GB new and 8 GB of its files on disk needs 2 GB plus 200L << 20 (209,715,200
                // bytes) free. What is on disk counts, not the old manifest's size, since files may
                // have gone missing. A shrinking game gives a negative need. The message always
                // gives the full size.
                long need = m.size - (had != null ? m.files.Select(f => new FileInfo(Under(dir, f.p))).Where(fi => fi.Exists).Sum(fi => fi.Length) : 0);
                if (drive.AvailableFreeSpace < need + (200L << 20))
                    throw new IOException(string.Format("Not enough space on {0} (needs {1:0.0} GB).", drive.Name, m.size / 1073741824.0));
            }
            catch (ArgumentException) { }

            // Work out what is actually missing or wrong BEFORE downloading, so the progress bar
            // means something and nothing is fetched twice.
            var todo = new List<ManifestFile>();
            long totalBytes = 0;
            long doneBytes = 0;
            int i = 0;
            foreach (var f in m.files)
            {
                ct.ThrowIfCancellationRequested();
                string p = Under(dir, f.p);
                bool ok = File.Exists(p) && new FileInfo(p).Length == f.s &&
                          (verify ? Chunks.FileSha(p) == f.h : (have.TryGetValue(f.p, out var oldHash) && oldHash == f.h) || Chunks.FileSha(p) == f.h);
                if (!ok) { todo.Add(f); totalBytes += f.s; }
                // For 50 files, after 25 checks the bar stands at 0.3 × 25 / 50 = 0.15.
                if (verify) { job.Text = string.Format("Checking files {0} / {1}", ++i, m.files.Count); job.Progress = 0.3 * i / m.files.Count; job.Ping(); }
            }
            // When verifying, the check takes the first 30% of the bar and downloading the rest.
            double basePct = verify ? 0.3 : 0;
            string verb = had == null ? "Downloading" : (verify ? "Repairing" : "Updating");

            if (todo.Count > 0)
            {
                // Four files at a time, each written to a temporary file and checked before it
                // replaces the old one.
                var errors = new ConcurrentQueue<Exception>();
                var opt = new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct };
                Parallel.ForEach(todo, opt, delegate(ManifestFile f)
                {
                    try
                    {
                        string p = Under(dir, f.p);
                        // The .dsdl file sits next to its target; one left by a killed run is not
                        // in keep, so the cleanup below deletes it.
                        string tmp = p + ".dsdl";
                        Directory.CreateDirectory(Path.GetDirectoryName(p));
                        using (var o = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                            foreach (string ch in f.c)
                            {
                                byte[] plain = Chunks.Open(Net.Get(gameBase + "c/" + ch + ".dsc", ct), key, ch);
                                o.Write(plain, 0, plain.Length);
                                // Interlocked because four threads add at once. While verifying,
                                // 300 of 1200 MB done gives 0.3 + 0.7 × 0.25 = 0.475.
                                long done = Interlocked.Add(ref doneBytes, plain.Length);
                                job.Progress = basePct + (1 - basePct) * done / Math.Max(totalBytes, 1);
                                job.Text = string.Format("{0} {1:0} / {2:0} MB", verb, done / 1048576.0, totalBytes / 1048576.0);
                                job.Ping();
                            }
                        // The hash is checked before the old file is removed, so a failed download
                        // leaves the old file in place.
                        if (Chunks.FileSha(tmp) != f.h) throw new InvalidDataException("a file failed its check: " + f.p);
                        if (File.Exists(p)) File.Delete(p);
                        File.Move(tmp, p);
                    }
                    catch (Exception e) { errors.Enqueue(e); }
                });
                // Every file's error is collected, but only the first is thrown. Cancellation
                // stays OperationCanceledException so Start reports "Stopped".
                if (!errors.IsEmpty)
                {
                    var first = errors.First();
                    if (first is OperationCanceledException) throw first;
                    throw new IOException(first.Message, first);
                }
            }

            // Files the new version no longer has are deleted so an update can never leave
            // something behind that the game then loads by accident. The marker folder is kept.
            var keep = new HashSet<string>(m.files.Select(f => Path.Combine(dir, f.p.Replace('/', Path.DirectorySeparatorChar))), StringComparer.OrdinalIgnoreCase);
            foreach (string full in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                if (!full.StartsWith(marker, StringComparison.OrdinalIgnoreCase) && !keep.Contains(full))
                    try { File.Delete(full); } catch { }

            // The manifest goes in last: its presence is what means "this is a complete install",
            // so a process killed mid-way just looks like a broken install and gets repaired.
            File.WriteAllText(Path.Combine(marker, "manifest.json"), m.ToJson());
            Lib.Games[g.id] = new Installed { version = m.version, dir = dir, t = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
            Lib.Save();
        }

        // Resolves a manifest path inside the game folder; anything that would land outside it is refused.
        static string Under(string dir, string rel)
        {
            // The trailing separator keeps a folder "ab" from also accepting "abc\x".
            string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string p = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!p.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("a file lies outside the game folder: " + rel);
            return p;
        }

        public static string LocalVersion(string id) { Installed v; return Lib.Games.TryGetValue(id, out v) ? v.version : null; }

        public static string LocalExe(string id)
        {
            Installed v;
            if (!Lib.Games.TryGetValue(id, out v)) return null;
            try
            {
                var m = Manifest.Parse(File.ReadAllText(Path.Combine(v.dir, ".dorlelia", "manifest.json")));
                // The exe path goes through Under as well; any failure, including no manifest,
                // returns null.
                return Under(v.dir, m.exe);
            }
            catch { return null; }
        }

        public static void Uninstall(string id)
        {
            Installed v;
            if (!Lib.Games.TryGetValue(id, out v)) return;
            // Only remove a folder under the library root or one that holds our manifest.
            if (v.dir.StartsWith(Lib.Root, StringComparison.OrdinalIgnoreCase) || File.Exists(Path.Combine(v.dir, ".dorlelia", "manifest.json")))
                // A folder that can't be deleted keeps its entry, so its files aren't left unrecorded.
                try { Directory.Delete(v.dir, true); } catch { return; }
            Lib.Games.Remove(id);
            Lib.Save();
        }
    }
}
