using System.Security.Cryptography;
using System.Text;

namespace EllaNo.Core
{
    /// <summary>
    /// Protects the certificate password that the GUI hands to the service, which decodes it before it opens the .pfx.
    /// Machine scope, since the GUI and the service run as different users. Null stays null.
    /// </summary>
    public static class X509CertificateProtector
    {
        public static string? EncodeString(string? plainText)
        {
            if (plainText == null)
            {
                return null;
            }
            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), null, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(protectedBytes);
        }

        public static string? DecodeString(string? encodedText)
        {
            if (encodedText == null)
            {
                return null;
            }
            byte[] plainBytes = ProtectedData.Unprotect(Convert.FromBase64String(encodedText), null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(plainBytes);
        }
    }
}
