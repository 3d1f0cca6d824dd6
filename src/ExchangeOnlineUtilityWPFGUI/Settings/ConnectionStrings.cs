/*
 * Holds one connection string, LocalDatabase, as a plain settable string.
 */
namespace ExchangeOnlineUtilityWPFGUI.Settings
{
    public class ConnectionStrings
    {
        public string LocalDatabase { get; set; }
    }
}
