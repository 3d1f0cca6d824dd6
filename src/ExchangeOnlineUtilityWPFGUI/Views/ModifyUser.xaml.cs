/*
 * Connects the view's three PasswordBox controls to a ModifyUserViewModel resolved from the
 * application's service provider. Each box's SecurePassword is pushed to the view model on every
 * change. The view also hands all three values over when the view model raises
 * ConfirmPasswordEvent, and it clears all three boxes when the view model raises
 * ResetPasswordsInModifyUserView.
 */
using ExchangeOnlineUtilityWPFGUI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls;

namespace ExchangeOnlineUtilityWPFGUI.Views
{
    /// <summary>
    /// Lógica de interacción para ModifyUser.xaml
    /// </summary>
    public partial class ModifyUser : UserControl
    {
        public ModifyUser()
        {
            this.InitializeComponent();

            var vm = App.Current.ServiceProvider?.GetRequiredService<ModifyUserViewModel>();

            vm.ConfirmPasswordEvent += (sender, args) =>
            {
                // The handler runs synchronously inside the raise, so the view model can read
                // these fields from args as soon as raising the event returns.
                args.currentPassword = this.CurrentPassword.SecurePassword;
                args.newPassword = this.NewPassword.SecurePassword;
                args.confirmNewPassword = this.ConfirmNewPassword.SecurePassword;
            };

            vm.ResetPasswordsInModifyUserView += (sender, e) =>
            {
                this.CurrentPassword.Clear();
                this.NewPassword.Clear();
                this.ConfirmNewPassword.Clear();
            };

            this.CurrentPassword.PasswordChanged += (s, e) => vm.UpdateCurrentPasswordFromView(this.CurrentPassword.SecurePassword);
            this.NewPassword.PasswordChanged += (s, e) => vm.UpdateNewPasswordFromView(this.NewPassword.SecurePassword);
            this.ConfirmNewPassword.PasswordChanged += (s, e) => vm.UpdateConfirmNewPasswordFromView(this.ConfirmNewPassword.SecurePassword);
        }
    }
}
