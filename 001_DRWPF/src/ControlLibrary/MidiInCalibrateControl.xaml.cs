/*
 * Code-behind for a UserControl that also implements IDisposable; the finalizer routes into the
 * public Dispose, and the remaining methods are handlers for button clicks and a device-list
 * selection change.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using ST.ControlLibrary;
using DRWPF.HighLevel;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
    public partial class MidiInCalibrateControl : UserControl, IDisposable
    {
        /// <summary>
        /// The finalizer calls Dispose, so explicit disposal and garbage collection both go through
        /// the same method.
        /// </summary>
        ~MidiInCalibrateControl() { Dispose(); }
		public void Dispose()
        {
        }

        private void but_delayCompStart_Click(object sender, RoutedEventArgs e)
        {
        }

        private void but_calib_Next_Click(object sender, RoutedEventArgs e)
        {
        }

        private void but_calib_Prev_Click(object sender, RoutedEventArgs e)
        {
        }

		private void but_refreshDev_Click(object sender, RoutedEventArgs e)
        {
        }

		private void cb_devices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
	}
}
