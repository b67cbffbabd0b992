/*
 * Produces lowercase hex SHA-256 digests of byte arrays and of files. The file variant refuses a
 * file whose size differs from an expected value or that changes during hashing.
 */
using System.IO;
using System.Security.Cryptography;

namespace StrongholdEuropeDE.Runtime
{
    internal static class Hashing
    {
        internal static string Sha256(byte[] value)
        {
            using (SHA256 sha = SHA256.Create())
                return Hex(sha.ComputeHash(value));
        }

        internal static string Sha256FileStable(string path, long expectedSize)
        {
            FileInfo before = new FileInfo(path);
            if (!before.Exists || before.Length != expectedSize)
                throw new InvalidDataException("Unexpected file size for " + path +
                    ": expected=" + expectedSize + " actual=" + (before.Exists ? before.Length.ToString() : "missing"));

            string hash;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create())
                hash = Hex(sha.ComputeHash(stream));

            // Size and last-write time are read again after hashing, and any difference throws
            // IOException, so a hash is returned only when the file looked unchanged across the
            // read.
            FileInfo after = new FileInfo(path);
            if (!after.Exists || before.Length != after.Length || before.LastWriteTimeUtc != after.LastWriteTimeUtc)
                throw new IOException("File changed while hashing: " + path);
            return hash;
        }

        private static string Hex(byte[] value)
        {
            char[] hex = new char[value.Length * 2];
            for (int i = 0; i < value.Length; i++)
            {
                // The high four bits give the first digit and the low four bits the second, so
                // byte 0xA7 becomes a7.
                hex[i * 2] = "0123456789abcdef"[value[i] >> 4];
                hex[i * 2 + 1] = "0123456789abcdef"[value[i] & 0x0f];
            }
            return new string(hex);
        }
    }
}
