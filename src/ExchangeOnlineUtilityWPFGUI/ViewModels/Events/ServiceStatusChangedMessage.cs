using CommunityToolkit.Mvvm.Messaging.Messages;

namespace ExchangeOnlineUtilityWPFGUI.ViewModels.Events
{
    /// <summary>
    /// 服务状态变更的消息类
    /// </summary>
    public class ServiceStatusChangedMessage : ValueChangedMessage<bool>
    {
        public ServiceStatusChangedMessage(bool value) : base(value) { }
    }
}
