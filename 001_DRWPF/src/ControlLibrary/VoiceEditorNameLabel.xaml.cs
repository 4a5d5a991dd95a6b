/*
 * Code-behind for a user control whose constructor only loads the XAML-defined content through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// Interaction logic for VoiceEditorNameLabel.xaml
    /// </summary>
    public partial class VoiceEditorNameLabel : UserControl
    {
        public VoiceEditorNameLabel()
            : base()
        {
            this.InitializeComponent();
        }
    }
}
