using Microsoft.Identity.Client;

namespace EllaNo.Core.Interfaces;

/// <summary>
/// Passes on MSAL's token cache notifications (before and after the cache is accessed).
/// </summary>
public delegate void TokenCacheAccessDelegate(TokenCacheNotificationArgs args);

public interface IMSALUIUserManager
{
    Task<bool> Initialize(TokenCacheAccessDelegate beforeAccess, TokenCacheAccessDelegate afterAccess);
    Task<RegisteredUser> RegisterUser();
}
