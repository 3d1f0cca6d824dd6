/*
 * Relays one mail message to a Microsoft SMTP server over an SMTP session that this class drives
 * itself. The call order is SetMicrosoftUsername, SetAccessToken, Connect (greeting, EHLO,
 * STARTTLS, EHLO again), Authenticate with XOAUTH2, BeginDataRelay (MAIL FROM, RCPT TO, DATA),
 * SendBufferedData as often as needed, then CloseData, CloseConnection (QUIT) and finally Close or
 * Dispose. StartTls swaps the shared reader and writer onto the TLS stream, and useSsl decides
 * which stream the raw body bytes go to. Body bytes collect in sendBuffer and are written in
 * blocks of up to BufferSize. The first write failure sets dataRelayError, which makes later
 * chunks be skipped and makes CloseConnection report false.
 */
using LumiSoft.Net.SMTP.Server;
using System.Collections.Generic;
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace EllaNo.Core
{
    /// <summary>
    /// Dispose only calls Close, so a using block releases the socket and streams however the
    /// session ended.
    /// </summary>
    internal class MicrosoftSmtpProxy : IDisposable
    {
        /// <summary>
        /// Example: a 40000-byte chunk into an empty buffer causes two full writes of 16384 bytes,
        /// and the remaining 7232 bytes wait for the next chunk or for CloseData.
        /// </summary>
        public  const Int32 BufferSize = 16384;

        private Logger logger = new Logger(LogAppComponent.Service, LogAppArea.BackendComm);

        private TcpClient client; // initialized in Connect()
        private NetworkStream networkStream; // initialized in Connect()
        /// <summary>
        /// Stays null unless StartTls gets past the STARTTLS reply, which is why Close checks it
        /// for null.
        /// </summary>
        private SslStream sslStream; // initialized in StartTls()
        private StreamReader reader; // initialized in Connect()
        private StreamWriter writer; // initialized in Connect()
        /// <summary>
        /// Set only after the handshake succeeds and the reader and writer have moved to sslStream.
        /// Once TLS is up, writing body bytes straight to networkStream would put unencrypted bytes
        /// into the TLS session.
        /// </summary>
        private bool useSsl; // default = false

        /// <summary>
        /// Besides authentication, this value picks the host in Connect and is sent as the MAIL
        /// FROM address in BeginDataRelay.
        /// </summary>
        private string username = ""; // The username currently using the brokered SMTP. Needed for SMTP authentication happening within MicrosoftSMTPProxy instead of in BrokeredSMTPServerConnectIO.
        private string accessToken = ""; // Needed for SMTP authentication happening within MicrosoftSMTPProxy instead of in BrokeredSMTPServerConnectIO.

        /// <summary>
        /// sendBufferIndex counts the pending bytes at the front of sendBuffer and stays between 0
        /// and BufferSize.
        /// </summary>
        private byte[] sendBuffer = new byte[BufferSize];
        private int sendBufferIndex = 0;

        /// <summary>
        /// Once set to true, nothing in this class sets it back to false, so every later chunk on
        /// this instance is dropped and CloseConnection returns false.
        /// </summary>
        private bool dataRelayError = false; // default = false
        private Exception dataRelayException = null;

        public MicrosoftSmtpProxy()
        {
        }

        /// <summary>
        /// Must be called before SetAccessToken and Connect, because both read this field.
        /// </summary>
        public void SetMicrosoftUsername(string username)
        {
            this.username = username;
        }

        /// <summary>
        /// Returns false for a null username or a null token. An empty username still reaches
        /// GetToken here and is refused only later, by Connect.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> SetAccessToken()
        {
            if (username == null)
                return false;

            // A null result leaves accessToken null, which Authenticate also rejects.
            this.accessToken = await MicrosoftAuthorizedUsers.GetToken(username);
            if (this.accessToken != null)
                return true;
            return false;
        }

        public bool Connect()
        {
            // Uses the configured port if one is set, otherwise 587, the usual SMTP submission
            // port.
            int port = MicrosoftMailServers.SmtpPort ?? 587;

            // Determine host for personal or Microsoft 365 accounts
            String hostname = null;
            if (username == null || username == String.Empty)
            {
                logger.LogError("Username has not been set. Do not connect to Microsoft SMTP Server.");
                return false;
            }
            if ((username.Contains("live.com", StringComparison.OrdinalIgnoreCase)) || (username.Contains("outlook.com", StringComparison.OrdinalIgnoreCase)) || (username.Contains("hotmail.com", StringComparison.OrdinalIgnoreCase)))
            {
                logger.LogWarning("Using Personal Account. Connecting to smtp-mail.outlook.com");
                hostname = "smtp-mail.outlook.com";
            }
            else
            {
                logger.LogWarning("Using 365 Account. Connecting to smtp.office365.outlook.com");
                hostname = "smtp.office365.com";
            }
            // A configured host always overrides the host chosen from the username.
            hostname = MicrosoftMailServers.SmtpHost ?? hostname;

            try
            {
                // This constructor connects synchronously, so DNS or connect failures are thrown
                // and handled by the catch below.
                client = new TcpClient(hostname, port);
                // Timeouts of 120000 ms (two minutes) make a read or write against a silent server
                // throw instead of blocking forever.
                client.SendTimeout = 120000;
                client.ReceiveTimeout = 120000;

                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);

                networkStream = client.GetStream();
                // AutoFlush sends each WriteLine at once. Without it, a command could sit in the
                // writer buffer while ReadLine waits for its reply until the timeout.
                reader = new StreamReader(networkStream, Encoding.ASCII);
                writer = new StreamWriter(networkStream, Encoding.ASCII);
                writer.AutoFlush = true;

                // The server speaks first, so its greeting must be consumed before any command is
                // sent.
                if (!WaitForConnectionResponse())
                {
                    logger.LogWarning("Failed to connect to Microsoft SMTP server " + hostname + ".");
                    return false;
                }
            }
            catch (Exception ex)
            {
                logger.LogError("Exception occurred. Failed to connect to Microsoft SMTP server " + hostname);
                logger.LogException(ex);
                return false;
            }

            // EHLO goes through SendHELOCommand because its reply spans several lines, which
            // SendCommand would not fully read.
            string connectionResponse = SendHELOCommand("EHLO localhost");
            if (!connectionResponse.StartsWith("250"))
            {
                logger.LogError("Did not receive OK EHLO response");
                logger.LogError("S: [" + connectionResponse + "]");
                return false;
            }

            if (!StartTls(hostname))
            {
                logger.LogError("Failed to start TLS connection with Microsoft SMTP server");
                return false;
            }

            // A second EHLO is needed because the SMTP session state resets once TLS starts, as
            // STARTTLS requires.
            string tlsConnectionResponse = SendHELOCommand("EHLO localhost");
            if (!tlsConnectionResponse.StartsWith("250"))
            {
                logger.LogError("Did not receive OK EHLO (TLS) response");
                logger.LogError("S: [" + tlsConnectionResponse + "]");
                return false;
            }

            return true;
        }

        public bool Authenticate()
        {
            // accessToken starts as an empty string, so only a null from SetAccessToken takes the
            // else branch.
            if (this.accessToken != null)
            {
                String encodedusernpassword = Base64Encode($"user={username}\u0001auth=Bearer {accessToken}\u0001\u0001");
                // Passing false keeps the encoded token out of the log, although the server's
                // reply is still logged.
                string response = SendCommand("AUTH XOAUTH2 " + encodedusernpassword, false);
                // A reply code of 235 means authentication succeeded.
                if (!response.StartsWith("235"))
                {
                    logger.LogError("Did not receive OK AUTH response");
                    logger.LogError("S: [" + response + "]");
                    return false;
                }
            }
            else
            {
                logger.LogError("user \"" + username + "\"'s access token is null!");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only Value.Mailbox of each entry is used, and the keys are ignored. An empty map fails
        /// before any command is sent.
        /// </summary>
        public bool BeginDataRelay(Dictionary<string, SMTP_RcptTo> destinationRcptTos)
        {
            if (destinationRcptTos.Count == 0)
            {
                logger.LogError("Error. No RcpTo addresses specified");
                return false;
            }

            // send MAIL FROM
            String userMailbox = username;

            // The sender is always the Microsoft username, not an address taken from the
            // recipients.
            string mailFromStatement = "MAIL FROM:<" + userMailbox + ">";
            string mailFromResponse = SendCommand(mailFromStatement);
            if (!mailFromResponse.StartsWith("250"))
            {
                logger.LogError("Did not receive OK MAIL FROM response");
                logger.LogError("S: [" + mailFromResponse + "]");
                return false;
            }

            // send RCPT TO for each recipient
            foreach (KeyValuePair<String, SMTP_RcptTo> destination in destinationRcptTos)
            {
                String destinationMailbox = destination.Value.Mailbox;

                string rcptCommand = "RCPT TO:<" + destinationMailbox + ">";
                string rcptCommandResponse = SendCommand(rcptCommand);
                // Codes 250 and 251 both accept the recipient. The first refused recipient ends
                // the loop and returns false, after earlier RCPT TO commands were already
                // accepted.
                if (!rcptCommandResponse.StartsWith("250") && !rcptCommandResponse.StartsWith("251"))
                {
                    logger.LogError("Did not receive OK RCPT TO response");
                    logger.LogError("S: [" + rcptCommandResponse + "]");
                    return false;
                }
            }

            // send DATA
            string dataCommand = "DATA";
            string dataCommandResponse = SendCommand(dataCommand);
            // After a 354 reply, the body must be sent through SendBufferedData and finished with
            // CloseData, not through SendCommand.
            if (!dataCommandResponse.StartsWith("354") && !dataCommandResponse.StartsWith("250"))
            {
                logger.LogError("Did not receive OK DATA response");
                logger.LogError("S: [" + dataCommandResponse + "]");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The result reflects both the QUIT reply (221) and any body write error, so it reports
        /// the outcome of the whole relay.
        /// </summary>
        public bool CloseConnection()
        {
            // send CLOSE
            string closeConnectionCommand = "QUIT";
            string closeConnectionCommandResponse = SendCommand(closeConnectionCommand);
            if (!closeConnectionCommandResponse.StartsWith("221"))
            {
                logger.LogError("Did not receive OK QUIT response");
                logger.LogError("S: [" + closeConnectionCommandResponse + "]");
                return false;
            }

            // return status about connection being corrupt
            if (dataRelayError)
                return false;
            return true;
        }

        /// <summary>
        /// Reads exactly one line and accepts any of the listed success codes, although a greeting
        /// normally carries 220.
        /// </summary>
        private bool WaitForConnectionResponse()
        {
            // receive server response
            string serverConnectionResponse = null;
            try
            {
                serverConnectionResponse = reader.ReadLine();
                logger.LogWarning("S: " + serverConnectionResponse);
            }
            catch (Exception ex)
            {
                logger.LogError("Error occurred during reading of server connection response.");
                logger.LogException(ex);
                return false;
            }
            if (serverConnectionResponse == null)
            {
                logger.LogError("Received no response from Microsoft SMTP server.");
                return false;
            }
            else if (!(serverConnectionResponse.StartsWith("220") || serverConnectionResponse.StartsWith("221") ||
                        serverConnectionResponse.StartsWith("235") || serverConnectionResponse.StartsWith("250") ||
                        serverConnectionResponse.StartsWith("251") || serverConnectionResponse.StartsWith("354")))
            {
                logger.LogError("Did not receive OK SMTP code upon connection");
                logger.LogError("S: [" + serverConnectionResponse + "]");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes one line and returns only the first reply line. It returns an empty string on an
        /// exception or end of stream, so callers' StartsWith checks fail instead of throwing.
        /// </summary>
        public string SendCommand(string command, bool logClientCommand = true)
        {
            string response = null;
            try
            {
                // connection flushes buffer
                FlushReceiverBuffer();

                if (logClientCommand)
                    logger.LogWarning("C: " + command);

                writer.WriteLine(command);
                response = reader.ReadLine();

                logger.LogWarning("MS S: " + response);
            }
            catch (Exception ex)
            {
                logger.LogError("Error occurred when reading response of sent command.");
                logger.LogException(ex);
                return string.Empty;
            }

            if (response == null)
            {
                logger.LogWarning("Microsoft SMTP server returned empty response for command [$" + command + "]");
                response = string.Empty;
            }
            return response;
        }

        /// <summary>
        /// Unlike SendCommand, this reads until the final reply line and returns that line. For
        /// example, "250-SIZE", "250-AUTH" and then "250 SMTPUTF8" give "250 SMTPUTF8".
        /// </summary>
        public string SendHELOCommand(string command)
        {
            string response = null;
            try
            {
                // connection flushes buffer
                FlushReceiverBuffer();

                logger.LogWarning("C: " + command);
                writer.WriteLine(command);
                logger.LogWarning("Sent command to SMTP server.");
                response = reader.ReadLine();
                // A multi-line reply ends with the line whose code is followed by a space, not by '-'.
                while (response != null && response.Length > 3 && response[3] == '-')
                    response = reader.ReadLine();
                logger.LogWarning("MS S: " + response);
            }
            catch (Exception ex)
            {
                logger.LogError("Error occurred when reading response of sent command.");
                logger.LogException(ex);
                return string.Empty;
            }

            if (response == null)
            {
                logger.LogWarning("Microsoft SMTP server returned empty response for command [$" + command + "]");
                response = string.Empty;
            }
            return response;
        }

        public Boolean StartTls(string hostname)
        {
            // The server must answer STARTTLS with 220 before the handshake may begin.
            string startTLSServerResponse = SendCommand("STARTTLS");
            if (!startTLSServerResponse.StartsWith("220"))
            {
                logger.LogError("Did not receive OK STARTTLS response");
                logger.LogError("S: [" + startTLSServerResponse + "]");
                return false;
            }

            try
            {
                // The old reader and writer are not closed, because closing them would also close
                // networkStream, which the SslStream now wraps.
                sslStream = new SslStream(networkStream, false, ValidateServerCertificate);
                // The hostname must match the server certificate, and ValidateServerCertificate
                // rejects any policy error, which makes this call throw into the catch.
                sslStream.AuthenticateAsClient(hostname);
                reader = new StreamReader(sslStream, Encoding.ASCII);
                writer = new StreamWriter(sslStream, Encoding.ASCII);
                writer.AutoFlush = true;
                useSsl = true;
            }
            catch (Exception ex)
            {
                logger.LogError("Error occurred with creating TLS session after STARTTLS.");
                logger.LogException(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies count bytes from the start of buffer. For example, with an empty sendBuffer and
        /// count 20000, the first pass copies 16384 bytes and flushes them, and the second pass
        /// buffers the remaining 3616 bytes.
        /// </summary>
        public void SendBufferedData(byte[] buffer, int count)
        {
            int remainingBytes = count;
            int currentIndex = 0;

            while (remainingBytes > 0)
            {
                // After an error, the remaining bytes are dropped without any exception, so the
                // caller learns of the failure only from CloseConnection.
                if (dataRelayError)
                {
                    // do not continue trying to read data if there was an error.
                    break;
                }

                int remainingBufferSpace = BufferSize - sendBufferIndex;
                int transferableBytes = Math.Min(remainingBytes, remainingBufferSpace);

                try
                {
                    Array.Copy(buffer, currentIndex, sendBuffer, sendBufferIndex, transferableBytes);
                    sendBufferIndex += transferableBytes;
                    currentIndex += transferableBytes;
                    remainingBytes -= transferableBytes;

                    // A write happens only when the buffer is full. Partial data waits for the
                    // next call or for CloseData.
                    if (sendBufferIndex >= BufferSize)
                    {
                        FlushSendBuffer();
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError("Error occured during mail data buffering!");
                    dataRelayError = true;
                    dataRelayException = ex;
                }
            }
        }

        /// <summary>
        /// Sends the pending bytes and then the "\r\n.\r\n" end-of-data marker, and expects 250.
        /// The leading CRLF ends the last line even if the body did not end with one.
        /// </summary>
        public bool CloseData()
        {
            string response = String.Empty;

            // flush remaining data to Microsoft SMTP server
            if (!dataRelayError) 
                FlushSendBuffer();
            
            // indicate end of message.
            try
            {
                // The terminator must travel on the same stream as the body, which is the TLS
                // stream once useSsl is set.
                if (useSsl)
                    sslStream.Write(Encoding.ASCII.GetBytes("\r\n.\r\n"));
                else
                    networkStream.Write(Encoding.ASCII.GetBytes("\r\n.\r\n"));

                // The reply is read through reader, which wraps sslStream after StartTls.
                response = reader.ReadLine();

                if (!response.StartsWith("250") && !response.StartsWith("354"))
                {
                    logger.LogError("Did not receive OK DATA (end) response");
                    logger.LogError("S: [" + response + "]");
                    return false;
                }
            }
            catch (Exception ex)
            {
                logger.LogError("Error occurred during closing of data command.");
                logger.LogException(ex);
                return false;
            }

            if (response == null)
            {
                logger.LogWarning("Server returned empty response for closing data");
                response = string.Empty;
                return false;
            }

            return true;
        }

        /// <summary>
        /// The writer close is wrapped in a try because StreamWriter.Close flushes first and can
        /// throw on a broken connection.
        /// </summary>
        public void Close()
        {
            if (writer != null)
            {
                try
                {
                    writer.Close();
                }
                catch (Exception ex)
                {
                    logger.LogError("Error occurred when closing write stream");
                    logger.LogException(ex);
                }
            }
            if (reader != null) reader.Close();
            if (sslStream != null) sslStream.Close();
            if (networkStream != null) networkStream.Close();
            if (client != null) client.Close();
        }

        // returns true if success, false if failed
        private bool FlushSendBuffer()
        {
            try
            {
                if (sendBufferIndex > 0)
                {
                    // Writing to the network stream executes a memcpy operation 
                    // to network sockets (non-blocking) and then to network hardware (blocking)
                    if (useSsl)
                        sslStream.Write(sendBuffer, 0, sendBufferIndex);
                    else
                        networkStream.Write(sendBuffer, 0, sendBufferIndex);
                    sendBufferIndex = 0;
                }
            }
            catch (Exception ex)
            {
                logger.LogError("Failed to write SMTP mail data over network!");
                logger.LogException(ex);
                dataRelayError = true;
                dataRelayException = ex;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Needed before each command so that leftover reply lines are not taken as the new reply.
        /// </summary>
        private void FlushReceiverBuffer()
        {
            reader.DiscardBufferedData();
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Encodes the text as UTF-8 and then as Base64. Any exception, such as one raised for null
        /// input, yields an empty string.
        /// </summary>
        public static string Base64Encode(string plainText)
        {
            try
            {
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));
            }
            catch (Exception)
            {
            }
            return String.Empty;
        }

        /// <summary>
        /// Accepts a server certificate only when there are no SSL policy errors, so a name
        /// mismatch or chain error fails the handshake in StartTls.
        /// </summary>
        private static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}
