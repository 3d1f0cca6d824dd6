namespace EllaNo.Core.Enums;

public enum LogAppArea
{
    Other,
    Auth,
    MailConfig,
    MailServer,
    PrinterComm,
    BackendComm,
    Users,
    Testing,
    EOSvcWorker,
    Persistence,
    Client,
    VIEW_MODEL,
}
