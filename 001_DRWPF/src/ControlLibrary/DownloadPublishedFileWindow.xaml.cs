/*
 * Offers three ways to export an XPS document passed in as bytes: save it as-is, convert it to PDF
 * and save that, or choose a zip path and write PNGs there through the SavePNG callback. All
 * exports go through Session.SessionCurrent.IO and suggest the current document's
 * LastKnownFileName as the file name. The OK and Cancel buttons only set DialogResult.
 */
using System.Windows;
using System.Windows.Controls; 
using DRWPF.HighLevel;
using System.IO;
using DRWPF.SydeRio;
using PdfSharp.Pdf;

namespace DRWPF.ControlLibrary
{
    public partial class DownloadPublishedFileWindow : ChildWindow
    {
        /// <summary>
        /// Set once in the constructor; every export handler reads these same bytes.
        /// </summary>
        private byte[] XPSDoc;
        public DownloadPublishedFileWindow(string id, byte[] XPS)
        {
            // Required to initialize variables
            InitializeComponent();

            XPSDoc = XPS;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void button_XPS_Click(object sender, RoutedEventArgs e)
        {
            Session.SessionCurrent.IO.SaveStream_ToFile(XPSDoc, Session.SessionCurrent.Doc.LastKnownFileName, ".xps", "XPS Document (*.xps)|*.xps", true);
        }

        private void button_pdf_Click(object sender, RoutedEventArgs e)
        {
            // The converted PdfDocument is disposed by the using block after SaveStream_ToFile
            // returns, so it is not kept beyond the save.
            using (PdfDocument doc = XPSConverter.XPSToPDF(XPSDoc))
                Session.SessionCurrent.IO.SaveStream_ToFile(doc, Session.SessionCurrent.Doc.LastKnownFileName, ".pdf", "PDF Document (*.pdf)|*.pdf", true);
        }

        private void button_pngzip_Click(object sender, RoutedEventArgs e)
        {
            // Passes null as the object argument and SavePNG as the handler; SavePNG ignores its
            // first parameter and uses only the chosen file name.
            Session.SessionCurrent.IO.LaunchSaveFileDialog<object>(null, Session.SessionCurrent.Doc.LastKnownFileName, ".zip", "Compressed (zipped) Folder (*.zip)|*.zip", SavePNG);
        }

        private void SavePNG(object unused, string fileName)
        {
            // An IOException shows its own message, and any other exception shows a generic retry
            // message, so a failed save never escapes the handler.
            try
            {
                XPSConverter.XPSToPNGZip(XPSDoc, fileName);
                ChildWindowHelper.Show(new MessageWindow("", "Saved OK", "file://" + fileName, "Open File"), "SavePNG");
            }
            catch (IOException ex)
            {
                ChildWindowHelper.ShowMessageWindow("", ex.Message);
            }
            catch
            {
                ChildWindowHelper.ShowMessageWindow("", "Save failed. Please try again");
            }
        }

    }
}
