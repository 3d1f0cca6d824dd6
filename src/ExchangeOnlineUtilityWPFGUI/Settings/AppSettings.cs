/*
 * Holds the Environment and Culture settings as plain settable strings.
 */
namespace ExchangeOnlineUtilityWPFGUI.Settings
{
    public class AppSettings
    {
        public string Environment { get; set; }

        public string Culture { get; set; }
    }
}
