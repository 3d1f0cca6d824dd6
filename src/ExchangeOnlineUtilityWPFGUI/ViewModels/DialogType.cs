/*
 * Names the two dialog kinds, a query or an error.
 */
namespace ExchangeOnlineUtilityWPFGUI.ViewModels
{
    public enum DialogType { Query, Error }
}
