/*
 * Backs a WPF view that shows a mail server's status and lets the user edit its settings, start it
 * and stop it, by sending requests to a background Windows service through NamedPipeClient. The
 * constructor starts a loop that checks the service and the mail server every 30 seconds. Each
 * check updates the status text, the status colour and the ServerRunning flag, and broadcasts a
 * ServiceStatusChangedMessage when the running state flips. The Settings, Run and Stop commands
 * refresh the culture, call the service and turn its response status into the same shared
 * properties, plus error dialogs shown through DialogHost. ServerRunning decides which of the Run
 * and Stop commands is enabled.
 */
using AutoMapper;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ExchangeOnlineUtilityWPFGUI.ViewModels.Events;
using EllaNo.Core;
using EllaNo.Core.Enums;
using EllaNo.Core.Shared;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Messaging;
using ExchangeOnlineUtilityWPFGUI.Resources;
using SolveLor.Entities.Models;

namespace ExchangeOnlineUtilityWPFGUI.ViewModels
{
    public partial class ServerDetailsViewModel : BaseViewModel
    {
        /// <summary>
        /// Settings currently shown in the view. Assigning it re-evaluates whether RunServerCommand
        /// can execute. RefreshServer sets it to null before loading, so it stays null whenever
        /// loading fails.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(RunServerCommand))]
        private Models.ServerModel server;

        /// <summary>
        /// Assigning this re-evaluates both RunServerCommand and StopServerCommand. CanRunServer
        /// returns its negation and CanStopServer returns it as is, so exactly one of the two
        /// buttons is enabled at a time.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(RunServerCommand))]
        [NotifyCanExecuteChangedFor(nameof(StopServerCommand))]
        private bool serverRunning;

        /// <summary>
        /// The generated property is ServerStatusString. The constructor overwrites this initial
        /// value with an empty string, so no status text shows until the first poll or command sets
        /// one.
        /// </summary>
        [ObservableProperty]
        private string _serverStatusString = Resources.Strings.ServerStatus_Iddle;

        /// <summary>
        /// Stays gray until the first poll finishes. After that it is green when the Windows
        /// service answers and red when it does not.
        /// </summary>
        [ObservableProperty]
        private Brush _statusColor = Brushes.Gray;

        /// <summary>
        /// Single token source for the polling loop. StopPollingWindowServiceStatus cancels it, and
        /// because it is readonly and never replaced, polling cannot be restarted on this instance.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Logger tagged as a UI view-model component. The constructor raises its level to Debug.
        /// </summary>
        private Logger logger = new(LogAppComponent.UI, LogAppArea.VIEW_MODEL);
        /// <summary>
        /// Resolved from the application's service provider in the constructor. It stays null if
        /// the provider is missing or has no IMapper registered.
        /// </summary>
        private IMapper mapper;

        /// <summary>
        /// Localized label text for the view. This and the other label properties are copied from
        /// the resources once, in the constructor.
        /// </summary>
        [ObservableProperty]
        private string serverDetailView_GroupBox_Pop3Server_Header;

        [ObservableProperty]
        private string serverDetailView_Buttons_Settings_Content;
        [ObservableProperty]
        private string serverDetailView_Buttons_Start_Content;
        [ObservableProperty]
        private string serverDetailView_Buttons_Stop_Content;
        /// <summary>
        /// Set by each poll to the localized online or offline text for the Windows service.
        /// </summary>
        [ObservableProperty]
        private string _windowsServiceStatusString;

