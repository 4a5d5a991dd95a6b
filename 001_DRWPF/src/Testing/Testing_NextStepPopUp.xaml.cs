/*
 * Shows a message in a child window and reports whether the user confirmed it, with OK setting
 * DialogResult true and Cancel setting it false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using DRWPF.ControlLibrary;

namespace DRWPF.Testing
{
	public partial class Testing_NextStepPopUp : ChildWindow
	{
		/// <summary>
		/// Reads and writes the text block directly, so no separate field holds the message.
		/// </summary>
		public string message {
			get {
				return this.tb_Message.Text;
			}
			set {
				this.tb_Message.Text = value;
			}
		}

		public Testing_NextStepPopUp()
		{
			this.InitializeComponent();
			this.Style = Application.Current.FindResource("style_childWindow") as Style;
		}

		private void OKButton_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
		}
	}
}
