using System.Security;
using EllaNo.Core;

namespace ExchangeOnlineConnectorUtility.Tests;

/// <summary>
/// The PIN check the mail servers run at login against the stored hash.
/// </summary>
public class PinHashTests
{
    private static SecureString Secure(string text)
    {
        var secure = new SecureString();
        foreach (char c in text)
        {
            secure.AppendChar(c);
        }
        return secure;
    }

    [Fact]
    public void VerifySHA256_accepts_the_hashed_PIN_and_refuses_another()
    {
        string stored = PasswordPBKDF2Hasher.HashSHA256("K7Q2M9X4B1Z8C3V6");

        Assert.True(PasswordPBKDF2Hasher.VerifySHA256(Secure("K7Q2M9X4B1Z8C3V6"), stored));
        Assert.True(PasswordPBKDF2Hasher.VerifySHA256(Secure("K7Q2M9X4B1Z8C3V6"), stored.ToLowerInvariant()));
        Assert.False(PasswordPBKDF2Hasher.VerifySHA256(Secure("K7Q2M9X4B1Z8C3V7"), stored));
    }

    [Fact]
    public void HashSecureStringWithSHA256_matches_the_plain_hash()
    {
        string stored = PasswordPBKDF2Hasher.HashSecureStringWithSHA256(Secure("1234"));

        Assert.Equal(PasswordPBKDF2Hasher.HashSHA256("1234"), stored);
        Assert.True(PasswordPBKDF2Hasher.VerifySHA256(Secure("1234"), stored));
        Assert.Throws<ArgumentException>(() => PasswordPBKDF2Hasher.HashSecureStringWithSHA256(Secure("")));
    }
}
