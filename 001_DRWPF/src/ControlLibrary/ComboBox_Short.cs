using System.Windows.Controls;

namespace DRWPF.ControlLibrary
{
	/// <summary>
	/// A combo box that takes no more width than its selected item needs.
	/// </summary>
	public class ComboBox_Short : ComboBox
	{
		public ComboBox_Short()
		{
			HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
		}
	}
}
