using ExchangeOnlineUtilityWPFGUI.ViewModels;

namespace ExchangeOnlineUtilityWPFGUI.Models
{
    /// <summary>
    /// Workflow navigation model that  determines the next workflow step
    /// </summary>
    public class NavigationModel
    {
        /// <summary>
        /// The next view command, null if the current step does not has a next view
        /// </summary>
        public NavigationCommandModel NextCommand
        {
            // Callers need a null check before navigating, because the last step leaves this
            // unset.
            get; set;
        }

    }
}
