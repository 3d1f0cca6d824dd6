using System;
using System.Runtime.InteropServices;

namespace ExchangeOnlineUtilityMigration
{
    /// <summary>
    /// Provides methods to get the user session and identity for the active user on the machine.
    /// The role user should be NT Authority/System.
    /// </summary>
    public static class UserSessionHelper
    {
        private const int WTS_CURRENT_SERVER_HANDLE = 0;
        private const int WTSActive = 0;
        private const int WTSDisconnected = 4;

        [DllImport("Wtsapi32.dll")]
        static extern int WTSEnumerateSessions(
            IntPtr hServer,
            [MarshalAs(UnmanagedType.U4)] int Reserved,
            [MarshalAs(UnmanagedType.U4)] int Version,
            out IntPtr ppSessionInfo,
            [MarshalAs(UnmanagedType.U4)] out int pCount);

        [DllImport("Wtsapi32.dll")]
        static extern void WTSFreeMemory(IntPtr pMemory);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// Field order and the LPStr string must match the native ANSI session record.
        /// </summary>
        public struct WTS_SESSION_INFO
        {
            public int SessionID;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pWinStationName;
            public int State;
        }

        /// <summary>
        /// Retrieves the active user token for the current session.
        /// </summary>
        /// <param name="userToken">out param containing user token for active session</param>
        /// <param name="sessionId">out param containing the active session id</param>
        /// <returns>Returns <c>true</c> if a user token was obtained; otherwise, <c>false</c></returns>
        public static bool TryGetActiveUserToken(out IntPtr userToken, out uint sessionId)
        {
            userToken = IntPtr.Zero;
            sessionId = 0;

            // Get the console session ID, which is typically the locally logged-on user session.
            sessionId = WTSGetActiveConsoleSessionId();

            // If valid and user token is received, then return success
            if (sessionId != 0xFFFFFFFF && WTSQueryUserToken(sessionId, out userToken))
            {
                return true;
            }

            var pSessionInfo = IntPtr.Zero;
            var count = 0;

            // Fallback: Get the list of sessions and identify the one in which has the active user.
            // This scenario may occur where Active user is present but not via console session.
            try
            {
                WTSEnumerateSessions(IntPtr.Zero, 0, 1, out pSessionInfo, out count);
                var dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));

                for (var i = 0; i < count; i++)
                {
                    // Entries sit back to back in one native buffer, so entry i starts i *
                    // dataSize bytes past the start. In a 64-bit process dataSize is 24 (int,
                    // padding, pointer, int, padding), so entry 2 begins 48 bytes in.
                    var sessionInfo = (WTS_SESSION_INFO)Marshal.PtrToStructure(
                        new IntPtr(pSessionInfo.ToInt64() + i * dataSize), typeof(WTS_SESSION_INFO));

                    // Connection Status WTSActive, means the session is active with a user logged in.
                    if (sessionInfo.State == WTSActive)
                    {
                        // Only works when the caller holds SYSTEM rights. A failure moves on to
                        // the next active session, and the first token obtained wins. The caller
                        // owns the returned token handle and must close it.
                        if (WTSQueryUserToken((uint)sessionInfo.SessionID, out userToken))
                        {
                            sessionId = (uint)sessionInfo.SessionID;
                            return true;
                        }
                    }
                }
            }
            finally
            {
                // The buffer is allocated by WTSEnumerateSessions and must be released with
                // WTSFreeMemory, even on an early return.
                if (pSessionInfo != IntPtr.Zero)
                    WTSFreeMemory(pSessionInfo);
            }

            Console.WriteLine("ERROR: User context session not found during token cache migration.");
            // This equals the 0xFFFFFFFF "no console session" value, so callers should test the
            // return value rather than sessionId.
            sessionId = uint.MaxValue;
            userToken = IntPtr.Zero;
            return false;
        }
    }
}
