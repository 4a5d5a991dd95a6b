/*
 * A Grid with its own default style key. Its only working behaviour is ForceFocus, which offers
 * keyboard focus to each child in Children order and stops at the first child that accepts it.
 */
using DRWPF.SydeRio;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace DRWPF.ControlLibrary
{
    public class AutoDefocusWrapper2 : Grid, ICustomRoutedEventBubbler<RoutedEventArgsCustom<FrameworkElement, ActionRequest>>, IBubbleGetParent
    {
        static AutoDefocusWrapper2()
        {
            // Overriding the default style key makes WPF look up a style keyed by
            // AutoDefocusWrapper2 instead of the one for Grid.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(AutoDefocusWrapper2), new FrameworkPropertyMetadata(typeof(AutoDefocusWrapper2)));
        }

        public event EventHandler ChildDefocus;

        bool defocusHandled = true;

        public AutoDefocusWrapper2()
        {
        }

        public void HandleBubbledEvent(object sender, RoutedEventArgsCustom<FrameworkElement, ActionRequest> args)
        {
        }
        public IBubbleGetParent GetBubbleParent()
        {
            return null;
        }
        public void EnsureDefocusAction()
        {
        }

        /// <summary>
        /// Moves keyboard focus into the wrapped control, the first child that takes it.
        /// </summary>
        public void ForceFocus()
        {
            foreach (UIElement child in Children)
            {
                // Focus returns false for a child that is not focusable, visible or enabled, so
                // the loop moves on to the next child. If no child accepts focus, focus stays
                // where it was.
                if (child.Focus())
                {
                    return;
                }
            }
        }
    }
}
