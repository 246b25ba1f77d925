using System.Security.Cryptography;

namespace NoQuarter.Server
{
    /// <summary>What is kept of a room's password: a salt and a derivation of it, never the password itself. The salt gives two rooms with the same password different sums, so equal ones say nothing about the password itself.</summary>
    public sealed class RoomPassword
    {
        private const int SaltBytes = 16;
        private const int HashBytes = 32;

        /// <summary>A stretch applied once: the cost of guessing one has to fall on whoever is guessing.</summary>
        private const int Iterations = 2000;

        private readonly byte[] salt;
        private readonly byte[] hash;

        private RoomPassword(byte[] salt, byte[] hash)
        {
            this.salt = salt;
            this.hash = hash;
        }

        /// <summary>Null where there is no password at all, which is nearly every room.</summary>
        public static RoomPassword From(string password)
        {
            // Null and empty both mean no password, so an empty password is never stored.
            if (string.IsNullOrEmpty(password)) return null;
            byte[] salt = new byte[SaltBytes];
            // A fresh salt is drawn for every password.
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(salt);
            return new RoomPassword(salt, Derive(password, salt));
        }

        public bool Matches(string password)
        {
            byte[] given = Derive(password ?? "", salt);
            int difference = 0;
            // Every byte is compared with no early exit, so the time taken does not depend on
            // where the first difference is.
            for (int i = 0; i < hash.Length; i++) difference |= hash[i] ^ given[i];
            return difference == 0;
        }

        private static byte[] Derive(string password, byte[] salt)
        {
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256)) return derive.GetBytes(HashBytes);
        }
    }
}
