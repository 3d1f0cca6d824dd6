/*
 * Keeps the latest NavigationModel sent in a NavigationChangedMessage, updating its observable
 * property so bindings refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using ExchangeOnlineUtilityWPFGUI.Models;

namespace ExchangeOnlineUtilityWPFGUI.Messenger
{
    public partial class NavigationReceiver : ObservableRecipient
    {
        [ObservableProperty]
        private NavigationModel navigationModel;
        protected override void OnActivated()
        {

            // Registration happens only once the recipient is activated (IsActive set true). The
            // handler uses the passed recipient r rather than capturing this.
            Messenger.Register<NavigationReceiver, NavigationChangedMessage>(this, (r, m) =>
            {
                r.NavigationModel = m.Value;
            });
        }
    }
}
