using System.Windows.Controls;

namespace ExchangeOnlineUtilityWPFGUI.Views
{
    /// <summary>
    /// Lógica de interacción para UsersList.xaml
    /// </summary>
    public partial class UsersList : UserControl
    {
        public UsersList()
        {
            // Loads the controls declared in UsersList.xaml; no other setup happens here.
            InitializeComponent();
        }
    }
}
