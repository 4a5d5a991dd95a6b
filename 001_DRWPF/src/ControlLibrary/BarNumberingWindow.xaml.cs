/*
 * Dialog that edits a Section's bar-numbering settings. The constructor copies the section's
 * values into the controls and sets the enabled state to match its NumberBars flag. OK copies the
 * three numeric fields into public fields for the caller and closes with DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DRWPF.SydeRio;
using DRWPF.HighLevel;

namespace DRWPF.ControlLibrary
{
    public partial class BarNumberingWindow : ChildWindow
    {
        public ushort firstNumberToWrite;
        public ushort startFromBar;
        public byte every;

        Section sect;

        /// <summary>
        /// Hands the base class the OK button and an action that runs the same handler as clicking
        /// it.
        /// </summary>
        protected override Button RegistedOKButton => OKButton;
        protected override Action PressOKButtonAction => () => OKButton_Click(OKButton, null);

        public BarNumberingWindow(Section s)
        {
            InitializeComponent();
            sect = s;
            cb_NumberBars.IsChecked = sect.NumberBars;
            num_firstNum.Value = (double)sect.Numbering_StartCountingFrom;
            num_every.Value = (double)sect.Numbering_Every;
            num_skip.Value = (double)sect.Numbering_StartLabellingInBar;

            if (sect.NumberBars)
                cb_NumberBars_Checked(null, null);
            else
                cb_NumberBars_Unchecked(null, null);
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Casts truncate toward zero, so a value of 3.7 is stored as 3.
            firstNumberToWrite = (ushort)num_firstNum.Value_NonNull;
            startFromBar = (ushort)num_skip.Value_NonNull;
            every = (byte)num_every.Value_NonNull;

            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Hides the covering element and enables the grid; Unchecked does the reverse.
        /// </summary>
        private void cb_NumberBars_Checked(object sender, RoutedEventArgs e)
        {
            disabledElement.Visibility = Visibility.Collapsed;
            autoG.SetValue(AutoGrid.IsEnabledProperty, true);
        }

        private void cb_NumberBars_Unchecked(object sender, RoutedEventArgs e)
        {
            disabledElement.Visibility = Visibility.Visible;
            autoG.SetValue(AutoGrid.IsEnabledProperty, false);
        }
    }
}
