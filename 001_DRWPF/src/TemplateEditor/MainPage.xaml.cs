/*
 * A page user control that serves as a file-load callback target and as a node in a bubble-parent
 * chain, with handlers for its menu items and toolstrip buttons. Most of these handlers and the
 * interface members do no work of their own. The update-check item is the exception: it resolves
 * an update manager from the shared registry and starts a check. No state is shared between
 * members.
 */
using System.IO.IsolatedStorage;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using DRWPF.ControlLibrary;
using DRWPF.SydeRio;
using DRWPF.HighLevel;
using ST = System.Threading;

namespace DRWPF.TemplateEditor
{
	public partial class MainPage : UserControl, ILoadFileCallback, IBubbleGetParent
	{
		#region  IBubbleGetParent Members

		/// <summary>
		/// Returns null, so this page reports no bubble parent of its own to anything that asks for
		/// one.
		/// </summary>
		public IBubbleGetParent GetBubbleParent()
		{
			return null;
		}
		#endregion

		public MainPage()
		{
		}

		private void MenuItem_Help_Click(object sender, RoutedEventArgs e)
		{

		}

		private void MenuItem_ReportBug_Click(object sender, RoutedEventArgs e)
		{

		}

		#region ILoadFileCallback Members

		/// <summary>
		/// Returns null, so the page supplies no busy indicator to whatever drives the load
		/// callback.
		/// </summary>
		BusyIndicator2 ILoadFileCallback.BusyIndic
		{
			get { return null; }
		}

		void ILoadFileCallback.LoadFileCallback(byte[] projBinary, string fileName, string filePath)
		{

		}

		void ILoadFileCallback.BusyIndicatorAboutToShow_Load()
		{

		}
		#endregion

		private void TemplateEditor_RequestSave(object sender, EventArgs_Generic<string> e)
		{

		}

		private void templateEditor1_RequestLoad(object sender, EventArgs_Generic<long> e)
		{

		}

		private void MI_TextMarkFont_Click(object sender, RoutedEventArgs e)
		{

		}

		private void Button_Toolstrip_Export_Click(object sender, RoutedEventArgs e)
		{

		}

		private void Button_Toolstrip_Import_Click(object sender, RoutedEventArgs e)
		{

		}

		private void mi_New_Click(object sender, RoutedEventArgs e)
		{

		}

		private void mi_Save_Click(object sender, RoutedEventArgs e)
		{

		}

		private void mi_Open_Click(object sender, RoutedEventArgs e)
		{

		}

		private void mi_Check_Click(object sender, RoutedEventArgs e)
		{

		}

		private void MI_AddPage_Click(object sender, RoutedEventArgs e)
		{

		}

		private void Button_Toolstrip_Restart_Click(object sender, RoutedEventArgs e)
		{

		}

		private void MI_Units_Click(object sender, RoutedEventArgs e)
		{

		}

		private void Button_Toolstrip_Exit_Click(object sender, RoutedEventArgs e)
		{

		}

		private void MI_Tags_Click(object sender, RoutedEventArgs e)
		{

		}

		private void MenuItem_CheckForUpdates_Click(object sender, RoutedEventArgs e)
		{
			// Resolves the update manager by its interface type from the single RegisteredManagers
			// instance and starts the check. The returned value is neither awaited nor stored, so
			// the click handler returns without waiting for the result.
			RegisteredManagers.instance.GetManager<global::ST.Web.IUpdateManager>().CheckForUpdatesAsync(true, true);
		}
		private void MenuItem_About_Click(object sender, RoutedEventArgs e)
		{

		}

	}
}
