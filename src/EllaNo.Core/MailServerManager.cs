/*
 * Hosts a POP3 server and an SMTP server from the LumiSoft library on one configured address, each
 * with its own port and security mode. Configure stores the settings. StartServer resolves the
 * address, builds the bindings (with a TLS certificate when a secure mode is chosen) and starts
 * POP3 and then SMTP, stopping POP3 again if SMTP fails. Every new session gets static handlers.
 * These refuse clients whose manufacturer string fails a fixed substring check and pass login
 * names and passwords to the static AuthenticateClientHandler delegate. The static
 * MapLoginToEmailAddressHandler turns login names into email addresses for both protocols.
 */
using EllaNo.Core.Enums;
using EllaNo.Core.Interfaces;
using LumiSoft.Net;
using LumiSoft.Net.POP3.Server;
using LumiSoft.Net.SMTP;
using LumiSoft.Net.SMTP.Server;
using LumiSoft.Net.TCP;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using LumiSoft.Net.AUTH;

namespace EllaNo.Core
{
    /// <summary>
    /// Each instance keeps its own server objects and settings, but the authentication and
    /// address-mapping hooks are static and shared by all instances and sessions.
    /// </summary>
    public class MailServerManager :IMailServerManager
    {
        public delegate bool AuthenticateClientDelegate(string username, string password);
         private SMTP_Server _smtpServer;
         private POP3_Server _pop3Server;
         /// <summary>
         /// Shared by every instance and every session; while it is null, every POP3 and SMTP login
         /// is refused.
         /// </summary>
         public static AuthenticateClientDelegate? AuthenticateClientHandler = null;
         public delegate string MapLoginUsernameToEmailAddressDelegate(string username);
         /// <summary>
         /// Also static; while it is null, login names are used unchanged as email addresses.
         /// </summary>
         public static MapLoginUsernameToEmailAddressDelegate? MapLoginToEmailAddressHandler = null;

        bool _initialized;
        string? _serverAddress;
        int _pop3Port;
        MailServerSecurityMode _pop3Mode;
        int _smtpPort;
        MailServerSecurityMode _smtpMode;
        string? _certificatePath;
        string? _certificatePass;
        /// <summary>
        /// One static logger serves both the instance methods and the static session handlers.
        /// </summary>
        private static Logger _logger = new Logger(Enums.LogAppComponent.Service, Enums.LogAppArea.MailServer);

        public string? IpAddress { get => _serverAddress; set => _serverAddress = value; }
        /// <summary>
        /// Port and SecurityMode read and write only the POP3 settings; the SMTP port and mode can
        /// be set only through Configure.
        /// </summary>
        public int Port { get => _pop3Port; set => _pop3Port = value; }
        public MailServerSecurityMode SecurityMode { get => _pop3Mode; set => _pop3Mode = value; }
        public string? CertificatePath { get => _certificatePath; set => _certificatePath = value; }
        public string? CertificatePassword { get => _certificatePass; set => _certificatePass = value; }

        public MailServerManager()
        {
            _logger.SetLoggingLevel(LogLevels.Information);
            _pop3Server = new POP3_Server();
            _smtpServer = new SMTP_Server();
            // Caps simultaneous SMTP connections at 25; no connection limit is set for POP3 here.
            _smtpServer.MaxConnections = 25;
            _smtpServer.GreetingText = "Jalrovik Exchange Online Connector Utility Simple Mail Transfer Service Ready.";

            // The flag starts false on every new instance, so this block runs on each construction
            // and hooks that instance's two servers once.
            if (!_initialized)
            {
                _initialized = true;

                _pop3Server.SessionCreated += Pop3Server_SessionCreated;

                _smtpServer.SessionCreated += SmtpServer_SessionCreated;
            }
        }

        /// <summary>
        /// Only stores the values; nothing is bound until StartServer. A port of 0 leaves that
        /// protocol disabled. A null or empty certificatePath makes the secure modes use a freshly
        /// generated self-signed certificate.
        /// </summary>
        public void Configure(string ipAddress, int popPort, int smtpPort,MailServerSecurityMode popMode , MailServerSecurityMode smtpMode, string? certificatePath = null, string? certificatePassword = null )
        {
            _serverAddress = ipAddress;
            _pop3Port = popPort;
            _pop3Mode = popMode;
            _smtpPort = smtpPort;
            _smtpMode = smtpMode;
            _certificatePath = certificatePath;
            _certificatePass = certificatePassword;  
        }

