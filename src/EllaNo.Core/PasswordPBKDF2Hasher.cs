using System;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;

namespace EllaNo.Core
{
    public static class PasswordPBKDF2Hasher
    {
        private const int SaltSize = 16; // bytes
        private const int KeySize = 32;  // bytes
        private const int Iterations = 100_000;

        public static string HashSHA256(string pass)
        {
            using var sha256 = SHA256.Create();
            var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(pass));
            return Convert.ToHexString(hashBytes);
        }
        public static string HashSecureStringWithSHA256(System.Security.SecureString securePassword)
        {
            if (securePassword == null || securePassword.Length == 0)
                throw new ArgumentException("Password is null or empty.");

            IntPtr unmanagedString = IntPtr.Zero;
            byte[] pwBytes = null;
            try
            {
                // Convert SecureString to byte[] (in memory, not managed string)
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
                string managed = Marshal.PtrToStringUni(unmanagedString);
                pwBytes = Encoding.UTF8.GetBytes(managed);

                using var sha256 = SHA256.Create();
                var hashBytes = sha256.ComputeHash(pwBytes);
                return Convert.ToHexString(hashBytes);
            }
            finally
            {
                if (pwBytes != null) Array.Clear(pwBytes, 0, pwBytes.Length);
                if (unmanagedString != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }
        public static bool VerifySHA256(System.Security.SecureString securePassword, string storedHash)
        {
            IntPtr unmanagedString = IntPtr.Zero;
            byte[] pwBytes = null;
            try
            {
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
                string managed = Marshal.PtrToStringUni(unmanagedString);
                pwBytes = Encoding.UTF8.GetBytes(managed);

                using var sha256 = SHA256.Create();
                var computedHashBytes = sha256.ComputeHash(pwBytes);
                var computedHashHex = Convert.ToHexString(computedHashBytes);

                return StringComparer.OrdinalIgnoreCase.Equals(computedHashHex, storedHash);
            }
            finally
            {
                if (pwBytes != null) Array.Clear(pwBytes, 0, pwBytes.Length);
                if (unmanagedString != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }
        public static string Hash(string password)
        {
            if (string.IsNullOrEmpty(password))
                throw new ArgumentException("Password is null or empty.");

            var pwBytes = Encoding.UTF8.GetBytes(password);
            var salt = new byte[SaltSize];
            byte[] hash = null;
            try
            {
                using (var rng = RandomNumberGenerator.Create())
                    rng.GetBytes(salt);

                hash = Rfc2898DeriveBytes.Pbkdf2(
                    pwBytes, salt, Iterations, HashAlgorithmName.SHA256, KeySize);

                var outputBytes = new byte[SaltSize + KeySize];
                Buffer.BlockCopy(salt, 0, outputBytes, 0, SaltSize);
                Buffer.BlockCopy(hash, 0, outputBytes, SaltSize, KeySize);

                return Convert.ToBase64String(outputBytes);
            }
            finally
            {
                Array.Clear(pwBytes, 0, pwBytes.Length);
                if (hash != null) Array.Clear(hash, 0, hash.Length);
            }
        }

        // Hash with SecureString: secure conversion (minimizes managed string exposure)
        public static string Hash(System.Security.SecureString securePassword)
        {
            if (securePassword == null || securePassword.Length == 0)
                throw new ArgumentException("Password is null or empty.");

            IntPtr unmanagedString = IntPtr.Zero;
            byte[] pwBytes = null;

            var salt = new byte[SaltSize];
            byte[] hash = null;

            try
            {
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
                string managed = Marshal.PtrToStringUni(unmanagedString);

                pwBytes = Encoding.UTF8.GetBytes(managed);

                using (var rng = RandomNumberGenerator.Create())
                    rng.GetBytes(salt);

                hash = Rfc2898DeriveBytes.Pbkdf2(
                    pwBytes, salt, Iterations, HashAlgorithmName.SHA256, KeySize);

                var outputBytes = new byte[SaltSize + KeySize];
                Buffer.BlockCopy(salt, 0, outputBytes, 0, SaltSize);
                Buffer.BlockCopy(hash, 0, outputBytes, SaltSize, KeySize);

                return Convert.ToBase64String(outputBytes);
            }
            finally
            {
                if (pwBytes != null) Array.Clear(pwBytes, 0, pwBytes.Length);
                if (hash != null) Array.Clear(hash, 0, hash.Length);
                if (unmanagedString != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }

        // Verify SecureString password against hash
        public static bool Verify(System.Security.SecureString securePassword, string storedHash)
        {
            var data = Convert.FromBase64String(storedHash);
            var salt = new byte[SaltSize];
            var hash = new byte[KeySize];
            byte[] pwBytes = null;
            IntPtr unmanagedString = IntPtr.Zero;

            try
            {
                Buffer.BlockCopy(data, 0, salt, 0, SaltSize);
                Buffer.BlockCopy(data, SaltSize, hash, 0, KeySize);

                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
                string managed = Marshal.PtrToStringUni(unmanagedString);

                pwBytes = Encoding.UTF8.GetBytes(managed);

                var computedHash = Rfc2898DeriveBytes.Pbkdf2(
                    pwBytes, salt, Iterations, HashAlgorithmName.SHA256, KeySize);

                return CryptographicOperations.FixedTimeEquals(computedHash, hash);
            }
            finally
            {
                if (pwBytes != null) Array.Clear(pwBytes, 0, pwBytes.Length);
                if (unmanagedString != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }
        public static string ReturnHash(System.Security.SecureString securePassword, string storedHash)
        {
            var data = Convert.FromBase64String(storedHash);
            var salt = new byte[SaltSize];
            var hash = new byte[KeySize];
            byte[] pwBytes = null;
            IntPtr unmanagedString = IntPtr.Zero;

            try
            {
                Buffer.BlockCopy(data, 0, salt, 0, SaltSize);
                Buffer.BlockCopy(data, SaltSize, hash, 0, KeySize);

                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
                string managed = Marshal.PtrToStringUni(unmanagedString);

                pwBytes = Encoding.UTF8.GetBytes(managed);

                var computedHash = Rfc2898DeriveBytes.Pbkdf2(
                    pwBytes, salt, Iterations, HashAlgorithmName.SHA256, KeySize);

                return Convert.ToBase64String(computedHash);
            }
            finally
            {
                if (pwBytes != null) Array.Clear(pwBytes, 0, pwBytes.Length);
                if (unmanagedString != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }
    }
}
