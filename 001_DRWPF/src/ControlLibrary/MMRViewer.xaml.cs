using System.Windows;
using System.Windows.Controls;
namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// This UserControl displays an MMR
    /// </summary>
    public partial class MMRViewer : UserControl
    {
        /// <summary>
        /// Only loads the XAML bracket layout; this class holds no state of its own.
        /// </summary>
        public MMRViewer()
        {
            InitializeComponent();
        }
    }
}
