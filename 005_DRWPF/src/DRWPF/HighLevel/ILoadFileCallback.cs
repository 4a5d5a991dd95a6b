namespace DRWPF.HighLevel {
    public interface ILoadFileCallback {
        /// <summary>
        /// Receives the raw project bytes together with the file name and path they were read from.
        /// </summary>
        void LoadFileCallback(byte[] projBinary, string fileName, string filePath);

        /// <summary>
        /// Called before the busy indicator appears for a load.
        /// </summary>
        void BusyIndicatorAboutToShow_Load();
    }
}
