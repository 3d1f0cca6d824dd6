/*
 * View model for a dialog that changes a user's login username and password. SetModelInstance
 * loads a UserModel, wipes any earlier password state and asks the view to clear its password
 * boxes. The view pushes password text through the Update*FromView methods, which keep copies and
 * re-check whether the update command can run. ChangeLoginInfo reads the typed passwords through
 * ConfirmPasswordEvent and asks the named-pipe service whether the username is taken and what the
 * stored hash is. If every check passes, it keeps the new password in NewPassword and closes the
 * dialog with a true result; otherwise it shows an error popup.
 */
using System;
using System.Threading.Tasks;
using System.Security;
using System.Runtime.InteropServices;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolveLor.Service;
using ExchangeOnlineUtilityWPFGUI.Resources;
using EllaNo.Core.Shared;
using EllaNo.Core;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using ExchangeOnlineUtilityWPFGUI.Models;

namespace ExchangeOnlineUtilityWPFGUI.ViewModels
{
    public partial class ModifyUserViewModel : BaseViewModel
    {
        #region Private Fields

        /// <summary>
        /// Label and button text bound by the view; the constructor fills these from the localized
        /// Strings resources.
        /// </summary>
        [ObservableProperty] private string? modifyUserView_TextBox_UsernamePasswordChangeMessage_Text;
        [ObservableProperty] private string? modifyUserView_TextBox_MicrosoftEmailAddress_Text;
        [ObservableProperty] private string? modifyUserView_TextBox_Username_Text;
        [ObservableProperty] private string? modifyUserView_TextBox_currentPass_Text;
        [ObservableProperty] private string? modifyUserView_TextBox_NewPass_Text;
        [ObservableProperty] private string? modifyUserView_TextBox_ConfirmPass_Text;
        [ObservableProperty] private string? modifyUserView_Button_Close_Content;
        [ObservableProperty] private string? modifyUserView_Button_Update_Content;
        [ObservableProperty] private string? email;
        /// <summary>
        /// Any change to the username makes ChangeLoginInfoCommand re-run CanChangeLoginInfo.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ChangeLoginInfoCommand))]
        private string? loginUsername;
        /// <summary>
        /// Holds the accepted new password once ChangeLoginInfo has verified it; reset to an empty
        /// instance on each SetModelInstance.
        /// </summary>
        [ObservableProperty] private SecureString? newPassword;
        /// <summary>
        /// Username loaded from the model, so that keeping one's own existing name is not reported
        /// as a clash.
        /// </summary>
        private string? initialUsername;
        /// <summary>
        /// Each SecureString is paired with a stored length so that CanChangeLoginInfo can test for
        /// emptiness without unmarshalling.
        /// </summary>
        [ObservableProperty] private SecureString? passwordInput;
        [ObservableProperty] private int passwordInputLength;
        [ObservableProperty] private SecureString? newPasswordInput;
        [ObservableProperty] private int newPasswordInputLength;
        [ObservableProperty] private SecureString? confirmNewPasswordInput;
        [ObservableProperty] private int confirmNewPasswordInputLength;

        #endregion

        #region Public Events

        /// <summary>
        /// ChangeLoginInfo passes an empty ConfirmPasswordEventArgs and then reads currentPassword,
        /// newPassword and confirmNewPassword from it, so a handler must fill them synchronously.
        /// </summary>
        public event EventHandler<ConfirmPasswordEventArgs>? ConfirmPasswordEvent;
        /// <summary>
        /// Raised with null event args at the start of every SetModelInstance call.
        /// </summary>
        public event EventHandler? ResetPasswordsInModifyUserView;

        #endregion

        #region Public Methods

