/*
 * A dialog for choosing a key signature. It places one radio button per KeySigType value, each
 * holding a KSAndClefMiniviewer preview, into a two-column grid. Checking a button records its
 * value in picked and enables OK. OK and Cancel close the dialog by setting DialogResult.
 */
using Fraction = System.Windows.Media.RotateTransform;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DRWPF.HighLevel;
using DRWPF.SydeRio;
using System;
using SymbolAndEnumMethods = DRWPF.SydeRio.SymbolAndEnumMethods;

namespace DRWPF.ControlLibrary
{
    public partial class KSPickerWindow : ChildWindow
    {
        protected override Button RegistedOKButton { get { return this.OKButton; } }
        /// <summary>
        /// Passes null arguments, which OKButton_Click does not read.
        /// </summary>
        protected override Action PressOKButtonAction { get { return () => OKButton_Click(this.OKButton, null); } }

        /// <summary>
        /// Holds the most recently checked value. It has meaning only after some button has been
        /// checked.
        /// </summary>
        public KeySigType picked;

        public KSPickerWindow()
        {
            this.InitializeComponent();

            var popButo = SymbolAndEnumMethods.GetEnumValues<KeySigType>();
            int i = 0;
            int row = 0;
            bool first = true;
            foreach (var kst in popButo)
            {
                KSAndClefMiniviewer miniViewer = new KSAndClefMiniviewer();
                miniViewer.SetKeySig(kst);
                miniViewer.Height = 60;

                RadioButton rb = new RadioButton() { Style = GeneralMethods.GetStyle("Style_RadioButton_NoButton"), Content = miniViewer, Tag = kst };
                rb.Checked += rb_Checked;

                // Values go down column 0 from row 0 until the first key signature that flattens
                // notes. That value and every later one go down column 1, starting at row 1,
                // because first blocks any further reset. The order is whatever GetEnumValues
                // returns.
                if (SymbolAndEnumMethods.KSFlattensNotes(kst) && first) { i = 1; row = 1; first = false; }
                Grid.SetRow(rb, row);
                Grid.SetColumn(rb, i);
                this.innerGrid.Children.Add(rb);
                row++;
            }
        }

        void rb_Checked(object sender, RoutedEventArgs e)
        {
            this.OKButton.IsEnabled = true;
            // The Tag holds the KeySigType assigned when the button was built.
            picked = (KeySigType)((sender as RadioButton).Tag);
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
