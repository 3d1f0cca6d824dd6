using EllaNo.Core.Enums;

namespace SolveLor.Entities.Models;

/// <summary>
/// The mail server settings, stored in the LiteDB collection "Server".
/// </summary>
public class Server : BaseEntity
{
    public string? HostName { get; set; }
    public string? IPV4Address { get; set; }
    public int? PopPortNumber { get; set; }
    public int? SmtpPortNumber { get; set; }
    public MailServerSecurityMode POP_SSL_TLS { get; set; }
    public MailServerSecurityMode SMTP_SSL_TLS { get; set; }
    public string? CertificatePath { get; set; }
    public string? CertificatePassword { get; set; }
}
