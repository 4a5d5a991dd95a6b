/*
 * Implements IPublisherBridge as a thin layer over EntityQueries for template lookup, search and
 * tags, and adds the submit and publish paths. Import and save both end in SubmitTemplate. It
 * validates the template XML and rejects a name clash unless overwriting is allowed. It then
 * merges the caller's tags with tags derived from the page layout and renders an icon and previews
 * on two parallel tasks before storing everything. Outcomes travel as TemplateSubmitMessage flags
 * that each step ORs into, and Publish renders a serialised document to XPS through a stored
 * template.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DRWPF.SydeRio;
using DRWPF.Data;
using DRWPF.HighLevel;
using DRWPF.Templates;
using FenvaRo.Data;
using ST.HighLevel;
using ST.Settings;
using ST.Web;
using RegisteredManagers = DRWPF.HighLevel.RegisteredManagers;

namespace FenvaRo
{
    class PubBridge : IPublisherBridge
    {
        public Guid GetApplicationID ()
        {
            return RegisteredManagers.instance.GetManager<IIDSettingsManager>().GetApplicationID(true);
        }

        public string GetTemplateXML(long templateID)
        {
            return EntityQueries.GetTemplateXML(templateID);
        }

        public Cache_Template GetTemplate(long ID)
        {
            return EntityQueries.GetTemplate(ID);
        }

        /// <summary>
        /// The flags returned by SubmitTemplate are narrowed to short for callers of the interface.
        /// </summary>
        public short SaveNewTemplate(bool quickSave, string xml, long[] tagIDs, bool overwriteOfSameNameAllowed, bool deleteable, Guid authorID, Action<double> progressCallback)
        {
            return (short)SubmitTemplate(quickSave, xml, tagIDs, overwriteOfSameNameAllowed, deleteable, authorID, progressCallback);
        }

        /// <summary>
        /// If deserialising throws, this returns failure with read set to null, and a null result
        /// also gives failure with read null. Tags travel in the file by name and are mapped back
        /// to IDs by matching non-auto tag names; names with no match are dropped. With
        /// saveTemplateToDB false nothing is stored and success is returned, but read still carries
        /// the mapped tag IDs.
        /// </summary>
        public TemplateSubmitMessage ImportTemplate(string fileLoc, bool allowOverwrite, bool changeUserNameToThisApplication, bool saveTemplateToDB, Action<double> progressCallback, out ExportedTemplate read)
        {
            TemplateSubmitMessage returnMe;
            try
            {
                ExportedTemplate imported = ExportedTemplate.Deserialise(fileLoc);
                if (imported == null)
                    returnMe = TemplateSubmitMessage.failure;
                else
                {
                    // Read-only templates keep their original author even when reassigning to this
                    // application is requested.
                    if (changeUserNameToThisApplication && !imported.ReadOnly)
                    {
                        imported.AuthorID = GetApplicationID();
                    }
                    
                    string[] tags = imported.GetTags();
                    long[] tagIDs = EntityQueries.GetAllTemplateTags(false).Where(a => tags.Contains(a.HumanReadableName)).Select(a => a.ID).ToArray();
                    imported.TagIDs_SetInImportOnly = tagIDs;
                    
                    // The file's own overwrite demand wins over allowOverwrite, and read-only
                    // templates are stored as non-deletable.
                    if (saveTemplateToDB)
                        returnMe = SubmitTemplate(false, imported.XML, tagIDs, allowOverwrite || imported.ForcesOverwriteUponImport, !imported.ReadOnly, imported.AuthorID, progressCallback);
                    else
                        returnMe = TemplateSubmitMessage.success;
                }
                read = imported;
            }
            catch
            {
                read = null;
                returnMe = TemplateSubmitMessage.failure;
            }
            return returnMe;
        }

        private TemplateSubmitMessage SubmitTemplate(bool quickSave, string xml, long[] tagIds, bool overwriteOfSameNameAllowed, bool deleteable, Guid authorID, Action<double> progressCallback)
        {
            // The preview music is built here in the editor's session, never on the render threads below.
            _ = Publisher.GeneratePreview.Resource1.TemplatePreviewMusic;
            IOManager.ExecuteOnUIThread(() => progressCallback(0));
            // Starts as success; CheckTemplateXMLLegal and later steps add flags to it, and
            // SaveOrUpdateTemplate receives the accumulated value and returns the final one.
            TemplateSubmitMessage message = TemplateSubmitMessage.success;

            // An unset author (Guid.Empty) falls back to EntityQueries.ApplicationID, which then
            // also scopes the same-name check below.
            if (authorID.Equals(default(Guid)))
                authorID = EntityQueries.ApplicationID;

            Template generated;
            if (TemplateCode.CheckTemplateXMLLegal(xml, ref message, out generated))
            {
                if (!overwriteOfSameNameAllowed && EntityQueries.GetTemplateOfSameName(generated.Name, authorID) != null)
                {
                    message |= TemplateSubmitMessage.NAMEALREADYEXISTS;
                }
                else
                {
                    // ProcessTags replaces tagIds with the filtered list plus auto tags; it runs
                    // outside the try block below, so an exception from it is not turned into a
                    // failure flag.
                    ProcessTags(ref tagIds, generated);
                    // Do the icon
                    try
                    {
                        byte[] icon = null;
                        byte[][] previews = null;

                        // Each task writes only its own progress variable, and the reported figure
                        // is their mean, so icon at 100 and preview at 40 report 70.
                        double iconProgress = 0, previewProgress = 0;
                        Action updateProg = () => IOManager.ExecuteOnUIThread_ASync(() => progressCallback (iconProgress / 2 + previewProgress / 2));
                        Action<double> updateProg_Icon = prog_ico => { iconProgress = prog_ico; updateProg.Invoke(); };
                        Action<double> updateProg_Prev = prog_prev => { previewProgress = prog_prev; updateProg.Invoke(); };

                        Task t_icon = new Task(() => { SubmitTemplate_MakeIcon(xml, updateProg_Icon, out icon); });
                        Task t_prev = new Task(() => { SubmitTemplate_MakePreview(quickSave, xml, ref previews, updateProg_Prev); });

                        t_icon.Start();
                        t_prev.Start();

                        // Both tasks must finish before icon and previews are read; an exception
                        // in either surfaces here as an AggregateException and the catch turns it
                        // into a failure flag.
                        Task.WaitAll(new Task[] { t_icon, t_prev });

                        // A null icon or preview set means rendering produced nothing, so nothing
                        // is saved.
                        if (icon == null || previews == null)
                            message |= TemplateSubmitMessage.failure;
                        else
                            message = EntityQueries.SaveOrUpdateTemplate(xml, tagIds, message, generated.Name, icon, previews, deleteable, authorID);
                    }
                    catch
                    {
                        message |= TemplateSubmitMessage.failure;
                    }
                }
            }
            return message;
        }
        /// <summary>
        /// Reporting 100 after GenerateIcon returns completes the icon half of the combined
        /// progress.
        /// </summary>
        private static void SubmitTemplate_MakeIcon(string xml, Action<double> updateProg, out byte[] icon)
        {
            icon = TemplateCode.GenerateIcon(xml, true, updateProg);
            updateProg(100);
        }
        /// <summary>
        /// With quickSave the short-circuit skips GeneratePreview entirely. In that case, or when
        /// GeneratePreview returns null, all three previews refer to one icon array rendered with
        /// false as second argument and no progress callback.
        /// </summary>
        private static void SubmitTemplate_MakePreview(bool quickSave, string xml, ref byte[][] previews, Action<double> updateProg)
        {
            if (quickSave || (previews = TemplateCode.GeneratePreview(xml, updateProg)) == null)
            {
                byte[] b = TemplateCode.GenerateIcon(xml, false, null);
                previews = new byte[][] { b, b, b };
                updateProg(100);
            }
        }

        public FileDetails_Template[] GetTemplateFileDetailsByUser()
        {
            return EntityQueries.GetTemplatesByUser();
        }

        public TemplateThumbnailFile[] GetTemplateThumbnailInfo(long[] IDs)
        {
            return EntityQueries.GetTemplateThumbnailInfo(IDs);
        }

        public long[] SearchForTemplates(string text, long[] tags, bool includePublic)
        {
            return EntityQueries.SearchForTemplates(text, tags, includePublic);
        }

        public TemplateThumbnailFile TemplateIDIsLegal(long ID, bool getFullSpecs)
        {
            return EntityQueries.TemplateIDIsLegal(ID, getFullSpecs);
        }

        public Cache_Tag[] GetAllTemplateTags(bool includeAutoTags)
        {
            return EntityQueries.GetAllTemplateTags(includeAutoTags);
        }

        /// <summary>
        /// Drops duplicate IDs and any ID not among the known tags (auto tags included), then
        /// appends auto tags; the result both replaces tagIDs and is returned.
        /// </summary>
        private long[] ProcessTags(ref long[] tagIDs, Template generated)
        {
            List<long> working = new List<long> (tagIDs.Length);
            working.AddRange(tagIDs.Distinct());
            Cache_Tag[] currTags = GetAllTemplateTags(true);
            
            // Iterating backwards keeps indices valid while RemoveAt shifts later elements down.
            for (int i = working.Count - 1; i >= 0; i--)
            {
                long curr = working[i];
                if (!currTags.Any(t => t.ID == curr))
                    working.RemoveAt(i);
            }

            AddAutoTags (generated, currTags, ref working);

            tagIDs = working.ToArray();
            return tagIDs;
        }
        /// <summary>
        /// Appends tag IDs derived from the template's page layout, each looked up by exact tag
        /// name; First throws if a named tag is absent from tags.
        /// </summary>
        private void AddAutoTags(Template generated, Cache_Tag[] tags, ref List<long> tagIDs)
        {
            // Pages is keyed by page type; a distinct first page counts only when other page
            // entries exist too.
            if (generated.Pages.Any(a => a.Key == Template_PageType.FIRSTPAGE) && generated.Pages.Count > 1)
            {
                tagIDs.Add(tags.First(a => a.HumanReadableName == "Diff First Page").ID);
                if (!generated.Pages[Template_PageType.FIRSTPAGE].MusicOnThisPage)
                {
                    tagIDs.Add(tags.First(a => a.HumanReadableName == "Title Page").ID);
                }
            }
            
            if (generated.Pages.Any(a => a.Key == Template_PageType.ODDPAGE))
            {
                if (generated.Pages.Any(a => a.Key == Template_PageType.EVENPAGE))
                {
                    tagIDs.Add(tags.First(a => a.HumanReadableName == "Diff Even/Odd Pages").ID);
                }
            }
            
            if (generated.Pages.Count == 1)
            {
                tagIDs.Add(tags.First(a => a.HumanReadableName == "All Pages Identical").ID);
            }
            
            // Landscape and Portrait need a 1.2 ratio, so a 1200×1000 page is landscape while
            // 1100×1000 is neither; different pages can add both tags.
            if (generated.Pages.Any(a => a.Value.CanvasSize.Width >= a.Value.CanvasSize.Height * 1.2))
            {
                tagIDs.Add(tags.First(a => a.HumanReadableName == "Landscape").ID);
            }
            
            if (generated.Pages.Any(a => a.Value.CanvasSize.Height >= a.Value.CanvasSize.Width * 1.2))
            {
                tagIDs.Add(tags.First(a => a.HumanReadableName == "Portrait").ID);
            }
            
            // Size thresholds scale with the zoom factor, so at zoom 1.5 a page needs a width of
            // 3150 to be Wide.
            if (generated.Pages.Any(a => a.Value.CanvasSize.Width >= 2100 * generated.drawingParamsZoomFactor))
            {
                tagIDs.Add(tags.First(a => a.HumanReadableName == "Wide").ID);
            }
            
            if (generated.Pages.Any(a => a.Value.CanvasSize.Height >= 1540 * generated.drawingParamsZoomFactor))
            {
                tagIDs.Add(tags.First(a => a.HumanReadableName == "Tall").ID);
            }
            
            // Distinct collapses pages that share a paper size into one tag, and pages whose size
            // PaperSize_FromPixels returns as null add nothing.
            foreach (string paperSize in generated.Pages.Select(a => GenMethods.PaperSize_FromPixels(a.Value.CanvasSize)).Distinct())
            {
                if (paperSize != null)
                    tagIDs.Add(tags.First(a => a.HumanReadableName == paperSize).ID);
            }
            
            
            // Exactly one note-size tag is always added; each bound is exclusive, so zoom 1.0
            // gives Medium-Sized Notes and exactly 1.5 gives Very Large Notes.
            string noteSize;
            if (generated.drawingParamsZoomFactor < .7)
                noteSize = "Very Small Notes";
            else if (generated.drawingParamsZoomFactor < .9)
                noteSize = "Small Notes";
            else if (generated.drawingParamsZoomFactor < 1.1)
                noteSize = "Medium-Sized Notes";
            else if (generated.drawingParamsZoomFactor < 1.5)
                noteSize = "Large Notes";
            else
                noteSize = "Very Large Notes";
            
            tagIDs.Add(tags.First(a => a.HumanReadableName == noteSize).ID);
        }

        /// <summary>
        /// Returns the first rendered XPS output, or null when there is none; result holds the
        /// publisher's per-item outcomes.
        /// </summary>
        public byte[] Publish(byte[] serialisedDoc, long templateID, Action<double> progressCallbackOrNull, out TupleMutable<PublishResult, string>[] result)
        {
            Cache_Template template = GetTemplate(templateID);
            byte[] resultDoc = null;
            // An unknown template ID yields a single COMMERCIAL_USAGE_DENIED entry with no message
            // and a null document.
            if (template == null)
            {
                result = new TupleMutable<PublishResult, string>[] { new TupleMutable<PublishResult, string> (PublishResult.COMMERCIAL_USAGE_DENIED, null) };
            }
            else {
                string xml = template.XML;
                string reasonMessagePostProcess = null;
                Publisher.Publisher pub = new Publisher.Publisher(xml, progressCallbackOrNull, RegisteredManagers.instance.GetManager<IErrorLogger>());
                byte[][] output;
                result = pub.Publish(serialisedDoc, Publisher.FileFormat.XPS, out output, out reasonMessagePostProcess).ToArray();
                if (output != null && output.Any())
                    resultDoc = output[0];
            }
            return resultDoc;
        }
    }
}
