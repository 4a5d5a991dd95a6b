/*
 * Declares a partial ChildWindow subclass with a parameterless constructor and four private
 * handlers, whose signatures fit routed click, list selection-change and text-change events, for
 * two buttons, a list box and a text box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace DRWPF.ControlLibrary
{
    public partial class FileWindow : ChildWindow
    {
        public FileWindow()
        {
        }
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
        }
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
        }
        private void listbox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
        private void textBox1_TextChanged(object sender, TextChangedEventArgs e)
        {
        }
    }
}
