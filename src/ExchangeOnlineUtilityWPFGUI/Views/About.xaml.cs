using System.Windows.Controls;

namespace ExchangeOnlineUtilityWPFGUI.Views
{
    /// <summary>
    /// Lógica de interacción para About.xaml
    /// </summary>
    public partial class About : UserControl
    {
        public About()
        {
            // Loads the controls declared in About.xaml; no other setup happens here.
            InitializeComponent();
        }

    }
}
