using ExchangeOnlineUtilityWPFGUI.Models;
using AutoMapper;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using EllaNo.Core;
using System.Collections.ObjectModel;
using System.Data;
using System.Text.Json;
using System.Windows;
using ExchangeOnlineUtilityWPFGUI.Resources;
using ExchangeOnlineUtilityWPFGUI.ViewModels.Events;
using EllaNo.Core.Interfaces;
using Microsoft.Identity.Client;
using ExchangeOnlineUtilityWPFGUI.Converters;
using MaterialDesignThemes.Wpf;
using EllaNo.Core.Shared;
using System.Runtime.InteropServices;
using System.Windows.Data;
using System.Linq;
using static System.Windows.Application;
using ExchangeOnlineUtilityWPFGUI.Views;
using System.Runtime.InteropServices.Marshalling;
using Microsoft.Extensions.DependencyInjection;

namespace ExchangeOnlineUtilityWPFGUI.ViewModels
{
    public partial class RegisteredUsersViewModel : BaseViewModel
    {
        private bool isSearchFilterEmpty = true;

        [ObservableProperty]
        string? registeredUsersView_GroupBox_RegisteredUsers_Header;
        [ObservableProperty]
        string? registeredUsersView_Button_Add_Content;
        [ObservableProperty]
        string? registeredUsersView_Button_Delete_Content;
        [ObservableProperty]
        string? registeredUsersView_TextBlock_SearchEmail_Text;

        readonly IMSALUIUserManager userAuthenticator;
        public readonly IMapper mapper;

        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindowThreadProcessId(IntPtr hWnd, IntPtr ProcessId);

        /// <summary>
        ///  Holds the <see cref="CollectionViewSource" associated with <see cref="Users"/> collection/>
        /// </summary>
        [ObservableProperty]
        CollectionViewSource collViewSource = new();

