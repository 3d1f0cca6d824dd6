namespace EllaNo.Core.Interfaces;

public interface IMailServerManager
{
    void Configure(string ipAddress, int popPort, int smtpPort, MailServerSecurityMode popMode, MailServerSecurityMode smtpMode, string? certificatePath = null, string? certificatePassword = null);
    ServerResult StartServer();
    bool StopServer();
    bool IsRunning();
}
