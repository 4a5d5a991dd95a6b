namespace DRWPF.HighLevel {
    public interface ILoadFileCallback {
        /// <summary>
        /// The busy indicator a load runs behind, or null for none.
        /// </summary>
        DRWPF.ControlLibrary.BusyIndicator2 BusyIndic { get; }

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
