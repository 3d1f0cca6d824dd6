using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ExchangeOnlineUtilityWPFGUI.Models;
using MaterialDesignThemes.Wpf;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;

namespace ExchangeOnlineUtilityWPFGUI.ViewModels
{
    /// <summary>
    /// View Model for the DeleteUserDialog window
    /// </summary>
    public partial class ConfirmDeleteViewModel : BaseViewModel
    {
        #region Properties

        /// <summary>
        /// Delete user confirmation text box content
        /// </summary>
        [ObservableProperty]
        private string confirmDelete_TextBlock_ConfirmDelete_Content;

        /// <summary>
        /// Cancel button content
        /// </summary>
        [ObservableProperty]
        private string confirmDelete_Button_Cancel_Content;

        /// <summary>
        /// Delete User button content
        /// </summary>
        [ObservableProperty]
        private string confirmDelete_Button_Delete_Content;

        /// <summary>
        /// Collection view source
        /// </summary>
        [ObservableProperty]
        private CollectionViewSource collViewSource = new();

        /// <summary>
        /// List of users to delete
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<UserModel> usersToDelete = new();

        #endregion

        /// <summary>
        /// Determines if users have been selected for deletion
        /// </summary>
        private bool AreUsersSelected => UsersToDelete.Any(u => u.IsSelected);

        /// <summary>
        /// Copies the users from ImportUsers view to this view
        /// </summary>
        /// <param name="usersList">The list of users when importing from file</param>
        public void SetUsersToDelete(ref ObservableCollection<UserModel> usersList)
        {
            UsersToDelete = usersList;
            CollViewSource.Source = UsersToDelete;

            // Notify when to change can execute list
            ConfirmSelectedUsersToDeleteCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Public constructor for the ConfirmDeleteViewModel
        /// </summary>
        public ConfirmDeleteViewModel() : base()
        {
            // Refresh the current culture incase there is a language mismatch
            // with the culture assigned in the app
            App.Current.RefreshCurrentCulture();

            ConfirmDelete_TextBlock_ConfirmDelete_Content = Resources.Strings.ConfirmDelete_TextBlock_ConfirmDelete_Content;
            ConfirmDelete_Button_Cancel_Content = Resources.Strings.ConfirmDelete_Button_Cancel_Content;
            ConfirmDelete_Button_Delete_Content = Resources.Strings.ConfirmDelete_Button_Delete_Content;
        }

        /// <summary>
        /// Method to check when checkbox is selected to toggle the can execute for the 
        /// ConfirmSelectedUsersToDelete method
        /// </summary>
        [RelayCommand]
        public void ConfirmUserSelected()
        {
            ConfirmSelectedUsersToDeleteCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Method to confirm deleting the selected users
        /// </summary>
        /// <returns>Task that represents the asynchronous operations</returns>
        [RelayCommand(CanExecute = nameof(CanConfirmDelete))]
        public async Task ConfirmSelectedUsersToDelete()
        {
            // Access the root dialog manager and toggle its IsOpen property
            DialogHost.CloseDialogCommand.Execute(true, null);
        }

        private bool CanConfirmDelete() => AreUsersSelected;
    }
}
