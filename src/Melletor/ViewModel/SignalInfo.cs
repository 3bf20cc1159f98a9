using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Melletor.Messages;

namespace Melletor.ViewModel
{
    /// <summary>
    /// A signal of the open project as the signal grid shows it. Only Name, IsVisible and Order are
    /// declared here, because the grid's columns are built from the properties this class declares.
    /// </summary>
    public class SignalInfo : ObservableObject
    {
        private bool _isVisible;
        private int _order;

        public SignalInfo(string name, bool isVisible, int order)
        {
            Name = name;
            _isVisible = isVisible;
            _order = order;
        }

        public string Name { get; }

        /// <summary>
        /// A change is announced with a SignalChangedMessage, so the charts follow it.
        /// </summary>
        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (SetProperty(ref _isVisible, value))
                    WeakReferenceMessenger.Default.Send(new SignalChangedMessage(this));
            }
        }

        public int Order
        {
            get => _order;
            set => SetProperty(ref _order, value);
        }
    }
}
