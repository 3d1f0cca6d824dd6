/*
 * Broadcasts a NavigationChangedMessage carrying the given model through this recipient's
 * messenger, so activated NavigationReceiver instances on that messenger take it as their current
 * value.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using ExchangeOnlineUtilityWPFGUI.Models;

namespace ExchangeOnlineUtilityWPFGUI.Messenger
{
    public class NavigationSender : ObservableRecipient
    {
        public void SendNavigationChangeMessage(NavigationModel navigationModel)
        {
            Messenger.Send(new NavigationChangedMessage(navigationModel));
        }
    }
}
