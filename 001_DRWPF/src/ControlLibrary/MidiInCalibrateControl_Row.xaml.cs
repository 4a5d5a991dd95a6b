/*
 * Code-behind for a calibration row user control; the constructor only loads the XAML-defined
 * content through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace DRWPF.ControlLibrary
{
    public partial class MidiInCalibrateControl_Row : UserControl
    {
        public MidiInCalibrateControl_Row()
        {
            InitializeComponent();
        }

        private void addButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void deleteButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void setButton_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
