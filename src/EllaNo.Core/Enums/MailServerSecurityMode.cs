namespace EllaNo.Core.Enums;

/// <summary>
/// Cast to LumiSoft's SslMode, so the numbers line up with it.
/// </summary>
public enum MailServerSecurityMode
{
    None = 0,
    SSLonConnect = 1,
    STARTTLS = 2,
}
