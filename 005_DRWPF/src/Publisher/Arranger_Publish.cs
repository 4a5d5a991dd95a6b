/*
 * Lays out the music of a publish document onto pages and rows. The constructor keeps only
 * sections that have music, and pads their first bars when staves are joined by a left barline.
 * ArrangeOntoRowsAndPages splits each section into runs of bars that end at a bar where a row may
 * end. It measures each run with and without end stubs, then fits the run first across the current
 * row and then down the page. When a run does not fit, it moves to the next row or page and
 * records the page types already tried. The row and page cursors and the running row extents are
 * passed by ref through the fit and increment helpers, which can also rebuild the measured runs
 * after adding start stubs. Afterwards pages are trimmed, empty rows dropped, rows repositioned
 * and bar widths optionally stretched to fill each row.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DRWPF.ControlLibrary;
using DRWPF.SydeRio;
using DRWPF.Templates;
using ST.Web;

#endregion

namespace Publisher
{
    /// <summary>
    /// Each bar edit is bracketed by registering this instance with the session's global
    /// safe-action helper and by Start/End safe-action calls on the bar's VR, then deregistering.
    /// </summary>
    internal class Arranger_Publish : SafeActionObjectDud
    {
        /// <summary>
        /// Document being arranged; pages, rows, templates and publish settings are all read from
        /// and generated on it.
        /// </summary>
        private readonly Document_Publish doc;
        /// <summary>
        /// Taken from the document's current session when constructed; supplies the safe-action
        /// helper, the settings used for start stubs and the title font.
        /// </summary>
        private readonly Session sess;

        /// <summary>
        /// Document sections that have at least one music entry, in document order. Group keys,
        /// section numbers and every sectionNo parameter index this list, not doc.Sections.
        /// </summary>
        private readonly List<Section> sections = new List<Section>();

        /// <summary>
        /// Set to true on each path where arranging returns false.
        /// </summary>
        private bool _abortDrawing;

        /// <summary>
        /// Receives progress in percent: 0 at the start, up to 90 while runs are placed, then 90,
        /// and 100 on success.
        /// </summary>
        private readonly Action<double> progressCallback;

        /// <summary>
        /// Prep runs here, so the first bars are already padded before any arranging starts.
        /// </summary>
        public Arranger_Publish(Document_Publish d, Action<double> progCallback)
        {
            progressCallback = progCallback;
            doc = d;
            sess = d.SessionCurrent;
            Prep();
        }


        private bool abortDrawing
        {
            get => _abortDrawing;
            set => _abortDrawing = value;
        }

        /// <summary>
        /// Fills the section list and pads the first bar of each staff group in the first kept
        /// section. Every call appends to the list without clearing it first.
        /// </summary>
        public void Prep()
        {
            foreach (var sect in doc.Sections)
            {
                // A section is skipped when its Music is null or empty, so later code can index
                // Music[0] on every kept section.
                if (sect.Music != null && sect.Music.Any())
                {
                    sections.Add(sect);
                }
            }

            // Only sections with at least one music entry are kept; a document whose sections all
            // have empty music has nothing to prepare.
            if (sections.Count == 0)
            {
                return;
            }

            // Only the first kept section is padded here; later sections get the same padding when
            // a row starts with them, through GenerateStartStub.
            var firstSec = sections[0];
            if (firstSec.ConnectStavesWithLeftBarline)
            {
                // Takes bar 0 of the first voice of each staff group. For example, a section with
                // three staff groups pads three bars.
                var arr = firstSec.Music.Select(a => a.Music[0].Bars[0]);
                sess.SafeActionHelper_Global.RegisterSafeAction(this, UndoLevel._100, SafeActionType.Creation);
                foreach (var bar in arr)
                {
                    bar.VR.StartSafeAction_InternalOnly();
                    bar.AddPaddingForConnectingLeftBarline();
                    bar.VR.EndSafeAction();
                }

                sess.SafeActionHelper_Global.DeRegisterSafeAction(this);
            }
        }

        /// <summary>
        /// Returns true once every run is placed, or once placement passes stopAtPage. It returns
        /// false after adding one error to errors: UnexpectedIssue when there are no sections,
        /// NotEnoughPageTemplatesForContent when no first row can be made, or
        /// SizeTooSmallToPrintSingleElement when a run fits on no page type. stopAtPage of -1 means
        /// no limit.
        /// </summary>
        public bool ArrangeOntoRowsAndPages
            (List<TupleMutable<PublishResult, string>> errors, bool hideLeftBarlines, int stopAtPage, int printPagesToEvenIfBlank)
        {
            progressCallback(0);

            if (sections.Count == 0)
            {
                errors.Add(new TupleMutable<PublishResult, string>(PublishResult.UnexpectedIssue, null));
                abortDrawing = true;
                return false;
            }

            int currRow = 0;
            // Built before any row or page changes. Each entry pairs a section index with an
            // inclusive range of bar numbers that must stay on one row.
            var groupedBars = GetBarNumbersGrouped();

            // Makes the first page from the first section's row details and titles, marked as
            // first in section and appearing on a new page.
            var currCreateRowDets = new RowDetails(false, true, sections[0].Music.Count);
            var firstTitles = TitleObjsFromBarAOIS(sections[0], true, true);
            doc.GenerateNextPage(currCreateRowDets, firstTitles, sections[0]);

            // Clears every row from every page, so placement below starts from empty pages.
            doc.ForEach_Page(a => { a.RemoveAndDisposeAllRows(); });

            for (var i = 1; i < sections.Count; i++)
            {
                // Row number of the last bar in the first voice of the first staff group of the
                // previous section.
                int rowNoInSection = sections[i - 1].Music[0].Music[0].Bars.Last().RowNo;

                var musosOnNextSec = sections[i].Music;
                foreach (var muso in musosOnNextSec)
                {
                    var bars = muso.Music.Select(a => a.Bars[0]);
                    foreach (var bar in bars)
                    {
                        // Passes one past the previous section's last row. For example, if the
                        // previous section ends on row 6, each first bar of this section gets 7.
                        bar.SetRow_Increment(rowNoInSection + 1, true, false);
                    }
                }
            }

            // Placement starts at the configured start page, not at page 1.
            var currPage = doc.S.PublishSettings.StartAtPage;

            // Measures group 0 only, so that the page-type loop below has runs to pass to
            // IncrementOnePage_Fast.
            GenerateBarAOIs_Group(groupedBars[0], true, out var getListBarAOIs_noStub,
                out var getListBarAOIs);

            // Tries to make the first row on the start page, using the first document section
            // marked IncludeInPublication.
            doc.GetPage(currPage).GenerateNextRow(currCreateRowDets, false, firstTitles,
                doc.Sections.First(a => a.IncludeInPublication), out var firstRowGenerated);

            if (!firstRowGenerated)
            {
                var currRowRectF_Width1 = default(RectangleFAOI_Row);
                var currRowRectF_Width0 = default(RectangleFAOI_Row);

                // When the start page has no room for a row, each further page type is tried by
                // stepping one page at a time. The loop stops at the first page that takes a row,
                // so currPage can end beyond StartAtPage.
                for (var currCreateRowsPage0 = 1; currCreateRowsPage0 < doc.NoDiffPageTypes; currCreateRowsPage0++)
                {
                    currRow = 0;

                    if (IncrementOnePage_Fast(ref currRow, ref currPage, ref getListBarAOIs, ref getListBarAOIs_noStub, out _,
                        ref currRowRectF_Width1, ref currRowRectF_Width0))
                    {
                        firstRowGenerated = true;
                        break;
                    }
                }
            }

            // No page type could hold even a first row, so nothing can be placed.
            if (!firstRowGenerated)
            {
                errors.Add(new TupleMutable<PublishResult, string>(PublishResult.NotEnoughPageTemplatesForContent, null));
                abortDrawing = true;
                return false;
            }

            // Shifts the stored page number of each voice's first bar by the pages skipped. For
            // example, StartAtPage 3 gives an offset of 2.
            if (currPage > 1)
            {
                var pageOffset = currPage - 1;
                foreach (var section in sections)
                {
                    foreach (var muso in section.Music)
                    {
                        foreach (var voice in muso.Music.Where(a => a.Bars.Any()))
                        {
                            if (voice.Bars.Any())
                            {
                                voice.Bars[0].SetPage_Increment(pageOffset, false);
                            }
                        }
                    }
                }
            }

            // Resets the cursor to row 0 of the current page. Both running row extents begin at
            // that row with zero music width.
            currRow = 0;
            int currBarRow = 0;

            var currPagesRowsBottoms = doc.GetRow(currPage, currRow);
            var currRowRectF_Width1b = RectangleFAOI_Row.FromRow_MusicWidthZero(currPagesRowsBottoms);
            var currRowRectF_Width0b = RectangleFAOI_Row.FromRow_MusicWidthZero(currPagesRowsBottoms);

            // Number of page types, the current music area and the list of all template page types
            // are read once here and reused for every run.
            var noDiffPageTypes = doc.NoDiffPageTypes;

            var musicArea = doc.GetMusicArea(currPage);

            var pageTypesArr = doc.GetAllTemplatePageTypes();

            // One pass per run of bars that must stay together, in section order then bar order.
            for (var statingBarCurrPage = 0; statingBarCurrPage < groupedBars.Count; statingBarCurrPage++)
            {
                var currGroup = groupedBars[statingBarCurrPage];
                var currBar = GetFirstBarOfGroup(currGroup);

                // Replaces the runs measured for group 0 with the runs of the current group, with
                // and without end stubs.
                GenerateBarAOIs_Group(currGroup, true, out getListBarAOIs_noStub, out getListBarAOIs);

                var forceDropRow = false;
                var forceDropPage = false;

                // A page break is forced when the bar's stored page is past the current page, or
                // when the run opens a section that starts on a new page. If the new page cannot
                // take a row, forceDropPage makes the loop below keep moving pages.
                if (currBar.PageNo > currPage || getListBarAOIs_noStub[0].StartsOnNewPage)
                {
                    if (!IncrementOnePage_Fast(ref currRow, ref currPage, ref getListBarAOIs, ref getListBarAOIs_noStub,
                        out musicArea, ref currRowRectF_Width1b, ref currRowRectF_Width0b))
                    {
                        forceDropPage = true;
                    }
                }
                else
                {
                    // A row break is forced when the bar's stored row number is greater than that
                    // of the previous run's first bar.
                    forceDropRow = currBar.RowNo > currBarRow;
                }


                // Page types on which this run failed, either too wide for an empty row or too
                // tall for an empty page. The list starts empty for each run.
                var triedPgTypes = new List<Template_PageType>();
                currBarRow = currBar.RowNo;

                // Each retry tests width and then height, and either helper may move the cursor.
                // After a failure, a negative currRow means the last increment left no row on the
                // new page, so the next try must drop a page again.
                while (true)
                {
                    if (currPage > 1 && noDiffPageTypes > 1)
                    {
                        triedPgTypes.Add(default(Template_PageType));
                    }

                    //if this is false it will just jump into infinite loop
                    if (GenMethods.ContainsAll(triedPgTypes, pageTypesArr))
                    {
                        // The error text is the printable bar number and the section name, with
                        // "Unnamed Section" used when the name is blank or whitespace.
                        var secName = string.IsNullOrWhiteSpace(currBar.parentVoice.ParentMuso.ParentSection.Name) ? "Unnamed Section" : currBar.parentVoice.ParentMuso.ParentSection.Name;
                        errors.Add(new TupleMutable<PublishResult, string>(PublishResult.SizeTooSmallToPrintSingleElement, (currBar.barNoPrintable + ", in " + secName + ",")));

                        abortDrawing = true;
                        return false;
                    }

                    // Evaluation stops after the width check when it fails, so the vertical check
                    // only runs once the run fits across the current row.
                    if (FitsCurrRowWidth(ref getListBarAOIs, ref getListBarAOIs_noStub,
                            ref currRowRectF_Width1b,
                            ref currRowRectF_Width0b, statingBarCurrPage, forceDropRow, forceDropPage, ref currPage,
                            ref currRow, ref musicArea,
                            ref triedPgTypes) &&
                        RowFitsInPageVertically(ref getListBarAOIs, ref getListBarAOIs_noStub, ref currRowRectF_Width1b, ref currRowRectF_Width0b, statingBarCurrPage, ref currPage, ref currRow, ref musicArea,
                            ref triedPgTypes))
                    {
                        // Adds the bars of every staff group to the row chosen by the cursor on
                        // the current page.
                        var arrList = getListBarAOIs.Select(a => a.bars).ToArray();
                        doc.GetRow(currPage, currRow).AddMusic(currPage, arrList, false);
                        break;
                    }

                    //no longer force dropping row, but now force dropping at least a single page
                    forceDropPage = currRow < 0;
                    // A forced row break applies only to the first attempt of each run.
                    forceDropRow = false;
                }

                // Placement covers 0 to 90 percent. For example, finishing run 5 of 20 reports 5 /
                // 20 * 90 = 22.5.
                progressCallback((double)statingBarCurrPage / (double)groupedBars.Count * 90);

                // Stops once placement has moved past stopAtPage. The run that crossed has already
                // been added to a row.
                if (stopAtPage != -1)
                {
                    if (currPage > stopAtPage)
                    {
                        break;
                    }
                }
            }

            progressCallback(90);

            // Deletes every page whose key is greater than stopAtPage. This includes pages the run
            // that crossed the limit was placed on.
            if (stopAtPage != -1)
            {
                var pgsToRemove = doc.PagesIenum.Select(a => a.Key).Where(a => a > stopAtPage).ToArray();
                foreach (var toRemove in pgsToRemove)
                {
                    doc.RemovePage(toRemove);
                }
            }
            // Pads the document with pages up to the given number, using one subrow and a single
            // empty title item. Zero or less skips this.
            if (printPagesToEvenIfBlank > 0)
            {
                // The blank title uses a size-40 default font family with empty text.
                doc.GeneratePagesUpTo(printPagesToEvenIfBlank, new RowDetails() { noSubrows = 1 }, new TemplateItem[] { new TemplateItem(new Font_SL() { Family = new FontFamily(), Size = 40 }, "", "", 0, 0, false, RowHeaderPosition.Text_Normal) }, null);
            }

            // Empty rows are removed before Y positions are arranged, so the spacing is computed
            // only over rows that hold music.
            doc.ForEach_Page(a => a.RemoveAndDisposeEmptyRows());
            doc.ForEach_Page(a => a.ArrangeRowYPositions(false));
            if (hideLeftBarlines)
            {
                doc.ForEach_Row(a => a.SubRows.ForEach(b => b.HideUneccessaryLeftBarlines()));
            }

            // Stretching runs last, on the final set of rows, with AlignVoltas set on the
            // session's helper first.
            sess.SafeActionHelper_Global.AlignVoltas = true;
            StretchBarWidths();

            progressCallback(100);

            return true;
        }

        /// <summary>
        /// Builds measured runs for a whole section without precomputed groups. For each bar
        /// number, one run is built per staff group, starting at that bar. A run then takes in
        /// following bars while any bar in its current set has RowEndAllowed false.
        /// </summary>
        private List<RectIntAOI_Arrangeable_Bar[]> GetBarAOIs(int sectionNo, bool ignoreFreeText)
        {
            var s = sections[sectionNo];

            var r = new List<RectIntAOI_Arrangeable_Bar[]>();
            var barCount = s.Music[0].Music[0].Bars.Count;
            for (int barCt = 0; barCt < barCount; barCt++)
            {
                var arrRIAoiArBa = new RectIntAOI_Arrangeable_Bar[s.Music.Count];

                for (int musCt = 0; musCt < s.Music.Count; musCt++)
                {
                    var muso = s.Music[musCt];
                    var bars = muso.Music.Select(a => a.Bars[barCt]).ToArray();
                    var aoi = CalcAOI_Bars(sectionNo, musCt, barCt, ignoreFreeText);
                    var rAoI = new RectangleIntAOI(aoi, 0);
                    var getArrOfIntAOIArBa = new RectIntAOI_Arrangeable_Bar(
                        bars, rAoI, (barCt == 0), barCt == 0 && s.StartsOnNewPage,
                        muso.Name, s.SubRowTitleOption);

                    // Extends the run. For example, if bar 1 does not allow a row end and bar 2
                    // does, a run starting at bar 1 covers bars 1 and 2.
                    var currBarNo = barCt;
                    while (currBarNo + 1 < muso.Music[0].Bars.Count)
                    {
                        var nowSetHere = bars.Any(a => a.RowEndAllowed == false);
                        if (!nowSetHere)
                        {
                            break;
                        }

                        currBarNo++;
                        bars = muso.Music.Select(a => a.Bars[currBarNo]).ToArray();
                        var rr2 = new RectangleIntAOI(
                            BarVisualRep.CalcAOI_Bars(bars, ignoreFreeText), 0);
                        getArrOfIntAOIArBa.AddBar(bars, rr2, true);
                    }

                    arrRIAoiArBa[musCt] = getArrOfIntAOIArBa;

                    // After the last staff group, the outer index jumps to the last bar that group
                    // absorbed, so the loop's increment resumes past the merged bars. Only the
                    // last staff group's extent decides the jump.
                    if (musCt == s.Music.Count - 1)
                    {
                        barCt = currBarNo;
                    }
                }

                r.Add(arrRIAoiArBa);
            }

            return r;
        }

        /// <summary>
        /// Unpacks a group entry: the key is the section index and the value is the inclusive bar
        /// range.
        /// </summary>
        private void GenerateBarAOIs_Group(KeyValuePair<int, Pair_Range_int> curr, bool ignoreFreeText,
            out RectIntAOI_Arrangeable_Bar[] withoutStubs,
            out RectIntAOI_Arrangeable_Bar[] withStubs)
        {
            GenerateBarAOIs_Group(curr.Value, curr.Key, ignoreFreeText, out withoutStubs, out withStubs);
        }

        /// <summary>
        /// Measures the run before any end stub is added, then adds end stubs where the run's last
        /// bar needs one and measures again. withoutStubs takes its AOI from the stubbed measure,
        /// but keeps its own earlier width.
        /// </summary>
        private void GenerateBarAOIs_Group(Pair_Range_int barNosInclusive, int sectionNo, bool ignoreFreeText,
            out RectIntAOI_Arrangeable_Bar[] withoutStubs,
            out RectIntAOI_Arrangeable_Bar[] withStubs)
        {
            var s = sections[sectionNo];

            withoutStubs = GetBarAOIs_Group(barNosInclusive, sectionNo, ignoreFreeText);

            // When no staff group needs an end stub, withStubs holds shallow clones of
            // withoutStubs, so both arrays have the same measures.
            if (RequiresEndStub(barNosInclusive, s))
            {
                AddEndStub(barNosInclusive, s);
                withStubs = GetBarAOIs_Group(barNosInclusive, sectionNo, ignoreFreeText);

                // Copies the stubbed AOI into withoutStubs[i] and writes the earlier width back
                // into it, so the no-stub run's width excludes the end stub.
                for (int i = 0; i < withoutStubs.Length; i++)
                {
                    var tempWid = withoutStubs[i].AOI.r.Width;
                    withoutStubs[i].AOI = withStubs[i].AOI;
                    withoutStubs[i].AOI.r.Width = tempWid;
                }
            }
            else
            {
                withStubs = withoutStubs.Select(a => a.ShallowClone()).ToArray();
            }
        }

        /// <summary>
        /// Adds an end stub to the last bar of the range, in the first voice of each staff group,
        /// when that bar reports it needs one.
        /// </summary>
        private void AddEndStub(Pair_Range_int barNosInclusive, Section s)
        {
            sess.SafeActionHelper_Global.RegisterSafeAction(this, UndoLevel._100, SafeActionType.Creation);
            for (var popCt = 0; popCt < s.Music.Count; popCt++)
            {
                var lastBar = s.Music[popCt].Music[0].Bars[barNosInclusive.To];
                if (lastBar.RequiresEndStub())
                {
                    lastBar.VR.StartSafeAction_InternalOnly();
                    lastBar.GenerateEndStub();
                    lastBar.VR.EndSafeAction();
                }
            }

            sess.SafeActionHelper_Global.DeRegisterSafeAction(this);
        }

        /// <summary>
        /// All three overloads return the bar at range.From in the first voice of the first staff
        /// group. This one takes the section from the group key.
        /// </summary>
        public Bar GetFirstBarOfGroup(KeyValuePair<int, Pair_Range_int> curr)
        {
            return sections[curr.Key].Music[0].Music[0].Bars[curr.Value.From];
        }

        public Bar GetFirstBarOfGroup(Pair_Range_int range, int s)
        {
            return sections[s].Music[0].Music[0].Bars[range.From];
        }

        public Bar GetFirstBarOfGroup(Pair_Range_int range, Section s)
        {
            return s.Music[0].Music[0].Bars[range.From];
        }


        /// <summary>
        /// True as soon as any staff group's first-voice bar at range.To needs an end stub. False
        /// for a section with no staff groups.
        /// </summary>
        private static bool RequiresEndStub(Pair_Range_int barNosInclusive, Section s)
        {
            var cumReqEndStub = false;

            for (int i = 0; i < s.Music.Count; i++)
            {
                cumReqEndStub = s.Music[i].Music[0].Bars[barNosInclusive.To].RequiresEndStub();
                if (cumReqEndStub)
                {
                    break;
                }
            }

            return cumReqEndStub;
        }

        /// <summary>
        /// Returns one measured run per staff group, covering bars From through To inclusive across
        /// all of that group's voices.
        /// </summary>
        private RectIntAOI_Arrangeable_Bar[] GetBarAOIs_Group(Pair_Range_int barNosInclusive, int sectionNo, bool ignoreFreeText)
        {
            var s = sections[sectionNo];

            var arrRIAoiArBa = new RectIntAOI_Arrangeable_Bar[s.Music.Count];

            for (int musCt = 0; musCt < s.Music.Count; musCt++)
            {
                var currBarNo = barNosInclusive.From;
                var muso = s.Music[musCt];
                var bars = muso.Music.Select(a => a.Bars[currBarNo]).ToArray();
                var aoi = CalcAOI_Bars(sectionNo, musCt, currBarNo, ignoreFreeText);
                var rAoI = new RectangleIntAOI(aoi, 0);
                // The run is marked first in the section only when it starts at bar 0. It is
                // marked to start on a new page only when it also belongs to a section with
                // StartsOnNewPage.
                var getArrOfIntAOIArBa = new RectIntAOI_Arrangeable_Bar(bars, rAoI, currBarNo == 0,
                    currBarNo == 0 && s.StartsOnNewPage, muso.Name, s.SubRowTitleOption);

                // Each further bar up to To is added with its own measured AOI. A range with From
                // equal to To adds nothing here.
                currBarNo++;
                while (currBarNo <= barNosInclusive.To)
                {
                    bars = muso.Music.Select(a => a.Bars[currBarNo]).ToArray();
                    var rr2 = new RectangleIntAOI(
                        BarVisualRep.CalcAOI_Bars(bars, ignoreFreeText), 0);
                    getArrOfIntAOIArBa.AddBar(bars, rr2, true);
                    currBarNo++;
                }

                arrRIAoiArBa[musCt] = getArrOfIntAOIArBa;
            }


            return arrRIAoiArBa;
        }

        /// <summary>
        /// Measures the bars at one bar number across every voice of one staff group.
        /// </summary>
        private RectangleInt CalcAOI_Bars(int sectionNo, int musoNo, int barNo, bool ignoreFreeText)
        {
            var sec = sections[sectionNo];

            return BarVisualRep.CalcAOI_Bars(sec.Music[musoNo].Music.Select(a => a.Bars[barNo])
                .ToArray(), ignoreFreeText);
        }

        /// <summary>
        ///     Doesn't matter about gaps. As long as each section is its own listing.
        /// </summary>
        private List<KeyValuePair<int, Pair_Range_int>> GetBarNumbersGrouped()
        {
            // Gaps between sections do not matter. Ranges are listed section by section, keyed by
            // index in the section list.
            var r = new List<KeyValuePair<int, Pair_Range_int>>();
            for (int i = 0; i < sections.Count; i++)
            {
                r.AddRange(GetBarNumbersGrouped(i).Select(a => new KeyValuePair<int, Pair_Range_int>(i, a)));
            }

            return r;
        }

        /// <summary>
        /// Splits the bars of the first voice of the first staff group into inclusive ranges. Each
        /// range ends at the first bar whose RowEndAllowed is true, or at the last bar.
        /// </summary>
        private List<Pair_Range_int> GetBarNumbersGrouped(int sectionNo)
        {
            var sect = sections[sectionNo];

            var r = new List<Pair_Range_int>();

            var voice = sect.Music[0].Music[0];
            var barCt = voice.Bars.Count;
            for (var barStart = 0; barStart < barCt; barStart++)
            {
                var rangeStart = barStart;
                // Example with five bars where only bars 1 and 4 allow a row end: this gives (0,1)
                // and then (2,4). The last bar is never tested, so it always closes the final
                // range.
                for (; barStart + 1 < barCt; barStart++)
                {
                    if (voice.Bars[barStart].RowEndAllowed)
                    {
                        break;
                    }
                }

                var item = new Pair_Range_int(rangeStart, barStart);
                r.Add(item);
            }

            return r;
        }

        /// <summary>
        /// Returns true when the run fits across the current row without moving the cursor.
        /// Otherwise it moves to a later row or page. It returns false when even an empty row on a
        /// new page cannot be made, or after moving past a page where the run is too wide for an
        /// empty row. The caller retries after each false.
        /// </summary>
        private bool FitsCurrRowWidth(
            ref RectIntAOI_Arrangeable_Bar[] rect2Fit_withEndStub,
            ref RectIntAOI_Arrangeable_Bar[] rect2Fit_NoEndStub,
            ref RectangleFAOI_Row currRowAOI_withStub, ref RectangleFAOI_Row currRowAOI_NoStub,
            int barNo, bool forceDropRow, bool forceDropPage,
            ref int currPage, ref int currRow, ref RectangleInt currMusArea, ref List<Template_PageType> alreadyTriedPageTypes)
        {
            var rts = true;

            // Uses the widest staff group measured with its end stub, since the run may end the
            // row.
            var widthMax_withEndStub = rect2Fit_withEndStub.Max(a => a.AOI.r.Width);

            while (true)
            {
                doc.GetTemplatePageType(currPage);

                // The current row's extent without stubs is used, so an end stub is only counted
                // for the run being tested.
                if (
                    //not already flagged for dropping row
                    !(forceDropRow | forceDropPage)
                    //fits
                    && !(currRowAOI_NoStub.r.Right + widthMax_withEndStub > currMusArea.Right))
                {
                    break;
                }

                //not enough width in row, so go to next row
                if (!forceDropPage)
                {
                    // With a forced row break, or when the row already holds music, the run moves
                    // to the next row, or to a new page when no further row can be made.
                    if (forceDropRow || doc.GetRow(currPage, currRow).SubRows[0].Music.Any())
                    {
                        if (!IncrementOneRow_Fast(ref currRow, currPage, ref rect2Fit_withEndStub,
                                ref rect2Fit_NoEndStub, ref currRowAOI_withStub,
                                ref currRowAOI_NoStub) &&
                            !IncrementOnePage_Fast(ref currRow, ref currPage, ref rect2Fit_withEndStub,
                                ref rect2Fit_NoEndStub, out currMusArea, ref currRowAOI_withStub,
                                ref currRowAOI_NoStub))
                        {
                            //not enough room on new page for content
                            return false;
                        }

                        //recalc w/ new postY
                        widthMax_withEndStub = rect2Fit_withEndStub.Max(a => a.AOI.r.Width);

                        forceDropRow = false;
                        continue;
                    }
                }

                // The run is too wide even for this empty row, or a page break is forced. The page
                // type is recorded as tried and the run moves on one page.
                alreadyTriedPageTypes.Add(doc.GetTemplatePageType(currPage));
                IncrementOnePage_Fast(ref currRow, ref currPage, ref rect2Fit_withEndStub, ref rect2Fit_NoEndStub,
                    out currMusArea, ref currRowAOI_withStub, ref currRowAOI_NoStub);
                rts = false;
                break;
            }

            return rts;
        }

        /// <summary>
        /// Combines the current row's extent with the run measured with end stubs. If the bottom
        /// passes the page's music area, the run moves to the next page and false is returned.
        /// Otherwise both running row extents grow to include the run.
        /// </summary>
        private bool RowFitsInPageVertically(
            ref RectIntAOI_Arrangeable_Bar[] rect2Fit_withEndStub,
            ref RectIntAOI_Arrangeable_Bar[] rect2Fit_NoEndStub, ref RectangleFAOI_Row currRowAOI_withStub,
            ref RectangleFAOI_Row currRowAOI_NoStub, int barNo,
            ref int currPage, ref int currRow, ref RectangleInt currMusArea, ref List<Template_PageType> alreadyTriedPageTypes)
        {
            var rts = true;

            // The combined extent is built from the no-stub row extent plus the stubbed run, so
            // only the newest run's end stub counts.
            var modAOI_withStub = RectangleFAOI_Row.AlignAndCombine(currRowAOI_NoStub, rect2Fit_withEndStub, true);
            if (modAOI_withStub.r.Bottom > doc.GetPage(currPage).MusicLocation.Bottom)
            {
                // Only an empty first row that overflows shows that the run cannot fit on a page
                // of this type at all.
                if (currRow == 0 && (!doc.GetRow(currPage, currRow).SubRows[0].Music.Any()))
                {
                    alreadyTriedPageTypes.Add(doc.GetTemplatePageType(currPage));
                }

                IncrementOnePage_Fast(ref currRow, ref currPage, ref rect2Fit_withEndStub, ref rect2Fit_NoEndStub,
                    out currMusArea, ref currRowAOI_withStub, ref currRowAOI_NoStub);
                rts = false;
            }
            else
            {
                // Each running extent is rebuilt from the no-stub extent plus the matching version
                // of the run.
                currRowAOI_withStub = modAOI_withStub;
                currRowAOI_NoStub =
                    RectangleFAOI_Row.AlignAndCombine(currRowAOI_NoStub, rect2Fit_NoEndStub, true);
            }

            return rts;
        }


        /// <summary>
        /// Moves to the next page, creating pages up to it with row details and titles from the
        /// run's first staff group. It then tries to open row 0 there. The page number stays
        /// incremented even when no row can be made.
        /// </summary>
        private bool IncrementOnePage_Fast(ref int currRow, ref int currPage,
            ref RectIntAOI_Arrangeable_Bar[] rect2Fit_withEndStub,
            ref RectIntAOI_Arrangeable_Bar[] rect2Fit_NoEndStub, out RectangleInt newPagesMusArea,
            ref RectangleFAOI_Row currRowAOI_WithStub, ref RectangleFAOI_Row currRowAOI_NoStub)
        {
            currPage++;

            var firstRec = rect2Fit_withEndStub[0];
            var currCreateRowDets = new RowDetails(firstRec.StartsOnNewPage, firstRec.IsFirstInSection, rect2Fit_withEndStub.Length);
            var firstSec = firstRec.bars[0].GetSection();
            var titls = TitleObjsFromBarAOIS(firstSec, firstRec.bars[0], true);
            doc.GeneratePagesUpTo(currPage, currCreateRowDets, titls, firstSec);

            newPagesMusArea = doc.GetMusicArea(currPage);

            // Set to -1 so that the increment in IncrementOneRow_Fast lands on row 0. If no row
            // can be made, it returns to -1, and the main loop reads that as a forced page drop.
            currRow = -1;

            return IncrementOneRow_Fast(ref currRow, currPage, ref rect2Fit_withEndStub, ref rect2Fit_NoEndStub,
                ref currRowAOI_WithStub, ref currRowAOI_NoStub);
        }


        /// <summary>
        /// Moves the cursor to the next row, reusing an existing row or generating one below the
        /// current row. On success both running extents restart at zero music width for that row.
        /// On failure currRow steps back to the last valid row.
        /// </summary>
        private bool IncrementOneRow_Fast(ref int currRow, int currPage,
            ref RectIntAOI_Arrangeable_Bar[] rect2Fit_withEndStub,
            ref RectIntAOI_Arrangeable_Bar[] rect2Fit_NoEndStub, ref RectangleFAOI_Row currRowAOI_WithStub,
            ref RectangleFAOI_Row currRowAOI_NoStub)
        {
            var currPageObj = doc.GetPage(currPage);
            currRow++;

            // Must run before the arrays are read below, since it can replace both arrays with
            // runs rebuilt after adding start stubs.
            GenerateStartStub(ref rect2Fit_withEndStub, ref rect2Fit_NoEndStub);

            bool success;
            Row targetRow;
            if (currRow < currPageObj.Rows.Count)
            {
                targetRow = currPageObj.Rows[currRow];
                success = true;
            }
            else
            {
                var firstVisible = rect2Fit_withEndStub[0];
                var spaceAboveNextRow = currPageObj.GetSpaceAboveRow_B4Add(firstVisible.IsFirstInSection);

                var currCreateRowDets = new RowDetails(firstVisible.StartsOnNewPage, firstVisible.IsFirstInSection, rect2Fit_withEndStub.Length);

                // The new row's top is the bottom of the current row's extent including stubs,
                // plus the page's spacing above a row, which depends on whether the run opens its
                // section.
                int getY = currRowAOI_WithStub.r.Bottom + spaceAboveNextRow;

                var sec = firstVisible.bars[0].GetSection();
                var titls = TitleObjsFromBarAOIS(sec, firstVisible.bars[0], false);

                targetRow = currPageObj.GenerateNextRow(false, currCreateRowDets, getY, titls, sec,
                    out success);
            }

            if (success)
            {
                //update aoi
                currRowAOI_NoStub = RectangleFAOI_Row.FromRow_MusicWidthZero(targetRow);
                currRowAOI_WithStub = RectangleFAOI_Row.FromRow_MusicWidthZero(targetRow);
            }
            else
            {
                currRow--;
            }

            return success;
        }

        /// <summary>
        /// Prepares the first bars of the run for the start of a row. With clef and key signature
        /// at each row start enabled, this adds start stubs once and re-measures the run.
        /// Otherwise, in sections with a connecting left barline, it adds padding to those bars.
        /// </summary>
        private void GenerateStartStub(ref RectIntAOI_Arrangeable_Bar[] rect2Fit_withEndStub,
            ref RectIntAOI_Arrangeable_Bar[] rect2Fit_NoEndStub)
        {
            var bars = rect2Fit_NoEndStub[0].bars;
            var sect = bars[0].GetSection();

            // The StartStubCreated check is made only on the first bar of the first staff group,
            // and it decides for every staff group.
            if (sess.Doc.S.PublishSettings.ClefAndKeySigAtStartOfEachRow)
            {
                if (!bars[0].StartStubCreated)
                {
                    sess.SafeActionHelper_Global.RegisterSafeAction(this, UndoLevel._100, SafeActionType.Creation);

                    for (int i = 0; i < rect2Fit_withEndStub.Length; i++)
                    {
                        var currBar = rect2Fit_withEndStub[i].bars[0];

                        currBar.VR.StartSafeAction_InternalOnly();
                        currBar.GenerateStartStub();
                        currBar.VR.EndSafeAction();
                    }

                    sess.SafeActionHelper_Global.DeRegisterSafeAction(this);

                    // Rebuilds both arrays for the same bar numbers, so their widths include the
                    // new start stubs.
                    var startInc = bars[0].BarNumber;
                    var endInc = bars.Last().BarNumber;

                    GenerateBarAOIs_Group(new Pair_Range_int(startInc, endInc),
                        bars[0].GetLocationDoc_Doc().SectionIndex, true, out rect2Fit_NoEndStub,
                        out rect2Fit_withEndStub);
                }
            }
            else if (sect.ConnectStavesWithLeftBarline)
            {
                sess.SafeActionHelper_Global.RegisterSafeAction(this, UndoLevel._100, SafeActionType.Creation);
                for (int i = 0; i < rect2Fit_withEndStub.Length; i++)
                {
                    var currBar = rect2Fit_withEndStub[i].bars[0];
                    currBar.VR.StartSafeAction_InternalOnly();
                    currBar.AddPaddingForConnectingLeftBarline();
                    currBar.VR.EndSafeAction();
                }

                sess.SafeActionHelper_Global.DeRegisterSafeAction(this);
            }
        }

        /// <summary>
        /// A bar counts as first in its section when its BarNumber is 0.
        /// </summary>
        private TemplateItem[]
            TitleObjsFromBarAOIS(Section sect, Bar b, bool appearsOnNewPag)
        {
            return TitleObjsFromBarAOIS(sect, (b.BarNumber == 0), appearsOnNewPag);
        }

        /// <summary>
        /// Returns one title item per staff group. Its type is Text_Piano for staff groups in the
        /// section's piano staves and Text_Normal otherwise. Its text is the group name when the
        /// section's option allows it, and empty otherwise.
        /// </summary>
        private TemplateItem[]
           TitleObjsFromBarAOIS(Section sect, bool isFirstInSection, bool appearsOnNewPag)
        {
            var drab = sect.SubRowTitleOption;

            bool showNamesInPublication;
            // EndOfLineOrSection shows names on a new page or at section start. StartOfSectionOnly
            // shows them only at section start. Any other option value throws.
            switch (drab)
            {
                case SubRowTitle_ShowWhen.None:
                    showNamesInPublication = false;
                    break;
                case SubRowTitle_ShowWhen.PianoStaffLabel:
                    showNamesInPublication = true;
                    break;
                case SubRowTitle_ShowWhen.EndOfLineOrSection:
                    showNamesInPublication =
                        (appearsOnNewPag || isFirstInSection);
                    break;
                case SubRowTitle_ShowWhen.StartOfSectionOnly:
                    showNamesInPublication = isFirstInSection;
                    break;
                default:
                    throw new NotSupportedException("SubRowTitle_ShowWhen Type not supported in this version");
            }

            var noTitleLabels = sect.Music.Count;
            var titlesOut = new TemplateItem[noTitleLabels];

            var pianoStaffs = sect.GetPianoStaves().FlattenToArray();

            for (int i = 0; i < noTitleLabels; i++)
            {
                var muso = sect.Music[i];
                RowHeaderPosition type;
                if (pianoStaffs.Contains(muso))
                {
                    type = RowHeaderPosition.Text_Piano;
                }
                else
                {
                    type = RowHeaderPosition.Text_Normal;
                }

                var text = showNamesInPublication ? muso.Name : "";

                // Each item gets its own deep copy of the session's mark font.
                titlesOut[i] = new TemplateItem(sess.P.txtMark_Font.DeepClone(), text, "UnusedInDR", 0, 0, true, type);
            }

            return titlesOut;
        }

        /// <summary>
        /// Registers this instance for the duration. It touches the VR of bars that carry clef
        /// marks, and optionally stretches each row's bars so they fill the space between the row's
        /// music margins. Row bounds are recalculated only after the helper is deregistered.
        /// </summary>
        private void StretchBarWidths()
        {
            var sess_SafeActionHelper = sess.SafeActionHelper_Global;
            sess_SafeActionHelper.RegisterSafeAction(this, null, SafeActionType.Creation);

            foreach (var section in sections)
            {
                // Bars are found through the first voice of the first staff group. Each match
                // registers and deregisters the VR of the same bar number in the first voice of
                // every staff group.
                foreach (var b in section.Music[0].Music[0].Bars)
                {
                    if (b.MyMarks.Marks.Any(a => a.Marktype.MarkTypesAreRelated(MarkType.Clef)))
                    {
                        foreach (var vr in section.Music.Select(a => a.Music[0]).Select(a => a.Bars[b.BarNumber].VR))
                        {
                            sess_SafeActionHelper.RegisterSafeAction(vr, null, SafeActionType.Creation);
                            sess_SafeActionHelper.DeRegisterSafeAction(vr);
                        }
                    }
                }
            }

            var rsout = new List<Row>();
            if (doc.S.PublishSettings.StretchBarWidths)
            {
                //don't stretch last system
                var pgsSortedCol = doc.PagesIenum.Select(a => a.Value).ToList();
                foreach (var doc_RV_Page in pgsSortedCol)
                {
                    //stretch each row to fill remaining space
                    for (var k = 0; k < doc_RV_Page.Rows.Count; k++)
                    {
                        var row = doc_RV_Page.Rows[k];

                        //loop all bars to find widest barline
                        var maxBarlineMarkWid = row.SubRows.Max(sr =>
                            sr.Music[0].Sum(a => a.PosX.GetSpaceAfterRightBarline()));

                        //protect from overzealous row width enlargements
                        float spaceBefore = row.SubRows[0].GetWidthBetweenBarlines_Outside();
                        var spaceBefore_infl =
                            spaceBefore - maxBarlineMarkWid;
                        // Full music width of the row. spaceBefore is the current width between
                        // the outer barlines.
                        var spaceMargins = row.SubRows[0].MarginRMusic - row.SubRows[0].MarginLMusic;
                        var spaceMargins_Infl = spaceMargins - maxBarlineMarkWid;
                        float noQTotalWid = row.SubRows[0].Music.Select(a => a[0]).Sum(a => a.TimeSig.noQuartersPerBar);
                        // Extra width per quarter note. For example, margins of 1000, a current
                        // width of 800 and four 4/4 bars (16 quarters) give 12.5 per quarter.
                        var extraQPerNoQ = (spaceMargins - spaceBefore) / noQTotalWid;

                        // A row counts as final when it does not start a new section and its last
                        // bar has no next bar. With no setting, it is stretched only when its
                        // width would grow by at most 4:3. For example, 900 / 600 = 1.5 skips it.
                        // A false setting always skips it.
                        if (!row.StartsNewSection && row.SubRows[0].Music.Last()[0].NextBar == null)
                        {
                            if (!doc.S.PublishSettings.StretchBarWidths_LastRow.HasValue)
                            {
                                //if increase of greater than 4:3, don't stretch.
                                if (spaceMargins_Infl / spaceBefore_infl > 4.0f / 3.0f)
                                {
                                    continue;
                                }
                            }
                            else if (!doc.S.PublishSettings.StretchBarWidths_LastRow.Value)
                            {
                                continue;
                            }
                        }

                        int extraXAdd = 0;
                        var songRow = row.SubRows[0];
                        for (var i = 0; i < songRow.Music.Count; i++)
                        {
                            var bars = songRow.Music[i];

                            if (bars.Length > 0)
                            {
                                bars.ForEach(a => a.VR.StartSafeAction_InternalOnly());
                                var firstBar = bars[0];
                                XPosCalculator2 getPosX = firstBar.PosX;

                                // Moves the bar's right barline by its quarter count times the
                                // extra per quarter. For example, 4 * 12.5 gives +50.
                                var stretchTo = getPosX.PosOfRightBarline +
                                                     (int)System.Math.Round(getPosX.TSOfParentBar.noQuartersPerBar *
                                                                            extraQPerNoQ);

                                getPosX.syncHelper.ForceStretchTo = stretchTo;
                                // Adds the largest right edge last sent out among subrows for this
                                // bar position.
                                extraXAdd += row.SubRows.Max(a =>
                                    a.Music[i][0].PosX.RightLastSentOut);

                                if (i == songRow.Music.Count - 1)
                                {
                                    // On the last bar, the margin width minus the summed right
                                    // edges is added to the stretch target.
                                    var extraXAdd_final = spaceMargins - extraXAdd;
                                    if (extraXAdd != 0)
                                    {
                                        getPosX.syncHelper.ForceStretchTo += extraXAdd_final;
                                    }
                                }

                                bars.ForEach(a => a.VR.EndSafeAction());
                            }
                        }
                        // Invalidates the size of every voice VR in the row, so layout is redone
                        // with the forced widths.
                        row.SubRows.SelectMany(a => a.VoiceVR).ForEach(a => a.InvalidateSize());

                        rsout.Add(row);
                    }
                }
            }

            sess_SafeActionHelper.DeRegisterSafeAction(this);

            foreach (var item in rsout)
            {
                item.RecalcBounds(true);
            }
        }
    }
}
