/*
 * Shows a caller-supplied message with Yes, No and Cancel buttons. The constructor overrides the
 * title and each caption only when given a non-null value, otherwise keeping the markup's
 * defaults. Each button handler stores the choice in Response and sets DialogResult. DialogResult
 * is true only for Yes and false for both No and Cancel, so callers must read Response to tell
 * those two apart.
 */
using System.Windows;
using System.Windows.Controls;
using ST.ControlLibrary;

namespace DRWPF.ControlLibrary
{
    public partial class YesNoCancelChildWindow : ChildWindow
    {
        /// <summary>
        /// Holds the enum's default value until one of the button handlers below assigns it.
        /// </summary>
        public YesNoWindowResponse Response;

        public YesNoCancelChildWindow(string yesContent, string noContent, string cancelContent,
            object message, string title)
        {
            InitializeComponent();

            if (title != null)
            {
                Title = title;
            }
            if (yesContent != null)
            {
                YesButton.Content = yesContent;
            }
            if (noContent != null)
            {
                NoButton.Content = noContent;
            }
            if (cancelContent != null)
            {
                CancelButton.Content = cancelContent;
            }
            contentPresenter1.Content = message;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            Response = YesNoWindowResponse.Yes;
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Response = YesNoWindowResponse.Cancel;
            DialogResult = false;
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            Response = YesNoWindowResponse.No;
            DialogResult = false;
        }
    }
}
