using System.Windows.Controls;

namespace ExchangeOnlineUtilityWPFGUI.Views
{
    /// <summary>
    /// Lógica de interacción para AddServer.xaml
    /// </summary>
    public partial class AddServer : UserControl
    {
        public AddServer()
        {
            // Loads the controls declared in AddServer.xaml; no other setup happens here.
            InitializeComponent();
        }

    }
}
