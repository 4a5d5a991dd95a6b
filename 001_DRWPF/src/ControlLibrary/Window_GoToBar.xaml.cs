/*
 * Dialog that lists every bar of the first voice in the loaded section in a combo box so the user
 * can pick one to go to. OK and Cancel set DialogResult, and OK is enabled only while an item is
 * selected.
 */
namespace DRWPF.ControlLibrary
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using DRWPF.SydeRio;

    public partial class Window_GoToBar : ChildWindow
    {
        protected override Button RegistedOKButton
        {
            get
            {
                return this.OKButton;
            }
        }
        protected override Action PressOKButtonAction
        {
            get
            {
                // Pressing OK by keyboard goes through the same click handler.
                return () => { this.OKButton_Click(this.OKButton, null); };
            }
        }

        public Window_GoToBar()
            : base()
        {
            this.InitializeComponent();

            var barList = Session.SessionCurrent.LoadedSection.Music[0].Music[0].Bars;

            // Item i labels bar i, so the selected index is also the bar index.
            string[] printedBars = new string[barList.Count];

            int leadingBar_i_counter = 0;
            for (int i = 0; i < barList.Count; i++)
            {
                // Bars with negative printable numbers become "Leading Bar n", counted from 1. For
                // example, printable numbers -1, -1, 1 give "Leading Bar 1", "Leading Bar 2", "1".
                if (barList[i].barNoPrintable < 0)
                {
                    leadingBar_i_counter++;

                    printedBars[i] = ("Leading Bar " + leadingBar_i_counter.ToString());
                }
                else
                    printedBars[i] = (barList[i].barNoPrintable.ToString());
            }

            this.cb_barNumbers.ItemsSource = printedBars;
            this.cb_barNumbers.SelectedIndex = 0;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void cb_barNumbers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.OKButton.IsEnabled = this.cb_barNumbers.SelectedItem != null;
        }
    }
}
