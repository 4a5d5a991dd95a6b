using System;
using System.Collections.ObjectModel;
using System.Linq;
using DRWPF.ControlLibrary;
using DRWPF.Data;
using ST.Web;

namespace DRWPF.HighLevel {
    /// <summary>
    /// The template look-ups of the views and windows. Each runs on a background thread through the
    /// registered IPublisherBridge (the tags at once) and hands its result to the caller's callback on the UI thread.
    /// </summary>
    public partial class IOManager {

        static IPublisherBridge PublisherBridge {
            get { return RegisteredManagers.instance.GetManager<IPublisherBridge>(); }
        }

        /// <summary>
        /// All tags, auto tags too, since the view shows every tag family. A failed look-up gives the
        /// view null. The tags are local, so they are read at once: the browser checks them straight
        /// after it is made.
        /// </summary>
        public static void GetTags(TemplateView view) {
            Cache_Tag[] tags;
            try { tags = PublisherBridge.GetAllTemplateTags(true); }
            catch { tags = null; }
            view.GetTagsCallback(tags);
        }

        /// <summary>
        /// A failed search gives the view null, which it shows as nothing found.
        /// </summary>
        public static void SearchForTemplates(string text, long[] tags, TemplateView view, bool includePublic) {
            ExecuteOnBackgroundSTA(() => {
                try { return new ObservableCollection<long>(PublisherBridge.SearchForTemplates(text, tags, includePublic)); }
                catch { return null; }
            }, view.SearchResultCallback);
        }

        public static void GetTemplateThumbnails(ObservableCollection<long> templateIDs, TemplateView view) {
            long[] IDs = templateIDs.ToArray();
            ExecuteOnBackgroundSTA(() => PublisherBridge.GetTemplateThumbnailInfo(IDs), view.GetTemplatesThumbnailCallback);
        }

        /// <summary>
        /// The template with its fields for publishing. An ID that no longer names a template (or the
        /// 0 of a new document) falls back to the first template found; with none the window gets null.
        /// </summary>
        public static void GetLegalTemplate(long templateID, PublishWindow window) {
            ExecuteOnBackgroundSTA(() => {
                TemplateThumbnailFile legal = PublisherBridge.TemplateIDIsLegal(templateID, true);
                if (legal == null) {
                    long[] found = PublisherBridge.SearchForTemplates(null, null, true);
                    if (found.Any())
                        legal = PublisherBridge.TemplateIDIsLegal(found[0], true);
                }
                return legal as TemplateThumbnailFile_Full;
            }, window.LegalTemplateCallback);
        }

        /// <summary>
        /// A template that is not found or cannot be read gives the callback null.
        /// </summary>
        public void GetTemplateAsync(long templateID, Action<Cache_Template> callbackOnUIThread) {
            ExecuteOnBackgroundSTA(() => {
                try { return PublisherBridge.GetTemplate(templateID); }
                catch { return null; }
            }, callbackOnUIThread);
        }
    }
}
