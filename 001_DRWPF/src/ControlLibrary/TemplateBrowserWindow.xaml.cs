/*
 * Dialog around a template viewer. It exposes the viewer's selected file and load status, and
 * keeps the OK and Delete buttons in step with the selection. It marks the viewer closed before
 * returning a result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ST.Web;

namespace DRWPF.ControlLibrary
{
    public partial class TemplateBrowserWindow : ChildWindow
    {
        protected override Button RegistedOKButton
        {
            get
            {
                return OKButton;
            }
        }

        protected override Action PressOKButtonAction
        {
            get
            {
                return new Action(() =>
                {
                    this.OKButton_Click(this.OKButton, null as RoutedEventArgs);
                });
            }
        }

        public TemplateThumbnailFile SelectedFile
        {
            get
            {
                return viewer.SelectedFile;
            }
        }

        public bool InitialisedOK
        {
            get
            {
                // False whenever TagsLoadedOK is anything other than true.
                return viewer.TagsLoadedOK == true;
            }
        }

        public TemplateBrowserWindow()
        {
            InitializeComponent();
        }

        private void viewer_FileSelectedChanged(object sender, EventArgs e)
        {
            // OK needs any selection, and Delete also needs the selected file to report itself as
            // deletable.
            this.OKButton.IsEnabled = this.SelectedFile != null;
            this.button_delete.IsEnabled = (this.SelectedFile != null && this.SelectedFile.IsDeleteable);
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Both OK and Cancel set viewer.Closed before DialogResult, so the viewer is flagged
            // closed whichever way the dialog ends.
            viewer.Closed = true;
            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            viewer.Closed = true;
            this.DialogResult = false;
        }

        private void button_delete_Click(object sender, RoutedEventArgs e)
        {
            viewer.DeleteSelected();
        }
    }
}
