// Crypto: random tokens, SHA-256 fingerprints and constant-time comparison.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Alfa
{
    /// <summary>
    /// RandomHex reads from one shared generator under a lock, Sha256Hex hashes a fresh SHA-256
    /// each call, and FixedEquals checks every position up to the longer length.
    /// </summary>
    public static class Crypto
    {
        /// <summary>
        /// Shared by every caller; the lock in RandomHex makes sure only one thread uses it at a
        /// time.
        /// </summary>
        static readonly RandomNumberGenerator _rng = RandomNumberGenerator.Create();

        /// <summary>
        /// Lowercase, two characters per byte, so 16 bytes become 32 characters.
        /// </summary>
        static string Hex(byte[] b) { var sb = new StringBuilder(b.Length * 2); foreach (var x in b) sb.Append(x.ToString("x2")); return sb.ToString(); }

        public static string RandomHex(int bytes)
        {
            var b = new byte[bytes];
            lock (_rng) _rng.GetBytes(b);
            return Hex(b);
        }

        public static string Sha256Hex(byte[] data)
        {
            // A null input is hashed as an empty array rather than throwing.
            using (var h = SHA256.Create()) return Hex(h.ComputeHash(data ?? new byte[0]));
        }

        public static bool FixedEquals(string a, string b)
        {
            if (a == null || b == null) return false;
            // The length difference is folded into diff, and shorter strings are padded with 0. So
            // "ab" against "abc" is still compared to the end and yields false.
            int diff = a.Length ^ b.Length;
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
                diff |= (i < a.Length ? a[i] : 0) ^ (i < b.Length ? b[i] : 0);
            return diff == 0;
        }
    }
}
