using System.Linq;
using System.Windows.Controls;

namespace DRWPF.ControlLibrary
{
	/// <summary>
	/// The program's menu bar: a row of top-level MenuItems. A leaf item tells it before firing its
	/// Click, and every open drop-down closes.
	/// </summary>
	public class MenuBar : StackPanel
	{
		public MenuBar()
		{
			Orientation = Orientation.Horizontal;
		}

		public void NotifyMenuItemClickAboutToFire()
		{
			foreach (MenuItem top in Children.OfType<MenuItem>())
				MenuItem.RequestCollapse(top);
		}
	}
}
