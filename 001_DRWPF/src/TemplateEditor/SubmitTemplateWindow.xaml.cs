/*
 * A two-button dialog whose OK handler sets DialogResult to true and whose Cancel handler sets it
 * to false.
 */
using System.Windows;

namespace DRWPF.TemplateEditor
{
    public partial class SubmitTemplateWindow : ControlLibrary.ChildWindow
    {
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
