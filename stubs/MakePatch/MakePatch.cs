// Stand-in for the tool that builds the patch file, so the patcher can be tried without the game.
// It compares two files and writes the patch in the layout that Patcher reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

public static class MakePatch
{
    // Usage: MakePatch ORIGINAL TRANSLATED PATCH
    public static void Main(string[] args)
    {
        byte[] a = File.ReadAllBytes(args[0]), b = File.ReadAllBytes(args[1]);
        // Runs where b differs from a, then whatever b holds past a's end.
        var runs = new List<long[]>();
        int min = Math.Min(a.Length, b.Length);
        for (int i = 0; i < min; i++) {
            if (a[i] == b[i]) continue;
            int j = i;
            while (j < min && a[j] != b[j]) j++;
            runs.Add(new long[] { i, j - i });
            i = j;
        }
        if (b.Length > a.Length) runs.Add(new long[] { a.Length, b.Length - a.Length });

        using (var md5 = MD5.Create())
        using (var bw = new BinaryWriter(File.Create(args[2]))) {
            bw.Write("TCHAR1".ToCharArray());
            bw.Write(new byte[2]);
            bw.Write(md5.ComputeHash(a));
            bw.Write(md5.ComputeHash(b));
            bw.Write((long)a.Length);
            bw.Write(runs.Count);
            foreach (var r in runs) {
                // A zlib header, then raw deflate, since the patcher skips 2 bytes and inflates.
                var ms = new MemoryStream();
                ms.WriteByte(0x78); ms.WriteByte(0x9C);
                using (var ds = new DeflateStream(ms, CompressionMode.Compress, true))
                    ds.Write(b, (int)r[0], (int)r[1]);
                bw.Write(r[0]);
                bw.Write((int)r[1]);
                bw.Write((int)ms.Length);
                bw.Write(ms.ToArray());
            }
        }
    }
}
