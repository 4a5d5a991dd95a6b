using System.Windows.Controls;

namespace DRWPF.ControlLibrary
{
	/// <summary>
	/// The program's slider.
	/// </summary>
	public class Slider2 : Slider
	{
	}
}
