/*
 * A child dialog built on the control library's ChildWindow, with OK and Cancel click handlers;
 * neither the handlers nor the constructor do any work of their own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DRWPF.ControlLibrary;
using DRWPF.SydeRio;

namespace DRWPF.TemplateEditor
{
	public partial class TagsWindow : DRWPF.ControlLibrary.ChildWindow
	{
		#region User Event Handling

		private void OKButton_Click(object sender, RoutedEventArgs e)
		{

		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{

		}
		#endregion

		public TagsWindow()
		{
		}
	}
}
