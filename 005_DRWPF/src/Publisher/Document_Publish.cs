/*
 * Builds and manages the published layout of a document. The constructor takes over an existing
 * document's sections and settings, makes itself each section's parent, and fills every template
 * label's text from PublishSettings.LabelText. Pages are kept in a SortedDictionary keyed by page
 * number, so looping over them follows page order. A new page always gets the number one past the
 * highest existing key, or StartAtPage when there are no pages, and is built from the template
 * page chosen for that number. Rows and subrows are then found by page number plus list indexes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRWPF.SydeRio;
using DRWPF.Templates;

namespace Publisher
{
    /// <summary>
    /// Holds and manages pages created during the publish, and allows access to mid-level 
    /// structural members of each page.
    /// </summary>
    class Document_Publish : Document_Silverlight, IDisposable
    {
        /// <summary>
        /// Keyed by page number, which need not start at 1 because numbering begins at StartAtPage.
        /// </summary>
        private SortedDictionary<int, Document_Page> pages = new SortedDictionary<int, Document_Page>();

        public IEnumerable<KeyValuePair<int, Document_Page>> PagesIenum { get { return pages.AsEnumerable(); } }

        Template DocTemplate;

        public int NoDiffPageTypes { get { return DocTemplate.Pages.Count; } }

        /// <summary>
        /// True when the template defines the page type whose numeric value is 0.
        /// </summary>
        public bool HasFirstPageInTemplate { get { return DocTemplate.Pages.ContainsKey((Template_PageType)((byte)(0))); } }

        public int NoPages { get { return pages.Count; } }

        #region "Initialisers"

        public Document_Publish(Document_Silverlight ds, Template t)
            : base(ds.SessionCurrent)
        {
            LastKnownFileName = ds.LastKnownFileName;

            Sections = ds.Sections;
            foreach (Section s in Sections)
            {
                // Each section is re-parented to this document, so the source document no longer
                // owns these sections.
                s.ParentDoc = this;
            }
            s = ds.S;
                
            DocTemplate = t;
            foreach (Template_Page tp in t.Pages.Select(a => a.Value))
            {
                foreach (TemplateItem ti in tp.LabelItems)
                    ti.SetText(s.PublishSettings.LabelText.First(a => a.Item1.Equals(ti.key)).Item2);
            }
        }

        #endregion

        #region "Loops"
        public void ForEach_Page_WorkBackward(System.Action<Document_Page> act)
        {
            // ElementAt walks the sorted entries from the start on each call, so the pages are
            // visited from the highest number to the lowest.
            for (int j = pages.Count - 1; j >= 0; j--)
                act(pages.ElementAt(j).Value);
        }
        public void ForEach_Row(System.Action<Row> act)
        {
            for (int i = 0; i < pages.Count; i++)
            {
                pages.ElementAt(i).Value.ForEach_Row(act);
            }
        }
        public void ForEach_Page(System.Action<Document_Page> doMe)
        {
            foreach (KeyValuePair<int, Document_Page> s in pages)
            {
                doMe(s.Value);
            }
        }
        #endregion

        #region "Getters"

        public Row GetRow(Bar m)
        {
            return GetRow(m.PageNo, m.RowNo);
        }
        public Row GetRow(int pageNo, int row)
        {
            // A missing page raises IndexOutOfRangeException. A bad row index fails in the List
            // indexer instead.
            if (pages.ContainsKey(pageNo))
                return pages[pageNo].Rows[row];
            else
                throw new IndexOutOfRangeException(" The specified page number does not exist in the document");
        }
        public SubRow GetSubRow(Bar m)
        {
            return GetSubRow(m.Location);
        }
        public SubRow GetSubRow(Location_Doc loc)
        {
            return GetSubRow(loc.PageNo, loc.RowNo, loc.SubRow);
        }
        public SubRow GetSubRow(int pageNo, int row, int subRow)
        {
            if (pages.ContainsKey(pageNo))
                return pages[pageNo].Rows[row].SubRows[subRow];
            else
                throw new IndexOutOfRangeException(" The specified page number does not exist in the document");
        }
        public Document_Page GetPage(int barNo)
        {
            // The argument is used as a page-number key, and a missing key throws
            // KeyNotFoundException.
            return pages[barNo];
        }

        public RectangleInt GetMusicArea(int pageNum)
        {
            return GetPage(pageNum).MusicLocation;
        }

        private Template_Page GetTemplatePage(int pageNum)
        {
            // The page number and StartAtPage together choose the page type, which is then
            // resolved through the template's redirect lookup.
            return (DocTemplate.GetPage_Redirect(DocTemplate.GetTemplatePageType(pageNum , this.S.PublishSettings.StartAtPage)));
        }

        public Template_PageType[] GetAllTemplatePageTypes()
        {
            return DocTemplate.GetAllTemplatePageTypes();
        }

        public Template_PageType GetTemplatePageType(int pageNum)
        {
            return (DocTemplate.GetTemplatePageType_Redirect(pageNum, this.S.PublishSettings.StartAtPage));
        }
        #endregion

        #region "Generators"
        /// <summary>
        /// Generates pages form the last number that is in the document up to and including lastPageNum. If no pages exist it will 
        /// start at the page number specified in the publish settings.
        /// </summary>
        public void GeneratePagesUpTo(int lastPageNum, RowDetails firstRowOnEachNewPageLine0Ignored, TemplateItem[] titles4SubRows, Section sect)
        {

            // Example: with pages 3 and 4 present, y is 5, and a lastPageNum of 7 creates pages 5,
            // 6 and 7. The loop only counts, and GenerateNextPage works out each number itself.
            int y = pages.Count == 0 ? s.PublishSettings.StartAtPage : pages.Keys.Max() + 1;
            for (int i = y; i <= lastPageNum; i++)
            {
                GenerateNextPage(firstRowOnEachNewPageLine0Ignored, titles4SubRows, sect);
            }
        }

        /// <summary>
        /// Generates the next page in the data. This is based on the last page of the data. If ther
        /// are no pages in the document the first added will be the one pageNum specified in the
        /// publish settings saved in the session.
        /// </summary>
        public Document_Page GenerateNextPage(RowDetails firstRowOnNewPageLine0Ignored, TemplateItem[] titles4SubRows, Section sect)
        {
            int pageNum = pages.Count == 0 ? s.PublishSettings.StartAtPage : pages.Keys.Max() + 1;
            // The drawing settings come from the current session's P, and the same first-row
            // details, titles and section are used for every new page.
            Document_Page dp = Document_Page.FromTemplate(GetTemplatePage(pageNum), pageNum, this.SessionCurrent.P, firstRowOnNewPageLine0Ignored, titles4SubRows, this, sect);
            pages.Add(pageNum, dp);
            return dp;
        }
        public void RemovePage(int pageNumber)
        {
            // The page is only taken out of the dictionary. It is not disposed here.
            pages.Remove(pageNumber);
        }
        #endregion

        public override void DeepDispose()
        {
            base.DeepDispose();
            Dispose();
        }
        public void Dispose()
        {
            // The null check makes a second Dispose call do nothing, because pages is set to null
            // after the first.
            if (pages != null)
            {
                pages.ForEach(a => a.Value.Dispose());
                pages.Clear();
                pages = null;
            }
        }
    }
}
