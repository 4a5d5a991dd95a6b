using System.Windows.Controls;

namespace DRWPF.ControlLibrary
{
	/// <summary>
	/// The program's tool bar.
	/// </summary>
	public class Toolbar2 : ToolBar
	{
	}
}
