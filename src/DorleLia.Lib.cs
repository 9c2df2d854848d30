using System;
using System.Collections.Generic;
using System.IO;

namespace DorleLia
{
    // Where games live, and which ones are installed. Per user, under the local application data
    // folder, so no administrator rights are needed.
    public static class Lib
    {
        /// <summary>Where the library lives.</summary>
        public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorleLia");

        public static string GamesDir { get { return Path.Combine(Root, "Games"); } }
        static string LibFile { get { return Path.Combine(Root, "library.json"); } }

        /// <summary>
        /// Loaded once, in the static initializer. A missing, unreadable or "null" file gives an
        /// empty library, not an error.
        /// </summary>
        public static Dictionary<string, Installed> Games = Load();

        static Dictionary<string, Installed> Load()
        {
            try { return Json.Ser.Deserialize<Dictionary<string, Installed>>(File.ReadAllText(LibFile)) ?? new Dictionary<string, Installed>(); }
            catch { return new Dictionary<string, Installed>(); }
        }

        public static void Save()
        {
            Directory.CreateDirectory(Root);
            // The whole file is rewritten each time; callers change Games first, then Save.
            File.WriteAllText(LibFile, Json.Ser.Serialize(Games));
        }

        /// <summary>
        /// An entry whose folder was deleted outside the launcher counts as not installed, though
        /// it stays in Games.
        /// </summary>
        public static bool Has(string id) { return Games.ContainsKey(id) && Directory.Exists(Games[id].dir); }
    }
}
