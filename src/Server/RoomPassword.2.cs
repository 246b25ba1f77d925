using System;
using System.Security.Cryptography;
using System.Text;

namespace NoQuarter.Server
{
    // A room password as the room holds it: never the text itself. Only a salted
    // hash survives past the request that set it.
    public sealed class RoomPassword
    {
        private const int SaltBytes = 16;
        private const int HashBytes = 32;
        /// <summary>
        /// PBKDF2 rounds for each derivation; changing this or the salt or hash sizes makes every
        /// stored hash stop matching.
        /// </summary>
        private const int Iterations = 2000;

        private readonly byte[] salt;
        private readonly byte[] hash;

        private RoomPassword(byte[] salt, byte[] hash) { this.salt = salt; this.hash = hash; }

        // Null for an empty password: empty means unlocked, not something to hash.
        public static RoomPassword From(string password)
        {
            if (string.IsNullOrEmpty(password)) return null;
            var salt = new byte[SaltBytes];
            // A fresh random salt for each password, so the same text hashes differently in
            // different rooms.
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            return new RoomPassword(salt, Derive(password, salt));
        }

        public bool Matches(string password)
        {
            // A null guess is hashed as empty; since an empty password never gets a RoomPassword,
            // it cannot match.
            var other = Derive(password ?? "", salt);
            int diff = 0;
            // Both arrays are HashBytes long because both come from Derive.
            for (int i = 0; i < hash.Length; i++) diff |= hash[i] ^ other[i];
            return diff == 0;                        // no early exit on the first differing byte
        }

        private static byte[] Derive(string password, byte[] salt)
        {
            using (var derive = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256))
                return derive.GetBytes(HashBytes);
        }
    }

    // Cryptographically strong integers: process-wide through the static members, or from a
    // source of one's own through an instance.
    public sealed class SecureRandom : IDisposable
    {
        private readonly RandomNumberGenerator own = RandomNumberGenerator.Create();

        // Any uint, every value equally likely.
        public uint NextUInt()
        {
            var bytes = new byte[4];
            own.GetBytes(bytes);
            return BitConverter.ToUInt32(bytes, 0);
        }

        // Any uint but zero: a zero draw is drawn again.
        public uint NextNonZeroUInt()
        {
            uint value;
            do value = NextUInt(); while (value == 0);
            return value;
        }

        public void Dispose() => own.Dispose();

        // The process-wide source, drawn under a lock so concurrent callers
        // cannot interleave a draw.
        private static readonly RandomNumberGenerator Source = RandomNumberGenerator.Create();

        // A non-negative int.
        public static int NextInt()
        {
            var bytes = new byte[4];
            lock (Source) Source.GetBytes(bytes);
            // Masking the sign bit keeps the result in 0..int.MaxValue, with every value equally
            // likely.
            return BitConverter.ToInt32(bytes, 0) & int.MaxValue;  // never negative
        }
    }
}
