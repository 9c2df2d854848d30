using System;
using System.IO;
using System.Reflection;

namespace DorleLia
{
    /// <summary>
    /// The managed WebView2 assemblies and the native loader for this process's CPU ride along
    /// inside the launcher as resources and get unpacked into a versioned folder, from which
    /// they are resolved.
    /// </summary>
    internal static class Embedded
    {
        public static string Bin;

        public static void Init()
        {
            // Versioned folder under the user's library root.
            Bin = Path.Combine(Lib.Root, "bin", App.Version);
            // Unpack failures are ignored; resolving then uses whatever files Bin already holds.
            try
            {
                Directory.CreateDirectory(Bin);
                string arch = Environment.Is64BitProcess ? "x64" : "x86";
                Unpack("Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.Core.dll");
                Unpack("Microsoft.Web.WebView2.WinForms.dll", "Microsoft.Web.WebView2.WinForms.dll");
                // The native loader is chosen by process bitness and written under the one name
                // WebView2 looks for.
                Unpack("WebView2Loader." + arch + ".dll", "WebView2Loader.dll");
            }
            catch { }

            AppDomain.CurrentDomain.AssemblyResolve += delegate(object s, ResolveEventArgs e)
            {
                string file = Path.Combine(Bin, new AssemblyName(e.Name).Name + ".dll");
                // Only names with a matching file in Bin are served; for others null lets loading
                // fail as usual.
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            };
        }

        static void Unpack(string res, string file)
        {
            string path = Path.Combine(Bin, file);
            using (Stream s = typeof(Embedded).Assembly.GetManifestResourceStream("embed." + res))
            {
                if (s == null) return;
                // Only the length is compared, so an existing file of the same size is kept as it
                // is.
                if (File.Exists(path) && new FileInfo(path).Length == s.Length) return;   // already out from last time
                using (FileStream f = File.Create(path)) s.CopyTo(f);
            }
        }

        /// <summary>Points WebView2 at the unpacked loader. Call before the first CreateAsync.</summary>
        public static void Loader()
        {
            Microsoft.Web.WebView2.Core.CoreWebView2Environment.SetLoaderDllFolderPath(Bin);
        }
    }
}
