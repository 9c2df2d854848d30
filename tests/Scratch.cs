using System;
using System.IO;

namespace DorleLia.Tests
{
    // Fresh folders for a test's files, under the temporary folder.
    static class Scratch
    {
        public static string Dir(string name)
        {
            string d = Path.Combine(Path.GetTempPath(), "dorlelia-tests", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }
    }
}
