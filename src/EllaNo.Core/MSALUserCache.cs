using EllaNo.Core;
using EllaNo.Core.Enums;
using Microsoft.Identity.Client;
using System.IO;
using System.Text.Json;
using Path = System.IO.Path;

namespace EllaNo.Core
{
    internal static class MSALUserCache
    {
        private static string APP_CLIENT_ID = "28556463-b815-4370-a0c1-110220142e83";
        private static readonly string[] AZURE_APP_SCOPE = { "https://outlook.office.com/SMTP.Send", "https://outlook.office.com/POP.AccessAsUser.All", "offline_access"};
        private static string CACHE_FILE_PATH = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\ExchangeConnectorUtility\\tokens\\msalcache.dat";

        private static IPublicClientApplication _app = null;
        public static IPublicClientApplication App { get { return _app; } }

        private static Logger _logger = new Logger(LogAppComponent.Service, LogAppArea.Users);

        public static async Task<bool> InitializeCache()
        {
            _logger.SetLoggingLevel(LogLevels.Debug);
            if (_app == null)
            {
                _app = PublicClientApplicationBuilder.Create(APP_CLIENT_ID)
                    .WithAuthority(AzureCloudInstance.AzurePublic, "common", true)
                    .WithRedirectUri("http://localhost")
                    .Build();

                fileCache = new SecureTokenCacheSerializer(CACHE_FILE_PATH);
                fileCache.EnableSerialization(_app.UserTokenCache);
            }
            return true;
        }
        public static byte[] GetTokenSerializedData()
        {
            return fileCache.GetSerializedTokenData();
        }
        public static void SetTokenSerializedData(byte[] data) //only used during transfer (import) of cache
        {
            if (data != null)
            {
                fileCache.SetSerializedTokenData(data);
            }
            else
            {
                _logger.LogError("Token data is null! Nothing to write.");
            }
        }
        public static async Task<(bool result, string accessToken, string refreshToken, string user)> AddUserToCache()
        {
            return await MicrosoftInteractiveOauth2Login(); //user is the users email
        }

