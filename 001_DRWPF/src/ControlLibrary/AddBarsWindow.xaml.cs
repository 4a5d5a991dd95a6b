using System;
using System.Windows;
using System.Windows.Controls;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
	/// <summary>
	/// Asks how many bars to add, and in which time signature, for MainControl.AddBars_OnBeatPicked.
	/// </summary>
	public partial class AddBarsWindow : ChildWindow
	{
		/// <summary>
		/// Zero when the window was cancelled.
		/// </summary>
		public int noBarsSelected;
		public TimeSignature ts;

		protected override Button RegistedOKButton => OKButton;

		protected override Action PressOKButtonAction => () => OKButton_Click(OKButton, null);

		public AddBarsWindow()
		{
			InitializeComponent();
			numericUpDown_NoBars.Minimum = 1;
			numericUpDown_NoBars.Value = 1;
		}

		private void OKButton_Click(object sender, RoutedEventArgs e)
		{
			noBarsSelected = (int)numericUpDown_NoBars.Value_NonNull;
			ts = timeSigPicker.GetTimeSig();
			DialogResult = true;
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			noBarsSelected = 0;
			DialogResult = false;
		}
	}
}
