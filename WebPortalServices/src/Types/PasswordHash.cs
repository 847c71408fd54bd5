using System;
using System.Security.Cryptography;

namespace WebPortal.Types
{
    public static class PasswordHash
    {
        const int Iterations = 100000;

        /// <summary>
        /// Salted PBKDF2 (SHA-256) hash of the password, as "iterations.salt.hash" in base64.
        /// </summary>
        public static string HashPassword(string password_)
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            var hash = Rfc2898DeriveBytes.Pbkdf2(password_, salt, Iterations, HashAlgorithmName.SHA256, 32);
            return Iterations + "." + Convert.ToBase64String(salt) + "." + Convert.ToBase64String(hash);
        }
    }
}
