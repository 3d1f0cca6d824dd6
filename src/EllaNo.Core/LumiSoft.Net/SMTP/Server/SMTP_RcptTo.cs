namespace LumiSoft.Net.SMTP.Server
{
    /// <summary>
    /// A recipient given with RCPT TO.
    /// </summary>
    public class SMTP_RcptTo
    {
        public SMTP_RcptTo(string mailbox)
        {
            Mailbox = mailbox;
        }

        public string Mailbox { get; }
    }
}
