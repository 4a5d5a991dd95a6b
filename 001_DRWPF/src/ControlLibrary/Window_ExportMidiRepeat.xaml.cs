/*
 * Dialog that asks for a repeat count. OK stores the numeric control's value in NoRepeats and sets
 * DialogResult to true; Cancel sets it to false and leaves NoRepeats at 0.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using DRWPF.HighLevel;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
	public partial class Window_ExportMidiRepeat : ChildWindow
	{
		public int NoRepeats { get; private set; }

        public Window_ExportMidiRepeat()
        {
            InitializeComponent();
		}
		protected override Button RegistedOKButton => OKButton;
		/// <summary>
		/// Lets the base class trigger OK through the same path as a click, with null event args
		/// that the handler never reads.
		/// </summary>
		protected override Action PressOKButtonAction => () => OKButton_Click(OKButton, null);
	
		private void OKButton_Click(object sender, RoutedEventArgs e)
        {
			NoRepeats = (int)num_NoTimesToPlay.Value_NonNull;
			DialogResult = true;
		}

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
    		DialogResult = false;
        }
    }
}
