/*
 * Code-behind for a user control defined entirely in XAML; it only loads that markup.
 */
using System.Windows.Controls;

namespace DRWPF.ControlLibrary
{
    public partial class BusyAnim : UserControl {
        public BusyAnim() {
            InitializeComponent();
        }
    }
}
