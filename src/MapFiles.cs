using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;

namespace VelreTix
{
    static class MapFiles
    {
        // Unpacks a level's zip into root/<hash>, replacing an older copy.
        internal static void Install(string root, string hash, byte[] zip)
        {
            var folder = Path.Combine(root, hash);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            using (var archive = new ZipArchive(new MemoryStream(zip))) archive.ExtractToDirectory(folder);
        }

        // SHA-1 over the files' bytes in ordinal order of their names, as 40 lowercase hex digits.
        internal static string ComputeHash(string folder)
        {
            using (var sha = SHA1.Create())
            {
                foreach (var file in Directory.GetFiles(folder).OrderBy(Path.GetFileName, StringComparer.Ordinal))
                {
                    var bytes = File.ReadAllBytes(file);
                    sha.TransformBlock(bytes, 0, bytes.Length, null, 0);
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return string.Concat(sha.Hash.Select(b => b.ToString("x2")));
            }
        }
    }
}