        /// <summary>
        /// Requires a UserModel, since the casts throw InvalidCastException for any other
        /// BaseModel. A null argument still raises the reset event but leaves all other state as it
        /// was.
        /// </summary>
        public override void SetModelInstance(BaseModel modelInstance)
        {
            ResetPasswordsInModifyUserView?.Invoke(this, null);

            if (modelInstance != null)
            {
                ModelInstance = modelInstance;
                
                //Impora key data to viewModel
                Email = ((UserModel)ModelInstance).EmailAddress;
                ModifyUserView_TextBox_MicrosoftEmailAddress_Text = Email;

                LoginUsername = ((UserModel)ModelInstance).UserName;
                initialUsername = ((UserModel)ModelInstance).UserName;
                
                // Clear before Dispose wipes the characters of the previous password before the
                // object is released.
                if (NewPassword != null)
                {
                    NewPassword.Clear();
                    NewPassword.Dispose();
                }
                NewPassword = new SecureString();
                
                // The inputs are set to null with zero lengths rather than emptied, so
                // CanChangeLoginInfo reports false until the user types again.
                if (PasswordInput != null)
                {
                    PasswordInput.Clear();
                    PasswordInput.Dispose();
                    PasswordInput = null;
                    PasswordInputLength = 0;
                }
                if (NewPasswordInput != null)
                {
                    NewPasswordInput.Clear();
                    NewPasswordInput.Dispose();
                    NewPasswordInput = null;
                    NewPasswordInputLength = 0;
                }
                if (ConfirmNewPasswordInput != null)
                {
                    ConfirmNewPasswordInput.Clear();
                    ConfirmNewPasswordInput.Dispose();
                    ConfirmNewPasswordInput = null;
                    ConfirmNewPasswordInputLength = 0;
                }


                // Culture is refreshed before the prompt is built, so the prefix matches the
                // current language and ends with the loaded email address.
                App.Current.RefreshCurrentCulture();

                ModifyUserView_TextBox_UsernamePasswordChangeMessage_Text = Strings.ModifyUserView_ChangePromptLabel_Text + " " + ModifyUserView_TextBox_MicrosoftEmailAddress_Text;
            }
        }

        /// <summary>
        /// Assigns the generated backing fields directly, so no change notifications fire while the
        /// object is being built.
        /// </summary>
        public ModifyUserViewModel()
        {
            //Load strings for initial culture
            App.Current.RefreshCurrentCulture();

            //Initial values
            modifyUserView_TextBox_UsernamePasswordChangeMessage_Text = Strings.ModifyUserView_ChangePromptLabel_Text;

            modifyUserView_TextBox_Username_Text = Strings.ModifyUserView_LoginUsernameLabel_Text;

            modifyUserView_TextBox_currentPass_Text = Strings.ModifyUserView_CurrentPasswordLabel_Text;

            modifyUserView_TextBox_NewPass_Text = Strings.ModifyUserView_NewPasswordLabel_Text;

            modifyUserView_TextBox_ConfirmPass_Text = Strings.ModifyUserView_ConfirmPasswordLabel_Text;

            // The Close label comes from the AddUserView resource entry, not a ModifyUserView one.
            modifyUserView_Button_Close_Content = Strings.AddUserView_Button_Close_Content;

            modifyUserView_Button_Update_Content = Strings.ModifyUserView_Button_Update_Content;
        }

        #endregion

        #region Commands

