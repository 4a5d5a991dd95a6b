/*
 * This dialog collects the settings for a new project or a new section: stave rows, a bar count, a
 * time signature and, for sections only, a start-on-new-page choice. Stave rows are
 * NewDocumentWindow_Item controls kept in stackPanel_Main ahead of the add button, which always
 * stays last. Adding or deleting a row renumbers the rows and updates the OK and add buttons. The
 * caller reads the results through the getters after DialogResult is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
    public partial class NewDocumentWindow : ChildWindow
    {
        /// <summary>
        /// Kept because CloseButton is only reachable once the template has been applied in
        /// OnApplyTemplate.
        /// </summary>
        bool cancelIsLegal;

        protected override Button RegistedOKButton { get { return OKButton; } }
        protected override Action PressOKButtonAction { get { return () => OKButton_Click(OKButton, null); } }

        /// <summary>
        /// NB new page only displays if trueNewDocFalseNewSection is false
        /// </summary>
        public NewDocumentWindow(bool trueNewDocFalseNewSection, bool allowCancel)
        {
            InitializeComponent();
            numericUpDown_NoBars.Maximum = 24;
            this.checkbox_StartsOnNewPage.Visibility = trueNewDocFalseNewSection ? Visibility.Collapsed : Visibility.Visible;
            this.tb_StartsOnNEwPage.Visibility = this.checkbox_StartsOnNewPage.Visibility;

            this.Title = trueNewDocFalseNewSection ? "New Project" : "New Section";
            // Adds the first stave row, so the dialog opens with one row and OK enabled.
            button_addStave_Click(null, null);
            cancelIsLegal = allowCancel;
            this.CancelButton.IsEnabled = allowCancel;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();


            this.CloseButton.IsEnabled = cancelIsLegal;
        }
        

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void button_addStave_Click(object sender, RoutedEventArgs e)
        {
            NewDocumentWindow_Item ndwi = new NewDocumentWindow_Item();
            // The button is taken out and added back so that it stays the last child after the new
            // row.
            this.stackPanel_Main.Children.Remove(button_addStave);
            this.stackPanel_Main.Children.Add(ndwi);
            this.stackPanel_Main.Children.Add(button_addStave);
            Subscribe(ndwi);

            // The count includes the add button, so two children means one row plus the button.
            OKButton.IsEnabled = this.stackPanel_Main.Children.Count >= 2;
            RefreshNumbersEtc();
        }

        void RefreshNumbersEtc()
        {
            // Stops before the last child (the button) and numbers rows from 1.
            for (int i = 0; i < this.stackPanel_Main.Children.Count-1; i++)
                (this.stackPanel_Main.Children[i] as NewDocumentWindow_Item).textBox_ItemNumber.Text = (i+1).ToString();

            // Caps the dialog at 30 stave rows.
            button_addStave.IsEnabled = this.stackPanel_Main.Children.OfType<NewDocumentWindow_Item>().Count() < 30;

        }

        /// <summary>
        /// just delete
        /// </summary>
        private void Subscribe(NewDocumentWindow_Item item)
        {
            item.button_Delete.Click += button_delete_Click;

        }

        private void button_delete_Click(object sender, RoutedEventArgs e)
        {

            // Walks up from the clicked delete button to the row that contains it and removes that
            // row.
            this.stackPanel_Main.Children.Remove((sender as Button).GetFirstParentOfType<NewDocumentWindow_Item>(true));
            OKButton.IsEnabled = stackPanel_Main.Children.Count >= 2;
            RefreshNumbersEtc();

        }

        internal Instruction_MakeStave[] GetMusoDetails()
        {
            // Returns one stave instruction per row, in display order.
            return this.stackPanel_Main.Children.OfType<NewDocumentWindow_Item>().Select(a => a.GetInfo()).ToArray();
        }

        internal int GetNoBars() { return (int)this.numericUpDown_NoBars.Value_NonNull; }

        public TimeSignature.TSType GetTSType() { return this.timeSigPicker.GetTimeSig().MyType; }

        internal bool GetStartsNewPage()
        {
            // IsChecked is nullable; comparing with true counts an indeterminate state as false.
            return this.checkbox_StartsOnNewPage.IsChecked ==  true;
        }
    }
}
