/*
 * Lays out one published page from a template page and manages the rows of music on it. The
 * constructor hands the margins and spacing to the base class, applies the drawing settings, can
 * place a first row, writes the page number into the "Page" label, and moves labels back inside
 * their allowed range. Every GenerateNextRow overload ends in the eight-argument version, which
 * keeps a candidate row only when the page accepts it. Each kept row's ShiftedDown event is wired
 * to RowShifted, so when one row moves, the rows below it move with it. ArrangeRowYPositions
 * recomputes every top from scratch.
 */
using System;
using System.Collections.Generic;
using DRWPF.ControlLibrary;

using DRWPF.Templates;
using System.Linq;

using DRWPF.SydeRio;

namespace Publisher
{
    class Document_Page : Template_Page, IDisposable
    {
        private const int mostRecentDocPageFileVersion = 1;

        private int _pageNo;
        /// <summary>
        /// Supplies the staff-line distance used to build rows and the minimum left and right
        /// margins.
        /// </summary>
        public DrawingParamsHolder_Control docSettings;
        private List<Row> _rows;
        public List<Row> Rows
        {
            get { return _rows; }
            private set { _rows = value; }
        }
        public Document_Publish ParentDocument;
        /// <summary>
        /// Assigned by the Document_Page_Control constructor and released in Dispose.
        /// </summary>
        internal Document_Page_Control Control;

        public Document_Page(IEnumerable<TemplateItem> layoutLabelItems, 
            int marginL_Width, int marginR_Width, 
            int marginBottom_Width, int marginTop_Width, int marginBottom_Width_FromText, int marginTop_Width_FromText, 
            int distBetwnRows_SameSection, int distBetwnRows_DiffSect, int distBetweenSubRows, SizeInt canvasSize, 
            DrawingParamsHolder_Control settings, int DPI, RowDetails rd4FirstRowLineZeroPosIgnored, TemplateItem[] copyOFTitles4SubRows, 
            int pageNo, Document_Publish parent, bool musikOnThisPage, 
            Section sect) 
            : base(layoutLabelItems, marginL_Width, marginR_Width, 
            marginBottom_Width, marginTop_Width, marginBottom_Width_FromText, marginTop_Width_FromText, 
            distBetwnRows_SameSection, distBetwnRows_DiffSect, distBetweenSubRows, canvasSize)
        {
            // Must be set before MoveLabelsWithinPage runs, because that method reads
            // ParentDocument.S.PublishSettings.
            ParentDocument = parent;
            // Runs before GenerateNextRow because it creates the row list and sets docSettings,
            // and row generation reads both.
            Document_Page_CommonForXML(settings, pageNo);
            dpi = DPI;
            bool ignored;
            // With no section, no first row is made. The success flag is discarded, so a first row
            // that is rejected simply leaves the page without rows.
            if (sect != null)
                GenerateNextRow(rd4FirstRowLineZeroPosIgnored, false, copyOFTitles4SubRows, sect, out ignored);

            // Only the first label whose key matches "Page", ignoring case, is used. Every "#" in
            // its text becomes the page number, so "Page #" on page 3 reads "Page 3".
            TemplateItem t = layoutLabelItems.FirstOrDefault(a => a.key.Equals("Page", StringComparison.OrdinalIgnoreCase));
            if (t != null)
                t.SetText(t.Text.Replace("#", _pageNo.ToString()));

            MoveLabelsWithinPage(layoutLabelItems);
        }

        /// <summary>
        /// Shared setup: starts an empty row list, raises the margin minimums to the settings'
        /// values, stores the page number and generates a control for every label item.
        /// </summary>
        public void Document_Page_CommonForXML(DrawingParamsHolder_Control settings, int pageNo)
        {
            _rows = new List<Row>();
            docSettings = settings;
            MarginLWidth.MinValue = settings.minMarginWidthLeft;
            MarginRWidth.MinValue = settings.minMarginWidthRight;
            _pageNo = pageNo;

            LabelItems.ForEach(a => a.GenerateControl());
        }

