/*
 * Runs a local control service that starts and manages a POP/SMTP mail server and answers one
 * request per named-pipe connection, but only from a client signed with the same certificate as
 * this process. The constructor resolves its services from Program.ServiceProvider and registers
 * provisional mail-server settings and login handlers. StartAsync then initializes mailUsers,
 * seeds a default server row with Id 1 if the server table is empty, starts the mail server from
 * that row and enters the pipe loop. Each request is routed by its Endpoint string to private
 * helpers that read or change the server row, the user table, the mail server's running state or
 * the mailUsers token cache. The reply is written back and the connection is dropped before the
 * next client is accepted.
 */
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text.Json;
using SolveLor.Entities.Models;
using EllaNo.Core;
using EllaNo.Core.Enums;
using EllaNo.Core.Interfaces;
using EllaNo.Core.Shared;
using SolveLor.Service;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Options;

namespace ExchangeOnlineConnectorUtility.Service;

/// <summary>
/// Owns the pipe listener and the mail-server lifecycle; one instance is expected per process,
/// because it assigns the static login handlers on MailServerManager.
/// </summary>
public class IntegrationServiceCoordinator
{
    /// <summary>
    /// Mail Server Logic Manager (POP/SMTP)
    /// </summary>
    private readonly IMailServerManager? mailServer;

    /// <summary>
    /// User table access used by the user endpoints; it is null when the provider has no
    /// registration, and the helpers that call it without `?.` would then throw.
    /// </summary>
    private readonly IEntityService<User>? userService;

    /// <summary>
    /// Communication to Microsoft Servers
    /// </summary>
    private readonly IMSALUserManager? mailUsers;

    /// <summary>
    /// Server-settings table; every reader here takes the first row it returns, and every writer
    /// upserts the row with Id 1.
    /// </summary>
    private readonly IEntityService<Server>? serverService;

    /// <summary>
    /// Sent first on every accepted connection, after the certificate check passes, so a client can
    /// confirm it reached this service before sending its request.
    /// </summary>
    private const string SERVICE_BANNER = "+EXCHANGE ONLINE CONNECTOR SERVICE";
    /// <summary>
    /// Fixed pipe name the client must open; the server side is created with room for a single
    /// instance, so clients are served one at a time.
    /// </summary>
    private const string PipeName = "JalrovikExchangeOnlineConnectorAppPipe";

    /// <summary>
    /// Resolves services from the static provider instead of constructor injection; anything
    /// unregistered stays null, and only a null mailUsers is logged here.
    /// </summary>
    public IntegrationServiceCoordinator()
    {
        try
        {
            // The `as` casts yield null rather than throwing when a registration is missing or has
            // an unexpected type.
            mailServer = Program.ServiceProvider?.GetService(typeof(IMailServerManager)) as IMailServerManager;
            userService = Program.ServiceProvider?.GetService(typeof(IEntityService<User>)) as IEntityService<User>;
            mailUsers = Program.ServiceProvider?.GetService(typeof(IMSALUserManager)) as IMSALUserManager;
            serverService = Program.ServiceProvider?.GetService(typeof(IEntityService<Server>)) as IEntityService<Server>;
            if (mailUsers == null)
            {
                Program.Logger?.LogFatal("mailUsers is null!");
            }
            // Registers provisional settings and the login handlers at construction, so they exist
            // even before StartAsync reads the database row.
            InitializeServerSettings();
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed, so the object is still built and later calls
            // find whichever fields were assigned before the failure.
            Program.Logger?.LogException(ex);
            Program.Logger?.LogError("Error: " + ex.Message);
        }
    }

