/*
 * Dialog for picking a new time signature. The caller sets OriginalTS, and the picker starts at
 * its first entry. OK stores the picked signature in finalTS; Cancel stores the first original
 * one.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
    public partial class ChangeTimeSigWindow : ChildWindow
    {
        protected override Button RegistedOKButton => OKButton;

        /// <summary>
        /// Lets the base window run the same handler as an OK click.
        /// </summary>
        protected override Action PressOKButtonAction => () => OKButton_Click(OKButton, null);

        public TimeSignature[] OriginalTS
        {
            get { return originalTS; }
            set
            {
                originalTS = value;
                // The array must be non-empty, because First throws on an empty sequence.
                timeSigPicked1.SetTimeSig(value.First());
            }
        }
        TimeSignature[] originalTS;
        public TimeSignature finalTS;

        public ChangeTimeSigWindow()
        {
            InitializeComponent();
        }

        private void TimeSigPicker_SelectionChanged(object sender, System.EventArgs unused)
        {
            // The apply-to-all option stays optional only when every original signature has the
            // same quarters per bar as the picked one. Otherwise it is forced on and locked.
            var allSameTs = originalTS.All(a => GenMethods.BeatEquals(timeSigPicked1.GetTimeSig().noQuartersPerBar, a.noQuartersPerBar));
            checkbox_ApplyToAllMusicians.IsEnabled = allSameTs;
            if (!allSameTs)
                checkbox_ApplyToAllMusicians.IsChecked = true;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            finalTS = timeSigPicked1.GetTimeSig();
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            finalTS = originalTS.First();
            DialogResult = false;
        }
    }
}
