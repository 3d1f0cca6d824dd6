/*
 * Handles requests from the WPF client to a Windows connector service on the local machine, over a
 * named pipe. Every public exchange follows one script: take the machine-wide mutex, connect to
 * the pipe within five seconds, read the greeting the service sends first and compare it with
 * SERVICE_BANNER, then write one JSON ServiceOperationRequest (an operation name plus a string
 * payload) and read back one JSON ServiceOperationResponse. The two token-cache callbacks use this
 * script to load and store the MSAL token cache through the service. The mail-server and user
 * methods first ask the Service Control Manager whether the service is running, and they turn
 * every failure into a ServiceOperationResponse instead of throwing. StartService, StopService and
 * IsServiceRunning manage the Windows service itself by its name, without the pipe.
 */
namespace ExchangeOnlineUtilityWPFGUI;

using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using SolveLor.Entities.Models;
using EllaNo.Core;
using EllaNo.Core.Shared;
using Microsoft.Identity.Client;

/// <summary>
/// Holds no instance state; the mutex, logger and names below are shared by every caller in the
/// process.
/// </summary>
public static class NamedPipeClient
{
    /// <summary>
    /// The Global\ prefix puts this mutex in the machine-wide namespace, so every process and
    /// session that opens the same name shares one lock, not just threads in this process. Each
    /// exchange takes it before connecting and releases it in finally, so only one holder talks
    /// over the pipe at a time. It is created unowned, so the first WaitOne acquires it.
    /// </summary>
    private static readonly Mutex PipeMutex = new Mutex(false, "Global\\JalrovikExchangeOnlineConnectorAppPipeMutex");

    /// <summary>
    /// Used by the mail-server, user and service-management methods. The two token-cache callbacks
    /// each create a local logger with the parameterless constructor, and that local hides this
    /// field inside them.
    /// </summary>
    private static Logger logger = new Logger(LogAppComponent.IPC, LogAppArea.Client);

    // Connector service name
    private const string ConnectorServiceName = "ExchangeOnlineConnectorService";
    /// <summary>
    /// Must equal the name the service listens on; every NamedPipeClientStream below connects to it
    /// on the local machine, server ".".
    /// </summary>
    private const string PipeName = "JalrovikExchangeOnlineConnectorAppPipe";
    /// <summary>
    /// The exact greeting the service writes first on each new connection. The comparison with ==
    /// is ordinal and case-sensitive, so any other first string, even one differing only in case or
    /// a trailing space, counts as an unverified server and no request is sent.
    /// </summary>
    private const string SERVICE_BANNER = "+EXCHANGE ONLINE CONNECTOR SERVICE";

    /// <summary>
    /// Reports only whether the service is in the Running state, via IsServiceRunning; no pipe
    /// exchange or mutex is involved. The method contains no await, so the task it returns is
    /// already complete.
    /// </summary>
    public static async Task<bool> CheckServiceStatus()
    {
        return IsServiceRunning();
    }