        public ServerResult StartServer()
        {
            bool ipAddressIsHostName = false;
            // The machine's own host name is passed to every binding, whatever address is bound.
            string hostName = Dns.GetHostName();
            IPAddress[]? ipAddressHostEntry = null;

            // The call is refused only when both ports are 0; one nonzero port is enough to start
            // that protocol alone.
            if ((_smtpPort == 0) && (_pop3Port == 0))
            {
                _logger.LogWarning("Servers have not been configured!");
                return ServerResult.NotConfigured;
            }

            // Parse IP
            if (!IsIPAddress(_serverAddress))
            {
                // Anything that matches neither the IPv4 pattern nor the full eight-group IPv6
                // pattern is treated as a host name, e.g. "mailhost" or "::1", and is resolved to
                // every address it maps to.
                ipAddressIsHostName= true;
                    
                try
                {
                    // A failed lookup ends the call with WrongAddress before either server is
                    // touched.
                    ipAddressHostEntry = Dns.GetHostAddresses(_serverAddress);
                }
                catch (Exception error)
                {
                    _logger.LogError("Error resolving hostname into IP addresses");
                    _logger.LogException(error);
                    return ServerResult.WrongAddress;
                }
                
            }

            // Start POP3 Server
            if (_pop3Port != 0)
            {
                try
                {
                    List<IPBindInfo> bindings = new List<IPBindInfo>();

                    // A host name yields one binding per resolved address, all on the same port
                    // and all sharing one certificate; a literal address yields a single binding.
                    if (ipAddressIsHostName)
                    {
                        //attempt to bind to all IP addresses associated with the hostname
                        if(_pop3Mode == MailServerSecurityMode.None)
                        {
                            foreach(var hostAddress in ipAddressHostEntry!)
                            {
                                _logger.LogWarning($"POP3 server Binding to IP <{hostAddress}> at port {_pop3Port}");
                                IPBindInfo bind = new IPBindInfo(hostName, BindInfoProtocol.TCP, hostAddress, _pop3Port);
                                bindings.Add(bind);
                            }
                        }
                        else
                        {
                            // The cast keeps the numeric value, so each non-None
                            // MailServerSecurityMode value must line up with the SslMode member
                            // that has the same number.
                            SslMode sslMode = ((SslMode)_pop3Mode);
                            // Loaded once before the loop so every POP3 binding uses the same
                            // certificate; a load failure throws CryptographicException, which is
                            // reported as TLSCertificate.
                            X509Certificate2? cert = RetrieveTLSCertificate();

                            foreach (var hostAddress in ipAddressHostEntry!)
                            {
                                _logger.LogWarning($"POP3 server Binding to secure IP <{hostAddress}> at port {_pop3Port}");
                                IPBindInfo bind = new IPBindInfo(hostName, BindInfoProtocol.TCP, hostAddress, _pop3Port, sslMode, cert);
                                bindings.Add(bind);
                            }
                        }
                    }
                    else
                    {
                        // Reached only when IsIPAddress matched, so the string already has the
                        // shape of a literal address.
                        IPAddress ipAddress = IPAddress.Parse(_serverAddress);
                        if (_pop3Mode == MailServerSecurityMode.None)
                        {
                            IPBindInfo? bind = new IPBindInfo(hostName, BindInfoProtocol.TCP, ipAddress, _pop3Port);
                            bindings.Add(bind);
                        }
                        else
                        {
                            SslMode sslMode = ((SslMode)_pop3Mode);
                            X509Certificate2? cert = RetrieveTLSCertificate();
                            IPBindInfo? bind = new IPBindInfo(hostName, BindInfoProtocol.TCP, ipAddress, _pop3Port, sslMode, cert);
                            bindings.Add(bind);
                        }
                    }

                    // Bindings are assigned before Start so the server listens on exactly these
                    // endpoints.
                    _pop3Server.Bindings = bindings.ToArray();
              
                    _pop3Server.Start();
                    // The start status is checked after Start. A host name error maps to
                    // WrongAddress, a port error to POP3PortInUse and anything else to OtherError;
                    // in each case SMTP is never attempted.
                    var status = _pop3Server.GetStartStatus();
                    if (status != TCP_Server_Status.OK)
                    {
                        _logger.LogError($"Error starting POP3 server. Status: {status}");
                        switch (status)
                        {
                            case TCP_Server_Status.ERROR_HOSTNAME: return ServerResult.WrongAddress;
                            case TCP_Server_Status.ERROR_PORT: return ServerResult.POP3PortInUse;
                            default: return ServerResult.OtherError;
                        }
                    }
                }
                catch(System.Security.Cryptography.CryptographicException tlsError)
                {
                    // Certificate errors are kept apart from other failures so the caller gets
                    // TLSCertificate rather than OtherError.
                    _logger.LogError("Could not start POP3 server! TLS certificate error occurred");
                    _logger.LogException(tlsError);
                    return ServerResult.TLSCertificate;
                }
                catch(Exception error)
                {
                    _logger.LogError("Could not start POP3 server! Other error occurred.");
                    _logger.LogException(error);
                    return ServerResult.OtherError;
                }       
            }
            // Start SMTP Server
            if (_smtpPort != 0)
            {
                try
                {
                    // Same binding rules as POP3, using the SMTP port and mode. The certificate is
                    // fetched again, so with no path configured SMTP gets a self-signed
                    // certificate generated separately from POP3's.
                    List<IPBindInfo> bindings = new List<IPBindInfo>();
                    if (ipAddressIsHostName)
                    {
                        //attempt to bind to all IP addresses associated with the hostname
                        if (_smtpMode == MailServerSecurityMode.None)
                        {
                            foreach (var hostAddress in ipAddressHostEntry!)
                            {
                                _logger.LogWarning($"SMTP server Binding to IP <{hostAddress}> at port {_smtpPort}");
                                IPBindInfo bind = new IPBindInfo(hostName, BindInfoProtocol.TCP, hostAddress, _smtpPort);
                                bindings.Add(bind);
                            }
                        }
                        else
                        {
                            SslMode sslMode = ((SslMode)_smtpMode);
                            X509Certificate2? cert = RetrieveTLSCertificate();
                            foreach (var hostAddress in ipAddressHostEntry!)
                            {
                                _logger.LogWarning($"SMTP server Binding to secure IP <{hostAddress}> at port {_smtpPort}");
                                IPBindInfo bind = new IPBindInfo(hostName, BindInfoProtocol.TCP, hostAddress, _smtpPort, sslMode, cert);
                                bindings.Add(bind);
                            }
                        }
                    }
                    else
                    {
                        IPAddress ipAddress = IPAddress.Parse(_serverAddress);
                        if (_smtpMode == MailServerSecurityMode.None)
                        {
                            IPBindInfo bind = new IPBindInfo(hostName, BindInfoProtocol.TCP, ipAddress, _smtpPort);
                            bindings.Add(bind);
                        }
                        else
                        {
                            SslMode sslMode = ((SslMode)_smtpMode);
                            X509Certificate2? cert = RetrieveTLSCertificate();
                            IPBindInfo bind = new IPBindInfo(hostName, BindInfoProtocol.TCP, ipAddress, _smtpPort, sslMode, cert);
                            bindings.Add(bind);
                        }
                    }

                    _smtpServer.Bindings = bindings.ToArray();
                    _smtpServer.Start();

                    var smtpStatus = _smtpServer.GetStartStatus();
                    if (smtpStatus != TCP_Server_Status.OK)
                    {
                        _logger.LogError($"Error starting SMTP server. SMTP server status: {smtpStatus}");
                        StopPOP3Server();   //if we are here we need to close the pop3 server that was already started 
                        // Same mapping as POP3, except that a port error becomes SMTPPortInUse.
                        switch (smtpStatus)
                        {
                            case TCP_Server_Status.ERROR_HOSTNAME: return ServerResult.WrongAddress;
                            case TCP_Server_Status.ERROR_PORT: return ServerResult.SMTPPortInUse;
                            default: return ServerResult.OtherError;
                        }
                    }
                }
                catch (System.Security.Cryptography.CryptographicException tlsError)
                {
                    _logger.LogError("Could not start SMTP server! TLS certificate error occurred");
                    _logger.LogException(tlsError);
                    StopPOP3Server();   //if the SMTP certificate fails close the pop3 server that was already started
                    return ServerResult.TLSCertificate;
                }
                catch (Exception error)
                {
                    _logger.LogError("Could not start SMTP server!");
                    _logger.LogException(error);
                    StopPOP3Server();   //if start of smtpServer fails close the pop3 server that was already started
                    return ServerResult.OtherError;
                }
            }
            // Reached when every configured server has started; a protocol with port 0 is simply
            // skipped.
            return ServerResult.Success;
        }

