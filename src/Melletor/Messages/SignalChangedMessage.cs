using CommunityToolkit.Mvvm.Messaging.Messages;
using Melletor.ViewModel;

namespace Melletor.Messages
{
    /// <summary>
    /// Sent when a signal is shown or hidden.
    /// </summary>
    public class SignalChangedMessage : ValueChangedMessage<SignalInfo>
    {
        public SignalChangedMessage(SignalInfo value) : base(value)
        {
        }
    }
}
