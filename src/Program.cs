/*
 * Program entry: deletes a leftover "<exe>.old", calls Embedded.Init, takes the catalog address
 * and Account.Api from environment variables when set, then runs MainForm. Res loads a named image
 * from the assembly's "embed." resources.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;

namespace DorleLia
{
    public static class App
    {
        public const string Version = "0.0.2";
        public static System.Drawing.Image Res(string name)
        {
            var s = typeof(App).Assembly.GetManifestResourceStream("embed." + name);
            // A missing resource yields null rather than an exception.
            if (s == null) return null;
            using (s) using (var ms = new MemoryStream())
            {
                s.CopyTo(ms); ms.Position = 0;
                // Image.FromStream needs its stream for the image's lifetime, so a detached Bitmap
                // copy is returned before ms is disposed.
                using (var img = System.Drawing.Image.FromStream(ms)) return new System.Drawing.Bitmap(img);
            }
        }

        [STAThread]
        static void Main(string[] args)
        {
            // Any failure, such as the file being absent or locked, is ignored.
            try { File.Delete(Application.ExecutablePath + ".old"); } catch { }

            Embedded.Init();

            // Both addresses can be pointed elsewhere, such as a copy of the site on this machine.
            string catalog = Environment.GetEnvironmentVariable("DORLELIA_CATALOG") ?? "https://catalog.example/launcher/catalog.json";
            Account.Api = Environment.GetEnvironmentVariable("DORLELIA_API") ?? Account.Api;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(catalog));
        }
    }
}
