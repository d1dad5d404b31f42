using System.Security.Cryptography;

namespace Lordalin.Models
{
    /// <summary>
    /// PBKDF2-SHA256 password hashing parameters.
    /// </summary>
    internal static class PasswordHasher
    {
        /// <summary>PBKDF2 iteration count.</summary>
        internal const int Iterations = 600_000;

        /// <summary>Hash output length in bytes; salt length in bytes.</summary>
        internal const int HashBytes = 32;
        /// <summary>
        /// A 16-byte salt gives 128 bits of per-password randomness; stored hashes depend on these
        /// values, so changing them breaks verification of existing hashes.
        /// </summary>
        internal const int SaltBytes = 16;
        internal static readonly HashAlgorithmName Algo = HashAlgorithmName.SHA256;
    }
}
