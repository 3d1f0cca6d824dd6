using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ExchangeOnlineUtilityWPFGUI.Messenger;
using ExchangeOnlineUtilityWPFGUI.Models;
using EllaNo.Core.Interfaces;

namespace ExchangeOnlineUtilityWPFGUI.ViewModels
{
    /// <summary>
    /// Base View Model for each View UI
    /// </summary>
    public abstract partial class BaseViewModel : ObservableValidator
    {
        #region Properties

        /// <summary>
        /// Handles logging locally
        /// </summary>
        public ILogger Logger = (ILogger)App.Current.ServiceProvider?.GetService(typeof(ILogger));

        /// <summary>
        /// Handles MaterialDesignThemes dialog manager
        /// </summary>
        public const string DialogIdentifier = "RootDialogManager";

        /// <summary>
        /// Handles MaterialDesignThemes about dialog manager
        /// </summary>
        public const string AboutDialogIdentifier = "AboutDialogManager";

        /// <summary>
        /// Handles MaterialDesignThemes user dialog manager
        /// </summary>
        public const string UserDialogIdentifier = "UserDialogManager";

        /// <summary>
        /// Handles MaterialDesignThemes error user dialog manager
        /// </summary>
        public const string ErrorUserDialogIdentifier = "ErrorUserDialogManager";

        /// <summary>
        /// Handles MaterialDesignThemes delete user dialog manager
        /// </summary>
        public const string DeleteUserDialogIdentifier = "DeleteUserDialogManager";

        /// <summary>
        /// Handles MaterialDesignThemes server settings dialog manager
        /// </summary>
        public const string ServerSettingsDialogIdentifier = "ServerSettingsDialogManager";

        /// <summary>
        /// Handles MaterialDesignThemes error server settings dialog manager
        /// </summary>
        public const string ErrorServerSettingsDialogIdentifier = "ErrorServerSettingsDialogManager";

        /// <summary>
        /// Handles MaterialDesignThemes modify user dialog manager
        /// </summary>
        public const string ModifyUserDialogIdentifier = "ModifyUserDialogManager";
        
        /// <summary>
        /// Handles MaterialDesignThemes error modify user dialog manager
        /// </summary>
        public const string ErrorModifyUserDialogManagerIdentifier = "ErrorModifyUserDialogManager";

        /// <summary>
        /// Switch to determine if the view model can navigate to the next view
        /// </summary>
        protected bool canNavigateNext;

        /// <summary>
        /// The next view model to navigate to
        /// </summary>
        protected BaseViewModel NextViewModel;

        /// <summary>
        /// The navigation sender messenger
        /// </summary>
        protected NavigationSender NavigationSenderProvider { get; } = new NavigationSender();

        /// <summary>
        /// The model layer related to this view model
        /// </summary>
        [ObservableProperty] public BaseModel modelInstance;

        #endregion

        /// <summary>
        /// Method determines if True or False if CanNavigateNext is being used
        /// </summary>
        /// <returns></returns>
        public bool CanNavigateNext() => canNavigateNext;

        /// <summary>
        /// Method determines if navigation goes to next view
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanNavigateNext))]
        public virtual void NavigateNext()
        {
        }

        /// <summary>
        /// Setter for model instance
        /// </summary>
        public virtual void SetModelInstance(BaseModel modelInstance)
        {
        }
    }
}
