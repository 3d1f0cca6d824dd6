/*
 * Composes a users-list view model from two child view models. The constructor creates a
 * RegisteredUsersViewModel and a ServerDetailsViewModel and assigns them through generated
 * observable properties, which raise change notifications when reassigned.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ExchangeOnlineUtilityWPFGUI.ViewModels
{
    public partial class UsersListViewModel : BaseViewModel
    {
        [ObservableProperty]
        private BaseViewModel registeredUsers;
        [ObservableProperty]
        private BaseViewModel serverDetails;

        public UsersListViewModel()
        {
            RegisteredUsers = new RegisteredUsersViewModel();
            ServerDetails = new ServerDetailsViewModel();
        }
    }
}
