/*
 * Binding converter from a bool to Visible or Collapsed, and back. ConvertBack maps only Visible
 * to true, so both Hidden and Collapsed give false; a null or non-bool value fails the cast.
 */
using System;
using System.Text;
using System.Windows.Data;
using System.Windows;

namespace DRWPF.ControlLibrary
{
  internal  class TrueToVisibleConverter : IValueConverter
    {
      #region IValueConverter Members

      object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
          return (bool)value ? Visibility.Visible : Visibility.Collapsed;
      }

      object IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
          return ((Visibility)value == Visibility.Visible);
      }

      #endregion
    }
}
