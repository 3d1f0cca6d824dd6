/*
 * Backs the dialog that edits one mail server's address, POP and SMTP ports, security modes and
 * certificate. SetModelInstance copies a ServerModel into bindable properties, and data-annotation
 * attributes validate them as the user types. Save writes them back and closes the server settings
 * dialog with true, while Close closes it with false. Import runs a file picker and a nested
 * password dialog: the encoded password goes onto the model at once, while the path waits for
 * Save. The importing flag and the two security modes decide which commands are enabled.
 */
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ExchangeOnlineUtilityWPFGUI.Models;
using ExchangeOnlineUtilityWPFGUI.Resources;
using EllaNo.Core;
using EllaNo.Core.Enums;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;

namespace ExchangeOnlineUtilityWPFGUI.ViewModels;

public partial class AddServerViewModel : BaseViewModel
{
    /// <summary>
    /// DialogHost identifiers: the first hosts the certificate password prompt, the second the
    /// error popups raised during import.
    /// </summary>
    private const string MyDialogIdentifier = "PasswordDialogManager";
    private const string MyDialogErrorIdentifier = "PasswordDialogManagerError";
    private const string ACCURATE_IPV4_REGEX = @"^(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$";

    /// <summary>
    /// Accepts dot-separated labels of letters, digits and inner hyphens, so "srv-1.local" passes
    /// and "-srv" or "srv." fail; ipAddress is validated against this pattern.
    /// </summary>
    private const string ACCURATE_HOSTNAME_REGEX = @"^(([a-zA-Z0-9]|[a-zA-Z0-9][a-zA-Z0-9\-]*[a-zA-Z0-9])\.)*([A-Za-z0-9]|[A-Za-z0-9][A-Za-z0-9\-]*[A-Za-z0-9])$";

    // ReSharper disable InconsistentNaming
    [ObservableProperty] private string addServerView_TextBox_MailServerSettingsTitle_Text;
    /// <summary>
    /// Label and button texts like these are filled from resources in the constructor, not from the
    /// model.
    /// </summary>
    [ObservableProperty] private string addServerView_TextBox_Ip_Text;
    [ObservableProperty] private string addServerView_TextBox_Pop_Port_Text;
    [ObservableProperty] private string addServerView_TextBox_Smtp_Port_Text;
    [ObservableProperty] private string addServerView_TextBox_Pop_Security_Text;
    [ObservableProperty] private string addServerView_TextBox_Smtp_Security_Text;
    [ObservableProperty] private string addServerView_RadioButton_Off_Content;
    [ObservableProperty] private string addServerView_RadioButton_SSL_Content;
    [ObservableProperty] private string addServerView_RadioButton_STARTTLS_Content;
    [ObservableProperty] private string addServerView_TextBox_SSLCertificate_Text;
    [ObservableProperty] private string addServerView_Button_Import_Content;
    [ObservableProperty] private string addServerView_Button_Apply_Content;