        /// <summary>
        /// Refreshes the culture before reading Resources.Strings, so the labels copied below use
        /// the current UI language.
        /// </summary>
        public ServerDetailsViewModel()
        {
            // Initialize Internationalization
            App.Current.RefreshCurrentCulture();

            // Debug level makes every logger call in this class produce output.
            logger.SetLoggingLevel(LogLevels.Debug);

            ServerDetailView_GroupBox_Pop3Server_Header = Resources.Strings.ServerDetailView_GroupBox_Pop3Server_Header;
            ServerDetailView_Buttons_Settings_Content = Resources.Strings.ServerDetailView_Buttons_Settings_Content;
            ServerDetailView_Buttons_Start_Content = Resources.Strings.ServerDetailView_Buttons_Start_Content;
            ServerDetailView_Buttons_Stop_Content = Resources.Strings.ServerDetailView_Buttons_Stop_Content;

            // Clears the status text until the first status check fills it in.
            ServerStatusString = string.Empty;

            // The null-conditional access returns null instead of throwing when no service
            // provider is set. The as cast gives null if the registered service is not an IMapper.
            mapper = App.Current.ServiceProvider?.GetService(typeof(IMapper)) as IMapper;

            // The loop runs until the first await that does not complete at once, so the first
            // status check starts during construction. Later iterations keep running after the
            // constructor returns. Exceptions from each poll are caught inside the loop.
            StartPollingServiceStatusAsync(_cts.Token);
        }

