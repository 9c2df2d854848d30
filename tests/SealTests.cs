/*
 * Checks that Chunks.Open, given the key and the Sha id of the first n bytes, returns exactly the
 * bytes Chunks.Seal was given, and throws on a flipped byte, another key, another id or a
 * too-short chunk.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace DorleLia.Tests
{
    public class SealTests
    {
        static byte[] Key()
        {
            // A fresh random key per call, so the second Key() in the failure test differs from
            // the sealing key.
            var k = new byte[32];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(k);
            return k;
        }

        [Fact]
        public void SealThenOpenGivesTheBytesBack()
        {
            var plain = Enumerable.Range(0, 100000).Select(i => (byte)(i * 7 % 251)).ToArray();
            var key = Key();
            // Only the first n bytes count, as the installer and the site pass a part-filled buffer.
            var chunk = Chunks.Seal(plain, 90000, key);
            string id = Chunks.Sha(plain, 90000);
            Assert.Equal(plain.Take(90000), Chunks.Open(chunk, key, id));
        }

        [Fact]
        public void ChangedByteWrongKeyOrWrongIdFails()
        {
            var plain = new byte[5000];
            new Random(1).NextBytes(plain);
            var key = Key();
            var chunk = Chunks.Seal(plain, plain.Length, key);
            string id = Chunks.Sha(plain, plain.Length);

            var changed = (byte[])chunk.Clone();
            changed[changed.Length / 2] ^= 1;
            Assert.ThrowsAny<Exception>(() => Chunks.Open(changed, key, id));
            Assert.ThrowsAny<Exception>(() => Chunks.Open(chunk, Key(), id));
            // Sixty-four zeros is an id that doesn't match the plaintext's Sha, and this case must
            // throw InvalidDataException itself, not just any exception.
            Assert.Throws<InvalidDataException>(() => Chunks.Open(chunk, key, new string('0', 64)));
            Assert.Throws<InvalidDataException>(() => Chunks.Open(new byte[20], key, id));
        }
    }
}
