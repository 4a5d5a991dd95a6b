using DRWPF.ControlLibrary;
using DRWPF.SydeRio;
using System.IO;

namespace Publisher.GeneratePreview
{
    /// <summary>
    /// The resources of the preview generator, embedded in the program under their file names.
    /// </summary>
    internal static class Resource1
    {
        static byte[] templatePreviewMusic;

        /// <summary>
        /// The small score that template previews and icons are drawn with: a project file written
        /// by the program (TemplatePreviewMusic.ptz, when it ships as a resource), else written once
        /// here: twelve bars for a flute and a cello.
        /// </summary>
        internal static byte[] TemplatePreviewMusic
        {
            get
            {
                if (templatePreviewMusic == null)
                    templatePreviewMusic = GetBytes("Publisher.GeneratePreview.TemplatePreviewMusic.ptz") ?? WritePreviewMusic();
                return templatePreviewMusic;
            }
        }

        private static byte[] GetBytes(string resourceName)
        {
            using (Stream s = typeof(Resource1).Assembly.GetManifestResourceStream(resourceName))
            {
                if (s == null)
                    return null;
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        private static byte[] WritePreviewMusic()
        {
            // Built in the current session inside a safe action kept out of undo, as
            // MainControl.NewDocFromNDW builds a document (a new voice, with no parent yet, measures
            // itself in the current session).
            Session session = Session.SessionCurrent;
            var nah = new SafeActionObjectDud();
            session.SafeActionHelper_Global.RegisterSafeAction(nah, UndoLevel.DoNotAddToUndo, SafeActionType.NewDocumentDoNotAddToUndo);
            Document_Silverlight doc = new Document_Silverlight(session, 12, null, new[] { new Instruction_MakeStave { Name = "Flute" }, new Instruction_MakeStave { Name = "Cello" } });
            session.SafeActionHelper_Global.DeRegisterSafeAction(nah);
            using (MemoryStream ms = new MemoryStream())
            {
                Serialisation.WriteProjectFile(session.Serialiser.SModel, doc, ms);
                return ms.ToArray();
            }
        }
    }
}
