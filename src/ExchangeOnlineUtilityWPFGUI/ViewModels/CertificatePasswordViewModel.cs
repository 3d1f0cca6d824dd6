using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace ExchangeOnlineUtilityWPFGUI.ViewModels
{
    /// <summary>
    /// View Model for the CertificatePasswordDialog window
    /// </summary>
    public partial class CertificatePasswordViewModel : BaseViewModel
    {
        #region Properties

        /// <summary>
        /// Label above the password entry
        /// </summary>
        [ObservableProperty]
        private string certificatePassword_TextBlock_PasswordLabel_Content;

        /// <summary>
        /// Password box of the certificate to unlock the certificate
        /// </summary>
        [ObservableProperty]
        private string certificatePassword = string.Empty;

        /// <summary>
        /// Save button content
        /// </summary>
        [ObservableProperty]
        private string certificatePassword_Button_Save_Content;

        #endregion

        #region Constants

        /// <summary>
        /// Dialog identifier used to handle error messages
        /// </summary>
        private const string dialogErrorIdentifier = "PasswordDialogManagerError";

        #endregion


        /// <summary>
        /// Public constructor for the CertificatePasswordViewModel
        /// </summary>
        public CertificatePasswordViewModel() : base()
        {
            // Refresh the current culture incase there is a language mismatch
            // with the culture assigned in the app
            App.Current.RefreshCurrentCulture();

            CertificatePassword_TextBlock_PasswordLabel_Content = Resources.Strings.CertificatePassword_TextBlock_PasswordLabel_Content;
            CertificatePassword_Button_Save_Content = Resources.Strings.CertificatePassword_Button_Save_Content;
        }

        /// <summary>
        /// Method checks the certificate path and password
        /// </summary>
        /// <returns>Task that represents the asynchronous operation</returns>
        [RelayCommand(CanExecute = nameof(CanCheckCertificate))]
        public async Task CheckCertificatePassword()
        {
            // Get ViewModel and Mode Instances
            AddServerViewModel serverViewModel = App.Current.ServiceProvider?.GetRequiredService<AddServerViewModel>();

            // Get path and method with certificate password
            string certificatePath = serverViewModel.CertificatePath;

            // Authenticate and authorize
            if (await ValidateCertificate(certificatePath, certificatePassword))
            {
                // Access the root dialog manager and toggle its IsOpen property
                DialogHost.CloseDialogCommand.Execute(true, null);
            }
            else
            {
                App.Current.RefreshCurrentCulture();

                string message = Resources.Strings.CertificatePassword_Error_Incorrect_Password;
                PopupDialogViewModel popupDialogViewModel = App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>();
                popupDialogViewModel.SetDialog(DialogType.Error, message);
                await DialogHost.Show(popupDialogViewModel, dialogErrorIdentifier);
            }
        }

        /// <summary>
        /// Method to determine if CheckCertificatePassword can run
        /// </summary>
        /// <returns>True if can execute, false otherwise</returns>
        public bool CanCheckCertificate() => true;

        /// <summary>
        /// Method to attempt to authenticate certificate
        /// </summary>
        /// <param name="path"></param>
        /// <param name="password"></param>
        /// <returns>A task result containing True if valid, false otherwise</returns>
        private Task<bool> ValidateCertificate(string path, string password)
        {
            try
            {
                if (string.IsNullOrEmpty(certificatePassword))
                {
                    X509Certificate2 x509 = new(Path.GetFullPath(path));
                    x509.Dispose();
                }
                else
                {
                    X509Certificate2 x509 = new(Path.GetFullPath(path), password, X509KeyStorageFlags.Exportable);
                    x509.Dispose();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Error with TLS certificate.");
                Logger.LogException(ex);
                return Task.FromResult(false);
            }

            return Task.FromResult(true);
        }
    }
}
