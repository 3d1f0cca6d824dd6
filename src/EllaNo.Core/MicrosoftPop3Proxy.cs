/*
 * Runs POP3 commands (STAT, LIST, UIDL, RETR, DELE, TOP, QUIT) against Microsoft's mail server for
 * a named user through one MailKit Pop3Client held by the instance. Each command method first
 * awaits ConnectExchange, which connects and then authenticates with an OAuth2 access token, but
 * skips either step when the shared client is already connected or authenticated. The first
 * command therefore opens the session and later commands reuse it until QUIT closes it, after
 * which the next command reconnects. Exceptions from the client calls are caught and logged, and
 * the result is reported through a leading bool. Message ids are passed unchanged to MailKit,
 * which numbers messages from zero.
 */
using MailKit.Net.Pop3;
using System.Text;
using MailKit.Security;
using MimeKit;

namespace EllaNo.Core
{
    internal class MicrosoftPop3Proxy
    {
        // connection
        const int DEFAULT_POP3_CONNECTION_TIMEOUT = 5 * 60 * 1000; // Connection timeout in milliseconds. (5 minutes)
        /// <summary>
        /// Standard POP3-over-TLS port, used only when MicrosoftMailServers.Pop3Port is null.
        /// </summary>
        const int DEFAULT_POP3_PORT = 995;
        /// <summary>
        /// Holds the token from the most recent GetToken or RefreshToken call and is overwritten on
        /// every authentication attempt.
        /// </summary>
        private string _accessToken;

        // Microsoft Pop3 Client
        private Pop3Client _pop3Client;
        // Logger
        private Logger logger = new(LogAppComponent.Service, LogAppArea.BackendComm);

        /// <summary>
        /// The client is created once and kept for the life of the proxy, so connection and
        /// authentication state carry over between command calls.
        /// </summary>
        public MicrosoftPop3Proxy()
        {
            _pop3Client = new Pop3Client();
            // MailKit reads Timeout in milliseconds and applies it to each network operation, here
            // 300000 ms.
            _pop3Client.Timeout = DEFAULT_POP3_CONNECTION_TIMEOUT; 
        }

        /// <summary>
        /// Issues the Stat command to the backend POP3 server.
        /// </summary>
        /// <returns>
        /// Item1: bool value indicating if backend call was successful
        /// Item2: int value indicating the number of messages in the user's mailbox
        /// Item3: long value indicating the total amount of bytes for all messages in the user's mailbox.
        /// </returns>
        public async Task<(bool, int, long)> STAT(string username)
        {
            // Defaults are returned unchanged when connecting or a client call fails, so callers
            // must check the bool before using count or size.
            bool success = false;
            int count = 0;
            long totalSize = 0;

            // Connect and authenticate to M$ E5
            success = await ConnectExchange(username);
            if (success)
            {
                try
                {
                    count = _pop3Client.GetMessageCount();
                    // Sums the per-message sizes into a long, seeded with 0L so large mailboxes do
                    // not overflow an int; sizes 1000 and 2500 give 3500.
                    totalSize = _pop3Client.GetMessageSizes().Aggregate(0L, (sum, value) => sum += value);
                } 
                catch (Exception e)
                {
                    logger.LogException(e);
                    success = false;
                }
            }
            else
            {
                logger.LogError("Failed to connect to Microsoft's mail server for STAT command. (user: " + username + ")");
                // success is already false
            }

            // Logged on both success and failure, with the bool shown in brackets.
            logger.LogInformation($"[{success}] Retrieved {count} messages. Total {totalSize} bytes. (user: {username})");
            return (success, count, totalSize);
        }

        /// <summary>
        /// The LIST command lists the number and size of all messages.
        /// </summary>
        /// <returns></returns>
        public async Task<(bool, int, long, Dictionary<int, long>)> LIST(string username)
        {
            bool success = false;
            int count = 0;
            long totalSize = 0;
            // Keys are MailKit's zero-based message indexes and values are byte sizes.
            Dictionary<int, long> messages = new Dictionary<int, long>();
            success = await ConnectExchange(username);
            if (success)
            {
                try
                {
                    count = _pop3Client.GetMessageCount();
                    // Count reflects the message count the client learned from the server, so the
                    // loop covers indexes 0 to Count - 1.
                    for (int i = 0; i < _pop3Client.Count; i++)
                    {
                        // GetStream retrieves the whole message, and its Length is used as the
                        // size, so LIST downloads every message in the mailbox.
                        var size = _pop3Client.GetStream(i).Length;
                        totalSize += size;
                        messages.Add(i, size);
                    }
                }
                catch (Exception e)
                {
                    logger.LogException(e);
                    success = false;
                }
            }
            else
            {
                logger.LogError("Failed to connect to Microsoft's mail server for LIST command. (user: " + username + ")");
                // success is already false
            }

            // On failure the dictionary may hold entries for the messages measured before the
            // exception.
            return (success, count, totalSize, messages);
        }

