namespace EllaNo.Core
{
    /// <summary>
    /// Where the POP3 and SMTP proxies reach Microsoft. Unset values leave the proxies' own Microsoft hosts and ports.
    /// </summary>
    public static class MicrosoftMailServers
    {
        public static string? Pop3Host { get; private set; }
        public static int? Pop3Port { get; private set; }
        public static string? SmtpHost { get; private set; }
        public static int? SmtpPort { get; private set; }

        public static void Configure(string? pop3Host, int? pop3Port, string? smtpHost, int? smtpPort)
        {
            Pop3Host = pop3Host;
            Pop3Port = pop3Port;
            SmtpHost = smtpHost;
            SmtpPort = smtpPort;
        }
    }
}
