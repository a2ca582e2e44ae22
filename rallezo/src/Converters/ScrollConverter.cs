/*
 * Maps between a two-dimensional scroll Vector and a single-axis double. The axis is chosen by the
 * converter parameter "vertical" or "horizontal". Convert picks Y or X, and ConvertBack builds a
 * Vector with the other axis set to 0. A wrong value or parameter is returned as a
 * BindingNotification error rather than thrown.
 */
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using System;

namespace rallezo.Converters
{
    public class ScrollConverter : IValueConverter
    {
        /// <summary>
        /// Parameter names are compared case-sensitively, so "Vertical" is rejected as an invalid
        /// parameter.
        /// </summary>
        private string _vertical = "vertical";
        private string _horizontal = "horizontal";

        public object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            Vector vector;
            if (value != null && value is Vector)
            {
                vector = (Vector)value;
            }
            else
            {
                return new BindingNotification(new ArgumentException("Argument not valid", "value"), BindingErrorType.Error);
            }

            if (parameter is not string p || (p != _vertical && p != _horizontal))
            {
                return new BindingNotification(new ArgumentException("Argument not valid", "parameter"), BindingErrorType.Error);
            }

            if (p == _vertical)
            {
                return vector.Y;
            }

            return vector.X;
        }

        public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            double num;
            // Only a boxed double is accepted; an int or a string coming from the view is reported
            // as an error.
            if (value != null && value is double)
            {
                num = (double)value;
            }
            else
            {
                return new BindingNotification(new ArgumentException("Argument not valid", "value"), BindingErrorType.Error);
            }

            if (parameter is not string p || (p != _vertical && p != _horizontal))
            {
                return new BindingNotification(new ArgumentException("Argument not valid", "parameter"), BindingErrorType.Error);
            }

            // Writing back resets the other axis. With parameter "vertical" and 120.0 the result
            // is (0, 120), so any existing horizontal offset is not carried over.
            if (p == _vertical)
            {
                return new Vector(0.0, num);
            }

            return new Vector(num, 0.0);
        }
    }
}
