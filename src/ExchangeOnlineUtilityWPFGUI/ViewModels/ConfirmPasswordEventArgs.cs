/*
 * Carries three secure-string password fields for a password confirmation step: current, new and
 * confirmed new.
 */
using System.Security;

namespace ExchangeOnlineUtilityWPFGUI.ViewModels
{
    public class ConfirmPasswordEventArgs
    {
        public SecureString currentPassword;
        public SecureString newPassword;
        public SecureString confirmNewPassword;
    }
}
