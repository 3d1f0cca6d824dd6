namespace EllaNo.Core.Interfaces;

public interface IMSALUserManager
{
    Task<bool> Initialize();
    byte[] GetTokenCache();
    void SetTokenCache(byte[] data);
    Task<bool> DeleteUsers(List<string> userEmails);
    Task DebugReadCacheUsers();
}
