/*
 * Wraps a NavigationModel in a toolkit value message for sending through the messenger.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using ExchangeOnlineUtilityWPFGUI.Models;

namespace ExchangeOnlineUtilityWPFGUI.Messenger
{
    public sealed class NavigationChangedMessage(NavigationModel value) : ValueChangedMessage<NavigationModel>(value)
    {
       
    }
}
