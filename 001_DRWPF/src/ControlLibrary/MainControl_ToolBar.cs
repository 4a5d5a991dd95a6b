using System.Windows.Controls;

namespace DRWPF.ControlLibrary
{
	/// <summary>
	/// The strip at MainControl's bottom left, beside the horizontal scroll bar: show all voice
	/// editors, and add a stave. MainControl finds the buttons by their tags and wires them.
	/// </summary>
	public class MainControl_ToolBar : UserControl
	{
		public readonly ToolBar toolbar = new ToolBar();

		public MainControl_ToolBar()
		{
			toolbar.Items.Add(new ContentControl { Content = new Button { Content = "Show all voice editors", Tag = "button_showAllVoiceEditors", ToolTip = "Show or hide the voice editors of every stave" } });
			toolbar.Items.Add(new ContentControl { Content = new Button { Content = "Add stave", Tag = "button_addMusician", ToolTip = "Add a stave" } });
			ToolBarTray.SetIsLocked(toolbar, true);
			Content = toolbar;
		}
	}
}
