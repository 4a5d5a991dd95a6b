/*
 * Converts a double into a Thickness with only its Left side set, and back, so one double can
 * drive a left padding.
 */
namespace DRWPF.ControlLibrary
{
    using System;
    using System.Windows;
    using System.Windows.Data;

    /// <summary>
    /// Helper class for animating changing a toolstrip control panel's Padding.Left to 0
    /// </summary>
    public class ValueConverter_DoubleToThicknessLeft : IValueConverter
    {
        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Top, right and bottom are always 0, and ConvertBack drops them.
            return new Thickness((double)value, 0, 0, 0);
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return ((Thickness)value).Left;
        }
    }
}