        /// <summary>
        /// The constructor edits the label items it receives, so they are taken from the clone
        /// returned by DeepClone rather than from the template page passed in.
        /// </summary>
        public static Document_Page FromTemplate(Template_Page t, int pageNo, DrawingParamsHolder_Control settings, RowDetails firstRowDetailsLineZeroPosIgnored, TemplateItem[] copyOFTitles4Subrows, Document_Publish dp, Section sect)
        {
            t = (Template_Page)t.DeepClone();
            return new Document_Page(t.LabelItems,
                t.MarginLWidth, t.MarginRWidth,
                t.MarginBottomWidth, t.MarginTopWidth, t.MarginBottomWidth_FromText, t.MarginTopWidth_FromText,
                t.spaceBetweenRowsHeight_SameSections, t.spaceBetweenRowsHeight_DiffSections, t.spaceBetweenSubrows,
                t.CanvasSize, settings, t.dpi, firstRowDetailsLineZeroPosIgnored, copyOFTitles4Subrows, pageNo, dp, t.MusicOnThisPage, sect)
            { MusicOnThisPage = t.MusicOnThisPage };
        }

        /// <summary>
        /// Shifts labels horizontally so that each one starts and ends inside either the page
        /// margins or the whole canvas, depending on the publish settings. A label wider than the
        /// range is aligned to the left bound only, because the right-edge check sits in the else
        /// branch.
        /// </summary>
        private void MoveLabelsWithinPage(IEnumerable<TemplateItem> layoutLabelItems)
        {
            if (ParentDocument.S.PublishSettings.RepositionRule == RepositionTemplateTitles.DoNotReposition)
                return;

            double min, max;
            switch (ParentDocument.S.PublishSettings.RepositionRule)
            {
                case RepositionTemplateTitles.WithinPageMargins:
                    min = MarginLPos;
                    max = MarginRPos;
                    break;
                default:
                    min = 0;
                    max = CanvasSize.Width;
                    break;
            }

            foreach (TemplateItem ti in layoutLabelItems)
            {
                // nl and nr are the label's left and right edges in canvas coordinates.
                double nl = ti.VR.CanvasLeft, nr = ti.VR.CanvasLeft + ti.VR.GetWidth();

                // Example: min 50 and a left edge of 40.3 move the centre right by Ceiling(9.7) =
                // 10.
                if (nl < min)
                    ti.VR.SetCentreX(ti.VR.CentreX_Control + (int)Math.Ceiling(min - nl));
                else if (nr > max)
                    ti.VR.SetCentreX(ti.VR.CentreX_Control + (int)Math.Ceiling(max - nr));
            }
        }

        /// <summary>
        /// Builds a row with no section and no titles, with its top at 0, using the given session.
        /// Neither force flag is set.
        /// </summary>
        public Row GenerateNextRow(RowDetails rd4FirstRowLineZeroIgnored, Session sess, out bool createdOK)
        {
            return GenerateNextRow(false, false, rd4FirstRowLineZeroIgnored, 0, null, null, sess, out createdOK);
        }
        public Row GenerateNextRow(RowDetails rd4FirstRowLineZeroIgnored, bool forceCreateEvenIfDoesntFitOnPage, TemplateItem[] titles4Subrows, Section sectForRow, out bool createdOK)
        {
            return GenerateNextRow(rd4FirstRowLineZeroIgnored, false, forceCreateEvenIfDoesntFitOnPage, titles4Subrows, sectForRow, out createdOK);
        }

        /// <summary>
        /// Places the new row below the last row's bottom plus the same-section or new-section gap.
        /// For example, a last bottom of 400 plus a 30 gap gives a top of 430. On an empty page the
        /// row starts at MusicLocation.Top.
        /// </summary>
        public Row GenerateNextRow(RowDetails rd4FirstRowLineZeroIgnored, bool forceCreateEvenIfMusicNotAllowedOnPage, bool forceCreateEvenIfDoesntFitOnPage, TemplateItem[] titles4Subrows, Section sectForRow, out bool createdOK)
        {
            int spaceTop = GetSpaceAboveRow_B4Add(rd4FirstRowLineZeroIgnored.StartsNewSection);
            int rowTop = Rows.Any() ? Rows.Last().Bounds.Bottom + spaceTop : MusicLocation.Top;
            return GenerateNextRow(forceCreateEvenIfMusicNotAllowedOnPage, forceCreateEvenIfDoesntFitOnPage, rd4FirstRowLineZeroIgnored, rowTop, titles4Subrows, sectForRow, null, out createdOK);
        }