        /// <summary>
        /// Runs only while CanChangeLoginInfo returns true. The parameter is unused.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanChangeLoginInfo))]
        public async Task ChangeLoginInfo(object parameter)
        {
            //Get new password
            ConfirmPasswordEventArgs passwordConfirmArgs = new ConfirmPasswordEventArgs();
            // After this call passwordConfirmArgs holds the three passwords the view supplied.
            ConfirmPasswordEvent.Invoke(this, passwordConfirmArgs);

            bool userExists = false;

            //Check if username selected is already in use and not the original username
            ServiceOperationResponse usernameCheckResponse = await NamedPipeClient.CheckExistingUsername(LoginUsername);
            // Every failure branch below follows one pattern: resolve PopupDialogViewModel, set an
            // error message, show it on the ErrorModifyUserDialogManagerIdentifier host, then
            // stop.
            if (usernameCheckResponse.Status == ServiceOperationResultStatus.ServiceDown)
            {
                App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>().SetDialog(DialogType.Error, Strings.PopupDialog_TextBox_WindowServiceUnreachable_Text);
                await DialogHost.Show(App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>(), ErrorModifyUserDialogManagerIdentifier);
                return;
            }
            else if(usernameCheckResponse.Status == ServiceOperationResultStatus.OK)
            {
                // The service reply's Data is JSON for DataCheckUserExists; a null result is
                // treated as a service error.
                DataCheckUserExists? checkResult = JsonSerializer.Deserialize<DataCheckUserExists>(usernameCheckResponse.Data);
                
                if (checkResult != null)
                {
                    // For example, with initialUsername "alice", keeping "alice" passes even
                    // though the service reports it exists, while changing it to a taken "bob"
                    // sets userExists.
                    if (checkResult.UserExists && LoginUsername != initialUsername)
                    {
                        userExists = true;
                    }
                }
                else
                {
                    App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>().SetDialog(DialogType.Error, Strings.PopupDialog_TextBox_WindowServiceOperationError_Text);
                    await DialogHost.Show(App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>(), ErrorModifyUserDialogManagerIdentifier);
                    return;
                }
            }
            else
            {
                App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>().SetDialog(DialogType.Error, Strings.PopupDialog_TextBox_WindowServiceOperationError_Text);
                await DialogHost.Show(App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>(), ErrorModifyUserDialogManagerIdentifier);
                return;
            }

            // Any status other than OK or ServiceDown has already returned above, so reaching here
            // means the username check succeeded.
            if (!userExists)
            {
                //Verify current from database
                ServiceOperationResponse passwordHashResponse = await NamedPipeClient.GetUsersHashPassword(Email);
                if (passwordHashResponse.Status == ServiceOperationResultStatus.ServiceDown)
                {
                    App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>().SetDialog(DialogType.Error, Strings.PopupDialog_TextBox_WindowServiceUnreachable_Text);
                    await DialogHost.Show(App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>(), ErrorModifyUserDialogManagerIdentifier);
                    return;
                }
                else if (passwordHashResponse.Status != ServiceOperationResultStatus.OK)
                {
                    App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>().SetDialog(DialogType.Error, Strings.PopupDialog_TextBox_WindowServiceOperationError_Text);
                    await DialogHost.Show(App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>(), ErrorModifyUserDialogManagerIdentifier);
                    return;
                }
                else
                {
                    //Compare securely entered current password with db hash
                    bool currentPasswordConfirmResult = PasswordPBKDF2Hasher.VerifySHA256(passwordConfirmArgs.currentPassword, passwordHashResponse.Data);
                    // The current password is verified first, so mismatch and reuse messages only
                    // appear once the user's identity is confirmed.
                    if (currentPasswordConfirmResult)
                    {
                        //Current password confirmed, now compare new and confirm new passwords for equality
                        bool newPasswordsMatchResult = SecureStringEqual(passwordConfirmArgs.newPassword, passwordConfirmArgs.confirmNewPassword);
                        if (newPasswordsMatchResult)
                        {
                            //Confirm new password is not the same as current password
                            bool passwordsMatchTest = PasswordPBKDF2Hasher.VerifySHA256(passwordConfirmArgs.newPassword, passwordHashResponse.Data);
                            // A new password that also verifies against the stored hash is the
                            // same as the current one and is rejected.
                            if (passwordsMatchTest)
                            {
                                App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>().SetDialog(DialogType.Error, Strings.PopupDialog_TextBox_NewPasswordMatchesCurrentPassword_Text);
                                await DialogHost.Show(App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>(), ErrorModifyUserDialogManagerIdentifier);
                            }
                            else
                            {
                                //Save new password to viewModel
                                NewPassword = passwordConfirmArgs.newPassword;

                                //Close dialog to proceed with modification in view
                                DialogHost.CloseDialogCommand.Execute(true, null);
                            }
                        }
                        else
                        {
                            App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>().SetDialog(DialogType.Error, Strings.PopupDialog_TextBox_NewPasswordMismatch_Text);
                            await DialogHost.Show(App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>(), ErrorModifyUserDialogManagerIdentifier);
                        }
                    }
                    else
                    {
                        App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>().SetDialog(DialogType.Error, Strings.PopupDialog_TextBox_IncorrectPassword_Text);
                        await DialogHost.Show(App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>(), ErrorModifyUserDialogManagerIdentifier);
                    }
                }

            }
            else
            {
                // The message format string receives the requested username.
                App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>().SetDialog(DialogType.Error, string.Format(Strings.PopupDialog_TextBox_LoginUsernameAlreadyExists_Text, LoginUsername));
                await DialogHost.Show(App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>(), ErrorModifyUserDialogManagerIdentifier);
            }
        }
        /// <summary>
        /// For example, an empty username or zero current-password length gives false. A new
        /// password of length 0 is allowed, but three spaces (length 3) gives false. The confirm
        /// field is not checked here.
        /// </summary>
        private bool CanChangeLoginInfo()
        {
            if(String.IsNullOrWhiteSpace(LoginUsername) || PasswordInputLength == 0 || IsSecureStringWhitespace(PasswordInput))
            {
                return false;
            }
            else if (NewPasswordInputLength != 0 && IsSecureStringWhitespace(NewPasswordInput))
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// The view's SecureString is copied so this view model owns its own instance. The previous
        /// copy is wiped and disposed before it is replaced. sourceFromView must not be null.
        /// </summary>
        public void UpdateCurrentPasswordFromView(SecureString sourceFromView)
        {
            var copiedSecureString = sourceFromView.Copy();

            if (PasswordInput != null)
            {
                PasswordInput.Clear();
                PasswordInput.Dispose();
            }
            PasswordInput = copiedSecureString;
            // Length is read from the copy, so it matches what CanChangeLoginInfo and later checks
            // will see.
            PasswordInputLength = PasswordInput.Length;

            // Needed because PasswordInputLength has no NotifyCanExecuteChangedFor attribute;
            // without this the button state would go stale.
            ChangeLoginInfoCommand.NotifyCanExecuteChanged();
        }
        /// <summary>
        /// Same copy, replace, notify sequence as UpdateCurrentPasswordFromView, for the
        /// new-password box.
        /// </summary>
        public void UpdateNewPasswordFromView(SecureString sourceFromView)
        {
            var copiedSecureString = sourceFromView.Copy();

            if (NewPasswordInput != null)
            {
                NewPasswordInput.Clear();
                NewPasswordInput.Dispose();
            }
            NewPasswordInput = copiedSecureString;
            NewPasswordInputLength = NewPasswordInput.Length;

            ChangeLoginInfoCommand.NotifyCanExecuteChanged();
        }
        /// <summary>
        /// Same sequence for the confirm box; its length is stored but CanChangeLoginInfo does not
        /// use it.
        /// </summary>
        public void UpdateConfirmNewPasswordFromView(SecureString sourceFromView)
        {
            var copiedSecureString = sourceFromView.Copy();

            if (ConfirmNewPasswordInput != null)
            {
                ConfirmNewPasswordInput.Clear();
                ConfirmNewPasswordInput.Dispose();
            }
            ConfirmNewPasswordInput = copiedSecureString;
            ConfirmNewPasswordInputLength = ConfirmNewPasswordInput.Length;

            ChangeLoginInfoCommand.NotifyCanExecuteChanged();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Throws for a null argument, returns false at once on different lengths (8 vs 9
        /// characters is false without unmarshalling), and otherwise compares the decoded text with
        /// ordinal, case-sensitive string.Equals.
        /// </summary>
        private bool SecureStringEqual(SecureString secureString1, SecureString secureString2)
        {
            if (secureString1 == null)
            {
                throw new ArgumentNullException("s1");
            }

            if (secureString2 == null)
            {
                throw new ArgumentNullException("s2");
            }

            if (secureString1.Length != secureString2.Length)
            {
                return false;
            }

            // The pointers start at IntPtr.Zero so the finally block frees only what was actually
            // allocated if a conversion throws.
            IntPtr firstStringPtr = IntPtr.Zero;
            IntPtr secondStringPtr = IntPtr.Zero;
            try
            {
                firstStringPtr = Marshal.SecureStringToBSTR(secureString1);
                secondStringPtr = Marshal.SecureStringToBSTR(secureString2);
                string? firstString = Marshal.PtrToStringBSTR(firstStringPtr);
                string? secondString = Marshal.PtrToStringBSTR(secondStringPtr);

                return firstString.Equals(secondString);
            }
            finally
            {
                if (firstStringPtr != IntPtr.Zero)
                {
                    // ZeroFreeBSTR overwrites the unmanaged copy before freeing it.
                    Marshal.ZeroFreeBSTR(firstStringPtr);
                }

                if (secondStringPtr != IntPtr.Zero)
                {
                    Marshal.ZeroFreeBSTR(secondStringPtr);
                }
            }
        }
        /// <summary>
        /// A null or zero-length SecureString counts as whitespace and returns true. Otherwise the
        /// text is decoded to UTF-16 and tested with string.IsNullOrWhiteSpace.
        /// </summary>
        private static bool IsSecureStringWhitespace(SecureString? secureString)
        {
            if(secureString == null || secureString.Length == 0)
            {
                return true;
            }

            IntPtr unmanagedString = IntPtr.Zero;

            try
            {
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(secureString);                        
                return string.IsNullOrWhiteSpace(Marshal.PtrToStringUni(unmanagedString));
            }
            finally
            {
                // Zeroes and frees the unmanaged copy whether or not the whitespace test threw.
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }

        #endregion
    }
}