        /// <summary>
        /// Stops POP3 first, then SMTP. Each stop skips a server that is not running, and the
        /// result is always true.
        /// </summary>
        public bool StopServer()
        {
            StopPOP3Server();
            StopSMTPServer();
            return true;
        }

        public bool IsRunning()
        {
            // True when at least one of the two servers is running, so a pair where only one
            // server started still counts as running.
            return _pop3Server.IsRunning || _smtpServer.IsRunning;
        }


        #region POP3 Stuff
        /// <summary>
        /// Runs for every new POP3 connection and attaches that session's start, login and
        /// address-mapping handlers.
        /// </summary>
        private static void Pop3Server_SessionCreated(object? sender,TCP_ServerSessionEventArgs<POP3_Session> e)
        {
            e.Session.Started += Pop3Server_Session_Started;
            e.Session.Authenticate += Pop3Server_Session_Authenticate;
            e.Session.MapLoginUsernameToEmailAddress += Pop3Server_Session_MapLoginUserToMicrosoftEmailAddress;
        }

        private static void Pop3Server_Session_Started(object? sender, POP3_e_Started e)
        {
            // Looks up the client's remote IP through PrinterClientValidator and passes the mfg
            // field of the result to CheckValidMfg. The sender is cast to POP3_Session, so it must
            // be one.
            if(!CheckValidMfg(PrinterClientValidator.GetMFG(((POP3_Session)sender!).RemoteEndPoint.Address).mfg))
            {              
                // Setting an error response refuses the session; when the check passes, the
                // response is left as it was.
                e.Response = "-ERR Session rejected";
                _logger.LogError("Received POP3 request from unauthorized client application");
            }
        }

