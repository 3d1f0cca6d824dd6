namespace EllaNo.Core.Shared;

public class MailServerSettings
{
    public string? IpAddress { get; set; }
    public int Pop3Port { get; set; }
    public int SmtpPort { get; set; }
    public MailServerSecurityMode Pop3SmtpSecurityMode { get; set; }
    public MailServerSecurityMode SmtpSecurityMode { get; set; }
    public string? CertificatePath { get; set; }
    public string? CertificatePassword { get; set; }

    public MailServerSettings(string? ipAddress, int pop3Port, int smtpPort, MailServerSecurityMode pop3SmtpSecurityMode, MailServerSecurityMode smtpSecurityMode, string? certificatePath, string? certificatePassword)
    {
        IpAddress = ipAddress;
        Pop3Port = pop3Port;
        SmtpPort = smtpPort;
        Pop3SmtpSecurityMode = pop3SmtpSecurityMode;
        SmtpSecurityMode = smtpSecurityMode;
        CertificatePath = certificatePath;
        CertificatePassword = certificatePassword;
    }
}
