using Microsoft.Identity.Client;

namespace EllaNo.Core
{
    /// <summary>
    /// Forwards MSAL token cache before and after access notifications to delegates the caller
    /// supplies.
    /// </summary>
    public class TokenCacheIPC
    {
        private readonly Interfaces.TokenCacheAccessDelegate _beforeAccessDelegate = null;
        private readonly Interfaces.TokenCacheAccessDelegate _afterAccessDelegate = null;
        public TokenCacheIPC(ITokenCache tokenCache, Interfaces.TokenCacheAccessDelegate beforeAccessDelegate, Interfaces.TokenCacheAccessDelegate afterAccessDelegate)
        {
            _beforeAccessDelegate = beforeAccessDelegate;
            _afterAccessDelegate = afterAccessDelegate;
            // The delegates are assigned above first, so any notification fired through these
            // hooks finds them already set.
            tokenCache.SetBeforeAccess(BeforeAccessNotification);
            tokenCache.SetAfterAccess(AfterAccessNotification);
        }


        /// <summary>
        /// Passes token cache access notifications on to the caller's delegates.
        /// The before/after access delegates are defined in the function that calls this constructor.
        /// </summary>
        private void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            // A null delegate makes this notification a no-op; the same holds for the after-access
            // one.
            _beforeAccessDelegate?.Invoke(args);
        }

        private void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            _afterAccessDelegate?.Invoke(args);
        }
    }
}