        public async Task<(bool, long)> LISTSingleMail(int messageId, string username)
        {
            bool success = false;
            long size = 0;
            success = await ConnectExchange(username);
            if (success)
            {
                try
                {
                    // Measures one message by retrieving it in full and taking the stream length.
                    size = _pop3Client.GetStream(messageId).Length;
                }
                catch (Exception e)
                {
                    logger.LogError($"Failed to get LIST data for message {messageId}. (user: {username})");
                    logger.LogException(e);
                    success = false;
                }
            }
            else
            {
                logger.LogError($"Failed to connect to Microsoft's mail server for LIST command for message {messageId}. (user: {username})");
                // success is already false
            }

            logger.LogInformation($"[{success}] Retrieved {size} bytes for message {messageId}. (user: {username})");
            return (success, size);
        }

        /// <summary>
        /// Returns the message count, the summed sizes and a map from zero-based index to the
        /// server's unique id.
        /// </summary>
        public async Task<(bool, int, int, Dictionary<int, string>)> UIDL(string username)
        {
            bool success = false;
            int count = 0;
            int totalSize = 0;
            Dictionary<int, string> uids = new Dictionary<int, string>();

            success = await ConnectExchange(username);
            if (success)
            {
                try
                {
                    // MailKit throws if the server does not support UIDL; the catch below turns
                    // that into a false result.
                    var messageUids = _pop3Client.GetMessageUids();
                    count = _pop3Client.GetMessageCount();
                    // Sum over the list of int sizes returns an int, unlike STAT's long total.
                    totalSize = _pop3Client.GetMessageSizes().Sum();
                    for (int i = 0; i < messageUids.Count; i++)
                    {
                        string uid = messageUids[i];
                        // The index i matches MailKit's zero-based numbering, so keys line up with
                        // the ids the other commands accept.
                        uids.Add(i, uid);
                    }
                }
                catch (Exception e)
                {
                    logger.LogError("Failed to get UIDL data. (user: " + username + ")");
                    logger.LogException(e);
                    success = false;
                }
            }
            else
            {
                logger.LogError("Failed to connect to Microsoft's mail server for UIDL. (user: " + username + ")");
                // success is already false
            }

            logger.LogInformation($"[{success}] Retrieved UIDLs for {count} messages. (user: {username})");
            return (success, count, totalSize, uids);
        }

        public async Task<(bool, string)> UIDLSingleMail(int messageId, string username)
        {
            bool success = false;
            // Stays null when connecting or the lookup fails.
            string uid = null;
            success = await ConnectExchange(username);
            if (success)
            {
                try
                {
                    // MailKit throws for an index outside 0 to Count - 1, which is reported as
                    // failure.
                    uid = _pop3Client.GetMessageUid(messageId);
                }
                catch (Exception e)
                {
                    logger.LogError($"Failed to get UIDL for mesage {messageId}. (user: {username})");
                    logger.LogException(e);
                    success = false;
                }
            }
            else
            {
                logger.LogError($"Failed to connect to Microsoft's mail server for UIDL command for message {messageId}. (user: {username})");
                // success is already false
            }

            logger.LogInformation($"[{success}] Retrieved UIDL {uid} for message {messageId}. (user: {username})");
            return (success, uid);
        }

