/*
 * Drives the main window by holding the view model currently shown and replacing it when a
 * navigation message arrives. The replacement is picked from the view models registered in the
 * service provider. It also offers commands to show an About dialog, shut down the application and
 * minimize the window. The constructor refreshes the culture, starts on the users list, logs the
 * start time and then subscribes to navigation messages.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using ExchangeOnlineUtilityWPFGUI.Messenger;
using MahApps.Metro.Controls;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ExchangeOnlineUtilityWPFGUI.ViewModels
{
    public partial class MainViewModel : BaseViewModel
    {
        /// <summary>
        /// The toolkit generates a CurrentViewModel property from this field that raises change
        /// notifications, so the bound view swaps when it is set.
        /// </summary>
        [ObservableProperty]
        private BaseViewModel currentViewModel;

        public MainViewModel()
        {
            App.Current.RefreshCurrentCulture();
            CurrentViewModel = new UsersListViewModel();
            Logger.LogInformation($"Started application at {DateTime.Now.ToShortTimeString()}");
            SetMessenger();
            ValidateAllProperties();
        }
        private void SetMessenger()
        {
            // The weak-reference messenger does not keep this view model alive just because it is
            // registered.
            WeakReferenceMessenger.Default.Register<NavigationChangedMessage>(this, (r, m) =>
            {
                // This is true only when a next command exists and it reports CanExecute; a null
                // command gives false.
                canNavigateNext = m.Value.NextCommand != null && m.Value.NextCommand.CanExecute;
                if (m.Value.NextCommand == null)
                {
                    // No next view: the current one stays.
                    NavigateNextCommand.NotifyCanExecuteChanged();
                    return;
                }

                IEnumerable<object> viewModels = App.Current.ServiceProvider.GetServices(typeof(BaseViewModel));
                // This matches on the exact runtime type, and falls back to a new users list view
                // model when no registered service has that type.
                NextViewModel = (BaseViewModel)viewModels.FirstOrDefault(vm => vm.GetType().Equals(m.Value.NextCommand.ViewModel), new UsersListViewModel());
                // The model instance is handed over before the switch, so the target view model
                // has its data when it becomes current.
                NextViewModel.SetModelInstance(m.Value.NextCommand.ModelInstance);
                NavigateNextCommand.NotifyCanExecuteChanged();
                NavigateNext();
            });
            ValidateAllProperties();
        }
        public override void NavigateNext() => CurrentViewModel = NextViewModel;

        [RelayCommand(CanExecute = nameof(CanAbout))]
        public async Task About()
        {
            try
            {
                App.Current.RefreshCurrentCulture();
                // The await ends when the dialog identified by AboutDialogIdentifier closes; any
                // failure is logged here and not rethrown.
                await DialogHost.Show(App.Current.ServiceProvider?.GetRequiredService<AboutViewModel>(), AboutDialogIdentifier);
            }
            catch (Exception ex)
            {
                Logger.LogError(Resources.Strings.ErrorInApplication_ResourceNotFound);
                Logger.LogException(ex);
            }
        }

        private bool CanAbout() => true;

        [RelayCommand(CanExecute = nameof(CanClose))]
        public Task Close()
        {
            App.Current.Shutdown();
            return Task.CompletedTask;
        }

        public bool CanClose() => true;

        [RelayCommand(CanExecute = nameof(CanMinimize))]
        public Task Minimize()
        {
            // This minimizes the window at index 0 of the application's window collection.
            Application.Current.Windows[0].WindowState = WindowState.Minimized;
            return Task.CompletedTask;
        }

        public bool CanMinimize() => true;
    }
}
