using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DRWPF.ControlLibrary
{
	public class ToolStripManager_StandardOperations
	{
		/// <summary>
		/// Filled only by Attach; null until then.
		/// </summary>
		public Button button_Open, button_Save, button_Undo, button_Redo, button_Cut, button_Copy, button_Paste;
		
		/// <summary>
		/// get those buttons that do standard operations
		/// </summary>
		public void Attach(ToolStrip ts) 
		{
			//get those buttons from the ToolStrip object that do not have to be handled
			//wpf automatically recognize standard operations linked to a UI element
			Button[] b = (from a in ts.Children where a is Button select a as Button).ToArray();

			// Each lookup calls Tag.Equals, so every Button child must carry a non-null Tag or
			// this throws.
			button_Open = (from a in b where a.Tag.Equals("Open") select a).First();
			// First() throws when no button carries the tag, so the ToolStrip must hold all seven
			// tagged buttons.
			button_Save = (from a in b where a.Tag.Equals("Save") select a).First();
			button_Undo = (from a in b where a.Tag.Equals("Undo") select a).First();
			button_Redo = (from a in b where a.Tag.Equals("Redo") select a).First();
			button_Cut = (from a in b where a.Tag.Equals("Cut") select a).First();
			button_Copy = (from a in b where a.Tag.Equals("Copy") select a).First();
			button_Paste = (from a in b where a.Tag.Equals("Paste") select a).First();
		}
	}
}
