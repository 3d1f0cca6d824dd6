using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using EllaNo.Core;
using EllaNo.Core.Interfaces;
using ExchangeOnlineUtilityWPFGUI.Profiles;
using ExchangeOnlineUtilityWPFGUI.Settings;
using ExchangeOnlineUtilityWPFGUI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Strings = ExchangeOnlineUtilityWPFGUI.Resources.Strings;

namespace ExchangeOnlineUtilityWPFGUI
{
    /// <summary>
    /// The GUI application: its services, settings and culture
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The running application
        /// </summary>
        public static new App Current => (App)Application.Current;

        /// <summary>
        /// Provides the logger, the Microsoft sign-in, the mapper and the view models
        /// </summary>
        public IServiceProvider ServiceProvider { get; private set; }

        /// <summary>
        /// Settings read from appsettings.json beside the program
        /// </summary>
        public AppSettings AppSettings { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            string settingsJson = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
            AppSettings = JsonDocument.Parse(settingsJson).RootElement.GetProperty(nameof(AppSettings)).Deserialize<AppSettings>();

            ServiceCollection services = new();
            services.AddSingleton<ILogger>(new Logger(LogAppComponent.UI, LogAppArea.VIEW_MODEL));
            services.AddSingleton<IMSALUIUserManager, MSALUIUserManager>();
            services.AddAutoMapper(typeof(ServerProfile), typeof(UserProfile));
            services.AddSingleton<MainViewModel>();
            services.AddTransient<AboutViewModel>();
            services.AddTransient<AddUserViewModel>();
            services.AddTransient<ConfirmDeleteViewModel>();
            services.AddTransient<CertificatePasswordViewModel>();
            // One instance each: CertificatePasswordViewModel reads AddServerViewModel's CertificatePath, the
            // ModifyUser view subscribes to the ModifyUserViewModel that RegisteredUsersViewModel shows, and
            // ModifyUserViewModel sets the popup's message on the instance it then shows
            services.AddSingleton<AddServerViewModel>();
            services.AddSingleton<ModifyUserViewModel>();
            services.AddSingleton<PopupDialogViewModel>();
            ServiceProvider = services.BuildServiceProvider();

            MainWindow = new MainWindow { DataContext = ServiceProvider.GetRequiredService<MainViewModel>() };
            MainWindow.Show();
        }

        /// <summary>
        /// Applies the culture of the settings to the current thread and to the strings
        /// </summary>
        public void RefreshCurrentCulture()
        {
            CultureInfo culture = new(AppSettings.Culture);
            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = culture;
            Strings.Culture = culture;
        }
    }
}
