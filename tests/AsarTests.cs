/*
 * Packs a small folder with Asar.Pack and reads the result back by hand, as an asar reader would:
 * a size pickle, a header pickle with the JSON tree of folders and files, then the kept files'
 * bytes at the offsets their nodes give.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace DorleLia.Tests
{
    public class AsarTests
    {
        [Fact]
        public void PackWritesWhatAnAsarReaderReads()
        {
            string src = Scratch.Dir("asar");
            Directory.CreateDirectory(Path.Combine(src, "js", "lib"));
            File.WriteAllText(Path.Combine(src, "index.html"), "<html>hi</html>");
            File.WriteAllText(Path.Combine(src, "js", "lib", "a \"q\".js"), "var a = 1;");
            File.WriteAllText(Path.Combine(src, "js", "main.js"), "main()");
            File.WriteAllText(Path.Combine(src, "skip.map"), "left out");
            string outFile = Path.Combine(Scratch.Dir("asar-out"), "app.asar");

            Asar.Pack(src, outFile, rel => !rel.EndsWith(".map"));

            // As a reader does: a size pickle, then the header pickle, then the files' data.
            var b = File.ReadAllBytes(outFile);
            Assert.Equal(4u, BitConverter.ToUInt32(b, 0));
            uint headerSize = BitConverter.ToUInt32(b, 4);
            uint payload = BitConverter.ToUInt32(b, 8);
            int len = (int)BitConverter.ToUInt32(b, 12);
            Assert.Equal(headerSize, payload + 4);
            Assert.Equal(0u, payload % 4);
            // The payload is the JSON's 4-byte length prefix plus the JSON, padded to a multiple
            // of 4: a 150-byte JSON gives 154, rounded to payload 156, and headerSize 160.
            Assert.True(4 + len <= payload && payload < 4 + len + 4);
            var header = (Dictionary<string, object>)Json.Ser.DeserializeObject(Encoding.UTF8.GetString(b, 16, len));
            long data = 8 + headerSize;

            var files = (Dictionary<string, object>)header["files"];
            Assert.Equal(new[] { "index.html", "js" }, new List<string>(files.Keys));
            var js = (Dictionary<string, object>)((Dictionary<string, object>)files["js"])["files"];
            var lib = (Dictionary<string, object>)((Dictionary<string, object>)js["lib"])["files"];
            Assert.Equal("<html>hi</html>", Read(b, data, files["index.html"]));
            Assert.Equal("main()", Read(b, data, js["main.js"]));
            Assert.Equal("var a = 1;", Read(b, data, lib["a \"q\".js"]));
            // 15, 10 and 6 are the lengths of the three kept files, so the archive holds no bytes
            // of skip.map and nothing after the data.
            Assert.Equal(data + 15 + 10 + 6, b.Length);
        }

        static string Read(byte[] b, long data, object node)
        {
            var n = (Dictionary<string, object>)node;
            // Offsets are JSON strings, as asar writes them, while sizes are plain numbers, hence
            // the parse here and the int cast below.
            Assert.IsType<string>(n["offset"]);
            long off = long.Parse((string)n["offset"]);
            return Encoding.UTF8.GetString(b, (int)(data + off), (int)n["size"]);
        }
    }
}