        private static void Pop3Server_Session_Authenticate(object? sender, POP3_e_Authenticate e)
        {
            // The remote address goes along so that Authenticate can log it and refuse a null
            // address before the shared handler is called.
            e.IsAuthenticated = Authenticate(((POP3_Session)sender!).RemoteEndPoint.Address, e.User, e.Password);
        }

        private static void Pop3Server_Session_MapLoginUserToMicrosoftEmailAddress(object? sender, POP3_e_MapLoginUserToMicrosoftEmail e)
        {
            // Falls back to the login name itself when no mapping handler is set.
            e.Email = MapLoginUserToEmailAddress(e.LoginUsername);
        }

        #endregion

        #region SMTP Stuff

        /// <summary>
        /// Each SMTP session gets its own PLAIN and LOGIN mechanism objects, whose lambdas capture
        /// this session to read the client address.
        /// </summary>
        private static void SmtpServer_SessionCreated(object? sender, TCP_ServerSessionEventArgs<SMTP_Session> e)
        {
            e.Session.Started += SmtpServer_Session_Started;
            e.Session.GetMessageStream += SmtpServer_Session_GetMessageStream;
            e.Session.MessageStoringCanceled += SmtpServer_Session_MessageStoringCanceled;
            e.Session.MessageStoringCompleted += SmtpServer_Session_MessageStoringCompleted;
            e.Session.MapLoginUsernameToEmailAddress += SmtpServer_Session_MapLoginUserToMicrosoftEmailAddress;

            // Add "PLAIN" authentication.
            var plain = new AUTH_SASL_ServerMechanism_Plain(false);
            // Any exception from Authenticate or the handler becomes a failed login instead of
            // escaping into the session.
            plain.Authenticate += (s, e1) =>
            {
                try
                {
                    e1.IsAuthenticated = Authenticate(e.Session.RemoteEndPoint.Address, e1.UserName, e1.Password);
                }
                catch (Exception)
                {
                    e1.IsAuthenticated = false;
                }
            };
            // Registered under the mechanism's own name, which is the key the session uses to find
            // it.
            e.Session.Authentications.Add(plain.Name, plain);

            // Add "LOGIN" authentication.
            var login = new AUTH_SASL_ServerMechanism_Login(false);
            // Same handling as PLAIN, so both mechanisms end in the same Authenticate check.
            login.Authenticate += (s, e1) =>
            {
                try
                {
                    e1.IsAuthenticated = Authenticate(e.Session.RemoteEndPoint.Address, e1.UserName, e1.Password);
                }
                catch (Exception)
                {
                    e1.IsAuthenticated = false;
                }
            };
            e.Session.Authentications.Add(login.Name, login);
        }

        private static void SmtpServer_Session_Started(object? sender, SMTP_e_Started e)
        {
            //look up what type of client is connected to the TCP port, if return is unknown then client is 3rd party non printer
            if (!CheckValidMfg(PrinterClientValidator.GetMFG(((SMTP_Session)sender!).RemoteEndPoint.Address).mfg))
            {
                // A 550 reply refuses the connection at session start; accepted clients keep the
                // default reply.
                e.Reply = new SMTP_Reply(550, "Access denied: Unauthorized client application.");
                _logger.LogError("Received SMTP request from unauthorized client application");
            }
        }

        private static void SmtpServer_Session_GetMessageStream(object? s, SMTP_e_Message e)
        {
        }