        /// <summary>
        /// Edits the mail server settings through a dialog, saves them to the service and, if the
        /// mail server was running, restarts it so the new settings take effect.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanServerSettings))]
        public async Task ServerSettings()
        {
            // Any exception from the steps below ends up in the catch block, which puts the
            // exception message and stack trace into the status text.
            try
            {
                // Initialize Internationalization
                App.Current.RefreshCurrentCulture();

                // Checks the service before loading settings. When it is unreachable, the user
                // gets an error dialog and no settings dialog opens.
                bool isWindowsServiceRunning = await NamedPipeClient.CheckServiceStatus();

                if (!isWindowsServiceRunning)
                {
                    var errorMessage = App.Current.ServiceProvider.GetRequiredService<PopupDialogViewModel>();
                    errorMessage.SetDialog(DialogType.Error, Resources.Strings.PopupDialog_TextBox_WindowServiceUnreachable_Text);
                    await DialogHost.Show(errorMessage, ServerSettingsDialogIdentifier);
                    return;
                }

                // Get current settings
                await RefreshServer();

                // Gives the settings dialog the freshly loaded Server instance, which is null if
                // loading failed.
                var addServerVM = App.Current.ServiceProvider.GetRequiredService<AddServerViewModel>();
                addServerVM.SetModelInstance(Server);
                var result = await DialogHost.Show(addServerVM, ServerSettingsDialogIdentifier);

                // Only a dialog result of exactly true counts as confirmation. False, null or any
                // other value leaves the settings unchanged.
                if (result is true)
                {
                    // Takes the edited model back from the dialog view model before saving it.
                    Server = (Models.ServerModel)addServerVM.ModelInstance;
                    // Save shows its own error dialog and returns false on failure, so nothing
                    // further happens here in that case.
                    if (await Save(Server))
                    {
                        // The current mail server state decides what happens after saving.
                        // ServiceDown shows the unreachable error, OK triggers a restart, and any
                        // other status leaves the server stopped with the new settings stored.
                        var mailServerStatus = await NamedPipeClient.CheckMailServerStatus();
                        if (mailServerStatus.Status == ServiceOperationResultStatus.ServiceDown)
                        {
                            // Show dialog error and set applicationwindow to server stopped
                            PopupDialogViewModel errorMessageWindowServiceUnreachable = App.Current.ServiceProvider.GetRequiredService<PopupDialogViewModel>();
                            errorMessageWindowServiceUnreachable.SetDialog(DialogType.Error, Resources.Strings.PopupDialog_TextBox_WindowServiceUnreachable_Text);
                            await DialogHost.Show(errorMessageWindowServiceUnreachable, ErrorServerSettingsDialogIdentifier);
                            ServerRunning = false;
                            ServerStatusString = Resources.Strings.ServerStatus_Iddle;
                        } else if (mailServerStatus.Status == ServiceOperationResultStatus.OK)
                        {
                            // Restart Server

                            var restartResponse = await NamedPipeClient.RestartMailServer();

                            // The restart result is handled the same way as a start result in
                            // RunServer: ServiceDown means idle, OK_WITH_DATA carries a failure
                            // reason, UNKNOWN gets a generic error, and anything else means
                            // running.
                            if (restartResponse.Status == ServiceOperationResultStatus.ServiceDown)
                            {
                                PopupDialogViewModel errorMessageWindowServiceUnreachable = App.Current.ServiceProvider.GetRequiredService<PopupDialogViewModel>();
                                errorMessageWindowServiceUnreachable.SetDialog(DialogType.Error, Resources.Strings.PopupDialog_TextBox_WindowServiceUnreachable_Text);
                                await DialogHost.Show(errorMessageWindowServiceUnreachable, ErrorServerSettingsDialogIdentifier);
                                ServerRunning = false;
                                ServerStatusString = Resources.Strings.ServerStatus_Iddle;
                            } else if (restartResponse.Status == ServiceOperationResultStatus.OK_WITH_DATA)
                            {
                                // Data holds a JSON-serialized ServerResult. The switch below maps
                                // it to a localized explanation for the error dialog.
                                ServerResult serverResult = JsonSerializer.Deserialize<ServerResult>(restartResponse.Data);
                                // Set Server Running to false will be the UI error state of final result

                                ServerRunning = false;
                                ServerStatusString = Resources.Strings.ServerStatus_Error;
                                string errorResultIssue = string.Empty;
                                // A ServerResult value not listed below leaves the message empty,
                                // and the dialog then shows no text.
                                switch (serverResult)
                                {
                                    case ServerResult.POP3PortInUse:
                                        errorResultIssue = Resources.Strings.ServerStatus_Error_Setting_POP3_Port_In_Use;
                                        break;
                                    case ServerResult.SMTPPortInUse:
                                        errorResultIssue = Resources.Strings.ServerStatus_Error_Setting_SMTP_Port_In_Use;
                                        break;
                                    case ServerResult.WrongAddress:
                                        errorResultIssue = Resources.Strings.ServerStatus_Error_Setting_Hostname_Address;
                                        break;
                                    case ServerResult.NotConfigured:
                                        errorResultIssue = Resources.Strings.ServerStatus_Error_Setting_Ports_Unconfigured;
                                        break;
                                    case ServerResult.TLSCertificate:
                                        errorResultIssue = Resources.Strings.ServerStatus_Error_Setting_TLS_Certificate;
                                        break;
                                    case ServerResult.OtherError:
                                        errorResultIssue = Resources.Strings.ServerStatus_Error_Other;
                                        break;
                                }
                                PopupDialogViewModel errorMessageWindowServiceUnreachable = App.Current.ServiceProvider.GetRequiredService<PopupDialogViewModel>();
                                errorMessageWindowServiceUnreachable.SetDialog(DialogType.Error, errorResultIssue);
                                await DialogHost.Show(errorMessageWindowServiceUnreachable, ErrorServerSettingsDialogIdentifier);

                                return;
                            } else if (restartResponse.Status == ServiceOperationResultStatus.UNKNOWN)
                            {
                                ServerRunning = false;
                                ServerStatusString = Resources.Strings.ServerStatus_Error;

                                string errorResultIssue = Resources.Strings.ServerStatus_Error_Other;
                                PopupDialogViewModel errorMessageWindowServiceUnreachable = App.Current.ServiceProvider.GetRequiredService<PopupDialogViewModel>();
                                errorMessageWindowServiceUnreachable.SetDialog(DialogType.Error, errorResultIssue);
                                await DialogHost.Show(errorMessageWindowServiceUnreachable, ErrorServerSettingsDialogIdentifier);
                                return;
                            }
                            else
                            {
                                // Any status other than the three handled above, for example OK,
                                // counts as a successful restart.
                                ServerStatusString = Resources.Strings.ServerStatus_Running;
                                ServerRunning = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                ServerStatusString = ex.Message + ". " + ex.StackTrace;
            }
        }

        /// <summary>
        /// Always true, so the settings command is never disabled.
        /// </summary>
        public bool CanServerSettings()
        {
            return true;
        }

        /// <summary>
        /// Sends the model's settings to the service and returns true only when the service replies
        /// OK. ServiceDown shows the unreachable dialog. Every other status, including
        /// OK_WITH_DATA, shows the generic operation-error dialog and returns false.
        /// </summary>
        public async Task<bool> Save(Models.ServerModel serverModel)
        {
            mapper.Map<Server>(serverModel);
            // Builds the settings record from the model, casting both port numbers to int. The
            // certificate path and password are passed along as they are.
            var SettingsUpdateResponse = await NamedPipeClient.ConfigureMailServer(new MailServerSettings(
                serverModel.IPV4Address,
                (int)serverModel.PopPortNumber,
                (int)serverModel.SmtpPortNumber,
                serverModel.POP_SSL_TLS,
                serverModel.SMTP_SSL_TLS,
                serverModel.CertificatePath,
                serverModel.CertificatePassword));
            if (SettingsUpdateResponse.Status == ServiceOperationResultStatus.ServiceDown)
            {
                var errorMessage = App.Current.ServiceProvider.GetRequiredService<PopupDialogViewModel>();
                errorMessage.SetDialog(DialogType.Error, Resources.Strings.PopupDialog_TextBox_WindowServiceUnreachable_Text);
                await DialogHost.Show(errorMessage, ErrorServerSettingsDialogIdentifier);
                return false;
            }
            else if (SettingsUpdateResponse.Status != ServiceOperationResultStatus.OK)
            {
                var errorMessage = App.Current.ServiceProvider.GetRequiredService<PopupDialogViewModel>();
                errorMessage.SetDialog(DialogType.Error, Resources.Strings.PopupDialog_TextBox_WindowServiceOperationError_Text);
                await DialogHost.Show(errorMessage, ErrorServerSettingsDialogIdentifier);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts the mail server through the service and turns the reply into status text, the
        /// ServerRunning flag and, on failure, an error dialog. Every path returns an already
        /// completed task.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanRunServer))]
        public async Task<Task> RunServer()
        {
            // Initialize Internationalization
            App.Current.RefreshCurrentCulture();

            // Refreshes the service status, colour and ServerRunning before sending the start
            // request.
            await PollWindowsServiceStatus();

            var InitialRunResults = await NamedPipeClient.StartMailServer();

            // ServiceDown means the Windows service did not answer, so the state is shown as idle
            // rather than as an error.
            if (InitialRunResults.Status == ServiceOperationResultStatus.ServiceDown)
            {
                var errorMessageWindowServiceUnreachable = App.Current.ServiceProvider.GetRequiredService<PopupDialogViewModel>();
                errorMessageWindowServiceUnreachable.SetDialog(DialogType.Error, Resources.Strings.PopupDialog_TextBox_WindowServiceUnreachable_Text);
                await DialogHost.Show(errorMessageWindowServiceUnreachable, ErrorServerSettingsDialogIdentifier);
                ServerRunning = false;
                ServerStatusString = Resources.Strings.ServerStatus_Iddle;
                return Task.CompletedTask;
            }
            else if (InitialRunResults.Status == ServiceOperationResultStatus.OK_WITH_DATA)
            {
                ServerRunning = false;
                ServerResult serverResult = JsonSerializer.Deserialize<ServerResult>(InitialRunResults.Data);
                ServerStatusString = Resources.Strings.ServerStatus_Error;
                string errorResultIssue = string.Empty;

                // Same mapping as in ServerSettings. For example, a POP3PortInUse result shows the
                // POP3 port-in-use message, and a value not listed leaves the text empty.
                switch (serverResult)
                {
                    case ServerResult.POP3PortInUse:
                        errorResultIssue = Resources.Strings.ServerStatus_Error_Setting_POP3_Port_In_Use;
                        break;
                    case ServerResult.SMTPPortInUse:
                        errorResultIssue = Resources.Strings.ServerStatus_Error_Setting_SMTP_Port_In_Use;
                        break;
                    case ServerResult.WrongAddress:
                        errorResultIssue = Resources.Strings.ServerStatus_Error_Setting_Hostname_Address;
                        break;
                    case ServerResult.NotConfigured:
                        errorResultIssue = Resources.Strings.ServerStatus_Error_Setting_Ports_Unconfigured;
                        break;
                    case ServerResult.TLSCertificate:
                        errorResultIssue = Resources.Strings.ServerStatus_Error_Setting_TLS_Certificate;
                        break;
                    case ServerResult.OtherError:
                        errorResultIssue = Resources.Strings.ServerStatus_Error_Other;
                        break;
                }

                var errorMessageWindowServiceUnreachable = App.Current.ServiceProvider.GetRequiredService<PopupDialogViewModel>();
                errorMessageWindowServiceUnreachable.SetDialog(DialogType.Error, errorResultIssue);
                await DialogHost.Show(errorMessageWindowServiceUnreachable, ErrorServerSettingsDialogIdentifier);

                return Task.CompletedTask;
            }
            else if (InitialRunResults.Status == ServiceOperationResultStatus.UNKNOWN)
            {
                ServerRunning = false;

                ServerStatusString = Resources.Strings.ServerStatus_Error;

                string errorResultIssue = Resources.Strings.ServerStatus_Error_Other;
                var errorMessageWindowServiceUnreachable = App.Current.ServiceProvider.GetRequiredService<PopupDialogViewModel>();
                errorMessageWindowServiceUnreachable.SetDialog(DialogType.Error, errorResultIssue);
                await DialogHost.Show(errorMessageWindowServiceUnreachable, ErrorServerSettingsDialogIdentifier);
                return Task.CompletedTask;
            }
            else
            {
                // Any other status, such as OK, means the server started. Setting ServerRunning to
                // true disables Run and enables Stop.
                ServerStatusString = Resources.Strings.ServerStatus_Running;
                ServerRunning = true;

                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Start is allowed only while the server is not known to be running.
        /// </summary>
        public bool CanRunServer()
        {
            return !ServerRunning;
        }

        /// <summary>
        /// Sends a stop request and then asks the service for the mail server status, so the
        /// displayed state reflects what the service reports rather than the stop request.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanStopServer))]
        public async Task<Task> StopServer()
        {
            // Initialize Internationalization
            App.Current.RefreshCurrentCulture();

            // Polls first so the shared status fields are current before the stop request goes
            // out.
            await PollWindowsServiceStatus();

            var ServerStopResult = await NamedPipeClient.StopMailServer();

            // Only ServiceDown from the stop call is acted on. Every other stop result falls
            // through, and the status check below decides the displayed state.
            if (ServerStopResult.Status == ServiceOperationResultStatus.ServiceDown)
            {
                var errorMessageWindowServiceUnreachable = App.Current.ServiceProvider.GetRequiredService<PopupDialogViewModel>();
                errorMessageWindowServiceUnreachable.SetDialog(DialogType.Error, Resources.Strings.PopupDialog_TextBox_WindowServiceUnreachable_Text);
                await DialogHost.Show(errorMessageWindowServiceUnreachable, ErrorServerSettingsDialogIdentifier);

                ServerRunning = false;
                ServerStatusString = Resources.Strings.ServerStatus_Iddle;
                return Task.CompletedTask;
            }

            // A second call confirms whether the server actually stopped.
            ServiceOperationResponse serverCheckResult = await NamedPipeClient.CheckMailServerStatus();

            if (serverCheckResult.Status == ServiceOperationResultStatus.ServiceDown)
            {
                var errorMessageWindowServiceUnreachable = App.Current.ServiceProvider.GetRequiredService<PopupDialogViewModel>();
                errorMessageWindowServiceUnreachable.SetDialog(DialogType.Error, Resources.Strings.PopupDialog_TextBox_WindowServiceUnreachable_Text);
                await DialogHost.Show(errorMessageWindowServiceUnreachable, ErrorServerSettingsDialogIdentifier);

                ServerRunning = false;
                ServerStatusString = Resources.Strings.ServerStatus_Iddle;
            }
            else if (serverCheckResult.Status == ServiceOperationResultStatus.OK)
            {
                ServerStatusString = Resources.Strings.ServerStatus_Running;
                ServerRunning = true;
            }
            else
            {
                // Any status other than ServiceDown or OK is treated as stopped.
                ServerStatusString = Resources.Strings.ServerStatus_Stopped;
                ServerRunning = false;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Stop is allowed only while the server is known to be running.
        /// </summary>
        public bool CanStopServer()
        {
            return ServerRunning;
        }


        /// <summary>
        /// Loads the stored mail server settings from the service into Server. ServerSettings
        /// awaits this before opening its dialog.
        /// </summary>
        private async Task RefreshServer()
        {
            // Server is cleared first, so any early return or caught exception below leaves it
            // null.
            Server = null;
            try
            {
                ServiceOperationResponse ResponseGetSettings = await NamedPipeClient.GetMailServerSettings();

                // Each failure path only logs and returns. No dialog is shown from here.
                if (ResponseGetSettings.Status == ServiceOperationResultStatus.ServiceDown)
                {
                    // Get Data return data as Error = Windows Service is unreachable
                    logger.LogError("Backend service is down.");
                    return;
                }
                else if (ResponseGetSettings.Status == ServiceOperationResultStatus.OK)
                {
                    // Get Data return data as OK = Windows Service has responded back to the request with a value
                    var Settings = JsonSerializer.Deserialize<DataGetMailServerSettings>(ResponseGetSettings.Data);

                    // DataExists tells whether the service holds saved settings. If it is false,
                    // there is nothing to load, and Server stays null.
                    if (Settings.DataExists)
                    {
                        // The service reported that settings exist but sent none. This is logged
                        // as fatal and Server stays null.
                        if (Settings.ServerSettings == null)
                        {
                            logger.LogFatal("Server settings is empty when service reported data exists");
                            return;
                        }
                        // A new model is filled field by field from the service's settings record
                        // and then assigned. The certificate password is copied into the model
                        // too.
                        Server = new Models.ServerModel();
                        Server.IPV4Address = Settings.ServerSettings.IpAddress;
                        Server.PopPortNumber = Settings.ServerSettings.Pop3Port;
                        Server.SmtpPortNumber = Settings.ServerSettings.SmtpPort;
                        Server.POP_SSL_TLS = Settings.ServerSettings.Pop3SmtpSecurityMode;
                        Server.SMTP_SSL_TLS = Settings.ServerSettings.SmtpSecurityMode;
                        Server.CertificatePath = Settings.ServerSettings.CertificatePath;
                        Server.CertificatePassword = Settings.ServerSettings.CertificatePassword;
                    }
                    else
                    {
                        logger.LogWarning("No prior server settings was found.");
                        return;
                    }
                }
                else
                {
                    // Get Data return data as Unknown = an error beside window service unreachable
                    logger.LogError("Error occurred. Could not retrieve server settings due to some issue with service.");
                    return;
                }
            }
            catch (Exception ex)
            {
                logger.LogError("Could not retrieve server setting configurations from Windows service");
                logger.LogException(ex);
            }
        }

        /// <summary>
        /// Starts a background polling loop that checks Windows Service status periodically
        /// </summary>
        /// <param name="token">CancellationToken to stop polling</param>
        private async Task StartPollingServiceStatusAsync(CancellationToken token)
        {
            // The loop checks the token before each poll. A cancelled delay also breaks out of the
            // loop, so cancellation stops polling within one cycle.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Exceptions from a single poll are logged and the loop continues, so one
                    // failed check does not stop later ones.
                    await PollWindowsServiceStatus();
                }
                catch (Exception e)
                {
                    logger.LogError("Failed to poll windows service status.");
                    logger.LogException(e);
                }

                try
                {
                    // Wait 30 seconds between checks
                    await Task.Delay(TimeSpan.FromSeconds(30), token);
                }
                catch (Exception)
                {
                    // Any exception from the delay, including the one thrown on cancellation, ends
                    // polling.
                    logger.LogError("Service polling delay has been canceled");
                    break; // Exit loop if cancellation requested
                }
            }
        }

        /// <summary>
        /// Shared status check used by the polling loop and before each Run and Stop command. It
        /// first asks whether the Windows service responds, then, only if it does, whether the mail
        /// server is running. Errors are logged, and the shared fields keep their last values.
        /// </summary>
        private async Task PollWindowsServiceStatus()
        {
            try
            {
                // Refresh internationalization
                App.Current.RefreshCurrentCulture();

                // Check status of windows service
                bool isServiceRunning = await NamedPipeClient.CheckServiceStatus();

                // The colour and the online/offline text depend only on whether the Windows
                // service answered, not on the mail server state.
                StatusColor = isServiceRunning ? Brushes.Green : Brushes.Red;
                WindowsServiceStatusString = isServiceRunning ? Resources.Strings.ServiceStatus_Online : Resources.Strings.ServiceStatus_Offline;

                if (isServiceRunning)
                {
                    // The previous value is kept so a message goes out only when the running state
                    // actually changes.
                    var prevServerRunningStatus = ServerRunning;

                    // Check if the SMTP & POP3 server is running, set the status as necessary
                    var mailServerStatus = await NamedPipeClient.CheckMailServerStatus();

                    // Same mapping as the other status checks: ServiceDown means idle, OK means
                    // running, and anything else means stopped.
                    if (mailServerStatus.Status == ServiceOperationResultStatus.ServiceDown)
                    {
                        ServerRunning = false;
                        ServerStatusString = Resources.Strings.ServerStatus_Iddle;
                    }
                    else if (mailServerStatus.Status == ServiceOperationResultStatus.OK)
                    {
                        ServerRunning = true;
                        ServerStatusString = Resources.Strings.ServerStatus_Running;
                    }
                    else
                    {
                        ServerRunning = false;
                        ServerStatusString = Resources.Strings.ServerStatus_Stopped;
                    }

                    // For example, if the previous poll saw the server stopped and this one gets
                    // OK, a message with true is sent once. A later poll that also gets OK sends
                    // nothing.
                    if (ServerRunning != prevServerRunningStatus)
                    {
                        if (ServerRunning)
                        {
                            WeakReferenceMessenger.Default.Send(new Events.ServiceStatusChangedMessage(true));
                        } else
                        {
                            WeakReferenceMessenger.Default.Send(new Events.ServiceStatusChangedMessage(false));
                        }
                    }
                }
                else
                {
                    // When the Windows service is offline, ServerRunning is set to false here
                    // without a ServiceStatusChangedMessage being sent.
                    ServerRunning = false;
                    ServerStatusString = Resources.Strings.ServerStatus_Iddle;
                }
            }
            catch (Exception ex)
            {
                logger.LogError("Error when checking for service status");
                logger.LogException(ex);
            }
        }

        /// <summary>
        /// Cancels the shared token, which ends the polling loop at its next check or during its
        /// current delay. Polling cannot be restarted on this instance afterwards.
        /// </summary>
        public void StopPollingWindowServiceStatus()
        {
            _cts.Cancel();
        }
    }
}
