using CommunityToolkit.Mvvm.Messaging.Messages;

namespace ExchangeOnlineUtilityWPFGUI.ViewModels.Events
{
    /// <summary>
    /// Message sent when the service status changes.
    /// </summary>
    public class ServiceStatusChangedMessage : ValueChangedMessage<bool>
    {
        public ServiceStatusChangedMessage(bool value) : base(value) { }
    }
}
