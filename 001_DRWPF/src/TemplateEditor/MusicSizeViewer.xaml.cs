/*
 * A user control whose constructor does no work of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace DRWPF.TemplateEditor
{
	public partial class MusicSizeViewer : UserControl
	{
		public MusicSizeViewer()
		{
		}
	}
}
