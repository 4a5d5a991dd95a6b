/*
 * Code-behind for a UserControl that declares a parameterless constructor and handlers for a
 * routed checked change, a plain closed event and a slider's double value change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System;
using DRWPF.HighLevel;

namespace DRWPF.ControlLibrary
{
    public partial class VolumeSetter : UserControl
    {
		public VolumeSetter()
        {
    	}
		private void button_volume_CheckedChanged(object sender, RoutedEventArgs e)
        {
        }

		private void pop_met_vol_Closed(object sender, EventArgs e)
        {
		}

		private void slide_met_vol_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
        }
    }
}
