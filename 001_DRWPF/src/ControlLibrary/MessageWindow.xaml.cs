/*
 * Shows a titled message in a ChildWindow with an OK button and an optional hyperlink under the
 * text. The two overrides give the ChildWindow base the OK button and an action that presses it.
 * Pressing it sets DialogResult to true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
namespace DRWPF.ControlLibrary
{
    public partial class MessageWindow : ChildWindow
    {
        protected override Button RegistedOKButton
        {
            get
            {
                return OKButton;
            }
        }
        protected override Action PressOKButtonAction
        {
            get
            {
                // Calls the click handler directly with null event args, which the handler does
                // not read.
                return () => OKButton_Click(OKButton, null);
            }
        }
        public MessageWindow()
        {
            InitializeComponent();
        }
        /// <param name="hyperlinkOrNull">If not null, then this hyperlink will be shown in the window with the hyperlink text below</param>
        public MessageWindow(string title, string message, string hyperlinkOrNull = null, string hyperlinkText = null)
        {
            InitializeComponent();
            Title = title;
            textblock_message.Text = message;
            if (hyperlinkOrNull != null)
            {
                hyperlinkButton.Visibility = Visibility.Visible;
                hyperlinkButton.Text = hyperlinkText == null ? "Click here for more information" : hyperlinkText;
                // UriKind.Absolute makes a relative or malformed address throw UriFormatException
                // while the window is being built.
                hyperlinkButton.NavigateURL = new Uri(hyperlinkOrNull, UriKind.Absolute);
            }
        }
        private void OKButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
