using System.Windows.Controls;

namespace ExchangeOnlineUtilityWPFGUI.Views
{
    /// <summary>
    /// Lógica de interacción para ConfirmDelete.xaml
    /// </summary>
    public partial class ConfirmDelete : UserControl
    {
        public ConfirmDelete()
        {
            // Loads the controls declared in ConfirmDelete.xaml; no other setup happens here.
            InitializeComponent();
        }
    }
}
