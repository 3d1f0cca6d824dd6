/*
 * View model for a popup dialog that exposes a message, a localized close-button caption and an
 * icon path for binding. Setting DialogType also switches IconPath between the query and error
 * images, so SetDialog only needs to set the message and the type.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ExchangeOnlineUtilityWPFGUI.Resources;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace ExchangeOnlineUtilityWPFGUI.ViewModels
{
    public partial class PopupDialogViewModel : BaseViewModel
    {
        private const string QUERY_ICON_PATH = "/ExchangeOnlineConnectorUtility;component/Icons/ico-status-confirmation.png";
        private const string ERROR_ICON_PATH = "/ExchangeOnlineConnectorUtility;component/Icons/ico-status-error.png";

        [ObservableProperty]
        [NotNull]
        private string popupDialog_Button_Close_Content;

        [ObservableProperty]
        private string message;

        /// <summary>
        /// Nullable, so null or any type other than Query and Error keeps whatever icon was last
        /// set.
        /// </summary>
        private DialogType? dialogType;


        [ObservableProperty]
        private string iconPath = QUERY_ICON_PATH;
        public DialogType? DialogType
        {
            get
            {
                return dialogType;
            }
            set
            {
                SetProperty(ref dialogType, value);

                // Runs even when SetProperty found the type unchanged; the icon's own SetProperty
                // then raises nothing if the path is already equal.
                switch (dialogType)
                {
                    case ExchangeOnlineUtilityWPFGUI.ViewModels.DialogType.Query:
                        // The backing field is written directly, so passing nameof(IconPath) is
                        // what makes bound views see the new icon.
                        SetProperty(ref iconPath, QUERY_ICON_PATH, nameof(IconPath));
                        break;
                    case ExchangeOnlineUtilityWPFGUI.ViewModels.DialogType.Error:
                        SetProperty(ref iconPath, ERROR_ICON_PATH, nameof(IconPath));
                        break;
                    default:
                        break;
                }
            }
        }

        public void SetDialog(DialogType dialogType, string message)
        {
            this.Message = message;
            this.DialogType = dialogType;

        }


        public PopupDialogViewModel()
        {
            // Called before reading Strings so the caption is looked up after the culture refresh.
            App.Current.RefreshCurrentCulture();

            this.PopupDialog_Button_Close_Content =
                Strings.PopupDialog_Button_Close_Content;

        }

    }
}
