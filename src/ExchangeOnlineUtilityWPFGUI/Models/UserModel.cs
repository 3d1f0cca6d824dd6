using CommunityToolkit.Mvvm.ComponentModel;

namespace ExchangeOnlineUtilityWPFGUI.Models
{
    public partial class UserModel : BaseModel
    {
        public string? UserName { get; set; }

        public string? EmailAddress { get; set; }

        public string? FirstName { get; set; }

        public string? LastName { get; set; }

        public string? PIN { get; set; }

        public string? PINHash { get; set; }

        [ObservableProperty]
        private bool isSelected;
    }
}
