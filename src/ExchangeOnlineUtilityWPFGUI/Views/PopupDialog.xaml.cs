using System.Windows.Controls;

namespace ExchangeOnlineUtilityWPFGUI.Views
{
    /// <summary>
    /// Lógica de interacción para PopupDialog.xaml
    /// </summary>
    public partial class PopupDialog : UserControl
    {
        public PopupDialog()
        {
            // Loads the controls declared in PopupDialog.xaml; no other setup happens here.
            InitializeComponent();
        }
    }
}
