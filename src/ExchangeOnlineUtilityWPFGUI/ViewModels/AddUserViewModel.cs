using CommunityToolkit.Mvvm.ComponentModel;
using ExchangeOnlineUtilityWPFGUI.Models;

namespace ExchangeOnlineUtilityWPFGUI.ViewModels
{
    /// <summary>
    /// View Model for the AddUserDialog window
    /// </summary>
    public partial class AddUserViewModel : BaseViewModel
    {
        #region Properties

        /// <summary>
        /// Message to instruct user for specific POP3 credentials
        /// </summary>
        [ObservableProperty]
        private string addUserView_TextBox_POP3Message_Text;

        /// <summary>
        /// Header for username TextBox
        /// </summary>
        [ObservableProperty]
        private string addUserView_TextBox_Username_Text;

        /// <summary>
        /// Header for password TextBox
        /// </summary>
        [ObservableProperty]
        private string addUserView_TextBox_Pass_Text;

        /// <summary>
        /// Close button content
        /// </summary>
        [ObservableProperty]
        private string addUserView_Button_Close_Content;

        /// <summary>
        /// Email field
        /// </summary>
        [ObservableProperty]
        private string email;

        /// <summary>
        /// Password field
        /// </summary>
        [ObservableProperty]
        private string password;

        #endregion

        /// <summary>
        /// Setter for model instance
        /// </summary>
        /// <param name="modelInstance">Setter object to be put into base object</param>
        public override void SetModelInstance(BaseModel modelInstance)
        {
            // A null model is ignored, so Email, Password and ModelInstance keep their previous
            // values.
            if (modelInstance is not null)
            {
                ModelInstance = modelInstance;
                // The model must be a UserModel, or this cast throws InvalidCastException, and
                // ModelInstance has already been replaced by then.
                Email = ((UserModel)ModelInstance).EmailAddress;
                Password = ((UserModel)ModelInstance).PIN;
            }
        }

        /// <summary>
        /// Public constructor for the AddUserViewModel
        /// </summary>
        public AddUserViewModel() : base()
        {
            // Refresh the current culture incase there is a language mismatch
            // with the culture assigned in the app
            App.Current.RefreshCurrentCulture();

            // These strings are read after the culture refresh so they come from the refreshed
            // culture's resources.
            AddUserView_TextBox_POP3Message_Text = Resources.Strings.AddUserView_TextBox_POP3Message_Text;
            // A colon is appended to the localized text to form the header, for example "Username"
            // becomes "Username:".
            AddUserView_TextBox_Username_Text = Resources.Strings.AddUserView_TextBox_Username_Text + ":";
            AddUserView_TextBox_Pass_Text = Resources.Strings.AddUserView_TextBox_Pass_Text + ":";
            AddUserView_Button_Close_Content = Resources.Strings.AddUserView_Button_Close_Content;
        }
    }
}
