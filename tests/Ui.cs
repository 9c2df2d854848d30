using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace DorleLia.Tests
{
    // Drives the launcher's window in this process: on a thread of its own with a message loop,
    // as Application.Run gives it, and clicks as a user's would reach the controls.
    static class Ui
    {
        // One thread for every window of the run: Mono posts all WindowsFormsSynchronizationContext
        // work to the thread that first made one.
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        static Ui()
        {
            var t = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (var a in work.GetConsumingEnumerable()) a();
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        public static void Run(Action body)
        {
            Exception err = null;
            var done = new ManualResetEventSlim();
            work.Add(() => { try { body(); } catch (Exception e) { err = e; } done.Set(); });
            done.Wait();
            if (err != null) throw new Exception(err.Message, err);
        }

        public static MainForm Open(string catalogUrl)
        {
            var f = new MainForm(catalogUrl);
            f.Show();
            Wait.Until(() => Find<Control>(f, "Tile").Any() || Texts(f).Any(t => t.StartsWith("Can't reach")));
            return f;
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (var k in All(c)) yield return k;
            }
        }

        public static IEnumerable<T> Find<T>(Control root, string type = null) where T : Control
        {
            return All(root).OfType<T>().Where(c => type == null || c.GetType().Name == type);
        }

        public static IEnumerable<string> Texts(Control root) { return All(root).Select(c => c.Text); }

        public static Button Button(Control root, string text) { return Find<Button>(root).First(b => b.Text == text); }

        public static CatalogGame Game(Control tile) { return (CatalogGame)tile.GetType().GetField("G").GetValue(tile); }

        public static void Click(Control c)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
            Application.DoEvents();
        }

        // The message box a click is about to raise gets the answer a user gives it.
        public static void Answer(string button)
        {
            var t = new System.Windows.Forms.Timer { Interval = 300 };
            t.Tick += delegate
            {
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name.Contains("MessageBox"));
                if (box == null) return;
                t.Dispose();
                Click(Find<Button>(box).First(b => b.Text.Replace("&", "") == button));
            };
            t.Start();
        }
    }
}
