using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Reflection;
using Strings = ExchangeOnlineUtilityWPFGUI.Resources.Strings;

namespace ExchangeOnlineUtilityWPFGUI.ViewModels
{
    public partial class AboutViewModel : BaseViewModel
    {
        [ObservableProperty]
        private string about_AboutLabel_Text;

        [ObservableProperty]
        private string about_ProductNameLabel_Text;

        [ObservableProperty]
        private string about_ProductVersionLabel_Text;

        [ObservableProperty]
        private string about_ButtonClose_Text;

        [ObservableProperty]
        private string version;

        /// <summary>
        /// Close has an empty body, and the generated command can always run because CanClose
        /// returns true.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanClose))]
        public void Close()
        { }

        public bool CanClose() => true;

        public AboutViewModel()
        {
            // This is called before the resource lookups so that they resolve against the culture
            // it sets.
            App.Current.RefreshCurrentCulture();

            About_AboutLabel_Text = Strings.About_AboutLabel_Text;
            About_ProductNameLabel_Text = Strings.About_ProductNameLabel_Text + ":";
            About_ProductVersionLabel_Text = Strings.About_ProductVersionLabel_Text + ":";
            About_ButtonClose_Text = Strings.About_ButtonClose_Text;

            Version assemblyVersion = Assembly.GetEntryAssembly().GetName().Version;

            int major = assemblyVersion.Major;
            int minor = assemblyVersion.Minor;
            int build = assemblyVersion.Build;
            int revision = assemblyVersion.Revision;

            Version = $"{major}." +
                         $"{minor}." +
                         $"{(build < 999 ? "0" + build : build.ToString())}" +
                         $"{(revision > 0 ? "." + revision : string.Empty)}";
        }
    }
}
