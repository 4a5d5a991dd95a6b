using System.IO;

namespace Publisher.GeneratePreview
{
    /// <summary>
    /// The resources of the preview generator, embedded in the program under their file names.
    /// </summary>
    internal static class Resource1
    {
        /// <summary>
        /// The small score that template previews and icons are drawn with: a project file written
        /// by the program (TemplatePreviewMusic.ptz).
        /// </summary>
        internal static byte[] TemplatePreviewMusic
        {
            get { return GetBytes("Publisher.GeneratePreview.TemplatePreviewMusic.ptz"); }
        }

        private static byte[] GetBytes(string resourceName)
        {
            using (Stream s = typeof(Resource1).Assembly.GetManifestResourceStream(resourceName))
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
