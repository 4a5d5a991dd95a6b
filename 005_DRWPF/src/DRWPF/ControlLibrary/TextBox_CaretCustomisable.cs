/*
 * TextBox that redraws whenever its selection changes, and that logs any exception thrown during
 * rendering instead of letting it propagate. It also registers a CaretOpacity attached property of
 * type Visibility, default Collapsed, whose change callback does nothing.
 */
using DRWPF.HighLevel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DRWPF.ControlLibrary
{
  internal class TextBox_CaretCustomisable : TextBox
  {
    public static readonly DependencyProperty CaretOpacityProperty =
        DependencyProperty.RegisterAttached("CaretOpacity", typeof(Visibility), typeof(TextBox_CaretCustomisable),
        new PropertyMetadata(Visibility.Collapsed, OnCaretOpacityChanged));
    public static void SetCaretOpacity(UIElement element, object value) { element.SetValue(CaretOpacityProperty, value); }
    public static Visibility GetCaretOpacity(UIElement element) { return (Visibility)element.GetValue(CaretOpacityProperty); }
    public static void OnCaretOpacityChanged(DependencyObject who, DependencyPropertyChangedEventArgs e)
    {
    }
    
    protected override void OnSelectionChanged(RoutedEventArgs e)
    {
      base.OnSelectionChanged(e);

      // This invalidation makes OnRender run again after every selection change.
      this.InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
      try
      {
        base.OnRender(drawingContext);
      }
      catch (Exception ex)
      {
        // The exception is logged as non-fatal and swallowed, so the render pass ends without
        // throwing.
        ErrorLogger.LogError_NonFatal_Async_Short_OBSELETE("Crash in OnRender for Textbox_CaretCustomisable", ex, false);
      }
    }
  }
}
