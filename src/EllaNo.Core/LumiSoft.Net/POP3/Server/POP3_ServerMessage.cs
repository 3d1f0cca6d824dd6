namespace LumiSoft.Net.POP3.Server
{
    /// <summary>
    /// A message of the mailbox a POP3 session serves.
    /// </summary>
    public class POP3_ServerMessage
    {
        public POP3_ServerMessage(string uid, long size)
        {
            UID = uid;
            Size = size;
        }

        public string UID { get; }
        public long Size { get; }
        public bool IsMarkedForDeletion { get; internal set; }
    }
}
