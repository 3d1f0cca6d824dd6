/*
 * Code-behind for the certificate password view; its constructor only loads the XAML.
 */
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using ExchangeOnlineUtilityWPFGUI.ViewModels;


namespace ExchangeOnlineUtilityWPFGUI.Views
{
    /// <summary>
    /// Lógica de interacción para CertificatePassword.xaml
    /// </summary>
    public partial class CertificatePassword : UserControl
    {
        public CertificatePassword()
        {
            InitializeComponent();
        }
    }
}
