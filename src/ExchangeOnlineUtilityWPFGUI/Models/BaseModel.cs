/*
 * Base class for models, adding an integer Id to ObservableValidator's change notification and
 * validation.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ExchangeOnlineUtilityWPFGUI.Models
{
    public class BaseModel : ObservableValidator
    {
        public int Id { get; set; }
    }
}
