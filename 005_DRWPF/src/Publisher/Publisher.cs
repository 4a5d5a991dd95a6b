using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DRWPF.ControlLibrary;
using DRWPF.HighLevel;
using DRWPF.SydeRio;
using DRWPF.Templates;
using ST.HighLevel;
using ST.Web;

namespace Publisher
{
    /// <summary>
    /// The entry point of publishing: a project file is read into a session of its own, laid out
    /// on the template's pages (Document_Publish, Arranger_Publish) and drawn to XPS, PDF or PNG
    /// pages (Drawer).
    /// </summary>
    public class Publisher : IDisposable
    {
        /// <summary>
        /// Warnings raised while the current thread publishes (for example a font the template asks
        /// for that is not installed); each is returned as a Warning result.
        /// </summary>
        [ThreadStatic]
        private static List<string> warnings;

        private readonly Action<double> progressCallback;
        private readonly IErrorLogger errorLogger;
        private Document_Publish docPublish;

        public Template LoadedTemplate { get; private set; }

        public Publisher(string templateXML, Action<double> progressCallbackOrNull, IErrorLogger logger)
        {
            LoadedTemplate = TemplateCode.GenerateTemplate(templateXML);
            progressCallback = progressCallbackOrNull ?? (a => { });
            errorLogger = logger;
        }

        /// <summary>
        /// Outside a publish there is nobody to tell, so the warning is dropped.
        /// </summary>
        public static void AddWarning(string warning)
        {
            if (warnings != null)
                warnings.Add(warning);
        }

        /// <summary>
        /// Publishes the project file with the publish settings saved in it, every page, hiding the
        /// left barlines that repeat the bar before's right barline.
        /// </summary>
        public IEnumerable<TupleMutable<PublishResult, string>> Publish(byte[] serialisedDoc, FileFormat format, out byte[][] output, out string reason)
        {
            return Publish(serialisedDoc, null, -1, 0, true, format, out reason, out output);
        }

        /// <summary>
        /// Publishes the project file with the given publish settings (null keeps the document's
        /// own). stopAtPage -1 lays out every page; printPagesToEvenIfBlank adds blank pages up to
        /// that page number.
        /// </summary>
        public IEnumerable<TupleMutable<PublishResult, string>> Publish(byte[] music, Settings_Publish settingsOrNull, int stopAtPage, int printPagesToEvenIfBlank, bool hideLeftBarlines,
            FileFormat format, out string reason, out byte[][] output)
        {
            var results = new List<TupleMutable<PublishResult, string>>();
            output = null;
            reason = null;
            warnings = new List<string>();
            try
            {
                // The document is read in a session of its own, drawn with the template's sizes.
                Session sess = new Session(true);
                sess.P = new DrawingParamsHolder_Control(LoadedTemplate.drawingParamsZoomFactor, LoadedTemplate.minDistBetweenQuartersInNoteheadHeights,
                    LoadedTemplate.Dpi, sess, LoadedTemplate.textMarkFont);
                Document_Silverlight read = IOManager.OpenProject_FromFile(sess, music, null, null, out reason);
                if (read == null)
                {
                    results.Add(new TupleMutable<PublishResult, string>(PublishResult.UnexpectedIssue, reason));
                    return results;
                }
                if (settingsOrNull != null)
                    read.S.PublishSettings = settingsOrNull;
                // Only the sections marked for publication are laid out.
                read.Sections.RemoveAll(a => !a.IncludeInPublication);

                docPublish = new Document_Publish(read, LoadedTemplate);
                sess.Doc = docPublish;
                sess.LoadedSection = docPublish.Sections.FirstOrDefault();

                // Laying out takes the first half of the progress, drawing the second.
                var arranger = new Arranger_Publish(docPublish, a => progressCallback(a / 2d));
                if (arranger.ArrangeOntoRowsAndPages(results, hideLeftBarlines, stopAtPage, printPagesToEvenIfBlank))
                {
                    var drawer = new Drawer(docPublish);
                    drawer.SetupControls();
                    drawer.Draw(format, a => progressCallback(50d + a / 2d), out output);
                    progressCallback(100);
                    results.Add(new TupleMutable<PublishResult, string>(PublishResult.PublishedOK, null));
                }
            }
            catch (Exception ex)
            {
                errorLogger?.LogError_NonFatal_Async(ex, true, "Publishing");
                output = null;
                results.Add(new TupleMutable<PublishResult, string>(PublishResult.UnexpectedIssue, null));
            }
            finally
            {
                results.AddRange(warnings.Select(a => new TupleMutable<PublishResult, string>(PublishResult.Warning, a)));
                warnings = null;
            }
            return results;
        }

        public void Dispose()
        {
            if (docPublish != null)
            {
                docPublish.Dispose();
                docPublish = null;
            }
        }
    }
}
