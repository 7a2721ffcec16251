using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace PridaNix.Converters
{
    /// <summary>
    /// Converts a Boolean value to its opposite (inverse).
    /// True becomes False, False becomes True.
    /// </summary>
    public sealed class InverseBoolConverter : MarkupExtension, IValueConverter
    {
        public static readonly InverseBoolConverter Instance = new InverseBoolConverter();

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo? culture)
        {
            if (value is bool booleanValue)
                return !booleanValue;

            // If the value is not a boolean, return the original value.
            return value!;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo? culture)
        {
            if (value is bool booleanValue)
                return !booleanValue;

            return value!;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return Instance;
        }
    }
}
