/*
 * Downloads for the launcher. Get fetches raw bytes, retrying on failure and honouring
 * cancellation. GetText fetches UTF-8 text once, with a query that avoids cached copies. Both send
 * the launcher's user agent.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace DorleLia
{
    public static class Net
    {
        static Net()
        {
            // These settings are process-wide and are applied before the first Get or GetText
            // runs.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            ServicePointManager.DefaultConnectionLimit = 16;
        }

        public static byte[] Get(string url, CancellationToken ct)
        {
            Exception last = null;
            // A failed download is retried a few times, with a growing pause in between.
            for (int tries = 0; tries < 4; tries++)
            {
                // Cancellation is checked only before each try, not during a download or a pause.
                // Four failures pause 800, 1600, 2400 and 3200 ms, about 8 seconds, before the
                // IOException below.
                ct.ThrowIfCancellationRequested();
                try
                {
                    using (var wc = new WebClient())
                    {
                        wc.Headers[HttpRequestHeader.UserAgent] = "DorleLia/" + App.Version;
                        return wc.DownloadData(url);
                    }
                }
                catch (Exception e) { last = e; Thread.Sleep(800 * (tries + 1)); }
            }
            throw new IOException("Couldn't download from dorlelia.com - check your internet. (" + last?.Message + ")");
        }

        public static string GetText(string url)
        {
            using (var wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.UserAgent] = "DorleLia/" + App.Version;
                // For example, "a?x=1" becomes "a?x=1&t=…" and "a" becomes "a?t=…".
                return wc.DownloadString(url + (url.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks);   // a fresh query so no cache hands back an old copy
            }
        }
    }
}
