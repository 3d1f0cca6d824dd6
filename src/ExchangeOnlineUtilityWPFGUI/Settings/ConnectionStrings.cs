namespace ExchangeOnlineUtilityWPFGUI.Settings
{
    public class ConnectionStrings
    {
        public string LocalDataBase { get; set; }
    }
}