    /// <summary>
    /// MSAL before-access callback: fetches the serialized cache from the service and loads it into
    /// args.TokenCache. Every failure is logged and swallowed, so the callback itself does not
    /// throw from the pipe part; bytes then stays null and is still passed to DeserializeMsalV3.
    /// </summary>
    public static void IPCBeforeTokenAccess(TokenCacheNotificationArgs args)
    {

        Logger logger = new Logger();

        // Stays null unless a non-empty payload arrives and decodes; every failure path leaves it
        // null for the load at the end.
        byte[] bytes = null;
        try
        {
            // Blocks the calling thread, with no timeout, until the named mutex is free.
            PipeMutex.WaitOne();
            // The Impersonation level allows the service to act under this client's identity while
            // serving the request.
            using var pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Impersonation);
            // Waits up to 5000 ms for the pipe. If no server is listening by then, the
            // TimeoutException goes to the catch below, and the cache is loaded from null.
            pipeClient.Connect(5000);
            var ss = new StreamString(pipeClient);

            // The service speaks first, so the client reads its greeting before writing anything;
            // this keeps both sides in step. With a wrong greeting, no cache data is ever
            // requested.
            string connectionBanner = ss.ReadString();
            if (connectionBanner == SERVICE_BANNER)
            {
                // A read request carries only the operation name, with an empty payload.
                string jsonRequest = JsonSerializer.Serialize(new ServiceOperationRequest("token-cache-read", String.Empty));
                ss.WriteString(jsonRequest);

                string jsonResponse = ss.ReadString();
                var response = JsonSerializer.Deserialize<ServiceOperationResponse>(jsonResponse);

                // Both null and empty Data mean the service returned no cache, and bytes stays
                // null in that case. Convert.FromBase64String would throw on null.
                if (response.Data == String.Empty || response.Data == null)
                {
                    bytes = null;
                }
                else
                {
                    // Data is decoded as Base64, the same encoding IPCAfterTokenAccess uses when
                    // it sends the cache. Malformed text throws FormatException, which the catch
                    // below handles with bytes still null.
                    bytes = Convert.FromBase64String(response.Data);
                }
               

                // Closed explicitly on each branch; the using declaration still disposes the
                // stream when control leaves the try.
                pipeClient.Close();
            }
            else
            {
                pipeClient.Close();
                logger.LogError("Service could not be verified");
            }
        }

        catch (Exception e)
        {
            // Covers connect timeouts, pipe I/O errors, JSON failures, a null response from
            // Deserialize and bad Base64 alike; nothing is rethrown.
            logger.LogError("Exception occurred: " + e.Message);
            logger.LogException(e);
        }
        finally
        {
            // Released in finally so that a failed exchange does not leave the mutex held and
            // block every later pipe call from any process.
            PipeMutex.ReleaseMutex();
        }