    // ReSharper restore InconsistentNaming

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyCanExecuteChangedFor(nameof(ImportCommand))]
    [Required(ErrorMessage = "*")]
    private MailServerSecurityMode popMode;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyCanExecuteChangedFor(nameof(ImportCommand))]
    [Required(ErrorMessage = "*")]
    private MailServerSecurityMode smtpMode;

    private bool isSecured;

    /// <summary>
    /// True when either protocol uses a security mode other than None; CanImport recomputes it each
    /// time it runs.
    /// </summary>
    public bool IsSecured
    {
        get => isSecured;
        set => SetProperty(ref isSecured, value);
    }

    public override void SetModelInstance(BaseModel modelInstance)
    {
        App.Current.RefreshCurrentCulture();
        
        // A null model means adding a new server: a fresh ServerModel is kept and the form stays
        // at its defaults.
        if (modelInstance is not null)
        {
            ModelInstance = modelInstance;

            IpAddress = ((ServerModel)ModelInstance).IPV4Address;
            // A stored port of 0 means unset and is shown as an empty box; Save turns an empty box
            // back into 0, so the value round-trips.
            PopPort = ((ServerModel)ModelInstance).PopPortNumber.ToString()!;
            if (PopPort == "0")
            {
                PopPort = string.Empty;
            }

            SmtpPort = ((ServerModel)ModelInstance).SmtpPortNumber.ToString()!;
            if (SmtpPort == "0")
            {
                SmtpPort = string.Empty;
            }

            PopMode = ((ServerModel)ModelInstance).POP_SSL_TLS;
            SmtpMode = ((ServerModel)ModelInstance).SMTP_SSL_TLS;
            CertificatePath = ((ServerModel)ModelInstance).CertificatePath;
        }
        else
        {
            ModelInstance = new ServerModel();
        }
    }

    [RelayCommand(CanExecute = nameof(CanImport))]
    public async Task Import()
    {
        try
        {
            // Set first so that CanImport, CanSave and CanClose all return false while the pickers
            // are open; the finally block clears it.
            IsImporting = true;

            // Show open file dialog
            var fileDialog = new Microsoft.Win32.OpenFileDialog()
            {
                Filter = "Certificate Files (*.pfx)|*.pfx|All Files (*.*)|*.*"
            };

            var result= fileDialog.ShowDialog();
            
            if (result == true)
            {
                // Kept so the previous path can be restored if the password prompt is cancelled.
                var old = CertificatePath;
                CertificatePath = fileDialog.FileName;

                var dialog = App.Current.ServiceProvider?.GetRequiredService<CertificatePasswordViewModel>();
                // Picking the same file again pre-fills the prompt with the stored password,
                // decoded; a different file starts with an empty password.
                if (CertificatePath == old)
                {
                    try
                    {
                        dialog!.CertificatePassword = X509CertificateProtector.DecodeString(((ServerModel)ModelInstance).CertificatePassword!);
                    }
                    catch (Exception ex)
                    {
                        // If the stored password cannot be decoded, the prompt opens empty once
                        // the error popup closes.
                        dialog!.CertificatePassword = null;
                        Logger.LogException(ex, nameof(Import), 165);

                        var errorDialog = App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>();
                        errorDialog!.SetDialog(DialogType.Error, Strings.ErrorInApplication_PasswordIsInvalid);
                        await DialogHost.Show(errorDialog, MyDialogErrorIdentifier);
                    }
                }
                else
                {
                    dialog!.CertificatePassword = string.Empty;
                }

                // Only an explicit true result is accepted; a false or null result reverts the
                // path. The password is encoded onto the model right away, but the path reaches
                // the model only in Save.
                var passwordResult = await DialogHost.Show(dialog, MyDialogIdentifier);

                if (passwordResult is true)
                {
                    ((ServerModel)ModelInstance).CertificatePassword = X509CertificateProtector.EncodeString(dialog.CertificatePassword);
                }
                else
                {
                    CertificatePath = old;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, nameof(Import), 193);
            var popupDialog = App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>();
            popupDialog.SetDialog(DialogType.Error, ex.Message);

            // Showing the error popup can itself fail. An InvalidOperationException is only
            // logged, while any other failure shows its message on the server settings dialog host
            // instead.
            try
            {
                await DialogHost.Show(popupDialog, MyDialogErrorIdentifier);
            }
            catch (InvalidOperationException ioEx)
            {
                Logger.LogException(ioEx, nameof(Import), 204);
            }
            catch (Exception dialogEx)
            {
                Logger.LogException(dialogEx, nameof(Import), 208);
                popupDialog.SetDialog(DialogType.Error, dialogEx.Message);
                await DialogHost.Show(popupDialog, ErrorServerSettingsDialogIdentifier);
            }
        }
        finally
        {
            IsImporting = false;
        }
    }

    public bool CanImport()
    {
        // Turning both modes off discards any chosen certificate: the view model's path ends
        // empty, and the model's path and password are set to null.
        if (PopMode == MailServerSecurityMode.None && SmtpMode == MailServerSecurityMode.None)
        {
            SetProperty(ref certificatePath, null);
            CertificatePath = string.Empty;
            ((ServerModel)ModelInstance).CertificatePath = null;
            ((ServerModel)ModelInstance).CertificatePassword = null;
        }

        IsSecured = PopMode != MailServerSecurityMode.None || SmtpMode != MailServerSecurityMode.None;

        // Runs whenever either mode or the importing flag changes, because those properties raise
        // CanExecuteChanged for ImportCommand.
        return IsSecured && !IsImporting;
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    public void Save()
    {
        ((ServerModel)ModelInstance).IPV4Address = IpAddress;

        // When CanSave allows this call, range validation has accepted only a number from 1 to
        // 65535 or an empty box. So "995" stores 995 and "" stores 0.
        if (PopPort != string.Empty)
        {
            ((ServerModel)ModelInstance).PopPortNumber = int.Parse(PopPort);
        }
        else
        {
            ((ServerModel)ModelInstance).PopPortNumber = 0;
        }

        if (SmtpPort != string.Empty)
        {
            ((ServerModel)ModelInstance).SmtpPortNumber = int.Parse(SmtpPort);
        }
        else
        {
            ((ServerModel)ModelInstance).SmtpPortNumber = 0;
        }

        ((ServerModel)ModelInstance).POP_SSL_TLS = PopMode;
        ((ServerModel)ModelInstance).SMTP_SSL_TLS = SmtpMode;
        ((ServerModel)ModelInstance).CertificatePath = CertificatePath;

        // Closes the settings session with true, whereas Close passes false.
        DialogHost.GetDialogSession(ServerSettingsDialogIdentifier)?.Close(true);
    }

    /// <summary>
    /// HasErrors reflects the data-annotation checks raised for the address and port properties.
    /// Save is also blocked while an import is running.
    /// </summary>
    public bool CanSave() => !HasErrors && !isImporting; // Validate with Data Annotation.

    [RelayCommand(CanExecute = nameof(CanClose))]
    public void Close() => DialogHost.GetDialogSession(ServerSettingsDialogIdentifier)?.Close(false);

    public bool CanClose() => !IsImporting;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyDataErrorInfo]
    [Required(ErrorMessage = "*")]
    [RegularExpression(ACCURATE_HOSTNAME_REGEX, ErrorMessage = "!")]
    private string ipAddress = string.Empty;

    /// <summary>
    /// Required with empty strings allowed, together with Range, which lets an empty string pass,
    /// keeps a blank box valid as unset. Any typed value must be a number from 1 to 65535, so
    /// "70000" or "abc" show "!".
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyDataErrorInfo]
    [Required(ErrorMessage = "*", AllowEmptyStrings = true)]
    [DisplayFormat(ConvertEmptyStringToNull = false)]
    [Range(1, 65535, ErrorMessage = "!")]
    private string popPort = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyDataErrorInfo]
    [Required(ErrorMessage = "*", AllowEmptyStrings = true)]
    [DisplayFormat(ConvertEmptyStringToNull = false)]
    [Range(1, 65535, ErrorMessage = "!")]
    private string smtpPort = string.Empty;

    /// <summary>
    /// Holds the picked .pfx path. It has no validation, and Import and CanImport change it as well
    /// as the binding.
    /// </summary>
    [ObservableProperty] private string certificatePath = string.Empty;

    /// <summary>
    /// Static, so a single flag is shared by every instance of this view model. Each change
    /// re-queries Save, Close and Import.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyCanExecuteChangedFor(nameof(CloseCommand))]
    [NotifyCanExecuteChangedFor(nameof(ImportCommand))]
    private static bool isImporting;

    [ObservableProperty] private ServerModel server = new();

    public AddServerViewModel()
    {
        App.Current.RefreshCurrentCulture();
        AddServerView_TextBox_MailServerSettingsTitle_Text = Strings.AddServerView_TextBox_MailServerSettingsTitle_Text;
        // Field labels get a trailing colon; radio button and button captions do not.
        AddServerView_TextBox_Ip_Text = Strings.AddServerView_TextBox_Ip_Text + ":";
        AddServerView_TextBox_Pop_Port_Text = Strings.AddServerView_TextBox_Pop_Port_Text + ":";
        AddServerView_TextBox_Smtp_Port_Text = Strings.AddServerView_TextBox_Smtp_Port_Text + ":";
        AddServerView_TextBox_Pop_Security_Text = Strings.AddServerView_TextBox_Pop_Security_Text + ":";
        AddServerView_TextBox_Smtp_Security_Text = Strings.AddServerView_TextBox_Smtp_Security_Text + ":";
        AddServerView_RadioButton_Off_Content = Strings.AddServerView_RadioButton_Off_Content;
        AddServerView_RadioButton_SSL_Content = Strings.AddServerView_RadioButton_SSL_Content;
        AddServerView_RadioButton_STARTTLS_Content = Strings.AddServerView_RadioButton_STARTTLS_Content;
        AddServerView_TextBox_SSLCertificate_Text = Strings.AddServerView_TextBox_SSLCertificate_Text + ":";
        AddServerView_Button_Import_Content = Strings.AddServerView_Button_Import_Content;
        AddServerView_Button_Apply_Content = Strings.AddServerView_Button_Apply_Content;

        // Validates at once so that the empty required address counts as an error and Save starts
        // disabled until SetModelInstance or the user supplies a value.
        ValidateAllProperties();
    }

    partial void OnPopModeChanged(MailServerSecurityMode value)
    {
    }
    
    partial void OnSmtpModeChanged(MailServerSecurityMode value)
    {
    }
}
