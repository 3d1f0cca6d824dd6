using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace ExchangeOnlineUtilityMigration
{
    /// <summary>
    /// Provides methods to migrate token cache from version 1.0/1.1 to version 1.2.
    /// Token cache is stored at a different location that support multiple users on the same machine.
    /// </summary>
    public static class TokenMigrationHelper
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ProcessIdToSessionId(int dwProcessId, out uint pSessionId);

        [DllImport("Wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("Kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ImpersonateLoggedOnUser(IntPtr hToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool RevertToSelf();

        static readonly Guid FOLDERID_LocalAppData = new Guid("F1B32785-6FBA-4FCF-9D55-7B8E7F157091");

        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath(
            [MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
            uint dwFlags,
            IntPtr hToken,
            out IntPtr ppszPath);

        [DllImport("ole32.dll")]
        private static extern void CoTaskMemFree(IntPtr ptr);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// File path of the old version.
        /// </summary>
        static string oldVersFilePath { get; set; } = string.Empty;

        /// <summary>
        /// Migrates the token cache file from the version version 1.0/1.1 location to version 1.2 location.
        /// Token data is encrypted in both scenarios to protect it.
        /// </summary>
        public static bool TryMigrateToken()
        {
            IntPtr userToken = IntPtr.Zero;
            byte[] unprotectedNewVersCache;
            uint activeSessionId = 0;
            string newVersFilePath = string.Empty;

            if(!UserSessionHelper.TryGetActiveUserToken(out userToken, out activeSessionId))
            {
                Console.WriteLine("ERROR(1): Failed to migrate token cache. Please retry again.");
                return false;
            }

            try 
            { 
                if (!ImpersonateLoggedOnUser(userToken))
                {
                    Console.WriteLine("ERROR(2): Failed to migrate token cache. Please retry again.");
                    return false;
                }

                try
                {
                    // reading the data from ${LocalAppData}\ExchangeConnectorUtility\tokens\msal_cache.txt
                    string localAppDataDir = GetImpersonatedUserLocalAppData(userToken);
                    oldVersFilePath = Path.Combine(Path.Combine(localAppDataDir, "ExchangeConnectorUtility", "tokens"), "msal_cache.txt");
                    newVersFilePath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ExchangeConnectorUtility", "tokens"), "msalcache.dat");

                    if (!File.Exists(oldVersFilePath))
                    {
                        Console.WriteLine("ERROR: Token cache file from the previous version was not found. Please ensure you are running the migration as the same user who installed version 1.0 or 1.1.");
                        return false;
                    }

                    if (File.Exists(newVersFilePath))
                    {
                        Console.WriteLine($"WARNING: A token cache file for version 1.2 already exists at: {newVersFilePath}.");
                        return true;
                    }

                    byte[] oldVersCache = File.ReadAllBytes(oldVersFilePath);
                    unprotectedNewVersCache = ProtectedData.Unprotect(oldVersCache, null, DataProtectionScope.CurrentUser);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"ERROR(3): Failed to migrate token cache. [{ex.Message}]");
                    return false;
                }
                finally
                {
                    RevertToSelf();
                }
            }
            finally
            {
                if (userToken != IntPtr.Zero)
                {
                    CloseHandle(userToken);
                }
            }

            // Writing the data to C:\ProgramData\ExchangeConnectorUtility\tokens\msalcache.dat
            // ProgramData is chosen so that any user on the machine can use it, still requiring a single Auth at install time only

            try
            {
                byte[] protectedNewVersCache = ProtectedData.Protect(unprotectedNewVersCache, null, DataProtectionScope.LocalMachine);

                Directory.CreateDirectory(Path.GetDirectoryName(newVersFilePath));
                File.WriteAllBytes(newVersFilePath, protectedNewVersCache);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ERROR(4): Failed to migrate token cache. Details: { ex.Message }");
                return false;
            }
        }

        /// <summary>
        /// Deletes the token cache file for version 1.0/1.1 after a successful migration.
        /// </summary>
        public static void DeleteOldTokenCache()
        {
            try
            {
                File.Delete(oldVersFilePath);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ERROR: Failed to delete the old token cache file for version 1.0/1.1. Details: { ex.Message }");
            }
        }

        /// <summary>
        /// Reverts the token cache file migration for version 1.0/1.1 in case of failure in any intermediatory step during the migration.
        /// </summary>
        public static void RevertToVersion1_0()
        {
            string newVersFilePath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ExchangeConnectorUtility", "tokens"), "msalcache.dat");
            try
            {
                File.Delete(newVersFilePath); // Any old 1.2 cache is removed
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ERROR: Failed to delete the version 1.2 token cache file during recovery. Details: { ex.Message }");
            }
        }

        /// <summary>
        /// Retrieves the AppData\Local folder path for the user who initiated the version-up installation. 
        /// As the process is being run as a different user account, its own LocalAppData will not contain the existing token cache file.
        /// </summary>
        /// <exception cref="ExternalException">Thrown when the folder path cannot be retrieved.</exception>
        static string GetImpersonatedUserLocalAppData(IntPtr userToken)
        {
            int result = SHGetKnownFolderPath(FOLDERID_LocalAppData, 0, userToken, out IntPtr ppszPath);
            if (result != 0)
                throw new ExternalException("SHGetKnownFolderPath failed", result);

            string path = Marshal.PtrToStringUni(ppszPath);
            CoTaskMemFree(ppszPath);
            return path;
        }       
    }
}
