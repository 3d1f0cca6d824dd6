using Microsoft.Identity.Client;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace EllaNo.Core
{
    public class MSALUIUserRegistration
    {
        // Should be consistent
        private static String APP_CLIENT_ID = "28556463-b815-4370-a0c1-110220142e83";

        private static readonly String[] AZURE_APP_SCOPE = new string[] { "https://outlook.office.com/SMTP.Send", "https://outlook.office.com/POP.AccessAsUser.All", "offline_access" };

        private static Logger _logger = new Logger(LogAppComponent.UI, LogAppArea.Users);

        private static IPublicClientApplication _app = null;
        public static IPublicClientApplication App
        {
            get { return _app; }
        }

        // Cancellation of the MSAL Authorization. We need to cancel the authorization after a certain point because
        // Microsoft will also make a token cache entry for an authorization that spanned beyond 3 minutes. The CancellationToken
        // is used within MSAL's AquireTokenInteractive AND the cancellationtimer's timer_Elapsed function.
        private static CancellationTokenSource cancellationtoken = null;
        private static System.Timers.Timer cancellationtimer = new System.Timers.Timer();
        #region Token Cache

        public static async Task<Boolean> InitializeCache(Interfaces.TokenCacheAccessDelegate beforeAccess, Interfaces.TokenCacheAccessDelegate afterAccess)
        {
            _logger.SetLoggingLevel(Enums.LogLevels.Debug);

            // Build App Singleton
            if (_app == null)
            {
                _app = PublicClientApplicationBuilder.Create(APP_CLIENT_ID)
                    .WithAuthority(AzureCloudInstance.AzurePublic, "common", true)
                    .WithRedirectUri("http://localhost").Build();

                // Build TokenCacheIPC Singleton with before and after access callback activities required by the developer.
                new TokenCacheIPC(_app.UserTokenCache, beforeAccess, afterAccess);
            }
            return true;
        }
        #endregion Token Cache
        #region Azure AD User Registration
        public static async Task<(Boolean result, String UPN, String firstName, String lastName)> RegisterUser()
        {
            var tokens = await MicrosoftInteractiveOauth2Login();

            return (tokens.result, tokens.email, tokens.firstName, tokens.LastName);
        }

        /// <summary>
        /// Upon success returns (1) true, (2) email, (3) first name and (4) last name of the signed-in account
        /// </summary>
        private static async Task<(Boolean result, String email, String firstName, String LastName)> MicrosoftInteractiveOauth2Login()
        {
            try
            {
                Debug.WriteLine("Before authentication");
                cancellationtoken = new CancellationTokenSource();
                AuthenticationResult authResult = await _app.AcquireTokenInteractive(AZURE_APP_SCOPE)
                    .WithPrompt(Prompt.SelectAccount)
                    .ExecuteAsync(cancellationtoken.Token); // Cancel the token after certain time so that we don't get the unwanted side-effect of MSAL writing to the token cache after the Login is canceled.

                String claimemail = String.Empty;
                String claimfirstname = String.Empty;
                String claimlastname = String.Empty;

                List<Claim> claims = authResult.ClaimsPrincipal.Claims.ToList();
                claimemail = claims.Find(claim => claim.Type == "preferred_username").Value;
                foreach (var claim in authResult.ClaimsPrincipal.Claims.Where(claim => claim.Type == "name"))
                {
                    String[] name = claim.Value.Split(" ");

                    if (name.Length > 0)
                    {
                        claimfirstname = name[0];
                        claimlastname = name.Length > 1 ? String.Join(" ", name.Skip(1)) : String.Empty;
                    }
                }

                return (true, claimemail, claimfirstname, claimlastname);
            }
            catch (OperationCanceledException oce)
            {
                _logger.LogException(oce, "AquireTokenInteractive Timeout");
                return (false, "", "", "");
            }
            catch (MsalClientException mse)
            {
                _logger.LogException(mse, "MsalClientException");
                return (false, "", "", "");
            }
            catch (Exception e)
            {
                _logger.LogException(e, "AzureADRegistration.runnit()");
                return (false, "", "", "");
            }
            finally
            {
                // Place this instruction within a finally block so that it happens whether we are returning = (true/false).
                cancellationtoken = null;
            }
        }

        private static void CancellationTimerElapsed(Object sender, ElapsedEventArgs e)
        {
            // (1) This timer_elapsed method stops the cancellationtimer and (2) calls cancellationtoken.Cancel() when the timer reaches it's alotted time (30seconds). 
            cancellationtimer.Stop();

            // (2) 
            if (cancellationtoken != null && cancellationtoken.IsCancellationRequested == false)
                cancellationtoken.Cancel();
        }

        #endregion
    }
}