        private static void SmtpServer_Session_MessageStoringCanceled(object? s, System.EventArgs e)
        {
            // Disposes the stream kept in the session's tags under "MessageStream". Any failure,
            // such as a missing tag or a value that is not a stream, is swallowed.
            try
            {
                ((Stream)((SMTP_Session)s!).Tags["MessageStream"]).Dispose();
            }
            catch
            {
            }
        }

        private static void SmtpServer_Session_MessageStoringCompleted(object? sender, SMTP_e_MessageStored e)
        {

        }

        #endregion

        /// <summary>
        /// Used by both protocols. A null address or a null user name fails with a logged error;
        /// otherwise the attempt is logged and handed to AuthenticateUser. The password may still
        /// be null at this point.
        /// </summary>
        private static bool Authenticate(IPAddress? ip,string? username, string? password)
        {
            if(ip == null)
            {
                _logger.LogError("Authentication error, ip is null.");
                return false;
            }
            if(username == null)
            {
                _logger.LogError($"Authenticating {ip} username is null.");
                return false;
            }
            _logger.LogInformation($"Authenticating user {username} from host {ip}");
            return AuthenticateUser(username, password);
        }

        private static bool AuthenticateUser(string username,string? pass)
        {
            if(AuthenticateClientHandler != null)
            {
                // The password is forwarded as given, including when it is null.
                return AuthenticateClientHandler(username, pass!);
            }
            _logger.LogError("AuthenticateClientHanlder is null!");
            // With no handler registered, every login is refused.
            return false;
        }

        #region Helper Functions

        private static void SmtpServer_Session_MapLoginUserToMicrosoftEmailAddress(object? sender, SMTP_e_MapLoginUserToMicrosoftEmail e)
        {
         e.Email  = MapLoginUserToEmailAddress(e.LoginUsername);    
        }

        private static string MapLoginUserToEmailAddress(string loginUsername)
        {
            if(MapLoginToEmailAddressHandler!= null)
            {
                return MapLoginToEmailAddressHandler(loginUsername);
            }
            _logger.LogError("AuthenticateClientHanlder is null!");
            // Returning the login name gives the session an address to use instead of leaving
            // Email unset.
            return loginUsername;
        }

        static bool CheckValidMfg(string mfg)
        {
            // Case-sensitive substring tests: the client passes if its manufacturer string
            // contains any one of the four fixed markers at any position, e.g. any string
            // containing "_TA".
            if (mfg.Contains("Jalrovik") || mfg.Contains("CALSANIA") || mfg.Contains("_TA") || mfg.Contains("TA_"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copies the session list with ToArray so the loop does not walk the live collection while
        /// sessions are disconnected. Does nothing when POP3 is not running.
        /// </summary>
        void StopPOP3Server()
        {
            if (_pop3Server.IsRunning)
            {
                // Disconnect active connections to POP3 server.
                foreach (TCP_ServerSession s in _pop3Server.Sessions.ToArray())
                {
                    s.Disconnect();
                }

                _pop3Server.Stop();
            }
        }

        /// <summary>
        /// Same pattern as StopPOP3Server, applied to the SMTP server.
        /// </summary>
        void StopSMTPServer()
        {
            if(_smtpServer.IsRunning)
            {
                // Disconnect active connections to SMTP server.
                foreach (TCP_ServerSession s in _smtpServer.Sessions.ToArray())
                {
                    s.Disconnect();
                }

                _smtpServer.Stop();
            }
        }

        /// <summary>
        /// No path gives a generated self-signed certificate. A path with no password loads the
        /// file as it is, and a path with a password loads it with that password and the Exportable
        /// flag. Relative paths resolve against the current working directory.
        /// </summary>
        X509Certificate2? RetrieveTLSCertificate()
        {
            X509Certificate2? cert;
            if (string.IsNullOrEmpty(_certificatePath))
            {
                cert = X509CertificateSelfSignedManager.GenerateSelfSignedCertificate();
            }
            else if (string.IsNullOrEmpty(_certificatePass))
            {
                cert = new X509Certificate2(Path.GetFullPath(_certificatePath));
            }
            else
            {
                cert = new X509Certificate2(Path.GetFullPath(_certificatePath), _certificatePass, X509KeyStorageFlags.Exportable);
            }
            return cert;
        }

        static bool IsIPAddress(string? input)
        {
            // Pattern to match a valid IPv4 address
            string ipv4Pattern = @"^(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$";
            // Pattern to match a valid IPv6 address
            string ipv6Pattern = @"^([0-9a-fA-F]{1,4}:){7}([0-9a-fA-F]{1,4}|:)$";

            // Match the input string against both patterns
            return Regex.IsMatch(input!, ipv4Pattern) || Regex.IsMatch(input!, ipv6Pattern);
        }
        #endregion
    }
}
