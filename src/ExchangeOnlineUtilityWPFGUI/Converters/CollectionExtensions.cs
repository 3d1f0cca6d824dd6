/*
 * Adds an extension that copies any non-null sequence into a new ObservableCollection and throws
 * ArgumentNullException for a null source.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ExchangeOnlineUtilityWPFGUI.Converters
{
    public static class CollectionExtensions
    {
        public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            return new ObservableCollection<T>(source);
        }
    }
}