        /// <summary>
        /// Issues the RETR command to the backend POP3 server.
        /// </summary>
        /// <returns>
        /// Item 1: bool value indicating if backend call was successful
        /// Item 2: Stream value with data gathered. Null if not successful.
        /// Item 3: int value indicating how much data is in the stream.
        /// </returns>
        public async Task<(bool, Stream, long)> RETR(int messageId, string userName)
        {
            bool success = false;
            // Null is returned only if connecting fails or GetStream throws.
            Stream stream = null;
            long size = 0;

            // Connect and authenticate to M$ E5
            success = await ConnectExchange(userName);
            if (success)
            {
                try
                {
                    // The retrieved stream is handed to the caller and is not disposed here.
                    stream = _pop3Client.GetStream(messageId);
                    size = stream.Length;
                    _pop3Client.GetMessageSize(messageId);
                }
                catch (Exception e)
                {
                    logger.LogError($"Failed to get RETR data for message {messageId}. (user: {userName})");
                    logger.LogException(e);
                    success = false;
                }
            }
            else
            {
                logger.LogError("Failed to connect to Microsoft's mail server for RETR command. (user: " + userName + ")");
                // success is already false
            }
            logger.LogInformation($"[{success}] Retrieved {size} bytes of stream data for messgae {messageId}. (user: {userName}");
            return (success, stream, size);
        }

        /// <summary>
        /// Issues a DELE comamnd to the backend POP3 server.
        /// </summary>
        /// <param name="messageId">Message ID of desired message</param>
        /// <param name="userName">User</param>
        /// <returns>
        /// Item1: bool value indicating if command was successful.
        /// </returns>
        public async Task<bool> DELE(int messageId, string userName)
        {
            // Immediately replaced by the result of ConnectExchange, so the true start value is
            // never returned.
            bool success = true;

            // Connect and authenticate to M$ E5
            success = await ConnectExchange(userName);
            if (success)
            {
                try
                {
                    // POP3 only marks the message here; the server removes marked messages when
                    // the session ends with QUIT, so QUIT must follow for the deletion to take
                    // effect.
                    _pop3Client.DeleteMessage(messageId);
                }
                catch (Exception e)
                {
                    logger.LogError($"Failed to send DELETE for message {messageId}. (user: {userName})");
                    logger.LogException(e);
                    success = false;
                }
            }
            else
            {
                logger.LogError("Failed to connect to Microsoft's mail server for DELE command. (user: " + userName + ")");
                // success is already false
            }
            logger.LogInformation($"[{success}] Deleted message {messageId} from mailbox successfully. (user: {userName})");
            return success;
        }

        /// <summary>
        /// Returns only the message headers, written as text into a new memory stream, not a
        /// header-plus-lines TOP response.
        /// </summary>
        public async Task<(bool, Stream)> TOP(int messageId, string userName)
        {
            bool success = false;
            string headerContents = "";
            var stream = new MemoryStream();
            // The writer is never disposed, because disposing it would also close the MemoryStream
            // returned to the caller.
            var writer = new StreamWriter(stream, Encoding.UTF8);

            success = await ConnectExchange(userName);
            if (success)
            {
                try
                {
                    var headers = _pop3Client.GetMessageHeaders(messageId);
                    foreach(var header in headers)
                    {
                        Console.WriteLine(header);
                        // Each header's string form is ended with CRLF, the POP3 line ending.
                        headerContents += header + "\r\n";
                    }
                    writer.Write(headerContents);
                    // Flushing pushes the buffered text into the MemoryStream before it is
                    // rewound.
                    writer.Flush();

                    // Rewinding lets the caller read from the first header.
                    stream.Position = 0;
                }
                catch (Exception e)
                {
                    logger.LogException(e);
                    success = false;
                }
            }
            else
            {
                logger.LogError("Failed to connect to Microsoft's mail server for TOP command.  (user: " + userName + ")");
            }

            // On failure the stream is empty but not null, unlike RETR.
            return (success, stream);
        }

        /// <summary>
        /// Calls the QUIT command for the POP3 connection.
        /// </summary>
        /// <returns></returns>
        public bool QUIT()
        {
            // With no open connection there is nothing to end, so false is returned.
            if (!_pop3Client.IsConnected)
                return false;                
            try
            {
                // Disconnect(true) sends QUIT before closing the socket, which is what makes
                // earlier DELE marks permanent; the next command will connect and authenticate
                // again.
                _pop3Client.Disconnect(true);
            }
            catch (Exception e)
            {
                logger.LogException("Failed to send QUIT command to disconnect from POP3 server");
                logger.LogException(e);
                return false;
            }
            logger.LogInformation("Successfully sent QUIT command to disconnect from MS server.");
            return true;
        }

