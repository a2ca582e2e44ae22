/*
 * Multi-binding converter that passes the bound values through unchanged, copied into a new object
 * array in binding order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace rallezo.Converters
{
    internal class NoopMultiValueConverter : IMultiValueConverter
    {
        public object Convert(IList<object> values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return values.ToArray();
        }
    }
}
