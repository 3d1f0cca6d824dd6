using System.Windows.Controls;

namespace ExchangeOnlineUtilityWPFGUI.Views
{
    /// <summary>
    /// Lógica de interacción para AddUser.xaml
    /// </summary>
    public partial class AddUser : UserControl
    {
        public AddUser()
        {
            // Loads the controls declared in AddUser.xaml; no other setup happens here.
            InitializeComponent();
        }
    }
}
