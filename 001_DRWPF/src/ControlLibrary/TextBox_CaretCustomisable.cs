/*
 * TextBox that can paint its own caret. An attached Visibility property named CaretOpacity decides
 * whether a thin black bar is drawn at the caret index while the box is focused, before the normal
 * text rendering. Changing the property or the selection invalidates the visual, so the bar is
 * redrawn at its new position.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DRWPF.HighLevel;

namespace DRWPF.ControlLibrary
{
    internal class TextBox_CaretCustomisable : TextBox
    {
        public static readonly DependencyProperty CaretOpacityProperty = DependencyProperty.RegisterAttached("CaretOpacity",
			typeof(Visibility), typeof(TextBox_CaretCustomisable), new PropertyMetadata( Visibility.Collapsed, OnCaretOpacityChanged));

        public static void SetCaretOpacity(UIElement element, object value)
        {
          element.SetValue(CaretOpacityProperty, value);
        }
        public static Visibility GetCaretOpacity(UIElement element)
        {
          return (Visibility)element.GetValue(CaretOpacityProperty);
        }
        public static void OnCaretOpacityChanged(DependencyObject who, DependencyPropertyChangedEventArgs e)
        {
			if(who is TextBox_CaretCustomisable)
				(who as TextBox_CaretCustomisable).InvalidateVisual();
        }

		protected override void OnSelectionChanged(RoutedEventArgs e)
		{
			base.OnSelectionChanged(e);
			InvalidateVisual();
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			try
			{
				if(IsFocused)
				{
					// Visibility.Visible has the value 0, so the bar is drawn only when the
					// property is Visible; the default, Collapsed, skips it.
					if((byte)GetCaretOpacity(this) == 0)
					{
						var rect = GetRectFromCharacterIndex(CaretIndex);
						// Rect.Empty does not allow its Width to be set, so it is swapped for a
						// zero-size rect at the origin. The width is FontSize/20, for example 1 at
						// size 20.
						if(rect.IsEmpty) rect = new Rect();
						rect.Width = FontSize / 20d;
            
						Brush color = new SolidColorBrush(Colors.Black);

						drawingContext.DrawRectangle( color, null, rect);
					}
				}
				base.OnRender(drawingContext);
			}
			catch(Exception e)
			{
				ErrorLogger.LogError_NonFatal_Async_Short_OBSELETE("Crash in OnRender for Textbox_CaretCustomisable", e, false);
			}
		}
    }
}
