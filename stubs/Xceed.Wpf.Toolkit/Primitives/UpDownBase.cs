// Stand-in for the Xceed Extended WPF Toolkit (Xceed.Wpf.Toolkit), holding only what this program
// calls: the base of its up-down controls, which keeps a value and the text of the "TextBox" part
// in step, and steps the value with the Up/Down keys, the mouse wheel and the two spin buttons.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit.Primitives
{
    /// <summary>
    /// The base of this stub's up-down controls looks for template parts named TextBox,
    /// IncreaseButton and DecreaseButton, where Xceed's own template uses PART_TextBox and
    /// PART_Spinner. Text is committed to Value on Enter, on focus loss and before each step, and
    /// every change of Value rewrites the text.
    /// </summary>
    public abstract class UpDownBase<T> : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(T), typeof(UpDownBase<T>),
            new FrameworkPropertyMetadata(default(T), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((UpDownBase<T>)d).SyncTextAndValue(), (d, v) => ((UpDownBase<T>)d).OnCoerceValue((T)v)));
        public T Value
        {
            get { return (T)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        protected TextBox TextBox { get; private set; }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (TextBox != null)
            {
                TextBox.LostKeyboardFocus -= TextBox_LostKeyboardFocus;
            }
            TextBox = GetTemplateChild("TextBox") as TextBox;
            if (TextBox != null)
            {
                TextBox.LostKeyboardFocus += TextBox_LostKeyboardFocus;
            }
            if (GetTemplateChild("IncreaseButton") is ButtonBase up)
            {
                up.Click += (s, e) => Step(true);
            }
            if (GetTemplateChild("DecreaseButton") is ButtonBase down)
            {
                down.Click += (s, e) => Step(false);
            }
            SyncTextAndValue();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            switch (e.Key)
            {
                case Key.Up: CommitText(); Step(true); e.Handled = true; break;
                case Key.Down: CommitText(); Step(false); e.Handled = true; break;
                case Key.Enter: CommitText(); break;
            }
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (IsKeyboardFocusWithin)
            {
                CommitText();
                Step(e.Delta > 0);
                e.Handled = true;
            }
        }

        private void TextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            CommitText();
        }

        private void CommitText()
        {
            if (TextBox != null)
            {
                Value = ConvertTextToValue(TextBox.Text);
                SyncTextAndValue();
            }
        }

        /// <summary>Shows the value in the text box.</summary>
        protected void SyncTextAndValue()
        {
            if (TextBox != null)
            {
                TextBox.Text = ConvertValueToText();
            }
        }

        protected virtual T OnCoerceValue(T value) => value;
        protected abstract void Step(bool up);
        protected abstract T ConvertTextToValue(string text);
        protected abstract string ConvertValueToText();
    }
}
