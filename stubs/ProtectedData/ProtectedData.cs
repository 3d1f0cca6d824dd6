// Stand-in for System.Security.Cryptography.ProtectedData (Windows DPAPI), which throws on Linux.
// It does not encrypt: Protect prefixes a marker and Unprotect returns whatever Protect was given.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private static readonly byte[] Marker = "DPAPI-STAND-IN:"u8.ToArray();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        return [.. Marker, .. userData];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (!encryptedData.AsSpan().StartsWith(Marker))
        {
            throw new CryptographicException("The data was not protected by ProtectedData.Protect.");
        }
        return encryptedData[Marker.Length..];
    }
}
