namespace EllaNo.Core.Shared;

public class DataGetMailServerSettings
{
    public bool DataExists { get; set; }
    public MailServerSettings? ServerSettings { get; set; }

    public DataGetMailServerSettings(bool dataExists, MailServerSettings? serverSettings)
    {
        DataExists = dataExists;
        ServerSettings = serverSettings;
    }
}
