/*
 * Wraps the inner PassBox control so its text can be data-bound through the Password dependency
 * property in both directions. A change from the bound source goes through PasswordPropertyChanged
 * and UpdatePassword into PassBox. Typing in PassBox goes through PassBox_PasswordChanged back
 * into Password. The isPasswordChanging flag stops the second path from immediately feeding back
 * into the first.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ExchangeOnlineUtilityWPFGUI.Views
{
    public partial class BindablePasswordBox : UserControl
    {
        private bool isPasswordChanging;

        /// <summary>
        /// The property defaults to an empty string, binds two-way by default, and pushes each
        /// change to the source immediately rather than on lost focus.
        /// </summary>
        public static readonly DependencyProperty PasswordProperty =
            DependencyProperty.Register(
                nameof(Password),
                typeof(string),
                typeof(BindablePasswordBox),
                new FrameworkPropertyMetadata(
                    string.Empty,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    PasswordPropertyChanged,
                    null,
                    false,
                    UpdateSourceTrigger.PropertyChanged));

        public string Password
        {
            get { return (string)GetValue(PasswordProperty); }
            set { SetValue(PasswordProperty, value); }
        }

        private static void PasswordPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is BindablePasswordBox bpb)
            {
                bpb.UpdatePassword();
            }
        }

        private void UpdatePassword()
        {
            // Solo actualizamos si no estamos en el proceso de cambio del PasswordBox
            if (!this.isPasswordChanging)
            {
                // When the source sets a value here, PassBox raises PasswordChanged, and its
                // handler writes back the same value. An equal value does not trigger the callback
                // again, so the loop stops after one round.
                this.PassBox.Password = this.Password; // Reflejamos la VM → UI
            }
        }

        public BindablePasswordBox()
        {
            this.InitializeComponent();
        }

        private void PassBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            this.isPasswordChanging = true;  // Protegemos el ciclo: evita que el cambio aquí dispare el Property Callback
            this.Password = this.PassBox.Password;  // Reflejamos la UI → VM
            this.isPasswordChanging = false;  // Fin del proceso
        }
    }
}
