/*
 * Seals game files into chunks and builds the manifest and archive formats that describe them.
 * Each chunk is deflated, encrypted with AES-CBC under the manifest's key, and stored with its
 * random IV in front. On open it is checked against its id, the lowercase SHA-256 hex of its plain
 * bytes. Manifest and ManifestFile are read and written through the shared serializer in Json.
 * Ticket signs a game id, timestamp and nonce with HMAC-SHA256, and Asar writes a JSON header tree
 * of sizes and offsets followed by the kept files' bytes in the same order.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace DorleLia
{
    /// <summary>
    /// Each entry in c is a chunk id that Chunks.Open compares with the lowercase SHA-256 hex of
    /// that chunk's decrypted and inflated bytes.
    /// </summary>
    public class ManifestFile
    {
        public string p;
        public long s;     // size
        public string h;
        public List<string> c = new List<string>(); // ordered chunk ids
    }

    /// <summary>
    /// Parse and ToJson map JSON names onto these public field names through Json.Ser.
    /// </summary>
    public class Manifest
    {
        public string game, title, version, exe;
        public string k;   // base64 AES key
        public long size;
        public List<ManifestFile> files = new List<ManifestFile>();
        public static Manifest Parse(string json) { return Json.Ser.Deserialize<Manifest>(json); }
        public string ToJson() { return Json.Ser.Serialize(this); }
        /// <summary>
        /// A null k gives ArgumentNullException, and text that is not valid base64 gives
        /// FormatException.
        /// </summary>
        public byte[] Key() { return Convert.FromBase64String(k); }
    }

    public static class Json
    {
        /// <summary>
        /// MaxJsonLength is raised because the serializer's default limit would make Serialize and
        /// Deserialize throw on long manifests or archive headers.
        /// </summary>
        public static readonly System.Web.Script.Serialization.JavaScriptSerializer Ser =
            new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    }

    /// <summary>Chunk sealing: raw deflate -> AES-256-CBC (per-chunk IV) -> chunk sha256.</summary>
    public static class Chunks
    {
        public const int Size = 4 * 1024 * 1024;

        /// <summary>
        /// Only the first n bytes are hashed, so a buffer larger than its data can be passed in.
        /// </summary>
        public static string Sha(byte[] b, int n)
        {
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(b, 0, n));
        }
        public static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            // "x2" gives two lowercase hex digits per byte, and ids are compared case-sensitively
            // in Open, so an uppercase id would fail the check.
            foreach (var x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
        public static string FileSha(string path)
        {
            // The file is hashed through a 1 MiB buffer rather than loaded whole, and
            // FileShare.Read lets other readers open it meanwhile.
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                return Hex(sha.ComputeHash(fs));
        }

        /// <summary>Seal raw data: deflate then encrypt with a fresh random 16-byte IV.</summary>
        public static byte[] Seal(byte[] plain, int n, byte[] key)
        {
            byte[] deflated;
            using (var ms = new MemoryStream())
            {
                // leaveOpen is true so ms survives disposing d, and disposing d before ToArray
                // flushes the final deflate block into ms.
                using (var d = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionLevel.Optimal, true))
                    d.Write(plain, 0, n);
                deflated = ms.ToArray();
            }
            using (var aes = Aes.Create())
            {
                // A fresh IV on every call makes two seals of the same data differ, and the Key
                // setter throws unless the key is 16, 24 or 32 bytes.
                aes.Key = key; aes.GenerateIV();
                aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                using (var enc = aes.CreateEncryptor())
                {
                    var ct = enc.TransformFinalBlock(deflated, 0, deflated.Length);
                    // The output is the 16-byte IV followed by the ciphertext. PKCS7 always adds
                    // padding, so 20 deflated bytes become 32 of ciphertext and 48 in all.
                    var outb = new byte[16 + ct.Length];
                    Buffer.BlockCopy(aes.IV, 0, outb, 0, 16);
                    Buffer.BlockCopy(ct, 0, outb, 16, ct.Length);
                    return outb;
                }
            }
        }

        /// <summary>Open a sealed chunk: decrypt, inflate, verify against the expected sha.</summary>
        public static byte[] Open(byte[] sealedChunk, byte[] key, string id)
        {
            // 32 bytes is the smallest valid seal: a 16-byte IV plus one padded block.
            if (sealedChunk.Length < 32) throw new InvalidDataException("chunk too small");
            byte[] deflated;
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                var iv = new byte[16]; Buffer.BlockCopy(sealedChunk, 0, iv, 0, 16);
                aes.IV = iv; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                using (var dec = aes.CreateDecryptor())
                    deflated = dec.TransformFinalBlock(sealedChunk, 16, sealedChunk.Length - 16);
            }
            byte[] raw;
            using (var ms = new MemoryStream(deflated))
            using (var d = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress))
            using (var outms = new MemoryStream())
            { d.CopyTo(outms); raw = outms.ToArray(); }
            // This ordinal comparison is the only integrity check, so a chunk that decrypts and
            // inflates but differs from its id still throws.
            if (Sha(raw, raw.Length) != id)
                throw new InvalidDataException("chunk failed its check");
            return raw;
        }
    }

    /// <summary>Launcher token (HMAC).</summary>
    public static class Ticket
    {
        // The signing key is the site's: it comes from the setting, so no copy of it ships in
        // the launcher for anyone to read out and sign tickets with.
        static readonly string Secret = Environment.GetEnvironmentVariable("DORLELIA_TICKET_SECRET");

        /// <summary>
        /// The ticket is game.exp.nonce.mac, where mac is the lowercase hex HMAC-SHA256 of the
        /// first three fields joined with dots. Secret is read once when the type is first used.
        /// </summary>
        public static string Make(string game)
        {
            if (Secret == null) throw new InvalidOperationException("no ticket key is set (DORLELIA_TICKET_SECRET)");
            long exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The first 16 hex characters are the first 8 bytes of a new Guid.
            var nonce = Chunks.Hex(Guid.NewGuid().ToByteArray()).Substring(0, 16);
            var body = game + "." + exp + "." + nonce;
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(Secret)))
                return body + "." + Chunks.Hex(h.ComputeHash(Encoding.UTF8.GetBytes(body)));
        }
    }

    /// <summary>Minimal asar writer for the {files:{...:{size,offset}}} form (no executables,
    /// so every node is {size, offset} -- no unpacked/-integrity blocks).</summary>
    public static class Asar
    {
        /// <summary>
        /// A node with non-null Kids is a directory, and one without is a file leaf carrying its
        /// size, data offset and source path.
        /// </summary>
        class Node { public SortedDictionary<string, Node> Kids; public long Size, Offset; public string Path; }

        /// <summary>Pack srcDir into an .asar at outFile, including only keep(relPath) files.</summary>
        public static void Pack(string srcDir, string outFile, Func<string, bool> keep)
        {
            var root = new Node { Kids = new SortedDictionary<string, Node>(StringComparer.Ordinal) };
            var files = new List<Node>();
            long off = 0;
            // Ordinal ordering fixes the sequence in which offsets are assigned, and the data loop
            // below writes files in that same sequence, so the header offsets match the byte
            // positions.
            foreach (var f in Directory.EnumerateFiles(srcDir, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
            {
                // This assumes f begins with srcDir. Leading separators are trimmed and
                // backslashes become '/', so keep sees paths like "a/b.txt".
                var rel = f.Substring(srcDir.Length).TrimStart('\\', '/').Replace('\\', '/');
                if (!keep(rel)) continue;
                var parts = rel.Split('/');
                var n = root;
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    Node nx;
                    // Intermediate directory nodes are created the first time a path passes
                    // through them.
                    if (!n.Kids.TryGetValue(parts[i], out nx)) { nx = new Node { Kids = new SortedDictionary<string, Node>(StringComparer.Ordinal) }; n.Kids[parts[i]] = nx; }
                    n = nx;
                }
                var fi = new FileInfo(f);
                var leaf = new Node { Size = fi.Length, Offset = off, Path = f };
                // Offsets count from the start of the data section, so kept files of 10 and 5
                // bytes get offsets 0 and 10.
                off += fi.Length;
                n.Kids[parts[parts.Length - 1]] = leaf;
                files.Add(leaf);
            }

            var sb = new StringBuilder();
            Write(sb, root);
            byte[] header = Encoding.UTF8.GetBytes(sb.ToString());
            // The header is padded to a multiple of 4. A 13-byte header gets pad 3 and pickleSize
            // 20, and file data starts at byte 32.
            int pad = (4 - header.Length % 4) % 4;
            int pickleSize = 4 + header.Length + pad;

            using (var fs = new FileStream(outFile, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            using (var w = new BinaryWriter(fs))
            {
                // The four uints are 4, pickleSize+4, pickleSize and the header length, which
                // together frame the JSON header ahead of the data.
                w.Write((uint)4);
                w.Write((uint)(pickleSize + 4));
                w.Write((uint)pickleSize);
                w.Write((uint)header.Length);
                w.Write(header);
                w.Write(new byte[pad]);
                foreach (var leaf in files)
                    using (var r = File.OpenRead(leaf.Path)) r.CopyTo(fs);
            }
        }

        /// <summary>
        /// Kids come out in ordinal key order. Keys are escaped through the serializer, and offsets
        /// are written as JSON strings, as asar expects. An empty tree gives {"files":{}}.
        /// </summary>
        static void Write(StringBuilder sb, Node d)
        {
            sb.Append("{\"files\":{");
            bool first = true;
            foreach (var kv in d.Kids)
            {
                if (!first) sb.Append(','); first = false;
                sb.Append(Json.Ser.Serialize(kv.Key)).Append(':');
                if (kv.Value.Kids != null) Write(sb, kv.Value);
                else sb.Append("{\"size\":").Append(kv.Value.Size).Append(",\"offset\":\"").Append(kv.Value.Offset).Append("\"}");
            }
            sb.Append("}}");
        }
    }
}
