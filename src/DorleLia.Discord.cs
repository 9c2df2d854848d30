using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Text;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace DorleLia
{
    // ==========================================================================================
    // Discord Rich Presence over Discord's local IPC pipe.
    //
    // The launcher connects to the pipe as a client. On every new connection it first sends an
    // opcode-0 handshake with the app id and reads the reply; after that it sends opcode-1
    // SET_ACTIVITY frames and reads each answer.
    //
    // Frames are [opcode:int32 LE][length:int32 LE][utf8 json].
    //
    // Discord not running is the normal case, so failures are swallowed and retried forever
    // rather than ever surfacing an error.
    // ==========================================================================================
    public class DiscordPresence : IDisposable
    {
        // From the Discord Developer Portal.
        public const string AppId = "YOUR_DISCORD_APP_ID";

        /// <summary>
        /// Build turns this into the activity payload; null or empty Details, State and SmallImage
        /// are left out.
        /// </summary>
        public class Activity
        {
            public string Details, State;
            public string LargeImage = "dorlelia", LargeText = "DorleLia";
            public string SmallImage, SmallText;
            public long Start;                  // unix seconds; 0 leaves the clock off
            public int PartySize, PartyMax;     // PartyMax 0 leaves the party off
        }

        readonly Thread thread;
        readonly AutoResetEvent wake = new AutoResetEvent(false);
        readonly object gate = new object();
        volatile bool stop;
        Activity pending;
        bool dirty;                             // pending, but not sent yet
        string lastJson;                        // the activity last passed to Set, serialized

        public bool Connected { get; private set; }
        public string LastError { get; private set; }

        public DiscordPresence()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "DiscordPresence" };
            thread.Start();
        }

        // Called whenever something changes. Comparing serialized activities decides whether it
        // is worth waking the pipe thread at all.
        public void Set(Activity a)
        {
            // Serialized outside the lock. Equal activities give equal strings, so calling Set
            // again with nothing changed never wakes the thread.
            string j = new JavaScriptSerializer().Serialize(Build(a));
            lock (gate)
            {
                if (j == lastJson) return;
                lastJson = j; pending = a; dirty = true;
            }
            wake.Set();
        }

        void Run()
        {
            NamedPipeClientStream pipe = null;
            while (!stop)
            {
                try
                {
                    if (pipe == null || !pipe.IsConnected)
                    {
                        Connected = false;
                        pipe?.Dispose();
                        pipe = Connect();
                        if (pipe == null) { wake.WaitOne(15000); continue; }   // Discord isn't running, the normal case
                        Write(pipe, 0, new Dictionary<string, object> { { "v", 1 }, { "client_id", AppId } });
                        Read(pipe);                                            // the handshake reply, discarded
                        Connected = true;
                        lock (gate) dirty = true;                              // re-announce after a reconnect
                    }

                    Activity a; bool send;
                    // Reading and clearing dirty under one lock means a Set that lands after this
                    // line is still sent on the next pass.
                    lock (gate) { a = pending; send = dirty; dirty = false; }
                    if (send)
                    {
                        Write(pipe, 1, new Dictionary<string, object>
                        {
                            { "cmd", "SET_ACTIVITY" },
                            { "nonce", Guid.NewGuid().ToString() },
                            { "args", new Dictionary<string, object> { { "pid", Process.GetCurrentProcess().Id }, { "activity", Build(a) } } },
                        });
                        // The answer is read to keep the pipe in step; an opcode-2 close throws
                        // here and sends the loop through a reconnect.
                        Read(pipe);
                    }
                    wake.WaitOne(20000);                                       // wakes at least every 20s so a dead pipe is noticed
                }
                catch (Exception e)
                {
                    LastError = e.Message;
                    Connected = false;
                    try { pipe?.Dispose(); } catch { }
                    pipe = null;
                    // Waits 5 s before reconnecting after any error; Set or Dispose cuts the wait
                    // short.
                    wake.WaitOne(5000);
                }
            }
            try { pipe?.Dispose(); } catch { }
        }

        static Dictionary<string, object> Build(Activity a)
        {
            // Set(null) sends the activity as null.
            if (a == null) return null;
            var act = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(a.Details)) act["details"] = Cut(a.Details);
            if (!string.IsNullOrEmpty(a.State)) act["state"] = Cut(a.State);
            if (a.Start > 0) act["timestamps"] = new Dictionary<string, object> { { "start", a.Start } };
            var assets = new Dictionary<string, object> { { "large_image", a.LargeImage }, { "large_text", Cut(a.LargeText) } };
            if (!string.IsNullOrEmpty(a.SmallImage)) { assets["small_image"] = a.SmallImage; assets["small_text"] = Cut(a.SmallText ?? ""); }
            act["assets"] = assets;
            // Size is at least 1: PartySize 0 with PartyMax 4 sends [1, 4].
            if (a.PartyMax > 0) act["party"] = new Dictionary<string, object> { { "id", "dorlelia" }, { "size", new[] { Math.Max(1, a.PartySize), a.PartyMax } } };
            return act;
        }

        // Long texts are cut to 120 characters.
        static string Cut(string s) => s.Length <= 120 ? s : s.Substring(0, 120);

        static NamedPipeClientStream Connect()
        {
            // Tries discord-ipc-0 .. 9 and takes the first one that answers.
            for (int i = 0; i < 10; i++)
            {
                // Connect(300) waits at most 300 ms per pipe, so finding none costs about 3 s.
                var p = new NamedPipeClientStream(".", "discord-ipc-" + i, PipeDirection.InOut, PipeOptions.None);
                try { p.Connect(300); return p; }
                catch { p.Dispose(); }
            }
            return null;
        }

        static void Write(Stream s, int op, object payload)
        {
            var json = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(payload));
            var frame = new byte[8 + json.Length];
            // BitConverter uses machine byte order, which is little-endian on Windows and matches
            // the frame format.
            BitConverter.GetBytes(op).CopyTo(frame, 0);
            BitConverter.GetBytes(json.Length).CopyTo(frame, 4);
            json.CopyTo(frame, 8);
            s.Write(frame, 0, frame.Length);
            s.Flush();
        }

        static string Read(Stream s)
        {
            var head = new byte[8];
            Fill(s, head);
            int op = BitConverter.ToInt32(head, 0), len = BitConverter.ToInt32(head, 4);
            // A negative length or one over 1 << 20 (1,048,576 bytes) is treated as a broken
            // stream and never allocated.
            if (len < 0 || len > 1 << 20) throw new IOException("bad frame");
            var body = new byte[len];
            Fill(s, body);
            string txt = Encoding.UTF8.GetString(body);
            // Opcode 2 is Discord closing the connection; throwing makes the loop reconnect.
            if (op == 2) throw new IOException("Discord closed the connection: " + txt);
            return txt;
        }

        static void Fill(Stream s, byte[] b)
        {
            int got = 0;
            while (got < b.Length)
            {
                int n = s.Read(b, got, b.Length - got);
                // Read returns 0 once the pipe is closed; without this the loop would never end.
                if (n <= 0) throw new IOException("pipe closed");
                got += n;
            }
        }

        public void Dispose()
        {
            // The loop checks stop at the top. Set ends any wait at once, but a thread blocked in
            // Read finishes that first.
            stop = true;
            wake.Set();
            // Not joined: the background thread ends on its own or with the process.
        }
    }
}
