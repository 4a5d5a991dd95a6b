/*
 * Code-behind for a ChildWindow dialog that declares the click handlers for its OK and Cancel
 * buttons.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using DRWPF.HighLevel;
using DRWPF.SydeRio;
using DRWPF.ControlLibrary;
using ST.ControlLibrary;

namespace DRWPF.ControlLibrary
{
	public partial class Window_RenameReshuffle : ChildWindow
	{
		private void OKButton_Click(object sender, RoutedEventArgs e)
		{
		}
		
		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
		}
	}
}