        // Runs after the mutex is released and outside the try, so it executes after success and
        // failure alike. Any exception it throws propagates to MSAL.
        args.TokenCache.DeserializeMsalV3(bytes); // This updates the tokencachehelper token object
    }

    /// <summary>
    /// MSAL after-access callback: when MSAL reports the cache changed, it sends the whole
    /// serialized cache to the service, the same store that IPCBeforeTokenAccess reads from. An
    /// unchanged cache causes no pipe traffic, and failures are only logged.
    /// </summary>
    public static void IPCAfterTokenAccess(TokenCacheNotificationArgs args)
    {
        // if the token cache has changed, send it to the service
        if (args.HasStateChanged)
        {

            Logger logger = new Logger();
            // Serialized before the mutex is taken, so the lock covers only the exchange. The
            // whole cache goes each time, not a change set.
            byte[] tCacheSerialized = args.TokenCache.SerializeMsalV3();
            try
            {
                // Same machine-wide lock as the read callback, so a cache write and a cache read
                // never overlap on the pipe.
                PipeMutex.WaitOne();

                // Base64 turns the binary blob into text for the JSON string payload; every 3
                // bytes become 4 characters, so a 3000-byte cache travels as 4000 characters.
                string tCacheBase64 = Convert.ToBase64String(tCacheSerialized);

                using var pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Impersonation);
                pipeClient.Connect(5000);

                var ss = new StreamString(pipeClient);

                // As in the read path, the greeting must match before the cache is sent; on a
                // mismatch this call stores the changed cache nowhere.
                string connectionBanner = ss.ReadString();
                if (connectionBanner == SERVICE_BANNER)
                {
                    // The Base64 cache text is the request payload, and the reply is read before
                    // the pipe is closed.
                    string jsonRequest = JsonSerializer.Serialize(new ServiceOperationRequest("token-cache-write", tCacheBase64));
                    ss.WriteString(jsonRequest);

                    string jsonResponse = ss.ReadString();
                    var response = JsonSerializer.Deserialize<ServiceOperationResponse>(jsonResponse);

                    pipeClient.Close();
                }
                else
                {
                    pipeClient.Close();
                    logger.LogError("Service could not be verified");
                }

                // Returning from inside the try still runs the finally block, so the mutex is
                // released on this path too.
                return;

            }
            catch (Exception e)
            {
                // Write failures are logged and not rethrown, so the token operation that
                // triggered this callback still completes.
                logger.LogError("Exception occurred: " + e.Message);
                logger.LogException(e);
            }
            finally
            {
                PipeMutex.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// Asks the service for the mail server's status. The mail-server and user methods after it
    /// share this shape and differ only in operation name and payload: a Service Control Manager
    /// check first, then the pipe exchange, with any failure mapped to a ServiceOperationResponse
    /// whose IsSuccess is false instead of an exception.
    /// </summary>
    public static async Task<ServiceOperationResponse> CheckMailServerStatus()
    {
        // Checked before the mutex, so a stopped or missing service is reported at once without
        // waiting on the lock or the 5-second connect timeout.
        if (!IsServiceRunning())
        {
            var errorResponse = CreateServiceDownResponse();
            logger.LogError("Service is not running");
            return errorResponse;
        }

        try
        {
            // WaitOne blocks the calling thread synchronously, without a timeout, before the first
            // await; awaiting starts only once the lock is held.
            PipeMutex.WaitOne();
            using var pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Impersonation);
            // Up to 5000 ms. The service can pass the SCM check and still not have its pipe open
            // yet; a timeout then lands in the catch as a ClientException response.
            await pipeClient.ConnectAsync(5000);

            var ss = new StreamString(pipeClient);

            string connectionBanner = await ss.ReadStringAsync();
            // A mismatched greeting is reported as ServiceDown, the same status as a stopped
            // service, so Status alone does not tell the two apart.
            if (connectionBanner == SERVICE_BANNER)
            {
                // Operation names are plain strings that must match the names the service
                // dispatches on.
                string jsonRequest = JsonSerializer.Serialize(new ServiceOperationRequest("mailserver-status", string.Empty));
                await ss.WriteStringAsync(jsonRequest);

                string jsonResponse = await ss.ReadStringAsync();
                // The service's response is returned unchanged, with its own Status, IsSuccess,
                // ErrorMessage and Data; callers have to check IsSuccess themselves.
                var response = JsonSerializer.Deserialize<ServiceOperationResponse>(jsonResponse);
                pipeClient.Close();
                return response;
            }
            else
            {
                pipeClient.Close();
                var errorResponse = CreateServiceDownResponse();
                logger.LogError("Service could not be verified");
                return errorResponse;
            }
        }
        catch (Exception e)
        {
            logger.LogError("Exception occurred: " + e.Message);
            logger.LogException(e);
            // The exception text goes only to the log; the returned response carries a generic
            // localized message.
            return CreateClientExceptionResponse(e);
        }
        finally
        {
            // Runs for every return inside the try, including the ServiceDown and exception
            // results. The early return above comes before the try and never took the mutex, so it
            // skips this.
            PipeMutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Same exchange as CheckMailServerStatus, with the mailserver-start operation. The mail server
    /// is started by the service, which must already be running; this is separate from
    /// StartService, which starts the Windows service itself.
    /// </summary>
    public static async Task<ServiceOperationResponse> StartMailServer()
    {
        if (!IsServiceRunning())
        {
            var errorResponse = CreateServiceDownResponse();
            logger.LogError("Service is not running");
            return errorResponse;
        }

        try
        {
            PipeMutex.WaitOne();
            using var pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Impersonation);
            await pipeClient.ConnectAsync(5000);

            var ss = new StreamString(pipeClient);

            string connectionBanner = await ss.ReadStringAsync();
            if (connectionBanner == SERVICE_BANNER)
            {
                string jsonRequest = JsonSerializer.Serialize(new ServiceOperationRequest("mailserver-start", string.Empty));
                await ss.WriteStringAsync(jsonRequest);

                string jsonResponse = await ss.ReadStringAsync();
                var response = JsonSerializer.Deserialize<ServiceOperationResponse>(jsonResponse);
                pipeClient.Close();
                return response;
            }
            else
            {
                pipeClient.Close();
                var errorResponse = CreateServiceDownResponse();
                logger.LogError("Service could not be verified");
                return errorResponse;
            }
        }
        catch (Exception e)
        {
            logger.LogError("Exception occurred: " + e.Message);
            logger.LogException(e);
            return CreateClientExceptionResponse(e);
        }
        finally
        {
            PipeMutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Like StartMailServer, but with mailserver-stop. It requires the connector service to be
    /// running, so it stops only the mail server and never the Windows service.
    /// </summary>
    public static async Task<ServiceOperationResponse> StopMailServer()
    {
        if (!IsServiceRunning())
        {
            var errorResponse = CreateServiceDownResponse();
            logger.LogError("Service is not running");
            return errorResponse;
        }

        try
        {
            PipeMutex.WaitOne();
            using var pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Impersonation);
            await pipeClient.ConnectAsync(5000);

            var ss = new StreamString(pipeClient);

            string connectionBanner = await ss.ReadStringAsync();
            if (connectionBanner == SERVICE_BANNER)
            {
                string jsonRequest = JsonSerializer.Serialize(new ServiceOperationRequest("mailserver-stop", string.Empty));
                await ss.WriteStringAsync(jsonRequest);

                string jsonResponse = await ss.ReadStringAsync();
                var response = JsonSerializer.Deserialize<ServiceOperationResponse>(jsonResponse);
                pipeClient.Close();
                return response;
            }
            else
            {
                pipeClient.Close();
                var errorResponse = CreateServiceDownResponse();
                logger.LogError("Service could not be verified");
                return errorResponse;
            }
        }
        catch (Exception e)
        {
            logger.LogError("Exception occurred: " + e.Message);
            logger.LogException(e);
            return CreateClientExceptionResponse(e);
        }
        finally
        {
            PipeMutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Issues mailserver-restart as one request instead of calling StopMailServer and then
    /// StartMailServer, so the lock and the pipe are taken only once.
    /// </summary>
    public static async Task<ServiceOperationResponse> RestartMailServer()
    {
        if (!IsServiceRunning())
        {
            var errorResponse = CreateServiceDownResponse();
            logger.LogError("Service is not running");
            return errorResponse;
        }

        try
        {
            PipeMutex.WaitOne();
            using var pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Impersonation);
            await pipeClient.ConnectAsync(5000);

            var ss = new StreamString(pipeClient);

            string connectionBanner = await ss.ReadStringAsync();
            if (connectionBanner == SERVICE_BANNER)
            {
                string jsonRequest = JsonSerializer.Serialize(new ServiceOperationRequest("mailserver-restart", string.Empty));
                await ss.WriteStringAsync(jsonRequest);

                string jsonResponse = await ss.ReadStringAsync();
                var response = JsonSerializer.Deserialize<ServiceOperationResponse>(jsonResponse);
                pipeClient.Close();
                return response;
            }
            else
            {
                pipeClient.Close();
                var errorResponse = CreateServiceDownResponse();
                logger.LogError("Service could not be verified");
                return errorResponse;
            }
        }
        catch (Exception e)
        {
            logger.LogError("Exception occurred: " + e.Message);
            logger.LogException(e);
            return CreateClientExceptionResponse(e);
        }
        finally
        {
            PipeMutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Requests the current mail server settings. Whatever the service puts in Data is handed back
    /// unparsed.
    /// </summary>
    public static async Task<ServiceOperationResponse> GetMailServerSettings()
    {
        if (!IsServiceRunning())
        {
            var errorResponse = CreateServiceDownResponse();
            logger.LogError("Service is not running");
            return errorResponse;
        }

        try
        {
            PipeMutex.WaitOne();
            using var pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Impersonation);
            await pipeClient.ConnectAsync(5000);

            var ss = new StreamString(pipeClient);

            string connectionBanner = await ss.ReadStringAsync();
            if (connectionBanner == SERVICE_BANNER)
            {
                string jsonRequest = JsonSerializer.Serialize(new ServiceOperationRequest("mailserver-settings-get", string.Empty));
                await ss.WriteStringAsync(jsonRequest);

                string jsonResponse = await ss.ReadStringAsync();
                var response = JsonSerializer.Deserialize<ServiceOperationResponse>(jsonResponse);
                pipeClient.Close();
                return response;
            }
            else
            {
                pipeClient.Close();
                var errorResponse = CreateServiceDownResponse();
                logger.LogError("Service could not be verified");
                return errorResponse;
            }
        }
        catch (Exception e)
        {
            logger.LogError("Exception occurred: " + e.Message);
            logger.LogException(e);
            return CreateClientExceptionResponse(e);
        }
        finally
        {
            PipeMutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Sends new mail server settings to the service with mailserver-settings-change.
    /// </summary>
    public static async Task<ServiceOperationResponse> ConfigureMailServer(MailServerSettings settings)
    {
        if (!IsServiceRunning())
        {
            var errorResponse = CreateServiceDownResponse();
            logger.LogError("Service is not running");
            return errorResponse;
        }

        try
        {
            PipeMutex.WaitOne();
            // Serialized inside the try, so a serialization failure becomes a ClientException
            // response. The JSON text is then placed as a string inside the request, so it ends up
            // nested: an inner object {"a":1} travels as the escaped string "{\"a\":1}".
            string serverSettingsJson = JsonSerializer.Serialize(settings);

            using var pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Impersonation);
            await pipeClient.ConnectAsync(5000);

            var ss = new StreamString(pipeClient);

            string connectionBanner = await ss.ReadStringAsync();
            if (connectionBanner == SERVICE_BANNER)
            {
                string jsonRequest = JsonSerializer.Serialize(new ServiceOperationRequest("mailserver-settings-change", serverSettingsJson));
                await ss.WriteStringAsync(jsonRequest);

                string jsonResponse = await ss.ReadStringAsync();
                var response = JsonSerializer.Deserialize<ServiceOperationResponse>(jsonResponse);
                pipeClient.Close();
                return response;
            }
            else
            {
                pipeClient.Close();
                var errorResponse = CreateServiceDownResponse();
                logger.LogError("Service could not be verified");
                return errorResponse;
            }
        }
        catch (Exception e)
        {
            logger.LogError("Exception occurred: " + e.Message);
            logger.LogException(e);
            return CreateClientExceptionResponse(e);
        }
        finally
        {
            PipeMutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Fetches users with users-get. The response, including its Data text, is returned for the
    /// caller to interpret.
    /// </summary>
    public static async Task<ServiceOperationResponse> GetAllUsers()
    {
        if (!IsServiceRunning())
        {
            var errorResponse = CreateServiceDownResponse();
            logger.LogError("Service is not running");
            return errorResponse;
        }

        try
        {
            PipeMutex.WaitOne();
            using var pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Impersonation);
            await pipeClient.ConnectAsync(5000);

            var ss = new StreamString(pipeClient);

            string connectionBanner = await ss.ReadStringAsync();
            if (connectionBanner == SERVICE_BANNER)
            {
                string jsonRequest = JsonSerializer.Serialize(new ServiceOperationRequest("users-get", string.Empty));
                await ss.WriteStringAsync(jsonRequest);

                string jsonResponse = await ss.ReadStringAsync();
                var response = JsonSerializer.Deserialize<ServiceOperationResponse>(jsonResponse);
                pipeClient.Close();
                return response;
            }
            else
            {
                pipeClient.Close();
                var errorResponse = CreateServiceDownResponse();
                logger.LogError("Service could not be verified");
                return errorResponse;
            }
        }
        catch (Exception e)
        {
            logger.LogError("Exception occurred: " + e.Message);
            logger.LogException(e);
            return CreateClientExceptionResponse(e);
        }
        finally
        {
            PipeMutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Adds a user via users-add, sending the User as nested JSON text built the same way as the
    /// settings in ConfigureMailServer.
    /// </summary>
    public static async Task<ServiceOperationResponse> CreateNewUser(User newUser)
    {
        if (!IsServiceRunning())
        {
            var errorResponse = CreateServiceDownResponse();
            logger.LogError("Service is not running");
            return errorResponse;
        }

        try
        {
            PipeMutex.WaitOne();
            // Serialized after the lock is taken and inside the try, so a failure here still
            // releases the mutex and returns a ClientException response.
            string newUserJson = JsonSerializer.Serialize(newUser);

            using var pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Impersonation);
            await pipeClient.ConnectAsync(5000);

            var ss = new StreamString(pipeClient);

            string connectionBanner = await ss.ReadStringAsync();
            if (connectionBanner == SERVICE_BANNER)
            {
                string jsonRequest = JsonSerializer.Serialize(new ServiceOperationRequest("users-add", newUserJson));
                await ss.WriteStringAsync(jsonRequest);

                string jsonResponse = await ss.ReadStringAsync();
                var response = JsonSerializer.Deserialize<ServiceOperationResponse>(jsonResponse);
                pipeClient.Close();
                return response;
            }
            else
            {
                pipeClient.Close();
                var errorResponse = CreateServiceDownResponse();
                logger.LogError("Service could not be verified");
                return errorResponse;
            }
        }
        catch (Exception e)
        {
            logger.LogError("Exception occurred: " + e.Message);
            logger.LogException(e);
            return CreateClientExceptionResponse(e);
        }
        finally
        {
            PipeMutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Sends the username itself as the payload rather than JSON, so the service receives the raw
    /// string in the request's data.
    /// </summary>
    public static async Task<ServiceOperationResponse> CheckExistingUsername(string username)
    {
        if (!IsServiceRunning())
        {
            var errorResponse = CreateServiceDownResponse();
            logger.LogError("Service is not running");
            return errorResponse;
        }

        try
        {
            PipeMutex.WaitOne();
            using var pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Impersonation);
            await pipeClient.ConnectAsync(5000);

            var ss = new StreamString(pipeClient);

            string connectionBanner = await ss.ReadStringAsync();
            if (connectionBanner == SERVICE_BANNER)
            {
                string jsonRequest = JsonSerializer.Serialize(new ServiceOperationRequest("users-check-existing-username", username));
                await ss.WriteStringAsync(jsonRequest);

                string jsonResponse = await ss.ReadStringAsync();
                var response = JsonSerializer.Deserialize<ServiceOperationResponse>(jsonResponse);
                pipeClient.Close();
                return response;
            }
            else
            {
                pipeClient.Close();
                var errorResponse = CreateServiceDownResponse();
                logger.LogError("Service could not be verified");
                return errorResponse;
            }
        }
        catch (Exception e)
        {
            logger.LogError("Exception occurred: " + e.Message);
            logger.LogException(e);
            return CreateClientExceptionResponse(e);
        }
        finally
        {
            PipeMutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Sends the email as a raw string payload with users-get-hashed-password; the service's answer
    /// is returned unaltered.
    /// </summary>
    public static async Task<ServiceOperationResponse> GetUsersHashPassword(string email)
    {
        if (!IsServiceRunning())
        {
            var errorResponse = CreateServiceDownResponse();
            logger.LogError("Service is not running");
            return errorResponse;
        }

        try
        {
            PipeMutex.WaitOne();
            using var pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Impersonation);
            await pipeClient.ConnectAsync(5000);

            var ss = new StreamString(pipeClient);

            string connectionBanner = await ss.ReadStringAsync();
            if (connectionBanner == SERVICE_BANNER)
            {
                string jsonRequest = JsonSerializer.Serialize(new ServiceOperationRequest("users-get-hashed-password", email));
                await ss.WriteStringAsync(jsonRequest);

                string jsonResponse = await ss.ReadStringAsync();
                var response = JsonSerializer.Deserialize<ServiceOperationResponse>(jsonResponse);
                pipeClient.Close();
                return response;
            }
            else
            {
                pipeClient.Close();
                var errorResponse = CreateServiceDownResponse();
                logger.LogError("Service could not be verified");
                return errorResponse;
            }
        }
        catch (Exception e)
        {
            logger.LogError("Exception occurred: " + e.Message);
            logger.LogException(e);
            return CreateClientExceptionResponse(e);
        }
        finally
        {
            PipeMutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Sends the whole edited User, serialized after the lock is taken, with the users-edit
    /// operation.
    /// </summary>
    public static async Task<ServiceOperationResponse> EditUser(User editedUser)
    {
        if (!IsServiceRunning())
        {
            var errorResponse = CreateServiceDownResponse();
            logger.LogError("Service is not running");
            return errorResponse;
        }

        try
        {
            PipeMutex.WaitOne();
            string editedUserJson = JsonSerializer.Serialize(editedUser);

            using var pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Impersonation);
            await pipeClient.ConnectAsync(5000);

            var ss = new StreamString(pipeClient);

            string connectionBanner = await ss.ReadStringAsync();
            if (connectionBanner == SERVICE_BANNER)
            {
                string jsonRequest = JsonSerializer.Serialize(new ServiceOperationRequest("users-edit", editedUserJson));
                await ss.WriteStringAsync(jsonRequest);

                string jsonResponse = await ss.ReadStringAsync();
                var response = JsonSerializer.Deserialize<ServiceOperationResponse>(jsonResponse);
                pipeClient.Close();
                return response;
            }
            else
            {
                pipeClient.Close();
                var errorResponse = CreateServiceDownResponse();
                logger.LogError("Service could not be verified");
                return errorResponse;
            }
        }
        catch (Exception e)
        {
            logger.LogError("Exception occurred: " + e.Message);
            logger.LogException(e);
            return CreateClientExceptionResponse(e);
        }
        finally
        {
            PipeMutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Sends every user to delete in a single request as one JSON array, so a batch costs one pipe
    /// exchange. JsonSerializer writes an empty list as [] and a null list as null.
    /// </summary>
    public static async Task<ServiceOperationResponse> DeleteUsers(List<User> usersToDelete)
    {
        if (!IsServiceRunning())
        {
            var errorResponse = CreateServiceDownResponse();
            logger.LogError("Service is not running");
            return errorResponse;
        }

        try
        {
            PipeMutex.WaitOne();
            string usersToDeleteJson = JsonSerializer.Serialize(usersToDelete);

            using var pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Impersonation);
            await pipeClient.ConnectAsync(5000);

            var ss = new StreamString(pipeClient);

            string connectionBanner = await ss.ReadStringAsync();
            if (connectionBanner == SERVICE_BANNER)
            {
                string jsonRequest = JsonSerializer.Serialize(new ServiceOperationRequest("users-delete", usersToDeleteJson));
                await ss.WriteStringAsync(jsonRequest);

                string jsonResponse = await ss.ReadStringAsync();
                var response = JsonSerializer.Deserialize<ServiceOperationResponse>(jsonResponse);
                pipeClient.Close();
                return response;
            }
            else
            {
                pipeClient.Close();
                var errorResponse = CreateServiceDownResponse();
                logger.LogError("Service could not be verified");
                return errorResponse;
            }
        }
        catch (Exception e)
        {
            logger.LogError("Exception occurred: " + e.Message);
            logger.LogException(e);
            return CreateClientExceptionResponse(e);
        }
        finally
        {
            PipeMutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Shared result for a stopped or missing service and for an unrecognised greeting. Data is set
    /// to an empty string rather than null, so callers that read it get "".
    /// </summary>
    private static ServiceOperationResponse CreateServiceDownResponse()
    {
        return new ServiceOperationResponse()
        {
            Status = ServiceOperationResultStatus.ServiceDown,
            ErrorMessage = ExchangeOnlineUtilityWPFGUI.Resources.Strings.PopupDialog_TextBox_WindowServiceUnreachable_Text,
            IsSuccess = false,
            Data = string.Empty
        };
    }

    /// <summary>
    /// Builds the result for any exception in a pipe exchange, with a generic localized message;
    /// the exception's details reach only the log written by the caller.
    /// </summary>
    private static ServiceOperationResponse CreateClientExceptionResponse(Exception ex)
    {
        return new ServiceOperationResponse()
        {
            Status = ServiceOperationResultStatus.ClientException,
            ErrorMessage = ExchangeOnlineUtilityWPFGUI.Resources.Strings.PopupDialog_TextBox_WindowServiceOperationError_Text,
            IsSuccess = false,
            Data = string.Empty
        };
    }

    #region Service Operations
    /// <summary>
    /// Starts the Windows connector service through the Service Control Manager and reports whether
    /// it reached Running within 20 seconds; no pipe or mutex is used. Only the Stopped state
    /// triggers a start: Running returns true at once, while paused or pending states return false
    /// without acting.
    /// </summary>
    public static bool StartService()
    {
        var timeout = TimeSpan.FromSeconds(20);

        try
        {
            // Binds to the service by its service name on the local machine; the using block
            // disposes the controller on every exit path.
            using (ServiceController sc = new ServiceController(ConnectorServiceName))
            {
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    return true; //service already running
                }
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    sc.Start();
                    // WaitForStatus refreshes the status until Running is seen. If that does not
                    // happen within 20 s, it throws System.ServiceProcess.TimeoutException, which
                    // the general catch below turns into false.
                    sc.WaitForStatus(ServiceControllerStatus.Running, timeout);

                    // Reads the refreshed status, so the result is true only if the service really
                    // ended up Running.
                    return sc.Status == ServiceControllerStatus.Running;
                }

                // Start-pending, stop-pending, paused and other transitional states land here;
                // false tells the caller that nothing was started.
                return false;
            }
        }
        catch (InvalidOperationException)
        {
            // ServiceController raises InvalidOperationException when no service with this name is
            // installed; any InvalidOperationException from Status or Start ends here.
            logger.LogFatal("Service not found! Could not start Jalrovik Exchange Online Connector service");
            return false;
        }
        catch (Exception ex)
        {
            // Any other failure, such as the 20-second wait timing out, is logged and reported as
            // false.
            logger.LogError("Error, could not start service. ex: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Counterpart of StartService: stops the connector service and waits up to 20 seconds for
    /// Stopped, reporting the outcome as a bool. Stopped returns true at once, Running or Paused is
    /// stopped, and pending states return false without acting.
    /// </summary>
    private static bool StopService()
    {
        var timeout = TimeSpan.FromSeconds(20);

        try
        {
            using (ServiceController sc = new ServiceController(ConnectorServiceName))
            {
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    return true; //service already stopped
                }
                if (sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.Paused)
                {
                    sc.Stop();
                    // Throws System.ServiceProcess.TimeoutException if Stopped is not reached in
                    // 20 s; the general catch then returns false.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                    return sc.Status == ServiceControllerStatus.Stopped;
                }

                return false;
            }
        }
        catch (InvalidOperationException)
        {
            logger.LogFatal("Service not found! Could not stop Jalrovik Exchange Online Connector service");
            return false;
        }
        catch (Exception ex)
        {
            logger.LogError("Error, could not stop service. ex: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Gate for every mail-server and user exchange and for CheckServiceStatus. Only the Running
    /// state counts, so a service that is starting, stopping or paused reads as not running.
    /// </summary>
    private static bool IsServiceRunning()
    {
        try
        {
            using (ServiceController sc = new ServiceController(ConnectorServiceName))
            {
                return sc.Status == ServiceControllerStatus.Running;
            }
        }
        catch (Exception)
        {
            // Any error, including a service that is not installed, counts as not running, so the
            // callers report ServiceDown instead of throwing.
            return false;
        }
    }
    #endregion
}
