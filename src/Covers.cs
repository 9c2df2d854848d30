/*
 * Fetches cover images by URL without blocking the caller. A hit in the shared in-memory map calls
 * back at once. On a miss, a background task makes sure a disk copy exists, decodes it, stores it
 * in the map and posts the callback to the caller's synchronization context.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DorleLia
{
    // Cover art: cached on disk (refreshed after three days) and kept in memory.
    internal static class Covers
    {
        static string Dir { get { return Path.Combine(Lib.Root, "cache"); } }
        static readonly ConcurrentDictionary<string, Image> mem = new ConcurrentDictionary<string, Image>();

        public static void Get(string url, Action<Image> done)
        {
            if (string.IsNullOrEmpty(url)) return;
            Image cached;
            // On a memory hit, done runs synchronously on the calling thread before Get returns.
            if (mem.TryGetValue(url, out cached)) { done(cached); return; }
            // Captured before Task.Run because the pool thread has no context; if it is null, a
            // freshly loaded image is cached but done is never called.
            var ctx = SynchronizationContext.Current;
            Task.Run(() =>
            {
                // Any network, disk or decode failure is swallowed, so done is never invoked and
                // the caller keeps whatever it showed before.
                try
                {
                    Directory.CreateDirectory(Dir);
                    // The first 24 characters of the hash of the URL's UTF-8 bytes name the file,
                    // so the same URL always maps to the same file.
                    var key = Chunks.Sha(Encoding.UTF8.GetBytes(url), Encoding.UTF8.GetByteCount(url)).Substring(0, 24);
                    var file = Path.Combine(Dir, key + ".img");
                    if (!File.Exists(file) || (DateTime.Now - File.GetLastWriteTime(file)).TotalDays > 3)
                        File.WriteAllBytes(file, Net.Get(url, default(CancellationToken)));
                    Image img;
                    // Image.FromStream needs its stream open for the image's lifetime, so the
                    // decoded image is copied into a new Bitmap and both are disposed.
                    using (var ms = new MemoryStream(File.ReadAllBytes(file)))
                    using (var src = Image.FromStream(ms))
                        img = new Bitmap(src);
                    mem[url] = img;
                    if (ctx != null) ctx.Post(_ => done(img), null);
                }
                catch { }
            });
        }
    }
}
