/*
 * Loads the About dialog's XAML, then shows a fixed product label followed by the assembly's
 * product version, and sets the link control's text and target.
 */
#region Using Directives
using System.Windows.Controls;
using ST.Web;
using DRWPF.HighLevel;
#endregion //Using Directives

namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// Displays About information.
    /// </summary>
    public partial class AboutWindow : ChildWindow
    {
        /// <summary>
        /// Initializes a new <see cref="AboutWindow"/>.
        /// </summary>
        public AboutWindow(WebAddresses webAddresses)
        {

            InitializeComponent();

            tb_version.Text = "Pritezo Lite version ";
            tb_version.Text += GeneralMethods.GetAssemblyProductVersion();
            link.Text = "https://www.product-home.example/";
            // The shown link text is a fixed string, while navigation uses the user-home address
            // from the passed WebAddresses, so the two can differ.
            link.NavigateURL_String = webAddresses.Addr_UserHome;
        }

        
    }
}
