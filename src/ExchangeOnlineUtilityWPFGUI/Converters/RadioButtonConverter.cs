/*
 * Binds a group of radio buttons to one source property, with one converter instance per button.
 * Each instance holds that button's option value and reports the button as checked when the bound
 * value equals it. Being a markup extension, it can be written inline in XAML.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace ExchangeOnlineUtilityWPFGUI.Converters
{
    public class RadioButtonConverter : MarkupExtension, IValueConverter
    {
        public RadioButtonConverter(object optionValue)
        {
            OptionValue = optionValue;
        }

        public object OptionValue { get; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value.Equals(OptionValue);
        }

        /// <summary>
        /// Unchecking a button returns DoNothing, so only the newly checked button writes its
        /// OptionValue back to the source.
        /// </summary>
        public object ConvertBack(object isChecked, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if ((bool)isChecked is false)
            {
                return Binding.DoNothing;
            }
            return OptionValue;
        }

        /// <summary>
        /// Returns itself so XAML can use the constructor-argument syntax directly as a converter.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