        public Row GenerateNextRow(bool forceCreateEvenIfDoesntFitOnPage, RowDetails rd4FirstRow, int lineZeroOfFirstSubrow, TemplateItem[] titles, Section sectForRow, out bool createdOK)
        {
            return GenerateNextRow(false, forceCreateEvenIfDoesntFitOnPage, rd4FirstRow, lineZeroOfFirstSubrow, titles, sectForRow, null, out createdOK);
        }
        /// <summary>
        /// Builds the candidate row with half the staff-line distance, using the section
        /// constructor when a section is given and the session constructor otherwise. The row is
        /// rejected when the page does not allow music, when its bottom falls below
        /// MusicLocation.Bottom, or when it must start a new page but this page already holds rows.
        /// The first two checks can be overridden by the force flags.
        /// </summary>
        public Row GenerateNextRow(bool forceCreateEvenIfMusicNotAllowedOnPage, bool forceCreateEvenIfDoesntFitOnPage, RowDetails rd4FirstRow, int lineZeroOfFirstSubrow, TemplateItem[] titles, Section sectForRow, Session sessIfSectNull, out bool createdOK)
        {
            Row potentialRow;

            if (sectForRow == null)
                potentialRow = new Row(MarginLPos, MarginRPos, docSettings.distBtwnStaffLines / 2, Rows.Count, rd4FirstRow, lineZeroOfFirstSubrow, spaceBetweenSubrows, sessIfSectNull);
            else
                potentialRow = new Row(MarginLPos, MarginRPos, docSettings.distBtwnStaffLines / 2, Rows.Count, rd4FirstRow, lineZeroOfFirstSubrow, spaceBetweenSubrows, titles, sectForRow);

            //page full
            if ((!forceCreateEvenIfMusicNotAllowedOnPage && !MusicOnThisPage) || 
                (!forceCreateEvenIfDoesntFitOnPage && potentialRow.Bounds.Bottom > MusicLocation.Bottom) || 
                //trying to start a new page, but there already rows
                (rd4FirstRow.StartsNewPage && Rows.Any()))
            {

                // A rejected row is not subscribed or added to Rows, and the caller receives null.
                createdOK = false;
                return null;
            }

            //page has space
            createdOK = true;
            // Subscribing here means a later change in this row's height pushes the rows beneath
            // it down.
            potentialRow.ShiftedDown += new EventHandler<EventArgs_RowsShiftedDown>(RowShifted);
            Rows.Add(potentialRow);
            return potentialRow;
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not shift the indexes of rows not yet visited.
        /// </summary>
        public void RemoveAndDisposeEmptyRows()
        {
            for (int i = Rows.Count - 1; i >= 0; i--)
            {
                if (!Rows[i].ContainsMusic())
                {
                    Rows[i].Dispose();
                    Rows.RemoveAt(i);
                }
            }
        }

        public void RemoveAndDisposeAllRows()
        {
            for (int i = Rows.Count - 1; i >= 0; i--)
                Rows[i].Dispose();
            Rows = new List<Row>();
        }

        /// <summary>
        /// The first row on the page has no gap above it. Every other row gets the new-section gap
        /// or the same-section gap. A row that is not in Rows is treated as a later row.
        /// </summary>
        public int GetSpaceAboveRow(Row r)
        {
            if (Rows.Any() && r == Rows[0])
                return 0;

            return r.StartsNewSection ? spaceBetweenRowsHeight_DiffSections : spaceBetweenRowsHeight_SameSections;
        }
        /// <summary>
        /// Same rule as GetSpaceAboveRow, but for a row that is not yet added: an empty page means
        /// the new row will be first, so the gap is 0.
        /// </summary>
        public int GetSpaceAboveRow_B4Add(bool row2BAddedStartsNewSection)
        {
            if (!Rows.Any())
                return 0;

            return row2BAddedStartsNewSection ? spaceBetweenRowsHeight_DiffSections : spaceBetweenRowsHeight_SameSections ;
        }

        /// <summary>
        /// Turns off the events of the shifted row and every row below it while ShiftRowsDown moves
        /// the following rows, so those moves do not raise further cascading shifts. For example,
        /// if row 2 reports a shift of 20, rows 3 onward move down 20. The flags are then set back
        /// to false.
        /// </summary>
        private void RowShifted(object ignored, EventArgs_RowsShiftedDown e)
        {
            for (int i = e.rowShifted; i < Rows.Count; i++)
                Rows[i].suppressRowsShiftedEvent = true;
            ShiftRowsDown(e.rowShifted + 1, e.amountShifted);
            for (int i = e.rowShifted; i < Rows.Count; i++)
                Rows[i].suppressRowsShiftedEvent = false;
        }

        /// <summary>
        /// Arranges the rows' Y positions according to the aoi heights.
        /// 
        /// There is no need to verify the rows are within the document, this only arranges them.
        /// </summary>
        public void ArrangeRowYPositions(bool aoisAreUpToDateAndDontArrangeSubRows)
        {
            if (Rows.Any())
            {
                if (!aoisAreUpToDateAndDontArrangeSubRows)
                    //first do the aois
                    ForEach_Row(a => a.ArrangeSubRows());

                // Each top is the previous top plus the previous row's height plus the gap above.
                // For example, a top of 100, a height of 200 and a gap of 20 put the next row at
                // 320.
                int[] newTops = new int[Rows.Count];
                newTops[0] = MusicLocation.Top;

                //recalc positions
                for (int i = 1; i < Rows.Count; i++)
                {
                    int rowPad = GetSpaceAboveRow(Rows[i]);
                    newTops[i] = newTops[i - 1] + Rows[i - 1].Bounds.Height + rowPad;
                }
                //set positions
                for (int i = 0; i < Rows.Count; i++)
                {
                    // Saves the row's own flag and restores it afterwards, so a suppression
                    // already in place, such as one set during RowShifted, survives.
                    bool suppress = Rows[i].suppressRowsShiftedEvent;
                    Rows[i].suppressRowsShiftedEvent = true;
                    // This moves row i and every row below it by the same amount. Each later row
                    // is then moved again to its own computed top, so the final positions equal
                    // newTops.
                    SetRowYPosition(i, newTops[i], false, true);
                    Rows[i].suppressRowsShiftedEvent = suppress;
                }
            }
        }

        /// <summary>
        /// This sets the top of row i to 'top'. It sets all req'd recs accordingly. Will set the 
        /// rows below (if there are any) accordingly -- if you don't want this you should suppress 
        /// the 'shifted' event.
        /// </summary>
        private void SetRowYPosition(int rowIndex, int top, bool recalcBoundsFirst, bool shiftSubsequentRowsToo)
        {
            if (recalcBoundsFirst)
                Rows[rowIndex].RecalcBounds(true);

            // A positive amount moves the row down the page, and a negative amount moves it up.
            int amount = top - Rows[rowIndex].Bounds.Top;

            if (shiftSubsequentRowsToo)
                ShiftRowsDown(rowIndex, amount);
            else
                Rows[rowIndex].ShiftDown(amount);
        }

        private void ShiftRowsDown(int fromRow, int amount)
        {
            // A zero amount is skipped, so no row is shifted and no event is raised.
            if (amount != 0)
                for (int i = fromRow; i < Rows.Count; i++)
                    Rows[i].ShiftDown(amount);
        }

        public void ForEach_Row(Action<Row> act)
        {
            for (int i = 0; i < Rows.Count; i++)
                act(Rows[i]);
        }

        public void ForEach_Row_WorkBackward(Action<Row> act)
        {
            for (int i = Rows.Count - 1; i >= 0; i--)
                act(Rows[i]);
        }

        public void Dispose()
        {
            // Rows are disposed from last to first. The control is set to null so that a second
            // Dispose does not dispose it again.
            this.ForEach_Row_WorkBackward(a => a.Dispose());
            if (Control != null)
            {
                Control.Dispose();
                Control = null;
            }
        }
    }
}
