using System;
using System.IO;
using DRWPF.ControlLibrary;
using DRWPF.SydeRio;
using Microsoft.Win32;
using PdfSharp.Pdf;

namespace DRWPF.HighLevel {
    /// <summary>
    /// The file side of the IO: the save and open dialogs, writing streams to the files chosen,
    /// and saving and opening projects.
    /// </summary>
    public partial class IOManager {

        public const string ProjectFileExtension = ".ptz";
        public const string ProjectFileFilter = "Pritezo Project (*.ptz)|*.ptz";

        /// <summary>
        /// The page that is the root of the bubbled events (the document's bubble parent).
        /// </summary>
        public IBubbleGetParent MainPage_Bubbler { get; set; }

        /// <summary>
        /// The main page's busy indicator, which long tasks run behind. It is held as an object so
        /// that an IOManager can be made where WPF cannot load.
        /// </summary>
        public BusyIndicator2 BusyIndicator1 {
            get { return (BusyIndicator2)busyIndicator1; }
            set { busyIndicator1 = value; }
        }
        private object busyIndicator1;

        public static SaveFileDialog GetSaveFileDialog() {
            return new SaveFileDialog();
        }

        /// <summary>
        /// Asks where to save (offering defaultFileName) and hands the chosen path to saveTo; a
        /// cancelled dialog does nothing.
        /// </summary>
        public void LaunchSaveFileDialog<T>(T item, string defaultFileName, string extension, string filter, Action<T, string> saveTo) {
            SaveFileDialog sfd = GetSaveFileDialog();
            sfd.DefaultExt = extension;
            sfd.Filter = filter;
            sfd.FileName = defaultFileName ?? "";
            if (sfd.ShowDialog() == true) {
                saveTo(item, sfd.FileName);
            }
        }

        public void SaveStream_ToFile(byte[] data, string defaultFileName, string extension, string filter, bool showSavedOKMessage) {
            LaunchSaveFileDialog(data, defaultFileName, extension, filter, (d, fileName) =>
                SaveToFile_ShowResult(() => File.WriteAllBytes(fileName, d), showSavedOKMessage));
        }

        public void SaveStream_ToFile(PdfDocument doc, string defaultFileName, string extension, string filter, bool showSavedOKMessage) {
            LaunchSaveFileDialog(doc, defaultFileName, extension, filter, (d, fileName) =>
                SaveToFile_ShowResult(() => {
                    using (FileStream fs = File.Create(fileName))
                        d.Save(fs);
                }, showSavedOKMessage));
        }

        /// <summary>
        /// A failed save tells the user, with its own message when access was denied.
        /// </summary>
        private static bool SaveToFile_ShowResult(Action save, bool showSavedOKMessage) {
            try {
                save();
            }
            catch (UnauthorizedAccessException) {
                ChildWindowHelper.ShowMessageWindow("", Messages.SaveFailed_AccessWasDenied);
                return false;
            }
            catch (Exception) {
                ChildWindowHelper.ShowMessageWindow("", Messages.SaveFailed);
                return false;
            }
            if (showSavedOKMessage)
                ChildWindowHelper.ShowMessageWindow("", Messages.SavedOK);
            return true;
        }

        #region Projects
        /// <summary>
        /// Saves the session's document to the file it came from, or asks for a file when it has
        /// none or saveAs is set.
        /// </summary>
        public void SaveProject(bool saveAs) {
            Session sess = Session.SessionCurrent;
            Document_Silverlight doc = sess.Doc;
            if (!saveAs && !string.IsNullOrEmpty(doc.LastKnownFilePath)) {
                SaveToFile_ShowResult(() => SaveProject_ToFile(sess, doc.LastKnownFilePath), false);
            }
            else {
                LaunchSaveFileDialog(doc, doc.LastKnownFileName, ProjectFileExtension, ProjectFileFilter, (d, fileName) =>
                    SaveToFile_ShowResult(() => SaveProject_ToFile(sess, fileName), false));
            }
        }

        /// <summary>
        /// Writes the session's document as a project file at filePath, which becomes its file.
        /// </summary>
        public static void SaveProject_ToFile(Session sess, string filePath) {
            Document_Silverlight doc = sess.Doc;
            doc.LastKnownFileName = Path.GetFileNameWithoutExtension(filePath);
            using (FileStream fs = File.Create(filePath)) {
                Serialisation.WriteProjectFile(sess.Serialiser.SModel, doc, fs);
            }
            doc.LastKnownFilePath = filePath;
            sess.Serialiser.ChangesMadeSinceLastSave = false;
        }

        /// <summary>
        /// Asks for a project file and hands its bytes to the callback, which shows its busy
        /// indicator first.
        /// </summary>
        public void OpenProject(ILoadFileCallback callback) {
            OpenFileDialog ofd = GenMethods_Silverlight.GenerateOpenFileDialog_FileSys();
            if (ofd.ShowDialog() == true) {
                string filePath = ofd.FileName;
                byte[] projBinary;
                try {
                    projBinary = File.ReadAllBytes(filePath);
                }
                catch (Exception) {
                    ChildWindowHelper.ShowMessageWindow(Messages.FileOpenError_Title, Messages.FileOpenError_Content);
                    return;
                }
                callback.BusyIndicatorAboutToShow_Load();
                callback.LoadFileCallback(projBinary, Path.GetFileNameWithoutExtension(filePath), filePath);
            }
        }

        /// <summary>
        /// The document in a project file's bytes, in the given session, with filePath as its file;
        /// null with failedMessage set when the file is refused or cannot be read.
        /// </summary>
        public static Document_Silverlight OpenProject_FromFile(Session sess, byte[] projBinary, string filePath, Action<int, string> stepChangedCallback, out string failedMessage) {
            Document_Silverlight doc;
            using (MemoryStream ms = new MemoryStream(projBinary)) {
                doc = sess.Serialiser.ReadProjectFile(ms, stepChangedCallback, out failedMessage);
            }
            if (doc == null) {
                if (failedMessage == null)
                    failedMessage = Messages.ReadFile_Failed;
                return null;
            }
            doc.LastKnownFilePath = filePath;
            return doc;
        }
        #endregion
    }
}
