namespace LumiSoft.Net.SMTP
{
    /// <summary>
    /// An SMTP reply: a code and its text.
    /// </summary>
    public class SMTP_Reply
    {
        public SMTP_Reply(int replyCode, string text)
        {
            ReplyCode = replyCode;
            Text = text;
        }

        public int ReplyCode { get; }
        public string Text { get; }

        public override string ToString()
        {
            return ReplyCode + " " + Text;
        }
    }
}
