using CommunityToolkit.Mvvm.ComponentModel;
using Melletor.Common.Domain;

namespace Melletor.ViewModel
{
    /// <summary>
    /// One tab of the open projects.
    /// </summary>
    public class ProjectTab : ObservableObject
    {
        private string _name;

        public Project Project { get; set; }

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }
    }
}