    /// <summary>
    /// Long-running entry point that returns only on cancellation or on an unhandled failure. The
    /// steps run in a fixed order: initialize mailUsers, ensure a server row exists, start the mail
    /// server, then accept pipe clients until stoppingToken is cancelled.
    /// </summary>
    public async Task StartAsync(CancellationToken stoppingToken)
    {
        try
        {
            // mailUsers must be initialized before any endpoint touches its cache; a false result
            // is only logged and the service continues, but an exception stops StartAsync
            // entirely.
            var isSetup = await mailUsers.Initialize();
            if (!isSetup)
            {
                Program.Logger.LogError("Service failed to initialized cache!");
            }
        }
        catch (Exception ex)
        {
            // Returning here means the pipe loop never starts, so no client can reach the service
            // for the rest of this run.
            Program.Logger?.LogFatal("Error occurred when service is initializing mail users: " + ex.Message);
            return;
        }

        try
        {
            // Main loop for the IPC server to continuously handle incoming requests
            Server server = new Server();
            // Seeds defaults only on an empty table, so an existing row saved through
            // mailserver-settings-change is never overwritten at startup.
            if (serverService.FindAll().ToList().Count == 0)
            {
                Program.Logger.LogWarning("Service couldn't find preconfigured server settings. Configuring PC defaults.");

                var host = Dns.GetHostName();
                // Takes the host's IPv4 addresses, sorts them by their numeric Address value in
                // descending order and keeps the first. With no IPv4 address the chain throws
                // before the empty check, and the outer catch then ends StartAsync without a pipe
                // server.
                string? ipAddr = Dns.GetHostEntry(host).AddressList?.Where(i => i.AddressFamily == AddressFamily.InterNetwork).OrderByDescending(x => x.Address).FirstOrDefault(i => i.AddressFamily == AddressFamily.InterNetwork).ToString();

                if (String.IsNullOrEmpty(ipAddr))
                {
                    throw new ArgumentNullException();
                }

                // Default row: Id 1 so later upserts replace it, POP on 995 and SMTP on 587, SSL
                // on connect for both, and no certificate path or password.
                server.Id = 1;
                server.HostName = host;
                server.IPV4Address = ipAddr;
                server.PopPortNumber = 995;
                server.SmtpPortNumber = 587;
                server.POP_SSL_TLS = MailServerSecurityMode.SSLonConnect;
                server.SMTP_SSL_TLS = MailServerSecurityMode.SSLonConnect;
                server.CertificatePath = null;
                server.CertificatePassword = null;
                var entitySvc = Program.ServiceProvider?.GetService(typeof(IEntityService<Server>)) as IEntityService<Server>;
                bool result = entitySvc.Upsert(server);
                if (!result)
                {
                    Program.Logger?.LogFatal("Updated server settings entry in database.");
                }
                else
                {
                    Program.Logger?.LogFatal("Added servery settings entry in database.");
                }
            }

            // Start the service
            StartServer();

            // Each pass creates a fresh pipe instance, serves exactly one request and disposes it.
            // The loop itself starts the mail server beforehand from the stored row; that start
            // result is only logged inside StartServer.
            while (!stoppingToken.IsCancellationRequested)
            {
                // Create the Named Pipe server stream
                // Use async pipe creation and connection
                using (NamedPipeServerStream pipeServer = new NamedPipeServerStream(
        PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                {
                    try
                    {
                        // Wait for connection Async
                        try
                        {
                            // Passing stoppingToken lets service shutdown end the wait; the
                            // cancellation then reaches the catch further down that returns from
                            // StartAsync.
                            await pipeServer.WaitForConnectionAsync(stoppingToken);
                        }
                        catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
                        {
                            Program.Logger.LogWarning("Pipe connection wait was canceled unexpectedly...");
                            // A cancellation not caused by stoppingToken is treated as transient,
                            // and the loop starts over with a new pipe.
                            continue;
                        }

                        // Check that the client is signed with the same certificate as this service
                        using X509Certificate2? clientCert = PipeClientInspector.GetClientCertificateFromPipe(pipeServer.SafePipeHandle.DangerousGetHandle());
                        using X509Certificate2? ownCert = GetOwnSignerCertificate();
                        // Either certificate missing counts as a rejection: for example, an
                        // unsigned client or an unsigned service binary yields null and the client
                        // is dropped before the banner is sent.
                        if (clientCert == null || ownCert == null)
                        {
                            Program.Logger.LogFatal("Client application authorization failed due to certificate issue. Rejecting connection.");
                            if (pipeServer.IsConnected)
                            {
                                pipeServer.Disconnect();
                            }
                            continue;
                        }

                        // Identity is decided by comparing thumbprints only, after the
                        // normalization in CertsMatch.
                        if (!CertsMatch(clientCert, ownCert))
                        {
                            Program.Logger.LogFatal("Client application authorization failed. Rejecting connection.");
                            if (pipeServer.IsConnected)
                            {
                                pipeServer.Disconnect();
                            }
                            continue;
                        }

                        // All reads and writes after this point go through StreamString, so the
                        // client must use the same string framing.
                        StreamString ss = new StreamString(pipeServer);

                        // 1. Send banner / wait for Client
                        await ss.WriteStringAsync(SERVICE_BANNER);

                        // 2. Wait for request from IPC client
                        string clientReqJson = await ss.ReadStringAsync();

                        // A malformed JSON body throws here and is handled by the general catch
                        // below; a body that deserializes to null gets no reply and is just
                        // disconnected.
                        ServiceOperationRequest? clientReq = JsonSerializer.Deserialize<ServiceOperationRequest>(clientReqJson);
                        if (clientReq == null)
                        {
                            Program.Logger.LogFatal($"Could not parse request! Closing connection");
                            // Since we do not know operation just close the connection. They need to send a proper request
                            continue;
                        }

                        // Every case writes at most one reply and then uses continue, which runs
                        // the finally block (disconnect) and moves on to a new pipe instance.
                        switch (clientReq.Endpoint)
                        {
                            // Replies with the bare string OK rather than a serialized
                            // ServiceOperationResponse, so the client must handle both reply
                            // shapes.
                            case "service-check":
                                await ss.WriteStringAsync("OK");
                                continue;
                            case "service-restart":
                                await ss.WriteStringAsync("OK");
                                continue;
                            // On failure, the ServerResult value itself is serialized into Data so
                            // the client can tell a busy port from a certificate or address
                            // problem.
                            case "mailserver-start":
                                var result = StartServer();
                                if (result == ServerResult.Success)
                                {
                                    var startResponse = new ServiceOperationResponse(true);
                                    var startServerResponseJson = JsonSerializer.Serialize(startResponse);
                                    await ss.WriteStringAsync(startServerResponseJson);
                                }
                                else
                                {
                                    var startErrorResponse = new ServiceOperationResponse(false);
                                    var startResultJson = JsonSerializer.Serialize(result);
                                    startErrorResponse.Data = startResultJson;
                                    var startServerResponseJson = JsonSerializer.Serialize(startErrorResponse);
                                    await ss.WriteStringAsync(startServerResponseJson);
                                }
                                continue;
                            // A failed stop is reported through both a false success flag and a
                            // fixed error message.
                            case "mailserver-stop":
                                bool stopped = StopServer();
                                var response = new ServiceOperationResponse(stopped);
                                if (!stopped)
                                {
                                    response.ErrorMessage = "Internal Server Error. Could not stop.";
                                }
                                var serverStopJson = JsonSerializer.Serialize(response);
                                await ss.WriteStringAsync(serverStopJson);
                                continue;
                            case "mailserver-restart":
                                // Restart reloads settings from the database through StartServer,
                                // which is how changes saved by mailserver-settings-change take
                                // effect.
                                var restartResult = RestartServer();
                                if (restartResult == ServerResult.Success)
                                {
                                    var successResponse = new ServiceOperationResponse(true);
                                    var successResponseJson = JsonSerializer.Serialize(successResponse);
                                    await ss.WriteStringAsync(successResponseJson);
                                }
                                else
                                {
                                    var errResponse = new ServiceOperationResponse(false);
                                    var resultNumJson = JsonSerializer.Serialize(restartResult);
                                    errResponse.Data = resultNumJson;
                                    var errorResponseJson = JsonSerializer.Serialize(errResponse);
                                    await ss.WriteStringAsync(errorResponseJson);
                                }
                                continue;
                            case "mailserver-status":
                                var isRunning = CheckIsMailServerRunning();
                                var statusResponse = new ServiceOperationResponse(isRunning);
                                var statusResponseJson = JsonSerializer.Serialize(statusResponse);
                                await ss.WriteStringAsync(statusResponseJson);
                                continue;
                            // The tuple keeps apart a database failure (false) and a missing row
                            // (true with null); a missing row is still a successful reply, with
                            // DataGetMailServerSettings marking no settings.
                            case "mailserver-settings-get":
                                (bool success, MailServerSettings? mailServerSettings) = GetServerSettings();
                                if (success)
                                {
                                    var successServiceGetMailServerConfigResponse = new ServiceOperationResponse(true);
                                    if (mailServerSettings != null)
                                    {
                                        var resultData = new DataGetMailServerSettings(true, mailServerSettings);
                                        var getMailServerConfigResult = JsonSerializer.Serialize(resultData);
                                        successServiceGetMailServerConfigResponse.Data = getMailServerConfigResult;
                                    }
                                    else
                                    {
                                        Program.Logger.LogWarning("[mailserver-settings-get] Settings do not exist");
                                        var resultData = new DataGetMailServerSettings(false, null);
                                        var getMailServerConfigResult = JsonSerializer.Serialize(resultData);
                                        successServiceGetMailServerConfigResponse.Data = getMailServerConfigResult;
                                    }
                                    var successGetMailServerConfigResponseJson = JsonSerializer.Serialize(successServiceGetMailServerConfigResponse);
                                    await ss.WriteStringAsync(successGetMailServerConfigResponseJson);
                                }
                                else
                                {
                                    Program.Logger.LogError($"Error retrieving mail server settings");
                                    var errorServiceGetMailServerConfigResponse = new ServiceOperationResponse(false);
                                    errorServiceGetMailServerConfigResponse.ErrorMessage = "Internal Server Error. Service could not retrieve mail server configuration from database";
                                    var errorServiceGetMailServerConfigResponseJson = JsonSerializer.Serialize(errorServiceGetMailServerConfigResponse);
                                    await ss.WriteStringAsync(errorServiceGetMailServerConfigResponseJson);
                                }
                                continue;
                            case "mailserver-configure":
                                // Reapplies the settings from configuration and the host's IPv4
                                // address to the mail server, and re-registers the login handlers;
                                // the database row is not read here.
                                InitializeServerSettings();
                                await ss.WriteStringAsync("OK");
                                continue;
                            case "mailserver-settings-change":
                                // Saves the new settings and refreshes the login handlers, but
                                // does not restart the server; the running listener keeps its old
                                // ports until mailserver-start or mailserver-restart.
                                MailServerSettings? newMailServConfig = JsonSerializer.Deserialize<MailServerSettings?>(clientReq.Payload);
                                bool modifySettingsResponse = ConfigureServerSettings(newMailServConfig);
                                var modifySettingsResponseObj = new ServiceOperationResponse(modifySettingsResponse);
                                var modifySettingsResponseObjJson = JsonSerializer.Serialize(modifySettingsResponseObj);
                                await ss.WriteStringAsync(modifySettingsResponseObjJson);
                                continue;
                            case "users-get":
                                // Data carries the full user list, including each stored PINHash,
                                // serialized as a JSON string nested inside the response JSON.
                                List<User> usersList = GetUsers();
                                string usersListJson = JsonSerializer.Serialize(usersList);
                                var usersListSerRes = new ServiceOperationResponse(true);
                                usersListSerRes.Data = usersListJson;
                                var usersListSerResJson = JsonSerializer.Serialize(usersListSerRes);
                                await ss.WriteStringAsync(usersListSerResJson ?? "");
                                continue;
                            case "users-add":
                                // Only an exactly empty payload is rejected here; other malformed
                                // payloads fail during deserialization and end up in the general
                                // catch without a reply.
                                if (clientReq.Payload == String.Empty)
                                {
                                    var invalidFormat = new ServiceOperationResponse();
                                    invalidFormat.Status = ServiceOperationResultStatus.InvalidSchema;
                                    invalidFormat.ErrorMessage = "No user information was provided to be added";
                                    var invalidformatPayload = JsonSerializer.Serialize(invalidFormat);
                                    await ss.WriteStringAsync(invalidformatPayload ?? "");
                                    continue;
                                }
                                // AddUser always reports true, so the reply signals success
                                // whenever deserialization and the insert did not throw.
                                User newRegUser = JsonSerializer.Deserialize<User>(clientReq.Payload);
                                AddUser(newRegUser);
                                var addUserResponse = new ServiceOperationResponse(true);
                                var addUserResponseJson = JsonSerializer.Serialize(addUserResponse);
                                await ss.WriteStringAsync(addUserResponseJson ?? "");
                                continue;
                            case "users-check-existing-username":
                                if (clientReq.Payload == String.Empty)
                                {
                                    Program.Logger.LogError("Empty string");
                                    // This endpoint replies with the bare string ERR for an empty
                                    // payload, unlike the JSON InvalidSchema replies used by the
                                    // other user endpoints.
                                    await ss.WriteStringAsync("ERR");
                                    continue;
                                }
                                // The comparison is exact and case-sensitive: with an existing
                                // "Alice", a request for "alice" reports the name as free.
                                bool isTaken = CheckIfUsernameExists(clientReq.Payload);
                                if (isTaken)
                                {
                                    Program.Logger.LogWarning($"Username {clientReq.Payload} exists!");
                                }
                                var checkResponse = new ServiceOperationResponse(true);
                                var userExistsData = new DataCheckUserExists(isTaken);
                                var userExistsDataJson = JsonSerializer.Serialize(userExistsData);
                                checkResponse.Data = userExistsDataJson;
                                var checkResponseJson = JsonSerializer.Serialize(checkResponse);
                                await ss.WriteStringAsync(checkResponseJson ?? "");
                                continue;
                            case "users-get-hashed-password":
                                if (clientReq.Payload == String.Empty)
                                {
                                    Program.Logger.LogError("Empty user string");
                                    var errorHashPassword = new ServiceOperationResponse();
                                    errorHashPassword.Status = ServiceOperationResultStatus.InvalidSchema;
                                    errorHashPassword.ErrorMessage = "Client didn't supply email.";
                                    var errHashPasswordJson = JsonSerializer.Serialize(errorHashPassword);
                                    await ss.WriteStringAsync(errHashPasswordJson ?? "");
                                    continue;
                                }
                                // The payload is matched against EmailAddress, not UserName; an
                                // empty string return means no user matched.
                                string userHashedPassword = GetUsersHashedPassword(clientReq.Payload);
                                if (userHashedPassword != String.Empty)
                                {
                                    var hashResPass = new ServiceOperationResponse(true);
                                    // The hash is put into Data as is, not wrapped in further JSON
                                    // as the other Data values are.
                                    hashResPass.Data = userHashedPassword;
                                    var hashResPassJson = JsonSerializer.Serialize(hashResPass);
                                    await ss.WriteStringAsync(hashResPassJson);
                                }
                                else
                                {
                                    Program.Logger.LogWarning("Could not find hashed password for " + clientReq.Payload);
                                    var hashErr = new ServiceOperationResponse();
                                    hashErr.Status = ServiceOperationResultStatus.InternalServerError;
                                    hashErr.ErrorMessage = "Server couldn't resolve hash password.";
                                    var hashErrJson = JsonSerializer.Serialize(hashErr);
                                    await ss.WriteStringAsync(hashErrJson ?? "");
                                }
                                continue;
                            case "users-edit":
                                if (clientReq.Payload == String.Empty)
                                {
                                    Program.Logger.LogError("Empty user string");
                                    var errInvalid = new ServiceOperationResponse();
                                    errInvalid.Status = ServiceOperationResultStatus.InvalidSchema;
                                    errInvalid.ErrorMessage = "Client didn't supply email.";
                                    var errInvalidJson = JsonSerializer.Serialize(errInvalid);
                                    await ss.WriteStringAsync(errInvalidJson ?? "");
                                    continue;
                                }
                                // Update receives the whole deserialized User, so the client must
                                // send every field it wants kept, including Id.
                                User modifiedUser = JsonSerializer.Deserialize<User>(clientReq.Payload);
                                ModifyUser(modifiedUser);
                                var modUserRes = new ServiceOperationResponse(true);
                                var modUserResJson = JsonSerializer.Serialize(modUserRes);
                                await ss.WriteStringAsync(modUserResJson ?? "");
                                continue;
                            case "users-delete":
                                if (clientReq.Payload == String.Empty)
                                {
                                    Program.Logger.LogError("Empty user string");
                                    var errInvalid = new ServiceOperationResponse();
                                    errInvalid.Status = ServiceOperationResultStatus.InvalidSchema;
                                    errInvalid.ErrorMessage = "Client didn't supply email.";
                                    var errInvalidJson = JsonSerializer.Serialize(errInvalid);
                                    await ss.WriteStringAsync(errInvalidJson ?? "");
                                    continue;
                                }
                                // The payload is a JSON array of users; DeleteUser removes them by
                                // Id locally and by EmailAddress from the mailUsers cache.
                                List<User> delUsers = JsonSerializer.Deserialize<List<User>>(clientReq.Payload);
                                bool deleteUsersRes = await DeleteUser(delUsers);
                                var delUserRes = new ServiceOperationResponse(deleteUsersRes);
                                var delUserResJson = JsonSerializer.Serialize(delUserRes);
                                await ss.WriteStringAsync(delUserResJson ?? "");
                                continue;
                            case "token-cache-read":
                                var tokenCacheReadLogger = new Logger(LogAppComponent.Service, LogAppArea.Persistence);
                                tokenCacheReadLogger.SetLoggingLevel(LogLevels.Warning);
                                // An empty string in Data means either an empty cache or a read
                                // failure; the response is success in both cases.
                                string cacheDataStr = ReadTokenCacheStr();
                                var tokenCacheReadResponse = new ServiceOperationResponse(true);
                                tokenCacheReadResponse.Data = cacheDataStr;
                                var tokenCacheReadResponseJson = JsonSerializer.Serialize(tokenCacheReadResponse);
                                await ss.WriteStringAsync(tokenCacheReadResponseJson ?? "");
                                continue;
                            case "token-cache-write":
                                var tokenCacheWriteLogger = new Logger(LogAppComponent.Service, LogAppArea.Persistence);
                                tokenCacheWriteLogger.SetLoggingLevel(LogLevels.Warning);
                                if (clientReq.Payload == String.Empty)
                                {
                                    Program.Logger.LogError("Empty token cache provided");
                                    var errTokenCache = new ServiceOperationResponse();
                                    errTokenCache.Status = ServiceOperationResultStatus.InvalidSchema;
                                    errTokenCache.ErrorMessage = "Client didn't have any token cache data to write.";
                                    var errTokenCacheJson = JsonSerializer.Serialize(errTokenCache);
                                    await ss.WriteStringAsync(errTokenCacheJson ?? "");
                                    continue;
                                }
                                // The payload must be Base64 text; invalid Base64 makes
                                // WriteTokenCacheStr return false, which becomes the response's
                                // success flag.
                                bool writeRes = WriteTokenCacheStr(clientReq.Payload);
                                var tokenCacheWriteResponse = new ServiceOperationResponse(writeRes);
                                var tokenCacheWriteResponseJson = JsonSerializer.Serialize(tokenCacheWriteResponse);
                                await ss.WriteStringAsync(tokenCacheWriteResponseJson ?? "");
                                continue;
                            // Unknown endpoints get no reply at all; the client sees the
                            // connection close after the finally block runs.
                            default:
                                Program.Logger.LogWarning($"Received other client request: {clientReq}");
                                continue;
                        }
                    }
                    catch (IOException ioEx)
                    {
                        // A client that disconnects mid-exchange lands here, and the loop keeps
                        // serving new connections.
                        Program.Logger.LogError("Pipe I/O ERROR: " + ioEx.Message);
                        continue;
                    }
                    catch (OperationCanceledException)
                    {
                        // Reached when stoppingToken cancels the connection wait, which is the
                        // normal shutdown path out of StartAsync.
                        Program.Logger.LogError("Operation cancelled. Shutting down pipe server.");
                        return;
                    }
                    catch (Exception ex)
                    {
                        Program.Logger.LogError("Unexpected Error: " + ex.Message);
                        continue;
                    }
                    finally
                    {
                        // Runs on every path, including continue and return, so the single allowed
                        // pipe instance is released before the using block disposes it.
                        if (pipeServer.IsConnected)
                        {
                            pipeServer.Disconnect();
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Failures while seeding the default row or starting the mail server end up here,
            // after which StartAsync finishes without a pipe server.
            Program.Logger.LogError("Exception occurred: " + ex.Message);
        }
    }

    /// <summary>
    /// Called from the constructor and by the mailserver-configure endpoint; it can be called again
    /// safely because each call overwrites the handlers and the mail-server configuration.
    /// </summary>
    private void InitializeServerSettings()
    {
        try
        {
            // These two run first, so if either options object is missing the exception skips the
            // mail-server configuration and the handler registration below.
            ConfigureSOAPClient();
            ConfigureMicrosoftServers();

            var host = Dns.GetHostName();
            // Same IPv4 selection as the default-row seeding in StartAsync, so both pick the same
            // address on a given host.
            string? ipAddr = Dns.GetHostEntry(host)
                .AddressList?
                .Where(i => i.AddressFamily == AddressFamily.InterNetwork) // Filter for IPv4 addresses
                .OrderByDescending(x => x.Address)
                .FirstOrDefault(i => i.AddressFamily == AddressFamily.InterNetwork)
                .ToString();

            if (String.IsNullOrEmpty(ipAddr))
            {
                throw new ArgumentNullException();
            }

            // Provisional configuration on POP 110 and SMTP 25 with no security and no
            // certificate; StartServer replaces it with the stored row before the server actually
            // starts.
            mailServer.Configure(ipAddr, 110, 25, MailServerSecurityMode.None, MailServerSecurityMode.None, null, null);
            var userService = Program.ServiceProvider?.GetService(typeof(IEntityService<User>)) as IEntityService<User>;
            // Looks up the first user whose UserName matches exactly and checks the password
            // against that user's PINHash; an unknown user returns false. The full table is read
            // on every login attempt.
            MailServerManager.AuthenticateClientHandler = (username, password) =>
            {
                var users = userService.FindAll().ToList();
                foreach (var user in users)
                {
                    if (user.UserName == username)
                    {
                        // Passwords are stored hashed. Convert the string to a SecureString and verify it against the hashed password.
                        var securePassword = ConvertToSecureString(password);
                        return PasswordPBKDF2Hasher.VerifySHA256(securePassword, user.PINHash);
                    }
                }

                return false;
            };
            // Turns a login name into the stored EmailAddress; an unmatched name is returned
            // unchanged, so a login already given as an address passes straight through.
            MailServerManager.MapLoginToEmailAddressHandler = (loginUsername) =>
            {
                var users = userService.FindAll().ToList();
                foreach (var user in users)
                {
                    if (user.UserName == loginUsername)
                    {
                        return user.EmailAddress;
                    }
                }
                return loginUsername;
            };
        }
        catch (Exception ex)
        {
            Console.WriteLine("Exception: " + ex.Message);
            Program.Logger?.LogError("Exception: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns (true, settings) for the first row, (true, null) when the table is empty and (false,
    /// null) on any exception.
    /// </summary>
    private (bool, MailServerSettings?) GetServerSettings()
    {
        try
        {
            var retrievedServerReg = serverService.FindAll().ToList().FirstOrDefault();
            if (retrievedServerReg == null)
            {
                Program.Logger.LogWarning("Could not find any server database information");
                return (true, null);
            }
            // A null PopPortNumber or SmtpPortNumber makes .Value throw, which the catch turns
            // into the (false, null) failure result.
            var actualServerObj = new MailServerSettings(retrievedServerReg.IPV4Address, retrievedServerReg.PopPortNumber.Value, retrievedServerReg.SmtpPortNumber.Value, retrievedServerReg.POP_SSL_TLS, retrievedServerReg.SMTP_SSL_TLS, retrievedServerReg.CertificatePath, retrievedServerReg.CertificatePassword);
            return (true, actualServerObj);
        }
        catch (Exception ex)
        {
            Program.Logger.LogError("Failed to get server settings from DB");
            Program.Logger.LogException(ex);
            return (false, null);
        }
    }

    /// <summary>
    /// Returns true only after the upsert and the handler re-registration both run without
    /// throwing; a null settings argument throws on first use and gives false.
    /// </summary>
    private bool ConfigureServerSettings(MailServerSettings? settings)
    {
        try
        {
            Server newServerConfig = new Server();
            // Fixed Id 1 makes the upsert replace the row seeded at startup instead of adding a
            // second one, which matters because readers take only the first row.
            newServerConfig.Id = 1;
            newServerConfig.IPV4Address = settings.IpAddress;
            newServerConfig.HostName = Dns.GetHostName();
            newServerConfig.PopPortNumber = settings.Pop3Port;
            newServerConfig.SmtpPortNumber = settings.SmtpPort;
            newServerConfig.POP_SSL_TLS = settings.Pop3SmtpSecurityMode;
            newServerConfig.SMTP_SSL_TLS = settings.SmtpSecurityMode;
            newServerConfig.CertificatePath = settings.CertificatePath;
            newServerConfig.CertificatePassword = settings.CertificatePassword;
            var entitySvc = Program.ServiceProvider?.GetService(typeof(IEntityService<Server>)) as IEntityService<Server>;
            bool result = entitySvc.Upsert(newServerConfig);
            if (!result)
            {
                Program.Logger?.LogFatal("Updated server settings entry in database.");
            }
            else
            {
                Program.Logger?.LogFatal("Added servery settings entry in database.");
            }

            // Register the mail server's login handlers again
            var userService = Program.ServiceProvider?.GetService(typeof(IEntityService<User>)) as IEntityService<User>;
            // Same handlers as in InitializeServerSettings, built from a freshly resolved user
            // service.
            MailServerManager.AuthenticateClientHandler = (username, password) =>
            {
                var users = userService.FindAll().ToList();
                foreach (var user in users)
                {
                    if (user.UserName == username)
                    {
                        // Passwords are stored hashed. Convert the string to a SecureString and verify it against the hashed password.
                        var securePassword = ConvertToSecureString(password);
                        return PasswordPBKDF2Hasher.VerifySHA256(securePassword, user.PINHash);
                    }
                }
                return false;
            };
            MailServerManager.MapLoginToEmailAddressHandler = (loginUsername) =>
            {
                var users = userService.FindAll().ToList();
                foreach (var user in users)
                {
                    if (user.UserName == loginUsername)
                    {
                        return user.EmailAddress;
                    }
                }
                return loginUsername;
            };

            return true;
        }
        catch (Exception ex)
        {
            Program.Logger.LogError("Error occurred when saving new settings: " + ex.Message);
            Program.Logger.LogException(ex);
            return false;
        }
    }

    /// <summary>
    /// Applies the first stored server row to mailServer and starts it. NotConfigured comes back
    /// when no row exists, OtherError on any exception, and otherwise whatever the mail server's
    /// StartServer reports.
    /// </summary>
    private ServerResult StartServer()
    {
        ServerResult result;
        try
        {
            var server = serverService.FindAll().ToList().FirstOrDefault();
            if (server == null)
            {
                Program.Logger.LogFatal("Server is null when it should never be null! Failed to start server");
                return ServerResult.NotConfigured;
            }
            // The certificate password is stored encoded and is decoded through
            // X509CertificateProtector only at this point, just before it is handed to the mail
            // server.
            mailServer.Configure(
                server.IPV4Address,
                server.PopPortNumber.Value,
                server.SmtpPortNumber.Value,
                server.POP_SSL_TLS,
                server.SMTP_SSL_TLS,
                server.CertificatePath,
                X509CertificateProtector.DecodeString(server.CertificatePassword));

            // The switch below only logs; every result, including failures, is returned unchanged
            // to the caller.
            result = mailServer.StartServer();
            switch (result)
            {
                case ServerResult.POP3PortInUse:
                    Program.Logger.LogError($"Server did not start since POP3 port {server.PopPortNumber} already in use.");
                    break;
                case ServerResult.SMTPPortInUse:
                    Program.Logger.LogError($"Server did not start since SMTP port {server.SmtpPortNumber} already in use");
                    break;
                case ServerResult.WrongAddress:
                    Program.Logger.LogError($"Server did not start since server cannot bind to specified IP or hostname");
                    break;
                case ServerResult.NotConfigured:
                    Program.Logger.LogError($"Server did not start since it is not configured");
                    break;
                case ServerResult.TLSCertificate:
                    Program.Logger.LogError($"Server did not start since TLS certificate issue occurred.");
                    break;
                case ServerResult.OtherError:
                    Program.Logger.LogError("Server did not start successfully due to other error.");
                    break;
                case ServerResult.Success:
                    break;
                default:
                    Program.Logger.LogError("Server did not start successfully. Other fatal error.");
                    break;
            }
        }
        catch (Exception ex)
        {
            Program.Logger.LogError("Exception: " + ex.Message);
            return ServerResult.OtherError;
        }
        return result;
    }

    /// <summary>
    /// Returns the mail server's own stop result, or false if stopping throws.
    /// </summary>
    private bool StopServer()
    {
        try
        {
            var success = mailServer.StopServer();
            if (!success)
            {
                Program.Logger.LogError("Server did not stop successfully");
            }
            return success;
        }
        catch (Exception ex)
        {
            Program.Logger.LogError("Exception: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Stops only a running server and ignores that stop result, then returns the result of a full
    /// StartServer, which reads the database row again.
    /// </summary>
    private ServerResult RestartServer()
    {
        if (mailServer.IsRunning())
        {
            mailServer.StopServer();
        }

        return StartServer();
    }

    private bool CheckIsMailServerRunning()
    {
        return mailServer.IsRunning();
    }

    /// <summary>
    /// Copies the password into a read-only SecureString because the PBKDF2 verifier takes that
    /// type; a null password throws ArgumentNullException.
    /// </summary>
    private static SecureString ConvertToSecureString(string input)
    {
        if (input == null)
        {
            throw new ArgumentNullException(nameof(input));
        }

        var securePassword = new SecureString();
        foreach (var c in input)
        {
            securePassword.AppendChar(c);
        }

        securePassword.MakeReadOnly();
        return securePassword;
    }

    /// <summary>
    /// Always returns true; a failing Insert throws to the caller instead, and a null userService
    /// skips the insert silently.
    /// </summary>
    private bool AddUser(User newUser)
    {
        Console.WriteLine($"Adding new user {newUser}");
        userService?.Insert(newUser);
        // Prints every registered email address to the console after each insert.
        DebugListUsers();

        return true;
    }

    /// <summary>
    /// Deletes locally first, then from the mailUsers cache. A local failure returns false before
    /// the cache step runs, and users deleted before the failure stay deleted.
    /// </summary>
    private async Task<bool> DeleteUser(List<User> usersToDelete)
    {
        try
        {
            usersToDelete.ForEach((u) =>
            {
                userService?.Delete(u.Id);
            });
        }
        catch (Exception ex)
        {
            Program.Logger.LogError("Error deleting users from local db");
            Program.Logger.LogException(ex);
            return false;
        }

        try
        {
            // Users without an email address are left out, so the cache deletion only receives
            // non-empty addresses.
            var deleteEmails = usersToDelete.Where((u) => !String.IsNullOrEmpty(u.EmailAddress)).Select((u) => u.EmailAddress).ToList();
            var res = await mailUsers.DeleteUsers(deleteEmails);
            if (!res)
            {
                Program.Logger.LogWarning("Error deleting users from MS cache");
            }
        }
        catch (Exception ex)
        {
            Program.Logger.LogError("Exception occurred deleting users from MS cache");
            Program.Logger.LogException(ex);
            return false;
        }
        // A false result from the cache deletion is only logged, so the method still reports
        // success in that case.
        return true;
    }

    /// <summary>
    /// Always returns true; a failing Update throws to the caller.
    /// </summary>
    private bool ModifyUser(User modifiedUser)
    {
        userService?.Update(modifiedUser);
        return true;
    }

    private List<User> GetUsers()
    {
        return userService.FindAll().ToList();
    }

    /// <summary>
    /// Linear scan over the whole user table with ordinal, case-sensitive equality.
    /// </summary>
    private bool CheckIfUsernameExists(string newUsername)
    {
        var allUsers = userService.FindAll().ToList();
        foreach (var user in allUsers)
        {
            if (user.UserName == newUsername)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the PINHash of the first user whose EmailAddress equals the argument exactly, or an
    /// empty string when none matches.
    /// </summary>
    private string GetUsersHashedPassword(string email)
    {
        var allUsers = userService.FindAll().ToList();
        foreach (var user in allUsers)
        {
            if (user.EmailAddress == email)
                return user.PINHash;
        }
        return string.Empty;
    }

    private void DebugListUsers()
    {
        Console.WriteLine("Listing all registered users");
        var allUsers = userService.FindAll().ToList();
        foreach (var user in allUsers)
        {
            Console.WriteLine("User: " + user.EmailAddress);
        }
    }

    /// <summary>
    /// Encodes the cache bytes as Base64 for the text-only pipe; for example, bytes 1, 2, 3 become
    /// "AQID". A null cache or a failure both give an empty string.
    /// </summary>
    private string? ReadTokenCacheStr()
    {
        try
        {
            byte[]? data = mailUsers.GetTokenCache();
            if (data != null)
            {
                return Convert.ToBase64String(data);
            }
            return string.Empty;
        }
        catch (Exception ex)
        {
            Program.Logger.LogError("Failed to read cache data");
            Program.Logger.LogException(ex);
            return string.Empty;
        }
    }

    /// <summary>
    /// Reverses the Base64 encoding of ReadTokenCacheStr: "AQID" becomes bytes 1, 2, 3, which then
    /// replace the mailUsers cache. A null argument returns false without touching the cache.
    /// </summary>
    private bool WriteTokenCacheStr(string? dataStr)
    {
        try
        {
            if (dataStr != null)
            {
                byte[] data = Convert.FromBase64String(dataStr);
                mailUsers.SetTokenCache(data);
                return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            Program.Logger.LogError("Failed to write cache data");
            Program.Logger.LogException(ex);
            return false;
        }
    }

    /// <summary>
    /// Public passthrough to the mailUsers cache listing, for diagnostics.
    /// </summary>
    public async Task DebugListUsersFromMSALCache()
    {
        await mailUsers.DebugReadCacheUsers();
    }

    /// <summary>
    /// Reads the signer certificate of this process's own executable; a missing path is logged, and
    /// the lookup is still attempted.
    /// </summary>
    public static X509Certificate2? GetOwnSignerCertificate()
    {
        var filePath = Environment.ProcessPath;
        if (filePath == null || filePath == string.Empty || filePath == "")
        {
            Program.Logger.LogFatal("Failed to find Environment.ProcessPath. It is empty!");
        }
        return GetSignerCertificate(filePath);
    }

    /// <summary>
    /// Extracts the certificate that signed the file; an unsigned or unreadable file is logged and
    /// returned as null, which the pipe loop treats as a rejection.
    /// </summary>
    public static X509Certificate2? GetSignerCertificate(string filePath)
    {
        try
        {
            var rawCert = X509Certificate.CreateFromSignedFile(filePath);
            return new X509Certificate2(rawCert);
        }
        catch (Exception ex)
        {
            Program.Logger.LogException(ex);
            Program.Logger.LogFatal("Failed to create X509 certificate!");
            return null;
        }
    }

    /// <summary>
    /// Reads SoapSettings from the options system and passes its port, TLS flag and timeout to
    /// PrinterClientValidator; a missing options registration throws on .Value.
    /// </summary>
    private void ConfigureSOAPClient()
    {
        var config = (Program.ServiceProvider?.GetService(typeof(IOptions<SoapSettings>)) as IOptions<SoapSettings>).Value;
        PrinterClientValidator.Configure(config.Port, config.UseTLS, config.Timeout);
    }

    /// <summary>
    /// Passes the upstream POP3 and SMTP hosts and ports from MicrosoftServerSettings to
    /// MicrosoftMailServers.
    /// </summary>
    private void ConfigureMicrosoftServers()
    {
        var config = (Program.ServiceProvider?.GetService(typeof(IOptions<MicrosoftServerSettings>)) as IOptions<MicrosoftServerSettings>).Value;
        MicrosoftMailServers.Configure(config.Pop3Host, config.Pop3Port, config.SmtpHost, config.SmtpPort);
    }

    /// <summary>
    /// Removes spaces and upper-cases the thumbprint, so "ab 12 cd" and "AB12CD" compare equal.
    /// </summary>
    private string Normalize(string thumbprint)
    {
        return thumbprint.Replace(" ", "").ToUpperInvariant();
    }

    /// <summary>
    /// Two certificates match when their normalized thumbprints are equal; no other certificate
    /// field is compared.
    /// </summary>
    private bool CertsMatch(X509Certificate2 cert1, X509Certificate2 cert2)
    {
        return Normalize(cert1.Thumbprint) == Normalize(cert2.Thumbprint);
    }
}
