/*
 * Code-behind for a child window whose constructor loads its XAML-defined layout through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace DRWPF.ControlLibrary
{
    public partial class Window__ : ChildWindow
    {
        public Window__()
        {
            InitializeComponent();
        }


        private void tb_password_PasswordChanged(object sender, System.Windows.RoutedEventArgs e)
        {

        }
    }
}
