using System;
using ExchangeOnlineUtilityWPFGUI.ViewModels;

namespace ExchangeOnlineUtilityWPFGUI.Models
{
    /// <summary>
    /// Navigation command model used to navigate to an action
    /// </summary>
    public class NavigationCommandModel
    {

        /// <summary>
        /// Gets or sets a value that identifies if a command can be executed
        /// </summary>
        public bool CanExecute
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets a value of the view model type
        /// </summary>
        public Type ViewModel
        {
            get; set;
        }

        /// <summary>
        /// Gets the class name of the view model type
        /// </summary>
        public string ViewModelName
        {
            // Gives the short type name without namespace, or null when ViewModel is unset.
            get { return ViewModel?.Name; }
        }

        /// <summary>
        /// Optional model instance that can be passed across different views
        /// </summary>
        public BaseModel ModelInstance
        {
            // Typed as BaseModel, so any model deriving from it can be carried.
            get; set;
        }

        /// <summary>
        /// Gets or sets a value that identifies if the command is hidden
        /// </summary>
        public bool IsHidden
        {
            get; set;
        }

    }
}
