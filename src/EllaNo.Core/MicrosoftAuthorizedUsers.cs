/*
 * Thin async wrappers that fetch or refresh a user's cached token through MSALUserCache, keyed by
 * user name.
 */
using System.Threading.Tasks;

namespace EllaNo.Core
{
    internal static class MicrosoftAuthorizedUsers
    {
        public static async Task<string> GetToken(string username)
        {
            return await MSALUserCache.GetUserToken(username);
        }
        public static async Task<string> RefreshToken(string username)
        {
            return await MSALUserCache.RefreshUserToken(username);
        }
    }
}
