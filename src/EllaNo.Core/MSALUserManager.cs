using EllaNo.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EllaNo.Core
{
    public class MSALUserManager : IMSALUserManager
    {
        public MSALUserManager()
        {

        }
        public async Task<bool> Initialize()
        {
            return await MSALUserCache.InitializeCache();
        }
        public byte[] GetTokenCache()
        {
            return MSALUserCache.GetTokenSerializedData();
        }
        public void SetTokenCache(byte[] data)
        {
            MSALUserCache.SetTokenSerializedData(data);
        }
        public async Task<bool> DeleteUsers(List<string> userEmails)
        {
            return await MSALUserCache.DeleteUsers(userEmails);
        }
        public async Task DebugReadCacheUsers()
        {
            Logger logger = new Logger(LogAppComponent.Service, LogAppArea.Users);
            logger.SetLoggingLevel(Enums.LogLevels.Debug);
            await MSALUserCache.ReadUserAccounts();

        }

    }
}
