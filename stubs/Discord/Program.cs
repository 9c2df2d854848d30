// Stand-in for the Discord client's side of Rich Presence: it serves the local pipe
// discord-ipc-0, answers the handshake with READY and each SET_ACTIVITY with its own nonce, and
// prints every activity it is given. Frames are [opcode int32 LE][length int32 LE][UTF-8 JSON].
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Web.Script.Serialization;

namespace DorleLia.Discord
{
    static class Program
    {
        static readonly JavaScriptSerializer ser = new JavaScriptSerializer();

        static void Main()
        {
            Console.WriteLine("discord: listening on discord-ipc-0");
            while (true)
                using (var pipe = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1))
                {
                    pipe.WaitForConnection();
                    try { Talk(pipe); }
                    catch (Exception e) { Console.WriteLine("discord: connection closed (" + e.Message + ")"); }
                }
        }

        static void Talk(Stream pipe)
        {
            while (true)
            {
                int op;
                var msg = (Dictionary<string, object>)ser.DeserializeObject(Read(pipe, out op));
                // Frames with other opcodes, and commands other than SET_ACTIVITY, get no reply
                // here; the real client answers PING with PONG and unknown commands with an ERROR
                // event.
                if (op == 0)
                {
                    Console.WriteLine("discord: handshake from app " + msg["client_id"]);
                    // The real Discord client's READY data also carries its config and the
                    // signed-in user; this stub sends only the version 1.
                    Write(pipe, 1, new Dictionary<string, object> { { "cmd", "DISPATCH" }, { "evt", "READY" }, { "data", new Dictionary<string, object> { { "v", 1 } } } });
                }
                else if (op == 1 && (string)msg["cmd"] == "SET_ACTIVITY")
                {
                    var act = ((Dictionary<string, object>)msg["args"])["activity"] as Dictionary<string, object>;
                    Console.WriteLine("discord: activity " + (act == null ? "cleared" : Field(act, "details") + " | " + Field(act, "state") + " | start " + (act.ContainsKey("timestamps") ? ((Dictionary<string, object>)act["timestamps"])["start"] : "-")));
                    Write(pipe, 1, new Dictionary<string, object> { { "cmd", "SET_ACTIVITY" }, { "nonce", msg["nonce"] }, { "evt", null }, { "data", act } });
                }
            }
        }

        static object Field(Dictionary<string, object> d, string key) { object v; return d.TryGetValue(key, out v) ? v : "-"; }

        static string Read(Stream s, out int op)
        {
            var head = Fill(s, 8);
            op = BitConverter.ToInt32(head, 0);
            return Encoding.UTF8.GetString(Fill(s, BitConverter.ToInt32(head, 4)));
        }

        static byte[] Fill(Stream s, int n)
        {
            var b = new byte[n];
            for (int got = 0, k; got < n; got += k)
                if ((k = s.Read(b, got, n - got)) <= 0) throw new EndOfStreamException("pipe closed");
            return b;
        }

        static void Write(Stream s, int op, object payload)
        {
            var json = Encoding.UTF8.GetBytes(ser.Serialize(payload));
            s.Write(BitConverter.GetBytes(op), 0, 4);
            s.Write(BitConverter.GetBytes(json.Length), 0, 4);
            s.Write(json, 0, json.Length);
            s.Flush();
        }
    }
}
