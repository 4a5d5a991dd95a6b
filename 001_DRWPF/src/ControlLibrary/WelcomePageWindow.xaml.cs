 /*
  * Lets the user start a new project or open an existing project file from a welcome child window.
  * A new project goes through a NewDocumentWindow shown by ChildWindowHelper, whose close callback
  * checks its result. Both paths record the choice in public fields, then close this window by
  * setting DialogResult to true.
  */
 using System.Windows;
 using System.Windows.Controls;
 using System.Windows.Ink;
 using System.Windows.Media.Animation;
 using Microsoft.Win32;
 using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
    public partial class WelcomePageWindow : ChildWindow
    {
        /// <summary>
        /// This only means something once DialogResult has been set to true; until then it keeps
        /// its default value.
        /// </summary>
        public StartAction StartActionChosen;
        /// <summary>
        /// This is set only on the open path and stays null when a new project is chosen.
        /// </summary>
        public string OpenedProjectLocation;
        public WelcomePageWindow()
        {
            InitializeComponent();
        }

        protected new void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            return base.ArrangeOverride(arrangeBounds);
        }

        /// <summary>
        /// The dialog is kept in a field so NewDocWindowClosed can read its DialogResult after it
        /// closes.
        /// </summary>
        public NewDocumentWindow ndw;
        private void button_new_Click(object sender, RoutedEventArgs e)
        {
            ndw = new NewDocumentWindow(true, true);
            ChildWindowHelper.Show(ndw, NewDocWindowClosed, null);
        }

        private void NewDocWindowClosed()
        {
            // If the new-document dialog is cancelled, nothing changes and the welcome window
            // stays open for another choice.
            if(ndw.DialogResult == true)
            {
                Visibility = Visibility.Collapsed;
                StartActionChosen = StartAction.NewProject;
                DialogResult = true;
            }
        }

        private void button_open_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = GenMethods_Silverlight.GenerateOpenFileDialog_FileSys();
            // If the file dialog is cancelled, the window stays open and no fields change.
            if(openFileDialog.ShowDialog() == true)
            {
                OpenedProjectLocation = openFileDialog.FileName;
                StartActionChosen = StartAction.OpenProject;
                DialogResult = true;
            }
        }

        private void button_NewTemplate_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