        //
        // Connect and authenticate to backend service
        //

        private async Task<bool> ConnectExchange(string username)
        {
            // Connecting must succeed before authentication is tried; a failure in either stops
            // the command.
            if (!ConnectPOP3Server(username))
            {
                logger.LogError("Failed to connect to POP3 server. (user: " + username + ")");
                return false;
            }
            else if (!(await AuthenticatePOP3Server(username)))
            {
                logger.LogError("Failed to authenticate to POP3 server. (user: " + username + ")");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Connect to POP3 server. Returns true if already connected to POP3 server or
        /// after successfully connecting; otherwise, false.
        /// </summary>
        /// <returns></returns>
        private bool ConnectPOP3Server(string username)
        {            
            // An open connection is reused, so most commands skip the connect step.
            if (_pop3Client.IsConnected)
            {
                return true;
            }

            // Connect
            string serverHost = MicrosoftMailServers.Pop3Host ?? "outlook.office365.com";
            if ((serverHost.Length != 0) || (serverHost != null))
            {
                try
                {
                    // With SecureSocketOptions.Auto, MailKit starts TLS immediately on port 995
                    // and on other ports upgrades with STLS when the server offers it.
                    _pop3Client.Connect(serverHost, MicrosoftMailServers.Pop3Port ?? DEFAULT_POP3_PORT, SecureSocketOptions.Auto);
                    // Connect can return without throwing, so the state is checked again.
                    if (!_pop3Client.IsConnected)
                    {
                        logger.LogError("Could not connect to " + serverHost + $". (user: {username})");
                        return false;
                    }
                }
                catch (Exception e)
                {
                    logger.LogError("Error occurred while connecting to " + serverHost + $". (user: {username})");
                    logger.LogException(e);
                    return false;
                }
            }
            else
            {
                logger.LogError("The mailserver hostname has not been set! (user: " + username + ")");
                return true;
            }

            return true;
        }

        private async Task<bool> AuthenticatePOP3Server(string username)
        {
            // An already authenticated session is reused without fetching a token.
            if (_pop3Client.IsAuthenticated)
            {
                return true;
            }

            if (username == null)
            {
                logger.LogError("username is null");
                return false;
            }

            // This await is outside any try block here or in ConnectExchange, so an exception from
            // GetToken reaches the command method's caller.
            _accessToken = await MicrosoftAuthorizedUsers.GetToken(username);
            SaslMechanismOAuth2 oauth2;
            try
            {
                // MailKit's constructor throws for a null user name or token, which ends
                // authentication with false.
                oauth2 = new SaslMechanismOAuth2(username, _accessToken);

            }
            catch (Exception ex)
            {
                logger.LogError("Failed to retrieve access token. (user: " + username + ")");
                return false;
            }
            try
            {
                // Authenticate performs the SASL OAUTH2 exchange with the token.
                _pop3Client.Authenticate(oauth2);
                if (!_pop3Client.IsAuthenticated)
                {
                    logger.LogError("Failed to authenticate with POP3 server. (user: " + username + ")");
                    return false;
                }
            }
            catch (AuthenticationException ex)
            {
                logger.LogError("Failed to authenticate with POP3 server. (user: " + username + ")");
                logger.LogException(ex);

                // Refresh tokens and attempt to auth.
                logger.LogInformation("Refreshing access token for user " + username);
                // Replaces the stored token with a refreshed one before the one retry; like
                // GetToken, this call is not wrapped in a try.
                _accessToken = await MicrosoftAuthorizedUsers.RefreshToken(username);
                try
                {
                    // A new mechanism is built because the earlier one carries the old token.
                    oauth2 = new(username, _accessToken);
                    _pop3Client.Authenticate(oauth2);

                    if (!_pop3Client.IsAuthenticated)
                    {
                        logger.LogError("Failed to authenticate with POP3 server after refreshing access token. (user: " + username + ")");
                        return false;
                    }
                }
                catch(Exception refreshException)
                {
                    logger.LogError("Failed to authenticate with POP3 server after refreshing access token. (user: " + username + ")");
                    logger.LogException(refreshException);
                    return false;
                }
            }
            catch (Exception ex)
            {
                logger.LogError("Failed to authenticate with POP3 server. (user: " + username + ")");
                logger.LogException(ex);
                return false;
            }          
            return true;
        }
    }
}
