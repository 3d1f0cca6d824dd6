namespace EllaNo.Core.Enums;

public enum ServerResult
{
    Success,
    NotConfigured,
    WrongAddress,
    POP3PortInUse,
    SMTPPortInUse,
    TLSCertificate,
    OtherError,
}