        /// <summary>
        /// String property representing the selected filter for the Datagrid (Search Box)
        /// </summary>
        /// <remarks>
        /// When its value changes, the filter is applied and the Datagrid view is refreshed.
        /// </remarks>
        private string? searchFilter;
        public string? SearchFilter
        {
            get => searchFilter;
            set
            {
                SetProperty(ref searchFilter, value);
                IsSearchFilterEmpty = string.IsNullOrEmpty(searchFilter);

                if (!string.IsNullOrEmpty(searchFilter))
                {
                    AddFilter();
                }

                if (CollViewSource.View != null)
                {
                    CollViewSource!.View.Refresh();
                }

                // Update the command CanExecute state
                DeleteUsersCommand.NotifyCanExecuteChanged();
                ModifyUserCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        ///  Indicator if the <see cref="SearchFilter"/> property is empty (used to control when the search magnifier icon is visible)
        /// </summary>
        public bool IsSearchFilterEmpty
        {
            get { return isSearchFilterEmpty; }
            set { SetProperty(ref isSearchFilterEmpty, value); }
        }

        /// <summary>
        /// Property indicating if there are users that are selected (checked) in the <see cref="Users"/> collection
        /// </summary>
        private bool AreUsersSelected => FilteredUsers.Any(u => u.IsSelected);

        /// <summary>
        /// Adds a new filter to the <see cref="CollViewSource"/> if a user selection exists.
        /// </summary>
        /// <remarks>
        /// After an search occurs, if a user is selected, the filter is reapplied (same filter) to ensure the
        /// provided search keyword is enforced when a user is selected. Previously, when a user was selected after
        /// providing search keyword, the search keyword was cleared.
        /// </remarks>
        private void AddFilter()
        {
            CollViewSource!.Filter -= Filter;
            CollViewSource!.Filter += Filter;
        }

        /// <summary>
        /// Filter that filters the <see cref="CollViewSource"/> when used.
        /// </summary>
        /// <remarks>
        /// Previously, the method checked against <see cref="Users"/> to remove the entity from the CollViewSource item; but
        /// due to the issue of searching for an entity and then selecting it from the datagrid - clears out <see cref="SearchFilter"/>
        /// and then shows ALL users - we want to filter the view based on SearchFilter property, so executing any of the commands
        /// will not remove the users from the CollViewSource view.
        /// </remarks>
        /// <param name="sender">Sender of the event (CollViewSource)</param>
        /// <param name="e"><see cref="FilterEventHandler"/> object containing the item to be/not to be filtered from the CollViewSourc</param>
        private void Filter(object sender, FilterEventArgs e)
        {
            if (e.Item is not UserModel user || FilteredUsers.All(u => (!string.IsNullOrEmpty(u.EmailAddress) && !u.EmailAddress.Equals(user.EmailAddress)) ||
                                                                        (!string.IsNullOrEmpty(u.FirstName) && !u.FirstName.Equals(user.FirstName)) ||
                                                                        (!string.IsNullOrEmpty(u.LastName) && !u.LastName.Equals(user.LastName))))
            {
                e.Accepted = false;
            }
        }

        /// <summary>
        /// Filtered list or users allowing dropdown to show only those entries that match the <see cref="SearchFilter"/>
        /// </summary>
        public List<UserModel> FilteredUsers => [.. Users.Where(u => (!string.IsNullOrEmpty(SearchFilter)) ?
                ((!string.IsNullOrEmpty(u.EmailAddress) && u.EmailAddress.ToLowerInvariant().Contains(SearchFilter.ToLowerInvariant())) ||
                (!string.IsNullOrEmpty(u.FirstName) && u.FirstName.ToLowerInvariant().Contains(SearchFilter.ToLowerInvariant())) ||
                (!string.IsNullOrEmpty(u.LastName) && u.LastName.ToLowerInvariant().Contains(SearchFilter.ToLowerInvariant()))) : true)];

        /// <summary>
        /// The collection of registered users (also sets the view <see cref="CollViewSource"/>)
        /// </summary>
        [ObservableProperty]
        ObservableCollection<UserModel>? users = new ObservableCollection<UserModel>();


        /// <summary>
        /// Command bound to the datagrid for a certain entity row to indicate the row has been selected and checked for update <see cref="UserSelected"/>
        /// </summary>
        [RelayCommand]
        public void UserSelected()
        {
            DeleteUsersCommand.NotifyCanExecuteChanged();
            ModifyUserCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Deletes the queried <see cref="UserModel"/> entities via calling the Web Service <see cref="NamedPipeClient.DeleteUsers(List{SolveLor.Entities.Models.User})"/>
        ///  in <see cref="ExchangeOnlineUtilityWPFGUI.ViewModels.ConfirmDeleteViewModel"/> when the 'Accept'? button is pressed.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanDeleteUsers))]
        public async Task DeleteUsers()
        {
            try
            {
                if (!await NamedPipeClient.CheckServiceStatus())
                {
                    PopupDialogViewModel? popupEntry = App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>()!;
                    popupEntry.SetDialog(DialogType.Error, Strings.PopupDialog_TextBox_WindowServiceUnreachable_Text);
                    await DialogHost.Show(popupEntry, ErrorUserDialogIdentifier);
                    return;
                }

                var users = CollViewSource!.Source as ObservableCollection<UserModel>;

                // 'AreUsersSelected' property validation
                if (FilteredUsers.Count <= 0 && !FilteredUsers.Any(u => u.IsSelected) || (users.Where(u => u.IsSelected).ToList()).Count <= 0)
                {
                    // Skip deletion step when no users are selected
                }
                else
                {
                    var filteredUsers = FilteredUsers.Where(u => u.IsSelected);
                    ObservableCollection<UserModel> usersToDelete = filteredUsers.Where(u => u.IsSelected).ToObservableCollection();

                    // Uncheck users that are checked if user is 'denied' action.
                    Dictionary<int, bool> uncheckUsers = new();
                    uncheckUsers.Clear();

                    foreach (UserModel user in usersToDelete)
                    {
                        uncheckUsers[user.Id] = user.IsSelected;
                    }

                    ConfirmDeleteViewModel? viewModel = App.Current.ServiceProvider?.GetRequiredService<ConfirmDeleteViewModel>();
                    viewModel!.SetUsersToDelete(ref usersToDelete);

                    var result = await DialogHost.Show(viewModel, DeleteUserDialogIdentifier);

                    if(result is true)
                    {
                        var selectedUsers = filteredUsers.Where(u => u.IsSelected).ToList();

                        // Delete users
                        var deleteResponse = await NamedPipeClient.DeleteUsers(mapper.Map<List<SolveLor.Entities.Models.User>>(selectedUsers));

                        // Error occurred when deleting
                        if (deleteResponse.Status == ServiceOperationResultStatus.ServiceDown)
                        {
                            PopupDialogViewModel? popupEntry = App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>()!;
                            popupEntry.SetDialog(DialogType.Error, Strings.PopupDialog_TextBox_WindowServiceUnreachable_Text);
                            await DialogHost.Show(popupEntry, ErrorUserDialogIdentifier);
                        }

                        // Refresh users
                        await RefreshUsers();
                    }
                    else
                    {
                        // Get the from the confirm delete view usersToDelete collection, note that the collection
                        // has the IsSelected property modified by DataGrid but the checkbox state to the backend
                        // list was lost.
                        foreach (UserModel user in usersToDelete)
                        {
                            if (uncheckUsers.ContainsKey(user.Id))
                            { 
                                user.IsSelected = uncheckUsers[user.Id];
                            }
                        }
                    }
                }
            }
            catch(Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the bool value indicating if users can be deleted <see cref="AreUsersSelected"/>
        /// </summary>
        /// <returns>Bool value <see cref="AreUsersSelected"/></returns>
        private bool CanDeleteUsers()
        { 
            return AreUsersSelected;
        }

        /// <summary>
        /// Adds the user via calling <see cref="NamedPipeClient.CreateNewUser(SolveLor.Entities.Models.User)"/> from a user input dialog
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanAddUser), AllowConcurrentExecutions = true)]
        public async Task AddUser()
        {
            App.Current.RefreshCurrentCulture();
            
            try
            {
                if (!await NamedPipeClient.CheckServiceStatus())
                {
                    PopupDialogViewModel? popupEntry = App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>()!;
                    popupEntry.SetDialog(DialogType.Error, Strings.PopupDialog_TextBox_WindowServiceUnreachable_Text);
                    await DialogHost.Show(popupEntry, ErrorUserDialogIdentifier);
                    return;
                }

                RegisteredUser? registeredUser = await userAuthenticator.RegisterUser();

                UserModel newUser = mapper.Map<UserModel>(registeredUser);

                AddUserViewModel? addUserViewModel = App.Current.ServiceProvider?.GetRequiredService<AddUserViewModel>();

                if (addUserViewModel is null)
                {
                    Logger.LogError(Strings.ErrorInApplication_ResourceNotFound);
                    PopupDialogViewModel? popupEntry = App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>()!;
                    popupEntry.SetDialog(DialogType.Error, Strings.ErrorInApplication_ResourceNotFound);
                    await DialogHost.Show(popupEntry, UserDialogIdentifier);
                    return;
                }

                if (!string.IsNullOrEmpty(newUser.EmailAddress))
                {
                    GlobalActivate(System.Windows.Application.Current.MainWindow);

                    // Check if user account exists in registered base
                    if (Users.ToList().Any(u => u.EmailAddress!.Equals(newUser.EmailAddress))) 
                    {
                        Logger.LogError(String.Format(Strings.PopupDialog_TextBox_EmailAlreadyExists_Text, newUser.EmailAddress));
                        PopupDialogViewModel? popupEntry = App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>()!;
                        popupEntry.SetDialog(DialogType.Error, String.Format(Strings.PopupDialog_TextBox_EmailAlreadyExists_Text, newUser.EmailAddress));
                        await DialogHost.Show(popupEntry, UserDialogIdentifier);
                    }
                    else
                    {
                        addUserViewModel.SetModelInstance(newUser);
                        await DialogHost.Show(addUserViewModel, UserDialogIdentifier);

                        // CREATE NEW USER
                        ServiceOperationResponse result = await NamedPipeClient.CreateNewUser(mapper.Map<SolveLor.Entities.Models.User>(newUser));

                        // Error occurred when adding user
                        if (result.Status == ServiceOperationResultStatus.ServiceDown)
                        {
                            PopupDialogViewModel? popupEntry = App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>()!;
                            popupEntry.SetDialog(DialogType.Error, Strings.PopupDialog_TextBox_WindowServiceUnreachable_Text);
                            await DialogHost.Show(popupEntry, ErrorUserDialogIdentifier);
                        }
                    }
                }
            }
            catch (MsalServiceException msalEx)
            {
                Logger.LogException(msalEx);
                PopupDialogViewModel? popupEntry = App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>()!;

                var dialogMessage = msalEx.Message.Contains("Invalid resource") ? Strings.PopupDialog_TextBox_ErrorUserDoesNotHavePermission_Text : Strings.PopupDialog_TextBox_ErrorUserIsNotInDomain_Text;
                popupEntry.SetDialog(DialogType.Error, dialogMessage);
                await DialogHost.Show(popupEntry, ErrorUserDialogIdentifier);
            }
            catch(MsalClientException msalClient)
            {
                Logger.LogException(msalClient);
                PopupDialogViewModel? popupEntry = App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>()!;
                var dialogMessage = msalClient.Message.Contains("User canceled authentication") ? Strings.PopupDialog_TextBox_ErrorUserCanceledAuthentication_Text : msalClient.Message;
                popupEntry.SetDialog(DialogType.Error, dialogMessage); 
                await DialogHost.Show(popupEntry, ErrorUserDialogIdentifier);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                PopupDialogViewModel? popupEntry = App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>()!;
                popupEntry.SetDialog(DialogType.Error, ex.Message);
                await DialogHost.Show(popupEntry, ErrorUserDialogIdentifier);
            }

            await RefreshUsers();
        }

        private bool CanAddUser()
        {
            return true;
        }

        /// <summary>
        /// Modify a user via a Modifications Dialog
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanModifyUser))]
        public async Task ModifyUser()
        {
            try 
            {
                if (CollViewSource!.Source is ObservableCollection<UserModel> users && (FilteredUsers.Count <= 0 && !FilteredUsers.Any(u => u.IsSelected) || (users.Where(u => u.IsSelected).ToList()).Count <= 0))
                {
                    // Skip modification when no selection...
                }
                else
                {
                    var filteredUsers = FilteredUsers.Where(u => u.IsSelected);
                    UserModel userToModify = filteredUsers.Where(u => u.IsSelected).ToObservableCollection()[0];

                    ModifyUserViewModel? viewModel = App.Current.ServiceProvider?.GetRequiredService<ModifyUserViewModel>();
                    viewModel!.SetModelInstance(userToModify);

                    var result = await DialogHost.Show(viewModel, ModifyUserDialogIdentifier);

                    if (result is true)
                    {
                        bool hasDataChanged = false;

                        if (userToModify.UserName != viewModel.LoginUsername && viewModel.LoginUsername.Length > 0)
                        {
                            hasDataChanged = true;
                            userToModify.UserName = viewModel.LoginUsername;
                        }

                        if (viewModel.NewPassword.Length > 0)
                        {
                            hasDataChanged = true;
                            userToModify.PINHash = PasswordPBKDF2Hasher.HashSecureStringWithSHA256(viewModel.NewPassword);
                            userToModify.PIN = "";
                        }

                        // Modify user via EditUser call only if data has changed, if result is just an empty dialogbox with no data entries made,
                        // ignore the automatic call.
                        if (hasDataChanged)
                        {
                            var operationResult = await NamedPipeClient.EditUser(mapper.Map<SolveLor.Entities.Models.User>(userToModify));

                            // Error occurred when modifying the user
                            if (operationResult.Status == ServiceOperationResultStatus.ServiceDown)
                            {
                                PopupDialogViewModel? popupEntry = App.Current!.ServiceProvider!.GetRequiredService<PopupDialogViewModel>()!;
                                popupEntry.SetDialog(DialogType.Error, Strings.PopupDialog_TextBox_WindowServiceUnreachable_Text);
                                await DialogHost.Show(popupEntry, ErrorModifyUserDialogManagerIdentifier);
                            }

                            await RefreshUsers();
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        private bool CanModifyUser() => (CollViewSource.Source as ObservableCollection<UserModel>)?.Count(u => u.IsSelected) == 1 && AreUsersSelected;


        /// <summary>
        /// Command bound to the datagrid for a certain entity row to edit the entity <see cref="EditUser(UserModel)"/>
        /// </summary>
        /// <param name="user">User being modified</param>
        [RelayCommand(CanExecute = nameof(CanEditUser))]
        public async Task EditUser(UserModel user)
        {
            ModifyUserViewModel? editViewModel = App.Current.ServiceProvider?.GetRequiredService<ModifyUserViewModel>();
            editViewModel!.SetModelInstance(user);

            var dialogResult = await DialogHost.Show(editViewModel, ModifyUserDialogIdentifier);

            if (dialogResult is bool accepted && accepted)
            {
                bool isModified = false;

                if (user.UserName != editViewModel.LoginUsername && editViewModel.LoginUsername.Length > 0)
                {
                    isModified = true;
                    user.UserName = editViewModel.LoginUsername;
                }

                if (editViewModel.NewPassword.Length > 0)
                {
                    isModified = true;
                    user.PINHash = PasswordPBKDF2Hasher.HashSecureStringWithSHA256(editViewModel.NewPassword);
                    user.PIN = "";
                }

                if (isModified)
                {
                    var editResult = await NamedPipeClient.EditUser(mapper.Map<SolveLor.Entities.Models.User>(user));

                    // Service unreachable, the list is left as it is
                    if (editResult.Status == ServiceOperationResultStatus.ServiceDown)
                    {
                        PopupDialogViewModel? popupEntry = App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>()!;
                        popupEntry.SetDialog(DialogType.Error, Strings.PopupDialog_TextBox_WindowServiceUnreachable_Text);
                        await DialogHost.Show(popupEntry, ErrorModifyUserDialogManagerIdentifier);
                        return;
                    }

                    await RefreshUsers();
                }
            }
        }

        private bool CanEditUser() => true;


        public RegisteredUsersViewModel()
        {
            App.Current.RefreshCurrentCulture();

            RegisteredUsersView_GroupBox_RegisteredUsers_Header = Strings.RegisteredUsersView_GroupBox_RegisteredUsers_Header;
            RegisteredUsersView_Button_Add_Content = Strings.RegisteredUsersView_Button_Add_Content;
            RegisteredUsersView_Button_Delete_Content = Strings.RegisteredUsersView_Button_Delete_Content;
            RegisteredUsersView_TextBlock_SearchEmail_Text = Strings.RegisteredUsersView_TextBlock_SearchEmail_Text;

            InitializeLifetimeUserServices();

            userAuthenticator = App.Current.ServiceProvider?.GetService(typeof(IMSALUIUserManager)) as IMSALUIUserManager;
            mapper = App.Current.ServiceProvider?.GetService(typeof(IMapper)) as IMapper;

            // Register user notification object to reload users when its value changes
            WeakReferenceMessenger.Default.Register<ServiceStatusChangedMessage>(this, async (r, m) =>
            {
                if (m.Value)
                {
                    await RefreshUsers();
                }
                else
                {
                    // Cleanup and reset console data as client is disconnected from the server
                    CollViewSource.Source = null;
                }
            });

            // Refresh Users
            _ = RefreshUsers();
        }

        private async void InitializeLifetimeUserServices()
        {
            await (App.Current.ServiceProvider?.GetService(typeof(IMSALUIUserManager)) as IMSALUIUserManager)!
                        .Initialize(NamedPipeClient.IPCBeforeTokenAccess, NamedPipeClient.IPCAfterTokenAccess);
        }

        /// <summary>
        /// Refreshes the <see cref="Users"/> collection
        /// </summary>
        /// <returns></returns>
        private async Task RefreshUsers()
        {
            await ReloadUsers();

            CollViewSource!.Source = Users;
            DeleteUsersCommand.NotifyCanExecuteChanged();
        }

        private async Task ReloadUsers()
        {
            try
            {
                ServiceOperationResponse operationResult = await NamedPipeClient.GetAllUsers();

                if (operationResult.Status == ServiceOperationResultStatus.ServiceDown)
                {
                    return;
                }

                if (operationResult.Status == ServiceOperationResultStatus.OK)
                { 
                    var users = JsonSerializer.Deserialize<List<SolveLor.Entities.Models.User>>(operationResult.Data);
                    Users = mapper.Map<List<UserModel>>(users).ToObservableCollection();
                }
                else
                {
                    Logger.LogError("Error occurred when retrieving list of registered users.");
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Brings the Dialog window to the top of the Z-Order over the <see cref="Window"/> window
        /// </summary>
        /// <param name="w"></param>
        public void GlobalActivate(Window w)
        {
            var foreThread = GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero);
            var appThread = GetWindowThreadProcessId(new System.Windows.Interop.WindowInteropHelper(w).Handle, IntPtr.Zero);

            AttachThreadInput((uint)foreThread, (uint)appThread, true);

            if (w.WindowState == WindowState.Minimized)
            {
                w.WindowState = WindowState.Normal;
            }
            w.Show();
            w.Activate();

            AttachThreadInput((uint)foreThread, (uint)appThread, false);
        }
    }
}