        public static async Task<bool> DeleteUser(string user)
        {
            if (_app != null)
            {
                var existingAccounts = await _app.GetAccountsAsync();

                foreach (var acc in existingAccounts)
                {
                    if (acc.Username == user)
                    {                       
                        await _app.RemoveAsync(acc);
                        break;
                    }
                }

                return true;
            }
            else
            {
                _logger.LogWarning("Could not find " + user + " to be deleted!");
                return false;
            }
        }
        public static async Task<bool> DeleteUsers(List<string> users)
        {
            if (_app != null)
            {
                var existingAccounts = await _app.GetAccountsAsync();

                foreach (var acc in existingAccounts)
                {
                    if (users.Contains(acc.Username))
                    {
                        await _app.RemoveAsync(acc);
                    }
                }

                return true;
            }
            else
            {
                _logger.LogFatal("Fatal error could not find MSAL app");
                return false;
            }
        }
        public static async Task<string> GetUserToken(string username)
        {
            string? accessToken = null;

            if (_app != null)
            {
                IEnumerable<IAccount> accounts = await _app.GetAccountsAsync();
                IAccount? account = null;

                foreach (var a in accounts)
                {
                    if (a.Username == username)
                    {
                        account = a;
                        break;
                    }
                }

                if (account != null)
                {
                    try
                    {
                        accessToken = (await _app.AcquireTokenSilent(AZURE_APP_SCOPE, account).ExecuteAsync()).AccessToken;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogException(ex);
                    }
                }
                else
                {
                    _logger.LogError("An account for " + username + " was not found");
                }
            }
            else
            {
                _logger.LogFatal("Application cache is null!!!");
            }

            return accessToken;
        } 
        public static async Task<string> RefreshUserToken(string username)
        {
            string? accessToken = null;
            if (_app != null)
            {
                IEnumerable<IAccount> accounts = await _app.GetAccountsAsync();
                IAccount? account = null;

                foreach (var a in accounts)
                {
                    if (a.Username == username)
                    {
                        account = a;
                        break;
                    }
                }
                if (account != null)
                {
                    try
                    {
                        accessToken = (await _app.AcquireTokenSilent(AZURE_APP_SCOPE, account).WithForceRefresh(true).ExecuteAsync()).AccessToken;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogException(ex);
                    }
                }
            }
            return accessToken;
        }
        private static async Task<(bool result, string accessToken, string refreshToken, string user)> MicrosoftInteractiveOauth2Login()
        {
            string accessToken = "";
            string refreshToken = "";
            string user = "";
            try
            {
                AuthenticationResult result = await _app.AcquireTokenInteractive(AZURE_APP_SCOPE).WithPrompt(Prompt.SelectAccount).ExecuteAsync();

                // Extract user info
                user = result.Account?.Username
                       ?? result.ClaimsPrincipal.Claims.FirstOrDefault(c => c.Type == "name")?.Value
                       ?? "Unknown";
                accessToken = result.AccessToken;
                var account = result.Account;
                // MSAL keeps the refresh token in its cache only: it is read from the serialized cache, under the signed-in account.
                using var cache = JsonDocument.Parse(fileCache.GetSerializedTokenData());
                foreach (var entry in cache.RootElement.GetProperty("RefreshToken").EnumerateObject())
                {
                    if (entry.Value.GetProperty("home_account_id").GetString() == account?.HomeAccountId?.Identifier)
                    {
                        refreshToken = entry.Value.GetProperty("secret").GetString();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
                return new(false, accessToken, refreshToken, user);
            }

            if(string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(refreshToken) || string.IsNullOrEmpty(user))
            {
                _logger.LogInformation($"One of the strings is empty access empty: {string.IsNullOrEmpty(accessToken)} refresh empty: {string.IsNullOrEmpty(refreshToken)} user: {user}");
                return new(false, accessToken, refreshToken, user);
            }

            return new(true, accessToken, refreshToken, user);
        }
        private static void CancellationTimerElapsed(Object? sender, System.Timers.ElapsedEventArgs e)
        {
            cancellationtimer.Stop();
            if (cancellationtoken != null && cancellationtoken.IsCancellationRequested == false)
            {
                cancellationtoken.Cancel();
            }
        }
        private static CancellationTokenSource? cancellationtoken = null;
        private static System.Timers.Timer cancellationtimer = new System.Timers.Timer();
        private static SecureTokenCacheSerializer fileCache = null;
        public static async Task ReadUserAccounts()
        {
            Logger serviceLogger = new Logger(LogAppComponent.Both, LogAppArea.Testing);
            serviceLogger.SetLoggingLevel(LogLevels.Debug);
            IEnumerable<IAccount> accounts = await _app.GetAccountsAsync();
            foreach (var account in accounts)
            {
                serviceLogger.LogInformation($"Account: {account.Username} | HomeAccountId: {account.HomeAccountId.Identifier}");
            }
        }
    }
    public class SecureTokenCacheSerializer
    {
        private readonly string _cacheFilePath;
        private Logger logger = new Logger(LogAppComponent.Service, LogAppArea.Users);
        public SecureTokenCacheSerializer(string cacheFilePath)
        {
            _cacheFilePath = cacheFilePath;
        }

        public void EnableSerialization(ITokenCache tokenCache)
        {
            tokenCache.SetBeforeAccess(BeforeAccessNotification);
            tokenCache.SetAfterAccess(AfterAccessNotification);
        }
        public byte[] GetSerializedTokenData()
        {
            try
            {
                if (File.Exists(_cacheFilePath))
                {
                    var encrypted = File.ReadAllBytes(_cacheFilePath);
                    return System.Security.Cryptography.ProtectedData.Unprotect(encrypted, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                }
                return null;
            }
            catch(Exception ex)
            {
                logger.LogError("Could not read token cache data");
                logger.LogException(ex);
                return null;
            }
        }
        public void SetSerializedTokenData(byte[] data)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_cacheFilePath));
                var encrypted = System.Security.Cryptography.ProtectedData.Protect(data, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                File.WriteAllBytes(_cacheFilePath, encrypted);
            }
            catch(Exception ex)
            {
                logger.LogError("Could not write token cache data");
                logger.LogException(ex);
            }
        }
        private void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            if (File.Exists(_cacheFilePath))
            {
                var encrypted = File.ReadAllBytes(_cacheFilePath);
                var data = System.Security.Cryptography.ProtectedData.Unprotect(encrypted, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                args.TokenCache.DeserializeMsalV3(data, shouldClearExistingCache: false);
            }
        }
        private void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            if (args.HasStateChanged)
            {
                var data = args.TokenCache.SerializeMsalV3();
                Directory.CreateDirectory(Path.GetDirectoryName(_cacheFilePath));
                var encrypted = System.Security.Cryptography.ProtectedData.Protect(data, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                File.WriteAllBytes(_cacheFilePath, encrypted);
            }
        }
    }
}
