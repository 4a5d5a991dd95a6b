using System;
using DRWPF.Data;
using DRWPF.SydeRio;
using ST.Web;

namespace DRWPF.HighLevel
{
    /// <summary>
    /// What DRWPF asks of the program's template store and publisher (FenvaRo.PubBridge). The
    /// program's start registers its instance in RegisteredManagers; IOManager reaches it there.
    /// </summary>
    public interface IPublisherBridge
    {
        Guid GetApplicationID();
        /// <summary>
        /// Null when no template has this ID.
        /// </summary>
        Cache_Template GetTemplate(long ID);
        Cache_Tag[] GetAllTemplateTags(bool includeAutoTags);
        long[] SearchForTemplates(string text, long[] tags, bool includePublic);
        TemplateThumbnailFile[] GetTemplateThumbnailInfo(long[] IDs);
        /// <summary>
        /// Null when no template has this ID; a TemplateThumbnailFile_Full when getFullSpecs.
        /// </summary>
        TemplateThumbnailFile TemplateIDIsLegal(long ID, bool getFullSpecs);
        byte[] Publish(byte[] serialisedDoc, long templateID, Action<double> progressCallbackOrNull, out TupleMutable<PublishResult, string>[] result);
    }
}
