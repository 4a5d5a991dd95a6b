/*
 * Moves the areas of influence of marks, notes and guides so that they stop overlapping. Each item
 * is pushed left, right, up or down according to its AutoArrangeDirection, and the total shift is
 * recorded through SetAutoArrangeMoved. AutoArrange4 is the full run. It picks the bars, widening
 * the choice to the same bar numbers in other voices and to bars holding mutual dependents. It
 * then works through the AutoArrangePriority values in ascending order, so items placed earlier
 * become obstacles for later ones, and lines up groups of mutual dependents at one vertical
 * position. Three per-bar dictionaries hold what has been placed so far, and AutoArrange4,
 * PreArrange or AutoArrangeSingleItem must fill them before any arranging helper runs. Rectangles
 * are kept relative to a beat and converted between beats and bars through DistanceBetween and the
 * bars' PosX positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DRWPF.SydeRio;
using System.Runtime.CompilerServices;

namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// All placement state lives in instance fields that each entry point replaces, so two
    /// arrangements interleaved on one instance would share and overwrite that state.
    /// </summary>
    public class Arranger_Control
    {
        /// <summary>
        /// When true, the mutual groups built in AddAdditionalBars and GetMutualDependentsInGroups
        /// also take in continuous voltas through
        /// GetMutualAOIDependents_MarkType_All_AndContinuousVoltasIfRelevant.
        /// </summary>
        public bool AlignVoltas;
        public Arranger_Control(bool alignVoltas)
        {
            this.AlignVoltas = alignVoltas; 
        }

        #region AutoArrange3

        /// <summary>
        /// Per bar, the objects placed at least once in the current run. An object missing from
        /// this list counts as arranged for the first time, so its earlier AutoArrangeMoved is
        /// undone before it is placed again.
        /// </summary>
        private Dictionary<Bar, List<VR_MusObj>> AlreadyArranged;
        /// <summary>
        /// Per bar, the horizontal-test rectangle of each placed object, stored relative to that
        /// object's own Beat_Arrange_From. Every indexer lookup needs the bar as a key, or the
        /// dictionary throws.
        /// </summary>
        private Dictionary<Bar, Dictionary<VR_MusObj, RectangleInt>> AlreadyArranged_Horiz;
        /// <summary>
        /// Same as the horizontal dictionary, but holding the rectangles used for vertical tests;
        /// the two are always removed from and added to together.
        /// </summary>
        private Dictionary<Bar, Dictionary<VR_MusObj, RectangleInt>> AlreadyArranged_Vert;

        /// <summary>
        /// Priorities whose mutual dependents are left out of each other's obstacles in
        /// GetRelevantRects and are afterwards lined up by AlignMutuals.
        /// </summary>
        public readonly float[] MutualDepAAPs_Standalone = new float[] { 250f, 32767f, 57f, 112f, 122f };
        /// <summary>
        /// Priorities that AutoArrange4 arranges one mutual group at a time, aligning each group
        /// before the next one is placed; both values also appear in the standalone list.
        /// </summary>
        public readonly float[] MutualDepAAPs_Standalone_ArrangeOneAtATime = new float[] { 112f, 122f };


        /// <summary>
        /// The array is passed by ref because bar selection may replace it with a new array of
        /// per-voice lists.
        /// </summary>
        internal void AutoArrange4(ref List<Bar>[] bByVoice)
        {
            // Drops bars not marked for the full to-do list, then adds bars holding mutual
            // dependents and the same bar numbers in the other voices.
            SelectBarsToArrange(ref bByVoice);

            foreach (List<Bar> currV in bByVoice)
            {
                foreach (Bar currB in currV)
                {
                    // Every chosen bar, including bars added by the selection, gets its
                    // pre-arrange step before any dictionary is built.
                    currB.VR.EndSafeAction_ToDo_PreArrange();
                }
            }

            // One empty entry per bar. ToDictionary throws if the same Bar object turns up in two
            // voice lists.
            this.AlreadyArranged = bByVoice.SelectMany(a => a).ToDictionary(c => c, c => new List<VR_MusObj>());
            this.AlreadyArranged_Horiz = bByVoice.SelectMany(a => a).ToDictionary(c => c, c => new Dictionary<VR_MusObj, RectangleInt>());
            this.AlreadyArranged_Vert = bByVoice.SelectMany(a => a).ToDictionary(c => c, c => new Dictionary<VR_MusObj, RectangleInt>());

            // Priorities come from the non-child kids of every chosen bar, deduplicated and sorted
            // ascending, and the array is fixed before arranging starts. For example, kids with
            // priorities 57, 3 and 57 give two passes: first 3, then 57.
            foreach (float currAAP in bByVoice.SelectMany(a => a).SelectMany(a => a.VR.Kids.Where(vr => !vr.MusicRepresentation.IsAOIChild).Select(vr => vr.MusicRepresentation.AutoArrangePriority)).Distinct().OrderBy(a => a).ToArray())
            {
                if (MutualDepAAPs_Standalone_ArrangeOneAtATime.Contains(currAAP))
                {
                    // Groups are built per voice, so a group is searched for only among that
                    // voice's bars; its members may still lie in other bars.
                    for (int v = 0; v < bByVoice.Length; v++)
                    {
                        List<MusObj_MarkType[]> mutualGroups = GetGroupsOfAAP(bByVoice[v], currAAP);
                        for (int i = 0; i < mutualGroups.Count; i++)
                        {
                            // Arranges the group's members beat by beat in each of their bars,
                            // then aligns them at once, so the next group meets the aligned
                            // positions.
                            AutoArrange3_SingleGroup(currAAP, mutualGroups[i]);
                            AlignMutuals(mutualGroups[i]);
                        }
                    }
                }
                else
                {
                    // Collects everything arranged at this priority in all voices, so that the
                    // alignment below can find mutual dependents across bars and voices.
                    List<IMusObjPlaceHolder> allItemsSentToArrange = new List<IMusObjPlaceHolder>();
                    for (int v = 0; v < bByVoice.Length; v++)
                    {
                        for (int b = 0; b < bByVoice[v].Count; b++)
                        {
                            // Bars are handled in voice order, then in bar order, and each bar is
                            // handled beat by beat.
                            allItemsSentToArrange.AddRange(this.AutoArrange3(bByVoice[v][b].VR, currAAP));
                        }
                    }
                    AlignMutuals(currAAP, allItemsSentToArrange);
                }
            }

            // The dictionaries stay allocated but empty after the run.
            AlreadyArranged.Clear();
            AlreadyArranged_Horiz.Clear();
            AlreadyArranged_Vert.Clear();

        }


        /// <summary>
        /// The first pass removes unmarked bars; later passes only add.
        /// </summary>
        private void SelectBarsToArrange(ref List<Bar>[] bars)
        {
            SelectBarsToArrange_Sub(ref bars, true);
        }
        // Where a bar is selected (i.e. not marked as not to be arranged), the bars of the same bar number in the other voices
        // will also be selected (if they are not already so), and the bars are re-sorted. If any bars were added this way,
        // the method is called again (with last param false, which means that these added bars will not again be removed
        // for not being marked).
        private void SelectBarsToArrange_Sub(ref List<Bar>[] bars, bool removeNotMarkedBars)
        {
            // Each voice is taken from its first bar before the unmarked bars are dropped, which can
            // leave a voice with no bar.
            Voice[] origVoices = bars.Where(a => a.Any()).Select(a => a[0].parentVoice).ToArray();
            // Each voice is filtered and widened through the BarVisualRep overload, then mapped
            // back to bars sorted by bar number.
            for (int v = 0; v < bars.Length; v++)
            {
                BarVisualRep[] brs = bars[v].Select(a => a.VR).ToArray();
                SelectBarsToArrange(ref brs, removeNotMarkedBars);
                bars[v] = brs.Select(a => a.b).OrderBy(a => a.BarNumber).ToList();
            }

            // Rebuilds every voice from the bars whose number appears in any voice. For example,
            // voice 1 keeping bars 3 and 5 and voice 2 keeping bar 4 gives both voices bars 3, 4
            // and 5. Only voices that were non-empty on entry are rebuilt, so the array can become
            // shorter.
            if (bars.Length > 1 && bars.Any(a => a.Any()))
            {
                List<Bar>[] origBars = bars.Select(a => a.ToList()).ToArray();
                int[] barNos = bars.SelectMany(a => a).Select(a => a.BarNumber).Distinct().ToArray();
                bars = origVoices.Select(v => v.Bars.Where(b => barNos.Contains(b.BarNumber)).ToList()).ToArray();
                // Repeats without removal while a pass still changes the flattened bar sequence;
                // the recursion ends once a pass adds nothing.
                if (!(origBars.SelectMany(a => a).SequenceEqual(bars.SelectMany(a => a))))
                {
                    SelectBarsToArrange_Sub(ref bars, false);
                }
            }
        }


        private void SelectBarsToArrange(ref BarVisualRep[] bars, bool removeUnmarkedBars)
        {
            // Bars without carryOutFullSafeActionToDoList are dropped only on the first pass.
            if (removeUnmarkedBars)
            {
                bars = bars.Where(a => a.carryOutFullSafeActionToDoList).ToArray();
            }

            // Runs on every pass, so bars added for matching bar numbers also bring in their
            // mutual dependents.
            AddAdditionalBars(ref bars);
        }


        private void AlignMutuals(float curAAP, List<IMusObjPlaceHolder> allItemsSentToArrange)
        {
            // Alignment happens only for the standalone priorities; for any other priority this
            // method does nothing.
            if (MutualDepAAPs_Standalone.Contains(curAAP))
            {
                // Distinct is needed because an item spanning several beats is returned once for
                // each beat it was arranged on.
                List<MusObj_MarkType> mutuals = allItemsSentToArrange.OfType<MusObj_MarkType>().Distinct().ToList();
                // Passing true skips groups of exactly one item, since there is nothing to line
                // up.
                List<MusObj_MarkType[]> mutualGroups = GetMutualDependentsInGroups(mutuals, true);
                foreach(MusObj_MarkType[] mg in mutualGroups)
                {
                    this.AlignMutuals(mg);
                }
            }
        }

        private void AlignMutuals(MusObj_MarkType[] curGroup)
        {
            // Only items moving up or down take part; horizontal movers and items that do not move
            // are not aligned.
            curGroup = curGroup.Where(a => a.AutoArrangeDir == AutoArrangeDirection.down || a.AutoArrangeDir == AutoArrangeDirection.up).ToArray();
            // A group with fewer than two vertical movers has nothing to align with.
            if(curGroup.Length < 2)
            {
                return;
            }
            float max_2Align_VertPosition;
            // The first remaining item sets the target. For down, the smallest bind Y is used; for
            // up, the largest. Every item in the group is moved to that target, whatever its own
            // direction. For example, a down group with bind Y values 40 and 55 targets 40, and
            // the second item moves by -15.
            if (curGroup[0].AutoArrangeDir == AutoArrangeDirection.down)
            {
                max_2Align_VertPosition = curGroup.Min(a => a.VR.GetChildBindPositionY());
            }
            else
            {
                max_2Align_VertPosition = curGroup.Max(a => a.VR.GetChildBindPositionY());
            }
            foreach (MusObj_MarkType currObj in curGroup)
            {
                VR_MusObj currVR = currObj.VR;
                Bar barOfCurr = currObj.ParentBar;

                RectangleInt horiz_rel2barStart;
                RectangleInt vert_rel2barStart;
                // Takes the item's stored rectangles out of the dictionaries and gets its group
                // AOIs relative to beat 0 of its bar. The bar must be a key of the dictionaries.
                this.RemoveOldAndGetAOI(barOfCurr, 0, currVR, false, true, out horiz_rel2barStart, out vert_rel2barStart);

                // Starts from the shift already stored, so the alignment adds to the arranging
                // shift instead of replacing it.
                int aaMove2Return = currVR.AutoArrangeMoved;
                float vertPosition = currVR.GetChildBindPositionY();
                // Rounded to whole units because the rectangles and the stored shift are integers.
                int dif = (int)Math.Round(max_2Align_VertPosition - vertPosition);

                // Both rectangles move by the same amount to stay in step.
                vert_rel2barStart.Offset(0, dif);
                horiz_rel2barStart.Offset(0, dif);
                aaMove2Return += dif;

                currVR.SetAutoArrangeMoved(aaMove2Return);
                // The null list is not touched because firstTimeArranged is false; the rectangles
                // are converted from beat 0 back to the item's own arrange-from beat and added
                // again.
                this.ReinsertMovedAOIRects(barOfCurr, 0, null, currVR, horiz_rel2barStart, vert_rel2barStart, false);
                
            }
        }


        #region AutoArrange 3 (Update/Run)

        /// <summary>
        /// Widens the set of bars until it is closed over mutual dependents. The loop bound reads
        /// ret.Count on every pass, so bars appended here are scanned in turn. For example, a volta
        /// in bar 2 whose dependents lie in bar 3 appends bar 3, which is then searched itself.
        /// </summary>
        private void AddAdditionalBars(ref BarVisualRep[] bars)
        {
            List<Bar> ret = new List<Bar>(bars.Select(a => a.b));
            for (int bV1 = 0; bV1 < ret.Count; bV1++)
            {
                MusObj_MarkType[] allM;
                // A mark is followed if it is an auto-align dependent, or if it is a ranging mark
                // whose type is related to VOLTA.
                IEnumerable<MusObj_MarkType> aMsToConsider = ret[bV1].MyMarks.Where(a => a.IsAutoAlignDep || a is Mark_Ranging && ( a as Mark).Marktype.MarkTypesAreRelated(MarkType.VOLTA));
                if (AlignVoltas)
                {
                    allM = aMsToConsider.SelectMany(a => a.GetMutualAOIDependents_MarkType_All_AndContinuousVoltasIfRelevant(true)).ToArray();
                }
                else
                {
                    allM = aMsToConsider.SelectMany(a => a.GetMutualAOIDependants_MarkType_All()).ToArray();
                }
                // Bars already in the list are skipped; new ones are appended at the end.
                Bar[] newBars = allM.Select(a => a.ParentBar).Distinct().Except(ret).ToArray();
                ret.AddRange(newBars);

                foreach(MusObj_MarkType currM in allM)
                {
                    // Every dependent found is asked to recalculate its AOI, including dependents
                    // in bars that were already listed.
                    currM.VR.CalcAOI_Request(true);
                }
            }
            bars = ret.Select(a => a.VR).ToArray();
        }


         /// <summary>
         /// Adds to listB the bars that the bar's normal-text marks report from RefreshBarArrangeTo
         /// and that are not already in it. The list is re-sorted by bar number only when something
         /// was added.
         /// </summary>
         internal static void RefreshTextMarkSpacers(Bar b, ref List<Bar> listB)
        {
            IEnumerable<TextMark> b1MsAll = b.MyMarks.TextMarks.Where(a => a.TMType == TextMarkType.NormalText);
            List<Bar> barsReturned = new List<Bar>();
             foreach (TextMark curM1 in b1MsAll)
             {
                 List<Bar> ret = (curM1.VR as VR_TextMark).RefreshBarArrangeTo();
                  barsReturned.AddRange(ret);
             }
            Bar[] newBs2Add = barsReturned.Distinct().Except(listB).ToArray();
            if(newBs2Add.Any())
            {
                listB.AddRange(newBs2Add);
                listB.Sort(delegate(Bar a1, Bar a2) { return a1.BarNumber.CompareTo(a2.BarNumber); });
            }
        }


        /// <summary>
        /// Arranges one bar at one priority by visiting every beat where an item at that priority
        /// starts or ends. It returns each arranged item once per beat it was handled on.
        /// </summary>
        private List<IMusObjPlaceHolder> AutoArrange3(BarVisualRep bars, float AAP)
        {
            List<IMusObjPlaceHolder> msArranged = new List<IMusObjPlaceHolder>();
            // Beats closer than BeatEquals allows count as one. For example, items with ranges
            // [1,1] and [2,3] give beats 1, 2 and 3.
            float[] imObj1sOnBeat = bars.GetAllGuidesAndMusObjs().Where(a => a.AutoArrangePriority == AAP).SelectMany(a => new float[] { a.VR.Beat_Arrange_From, a.VR.Beat_Arrange_To }).Distinct(delegate(float a, float b) { return GenMethods.BeatEquals(a, b); }).OrderBy(a => a).ToArray();

            foreach (float b1_beat in imObj1sOnBeat)
            {
                // Only non-child marks at exactly this priority that fall on or around the beat
                // are moved; notes join only when the priority is negative.
                VR_MusObj[] curObjsOnBeat = GetObjsOnBeat_Arrange(bars, b1_beat, AAP).Select(a => a.VR).ToArray();
                if (curObjsOnBeat.Any())
                {
                    this.AutoArrangeMarks2_Rect(curObjsOnBeat, b1_beat, bars.b, AAP, true);
                    msArranged.AddRange(curObjsOnBeat.Select(a => a.MusicRepresentation));
                }
            }
            return msArranged;
        }

        // for A4
        private List<MusObj_MarkType[]> GetGroupsOfAAP(List<Bar> v, float AAP)
        {
            List<MusObj_MarkType[]> grps = new List<MusObj_MarkType[]>();
            foreach (Bar b in v)
            {
                foreach (MusObj_MarkType curM in b.MyMarks.Where(a => a.AutoArrangePriority == AAP) )
                {
                    if (!grps.Any(a => a.Contains(curM)))
                    {
                        grps.Add(curM.GetMutualAOIDependants_MarkType_All().ToArray());
                    }
                }
            }
            return grps;
        }
        /// <summary>
        /// currObj MUST consist only of MusObj_MarkTypes
        /// </summary>
        /// <param name="currObj"></param>
        private void AutoArrange3_SingleGroup(float AAP, IMusObjPlaceHolder[] currObj)
        {
            IGrouping<Bar, IMusObjPlaceHolder>[] b2Res = currObj.GroupBy(a => a.VR.ParentContainer.b).ToArray();
            foreach (IGrouping<Bar, IMusObjPlaceHolder> curBBar in b2Res)
            {
                float[] bar1Beats = curBBar.SelectMany(a => new float[] { a.VR.Beat_Arrange_From, a.VR.Beat_Arrange_To }).Distinct(delegate(float a, float b) { return GenMethods.BeatEquals(a, b); }).OrderBy(a => a).ToArray();
                foreach (float b1Beat in bar1Beats)
                {
                    // The beat search runs over this bar's group members alone.
                    VR_MusObj[] curObjsOnBeat = GetObjsOnBeat_Arrange(b1Beat, AAP, curBBar).Select(a => a.VR).ToArray();
                    this.AutoArrangeMarks2_Rect(curObjsOnBeat, b1Beat, curBBar.Key, AAP, true);
                }
            }
        }

        /// <summary>
        /// Moves aoiToArrange (the area of curr_move) away from the items already laid in.
        /// </summary>
        /// <param name="aOIs2Arrange"></param>
        /// <param name="curr_move"></param>
        private void AutoArrangeMarks2_Rect(VR_MusObj[] aOIs2Arrange, VR_MusObj curr_move, ref RectangleInt aoiToArrange)
        {
            // Both the beat and the bar come from curr_move itself, so the obstacles must have
            // been registered at its Beat_Arrange_From in its bar.
            float b1Beat = curr_move.Beat_Arrange_From;
            Bar barOfB1 = curr_move.ParentContainer.b;
            // The sort decides only which obstacle comes first for the sit-above test further
            // down.
            aOIs2Arrange = aOIs2Arrange.OrderBy(a => a.MusicRepresentation, Comparers.AAPComparer).ThenBy(a => a.MusicRepresentation.AutoArrangeDir).ToArray();
            List<VR_MusObj> currObjsArranged_thisBar = this.AlreadyArranged[barOfB1];
            AutoArrangeDirection dir = curr_move.MusicRepresentation.AutoArrangeDir;
            // An item that does not move keeps its rectangle unchanged.
            if (dir == AutoArrangeDirection.none)
            {
                return;
            }

            IEnumerable<RectangleInt> aOIsRelevant = GetRelevantRects(curr_move, aoiToArrange, barOfB1, b1Beat, curr_move.MusicRepresentation.GnOrder, dir);
            if (dir == AutoArrangeDirection.left || dir == AutoArrangeDirection.right)
            {
                int aaMove2Return = 0;
                if (dir == AutoArrangeDirection.left)
                {
                    // The obstacles are re-sorted by their near edge, which replaces the order
                    // GetRelevantRects gave. Left takes Left descending; right takes Right
                    // ascending.
                    aOIsRelevant = aOIsRelevant.OrderByDescending(a => a.Left);
                }
                else
                {
                    aOIsRelevant = aOIsRelevant.OrderBy(a => a.Right);
                }
                foreach (RectangleInt aOI2Compare in aOIsRelevant)
                {
                    // Each test uses the rectangle as already shifted by the earlier tests, so the
                    // order decides how far the rectangle travels.
                    int mCompareHoriz = this.AutoArrangeNoteOrMark_Horizontal_singular(aoiToArrange, dir, aOI2Compare);
                    aoiToArrange.Offset(mCompareHoriz, 0);
                    aaMove2Return += mCompareHoriz;
                }
            }
            else
            {
                int aaMove2Return = 0;
                // The rule comes from the first obstacle after sorting, or from curr_move when
                // there are no obstacles.
                bool mustSitAboveAllItemsWithSmallerAAPs = MustSitAboveAllItemsWithSmallerAAPs(aOIs2Arrange.Length > 0 ? aOIs2Arrange[0].MusicRepresentation : curr_move.MusicRepresentation);
                foreach (RectangleInt aOI2Compare in aOIsRelevant)
                {
                    int mCompareVert = this.AutoArrangeNoteOrMark_Vertical_singular(aoiToArrange, dir, aOI2Compare, mustSitAboveAllItemsWithSmallerAAPs);
                    aoiToArrange.Offset(0, mCompareVert);
                    aaMove2Return += mCompareVert;
                }
            }
        }

        /// <summary>
        /// Places a batch of objects for one beat of one bar, one after another. Each placed object
        /// is reinserted before the next is handled, so it becomes an obstacle for the rest of the
        /// batch.
        /// </summary>
        private void AutoArrangeMarks2_Rect(VR_MusObj[] aOIs2Arrange, float beatBeingArranged, Bar barBeingArranged, float AAP, bool autoArranging)
        {
            // The order by Comparers.AAPComparer, then by direction, sets the processing order and
            // picks the item whose type sets the sit-above rule for the whole batch.
            aOIs2Arrange = aOIs2Arrange.OrderBy(a => a.MusicRepresentation, Comparers.AAPComparer).ThenBy(a => a.MusicRepresentation.AutoArrangeDir).ToArray();
            List<VR_MusObj> currObjsArranged_thisBar = this.AlreadyArranged[barBeingArranged];
            for (int i = 0; i < aOIs2Arrange.Length; i++)
            {
                VR_MusObj curObj = aOIs2Arrange[i];
                AutoArrangeDirection dir = curObj.MusicRepresentation.AutoArrangeDir;


                RectangleInt horiz_rel2beat;
                RectangleInt vert_rel2beat;
                // An object reached again on a later beat of the same run, such as the end beat of
                // its range, is not first-time, so it keeps its accumulated shift.
                bool firstTimeArranged = !currObjsArranged_thisBar.Contains(curObj);
                // For a first-time object, the rectangles come back shifted against its stored
                // AutoArrangeMoved, so a new run starts from the unmoved position. autoArranging
                // selects group AOIs over the plain AOI.
                this.RemoveOldAndGetAOI(barBeingArranged, beatBeingArranged, curObj, firstTimeArranged, autoArranging, out horiz_rel2beat, out vert_rel2beat);

                
                switch (dir)
                {
                    case AutoArrangeDirection.none:
                        break;
                    case AutoArrangeDirection.left:
                    case AutoArrangeDirection.right:
                        // The count starts at 0 on a first visit, and otherwise continues from the
                        // stored shift.
                        int aaMove2Return = firstTimeArranged ? 0 : curObj.AutoArrangeMoved;
                        foreach (RectangleInt aOI2Compare in GetRelevantRects(curObj, horiz_rel2beat, barBeingArranged, beatBeingArranged, curObj.MusicRepresentation.GnOrder, dir))
                        {
                            int mCompareHoriz = this.AutoArrangeNoteOrMark_Horizontal_singular(horiz_rel2beat, dir, aOI2Compare);
                            horiz_rel2beat.Offset(mCompareHoriz, 0);
                            // The vertical rectangle moves along with the horizontal one, so later
                            // vertical tests see the new horizontal place.
                            vert_rel2beat.Offset(mCompareHoriz, 0);
                            aaMove2Return += mCompareHoriz;
                        }
                        // Stores the total shift, not only the shift made on this beat.
                        curObj.SetAutoArrangeMoved(aaMove2Return);
                        break;
                    default:
                        // The sit-above rule comes from the batch's first item and applies to
                        // every item in the batch.
                        bool mustSitAboveAllItemsWithSmallerAAPs = MustSitAboveAllItemsWithSmallerAAPs(aOIs2Arrange[0].MusicRepresentation);
                        IEnumerable<RectangleInt> aOIsRelevant = GetRelevantRects(curObj, vert_rel2beat, barBeingArranged, beatBeingArranged, curObj.MusicRepresentation.GnOrder, dir);

                        aaMove2Return = firstTimeArranged ? 0 : curObj.AutoArrangeMoved;
                        foreach (RectangleInt aOI2Compare in aOIsRelevant)
                        {
                            int mCompareVert = this.AutoArrangeNoteOrMark_Vertical_singular(vert_rel2beat, dir, aOI2Compare, mustSitAboveAllItemsWithSmallerAAPs);
                            vert_rel2beat.Offset(0, mCompareVert);
                            // The horizontal rectangle follows the vertical shift so the two stay
                            // in step.
                            horiz_rel2beat.Offset(0, mCompareVert);
                            aaMove2Return += mCompareVert;
                        }


                        curObj.SetAutoArrangeMoved(aaMove2Return);
                        break;
                }
                // Runs for every direction, so objects that do not move are still registered as
                // obstacles.
                this.ReinsertMovedAOIRects(barBeingArranged, beatBeingArranged, currObjsArranged_thisBar, curObj, horiz_rel2beat, vert_rel2beat, firstTimeArranged);
            }
        }


        /// <summary>
        /// alreadyArranged_thisBar may be null only when firstTimeArranged is false.
        /// </summary>
        private void ReinsertMovedAOIRects(Bar barBeingArranged, float beatBeingArranged, List<VR_MusObj> alreadyArranged_thisBar, VR_MusObj curr_move, RectangleInt horiz_rel2beat, RectangleInt vert_rel2beat, bool firstTimeArranged)
        {
            if (firstTimeArranged)
            {
                alreadyArranged_thisBar.Add(curr_move);
            }

            // The stored rectangles are converted from being relative to the beat just arranged to
            // being relative to the object's own Beat_Arrange_From. That is the frame
            // GetRelevantRects compares in.
            RectangleInt horiz_rel2beatNow = GetAOIRelativeToBeat(curr_move.Beat_Arrange_From, barBeingArranged, beatBeingArranged, barBeingArranged, horiz_rel2beat);
            RectangleInt vert_rel2beatNow = GetAOIRelativeToBeat(curr_move.Beat_Arrange_From, barBeingArranged, beatBeingArranged, barBeingArranged, vert_rel2beat);
            // Dictionary.Add throws if the object is still present, so any earlier entry must
            // first be removed through RemoveOldAndGetAOI.
            this.AlreadyArranged_Horiz[barBeingArranged].Add(curr_move, horiz_rel2beatNow);
            this.AlreadyArranged_Vert[barBeingArranged].Add(curr_move, vert_rel2beatNow);
        }


        /// <summary>
        /// Removing an already-placed object first keeps it from colliding with its own old
        /// rectangle and lets it be added again.
        /// </summary>
        private void RemoveOldAndGetAOI(Bar barBeingArranged, float beatBeingArranged, VR_MusObj curr_move, bool firstTimeArranged, bool getGroupAOI, out RectangleInt horiz_rel2beat, out RectangleInt vert_rel2beat)
        {
            if(!firstTimeArranged)
            {
                this.AlreadyArranged_Horiz[barBeingArranged].Remove(curr_move);
                this.AlreadyArranged_Vert[barBeingArranged].Remove(curr_move);
            }
            // The new rectangles are relative to beatBeingArranged.
            GetAOIRelativeToBeat(beatBeingArranged, barBeingArranged, curr_move, firstTimeArranged, getGroupAOI, out horiz_rel2beat, out vert_rel2beat);
        }


        /// <summary>
        /// Builds the obstacles for one move: what is already registered at this beat in this bar,
        /// plus extra rectangles from earlier beats, other bars or unplaced items. They are ordered
        /// nearest first in the direction of travel.
        /// </summary>
        private IEnumerable<RectangleInt> GetRelevantRects(VR_MusObj curr_move, RectangleInt aoi2Arrange, Bar barBeingArranged, float beatBeingArranged, byte gnOrderBeingArranged, AutoArrangeDirection aad)
        {
            IEnumerable<KeyValuePair<VR_MusObj, RectangleInt>> sameBeat;
            // Up and down use the vertical dictionary; left and right use the horizontal one.
            bool vertTrue_HorizFalse = (aad == AutoArrangeDirection.up || aad == AutoArrangeDirection.down);
            if (vertTrue_HorizFalse)
            {

                // Stored rectangles are relative to their object's Beat_Arrange_From, so only
                // those matching this beat are already in the same frame. The Where is lazy, and
                // callers finish enumerating before the dictionaries change.
                sameBeat = AlreadyArranged_Vert[barBeingArranged].Where(a => GenMethods.BeatEquals(a.Key.Beat_Arrange_From, beatBeingArranged));
            }
            else
            {
                sameBeat = AlreadyArranged_Horiz[barBeingArranged].Where(a => GenMethods.BeatEquals(a.Key.Beat_Arrange_From, beatBeingArranged));
            }
            IEnumerable<KeyValuePair<VR_MusObj, RectangleInt>> mutualAOIRects = sameBeat.Concat(GetExtraRelevantRects(curr_move, aoi2Arrange, barBeingArranged, beatBeingArranged, gnOrderBeingArranged, vertTrue_HorizFalse));
            // down takes Bottom descending, up takes Top ascending, left takes Right descending,
            // and right takes Left ascending. This matters because every test shifts the rectangle
            // cumulatively. none keeps the order it arrived in.
            switch (aad)
            {
                case AutoArrangeDirection.down:
                    mutualAOIRects = mutualAOIRects.OrderByDescending(a => a.Value.Bottom);
                    break;
                case AutoArrangeDirection.up:
                    mutualAOIRects = mutualAOIRects.OrderBy(a => a.Value.Top);
                    break;
                case AutoArrangeDirection.left:
                    mutualAOIRects = mutualAOIRects.OrderByDescending(a => a.Value.Right);
                    break;
                case AutoArrangeDirection.right:
                    mutualAOIRects = mutualAOIRects.OrderBy(a => a.Value.Left);
                    break;
            }
            if (MutualDepAAPs_Standalone.Contains(curr_move.MusicRepresentation.AutoArrangePriority) && curr_move.MusicRepresentation is MusObj_MarkType)
            {
                // Mutual dependents at the standalone priorities do not push each other apart;
                // AlignMutuals lines them up afterwards.
                VR_MusObj[] mutuals = ((MusObj_MarkType)curr_move.MusicRepresentation).GetMutualAOIDependants_MarkType().Select(a => a.VR).ToArray();
                return mutualAOIRects.Where(a => !mutuals.Contains(a.Key)).Select(a => a.Value);
            }
            else
            {
                return mutualAOIRects.Select(a => a.Value);
            }
        }


        /// <summary>
        /// Gets those boxes which are laid to the left OR up, right OR down, as well as those boxes which are to the left/right/up/down
        /// of other boxes int 'sameBeats' (where relevant) and check for any which are on the same beat raw (i.e. those which
        /// haven't been laid in first because of being not time signature dependent, such as stackables)
        /// </summary>
        /// <param name="curr_move"></param>
        /// <param name="barBeingArranged"></param>
        /// <param name="beatBeingArranged"></param>
        /// <param name="gnOrderBeingArranged"></param>
        /// <param name="vertTrue_HorizFalse"></param>
        /// <returns></returns>
        private IEnumerable<KeyValuePair<VR_MusObj, RectangleInt>> GetExtraRelevantRects(VR_MusObj curr_move, RectangleInt aoi2Arrange, Bar barBeingArranged, float beatBeingArranged, byte gnOrderBeingArranged, bool vertTrue_HorizFalse)
        {
            // Above priority 55, the bar with the same number is taken from every entry of the
            // parent's Music, indexing Bars by BarNumber; otherwise only this bar is used.
            Bar[] barsSpanning = curr_move.MusicRepresentation.AutoArrangePriority > 55 ? barBeingArranged.parentVoice.ParentMuso.Music.Select(a => a.Bars[barBeingArranged.BarNumber]).ToArray() : new Bar[]{barBeingArranged};

            List<KeyValuePair<VR_MusObj, RectangleInt>> dont2Change = new List<KeyValuePair<VR_MusObj, RectangleInt>>();
            List<KeyValuePair<VR_MusObj, RectangleInt>> unpositionedItems = new List<KeyValuePair<VR_MusObj, RectangleInt>>();
            if (vertTrue_HorizFalse)
            {
                // Equal to the bar being arranged, so the overlap test below covers a one-bar
                // range.
                int curr_moveBarArrangeTo = barBeingArranged.BarNumber;
                List<Bar> earlierBars, laterBars;
                // earlierBars are indexed into AlreadyArranged_Vert just below, so they are the
                // bars that are keys of this run. The others fall into laterBars.
                GenMethods.Split(barsSpanning, a => this.AlreadyArranged.ContainsKey(a), out earlierBars, out laterBars);
                foreach (Bar curB in earlierBars)
                {
                    // From bars already in the run come the stored vertical rectangles of items
                    // whose bar and arrange range overlap curr_move's.
                    unpositionedItems.AddRange(this.AlreadyArranged_Vert[curB].Where(a => a.Key.BeatAndBarOverlap_Arrange(barBeingArranged.BarNumber, curr_moveBarArrangeTo, curr_move.Beat_Arrange_From, curr_move.Beat_Arrange_To)));
                }
                // From the other bars come drawable, non-rest, non-child items of lower priority
                // inside curr_move's beat range, taken at their current group Y AOI.
                foreach (MusObj curO in laterBars.SelectMany(a => a.GetAOIDependents_BeatsRangeBetween_Arrange(curr_move.Beat_Arrange_From, curr_move.Beat_Arrange_To)).Where(a => a.AutoArrangePriority < curr_move.MusicRepresentation.AutoArrangePriority && Arranger_Control.SuitableForOffsettingY(a) && !a.IsAOIChild))
                {
                    dont2Change.Add(new KeyValuePair<VR_MusObj, RectangleInt>(curO.VR, curO.VR.AreaOfInfluence_Group_YOffsetSuitable));
                }
                // Adds rests and ranging children of lower priority from every spanning bar; ties
                // get a shape-based rectangle.
                Mark[] extras = new List<Bar>(barsSpanning).SelectMany(a => GetExtraRelevantRects_Sub_GetExtras(curr_move, a)).ToArray();
                var extras2 = extras.Select(a => new KeyValuePair<VR_MusObj, RectangleInt>(a.VR, this.GetExtraRelevantRects_Sub_GetExtras_GetRect(a.VR, aoi2Arrange, curr_move.MusicRepresentation.AutoArrangeDir, barBeingArranged, beatBeingArranged, gnOrderBeingArranged)));
                dont2Change.AddRange(extras2);


            }
            else
            {
                // Sideways, the only extra obstacles are items in this bar that start strictly
                // before this beat and whose range overlaps curr_move's.
                IEnumerable<KeyValuePair<VR_MusObj, RectangleInt>> unpositionedItems3_NoLeft = AlreadyArranged_Horiz[barBeingArranged].Where(a => GenMethods.BeatSmallerThan(a.Key.Beat_Arrange_From, beatBeingArranged) && GenMethods.BeatRangesOverlap(a.Key.Beat_Arrange_From, a.Key.Beat_Arrange_To, curr_move.Beat_Arrange_From, curr_move.Beat_Arrange_To));
                unpositionedItems.AddRange(unpositionedItems3_NoLeft);
            }
            // Stored rectangles are converted from their own arrange-from beat and bar into the
            // frame of the beat being arranged.
            IEnumerable<KeyValuePair<VR_MusObj, RectangleInt>> unpositionedItems2 = unpositionedItems.Select(a => new KeyValuePair<VR_MusObj, RectangleInt>(a.Key, GetAOIRelativeToBeat(beatBeingArranged, barBeingArranged, a.Key.Beat_Arrange_From, a.Key.ParentContainer.b, a.Value)));
            // Unplaced items are converted from their plain beat, since their rectangles come
            // straight from the current AOI.
            IEnumerable<KeyValuePair<VR_MusObj, RectangleInt>> unpositionedItems4 = dont2Change.Select(a => new KeyValuePair<VR_MusObj, RectangleInt>(a.Key, GetAOIRelativeToBeat(beatBeingArranged, barBeingArranged, a.Key.MusicRepresentation.beat, a.Key.ParentContainer.b, a.Value)));
            return unpositionedItems2.Concat(unpositionedItems4);

        }


        /// <summary>
        /// Gets the marks of bar b with a smaller AutoArrangePriority than curr_move that overlap its beats and whose
        /// AOIs are not combined into a parent AOI.
        /// </summary>
        /// <param name="curr_move"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        private static IEnumerable<Mark> GetExtraRelevantRects_Sub_GetExtras(VR_MusObj curr_move, Bar b)
        {
            // Working the helpers through, a mark passes the last test when it is a rest, or when
            // it is a drawable AOI child that is a Mark_Ranging.
            return b.MyMarks.Marks.Where(a => a.AutoArrangePriority < curr_move.MusicRepresentation.AutoArrangePriority 
                && GenMethods_More.BeatRangeOverlaps(a, curr_move.MusicRepresentation.beat, curr_move.MusicRepresentation.beat_to)
                && (SuitableForOffsettingY_NonSiblingsOnly(a) || SuitableForOffsettingY(a) && (a.IsAOIChild && !SuitableForOffsettingY_CombiningWithParentAOI(a))));
        }


        private RectangleInt GetExtraRelevantRects_Sub_GetExtras_GetRect(VR_MusObj m, RectangleInt aoi2Arrange, AutoArrangeDirection aadOfItemBeingMoved, Bar barBeingArranged, float beatBeingArranged, byte gnOrderBeingArranged)
        {
            // Ties and other ranging curves get a rectangle fitted to the curve over the mover's
            // span; everything else uses its group Y AOI.
            if(m is VR_Mark_Ranging_Tie)
            {
                return this.GetExtraRelevantRects_Rangings((VR_Mark_Ranging_Tie)m, aoi2Arrange, aadOfItemBeingMoved, barBeingArranged, beatBeingArranged, gnOrderBeingArranged);
            }
            else
            {
                return m.AreaOfInfluence_Group_YOffsetSuitable;
            }
        }
        /// <summary>
        /// The rectangle keeps the mark's full AOI width, and its top and bottom come from the
        /// curve only over the columns where aoi2Arrange lies.
        /// </summary>
        private RectangleInt GetExtraRelevantRects_Rangings(VR_Mark_Ranging_Tie m, RectangleInt aoi2Arrange, AutoArrangeDirection aadOfItemBeingMoved, Bar barBeingArranged, float beatBeingArranged, byte gnOrderBeingArranged)
        {
            List<int> barWidths;
            // The distance from the mark's own beat to the beat being arranged, measured in the
            // mark's voice at the same bar number, then negated.
            int leftOfM_OnBarBaraAoi2ArrangeBarBeingArranged = -DistanceBetween(m.ParentContainer.b, m.MusicRepresentation.beat, 0, m.ParentContainer.b.parentVoice.Bars[barBeingArranged.BarNumber], beatBeingArranged, 0, out barWidths, false);
            int left_relative = m.AreaOfInfluence_Group_YOffsetSuitable.Left + leftOfM_OnBarBaraAoi2ArrangeBarBeingArranged;
            // The mover's left edge measured from the mark's left edge. For example, a distance of
            // 40 and an AOI Left of 10 give left_relative -30, so a mover at Left 20 and width 15
            // spans 50 to 65 from the mark's left.
            int left_byAoi2arrange = aoi2Arrange.Left - left_relative;
            int right_byAoi2arrange = left_byAoi2arrange + aoi2Arrange.Width;
            int top_byAoi2arrange, bottom_byAoi2arrange;
            // PositionAboveNote swaps the last flag between the top query and the bottom query.
            if(m.PositionAboveNote)
            {
                top_byAoi2arrange = m.GetBottomOrTopForArranging_Full(left_byAoi2arrange, right_byAoi2arrange, false, true);
                bottom_byAoi2arrange = m.GetBottomOrTopForArranging_Full(left_byAoi2arrange, right_byAoi2arrange, true, false);
            }
            else
            {
                top_byAoi2arrange = m.GetBottomOrTopForArranging_Full(left_byAoi2arrange, right_byAoi2arrange, false, false);
                bottom_byAoi2arrange = m.GetBottomOrTopForArranging_Full(left_byAoi2arrange, right_byAoi2arrange, true, true);
            }
            // Returned in the mark's own frame; the caller converts it to the beat being arranged.
            return RectangleInt.FromLTRB(m.AreaOfInfluence_Group_YOffsetSuitable.Left, top_byAoi2arrange, m.AreaOfInfluence_Group_YOffsetSuitable.Right, bottom_byAoi2arrange);

        }


        /// <summary>
        /// Re-expresses a rectangle held relative to oldBeat in oldBar as one relative to
        /// relativeToBeat in b. For example, with beat 1 at x 50 and beat 2 at x 80 in one bar, a
        /// rectangle at 100 relative to beat 2 becomes 130 relative to beat 1.
        /// </summary>
        private static RectangleInt GetAOIRelativeToBeat(float relativeToBeat, Bar b, float oldBeat, Bar oldBar, RectangleInt oldRect)
        {
            if (GenMethods.BeatEquals(relativeToBeat, oldBeat) && b.BarNumber == oldBar.BarNumber)
            {
                return oldRect;
            }
            else
            {
                List<int> thisIsn;
                // The distance runs from relativeToBeat to oldBeat and may be negative when
                // oldBeat lies to the left.
                int hOff = DistanceBetween(b, relativeToBeat, 0, oldBar, oldBeat, 0, out thisIsn, true);
                return GenMethods.MoveRectangle(oldRect, 0, hOff);
            }
        }


        /// <summary>
        /// The bar's PosX is used at both beats, so this conversion works only within one bar.
        /// </summary>
        private static void GetAOIRelativeToBeat(float relativeToBeat, Bar barOfBeat, VR_MusObj getAOIOf, bool firstTimeArranged, bool getGroupAOI, out RectangleInt horiz_rel2beat, out RectangleInt vert_rel2beat)
        {
            RectangleInt horiz_rect;
            RectangleInt vert_rect;
            // With group AOIs, the horizontal test uses the X group and the vertical test uses the
            // Y-offset-suitable group; without them, both use the plain AOI.
            if (getGroupAOI)
            {
                horiz_rect = getAOIOf.AreaOfInfluence_Group_X;
                vert_rect = getAOIOf.AreaOfInfluence_Group_YOffsetSuitable;
            }
            else
            {
                horiz_rect = getAOIOf.AreaOfInfluence;
                vert_rect = getAOIOf.AreaOfInfluence;
            }
            if (GenMethods.BeatEquals(getAOIOf.MusicRepresentation.beat, relativeToBeat))
            {
                horiz_rel2beat = horiz_rect;
                vert_rel2beat = vert_rect;
            }
            else
            {
                // For example, an object on beat 2 at x 80 arranged against beat 1 at x 50 is
                // shifted by 30.
                int horizDif = barOfBeat.PosX.GetOnBeat(getAOIOf.MusicRepresentation.beat) - barOfBeat.PosX.GetOnBeat(relativeToBeat);
                horiz_rel2beat = GenMethods.MoveRectangle(horiz_rect, 0, horizDif);
                vert_rel2beat = GenMethods.MoveRectangle(vert_rect, 0, horizDif);
            }
            // Removes the shift from an earlier run along the object's direction, so first-time
            // arranging starts from the unmoved place; objects that do not move keep their
            // rectangles.
            if (firstTimeArranged)
            {
                if (getAOIOf.MusicRepresentation.AutoArrangeDir == AutoArrangeDirection.down || getAOIOf.MusicRepresentation.AutoArrangeDir == AutoArrangeDirection.up)
                {
                    vert_rel2beat = GenMethods.MoveRectangle(vert_rel2beat, -getAOIOf.AutoArrangeMoved, 0);
                    horiz_rel2beat = GenMethods.MoveRectangle(horiz_rel2beat, -getAOIOf.AutoArrangeMoved, 0);
                }
                else if (getAOIOf.MusicRepresentation.AutoArrangeDir == AutoArrangeDirection.left || getAOIOf.MusicRepresentation.AutoArrangeDir == AutoArrangeDirection.right)
                {
                    vert_rel2beat = GenMethods.MoveRectangle(vert_rel2beat, 0, -getAOIOf.AutoArrangeMoved);
                    horiz_rel2beat = GenMethods.MoveRectangle(horiz_rel2beat, 0, -getAOIOf.AutoArrangeMoved);
                }
            }
        }


        /// <summary>
        /// Returns how far to move sideways to clear one obstacle, or 0 when the two do not
        /// intersect. For example, a rectangle [10,30] moving left past [25,40] gives 25 - 30 = -5.
        /// </summary>
        private int AutoArrangeNoteOrMark_Horizontal_singular(RectangleInt NOrM_2Move, AutoArrangeDirection aad, RectangleInt AOI_No2)
        {
            int maxLeftOffset = 0;
            if (AOI_No2.IntersectsWith(NOrM_2Move))
            {
                switch (aad)
                {
                    case AutoArrangeDirection.none:
                    case AutoArrangeDirection.down:
                    case AutoArrangeDirection.up:
                        break;
                    case AutoArrangeDirection.left:
                        // Moving left lines the mover's right edge up with the obstacle's left
                        // edge.
                        maxLeftOffset = AOI_No2.Left - NOrM_2Move.Right;
                        break;
                    case AutoArrangeDirection.right:
                        // Moving right lines the mover's left edge up with the obstacle's right
                        // edge.
                        maxLeftOffset = AOI_No2.Right - NOrM_2Move.Left;
                        break;
                    default:
                        throw new NotSupportedException("AutoArrangeDirection type not supported in this version");
                }
            }
            if (maxLeftOffset != 0)
            {
                // A non-zero move gets 6 more units in the same direction as a gap, so the example
                // above becomes -11. A zero move stays zero.
                maxLeftOffset = maxLeftOffset > 0 ? maxLeftOffset + 6 : maxLeftOffset - 6;
            }
            return maxLeftOffset;
        }

        /// <summary>
        /// Returns how far to move vertically to clear one obstacle, clamped so up never gives a
        /// negative value and down never a positive one.
        /// </summary>
        private int AutoArrangeNoteOrMark_Vertical_singular(RectangleInt NOrM_2Move, AutoArrangeDirection aad, RectangleInt AOI_No2, bool mustBeAboveSmallerAAPs)
        {
            int maxVertOffset = 0;
            // When sitting above smaller priorities, any obstacle sharing horizontal extent
            // counts, even with no vertical overlap.
            bool chk = mustBeAboveSmallerAAPs ? AOI_No2.IntersectsWith_Horiz(NOrM_2Move) : AOI_No2.IntersectsWith(NOrM_2Move);
            if (chk)
            {
                switch (aad)
                {
                    case AutoArrangeDirection.left:
                    case AutoArrangeDirection.right:
                    case AutoArrangeDirection.none:
                        break;
                    case AutoArrangeDirection.up:
                        // For example, an obstacle Bottom of 62 and a mover Top of 50 give 12,
                        // which becomes 18 after the gap is added.
                        maxVertOffset = Math.Max(0, AOI_No2.Bottom - NOrM_2Move.Top);
                        break;
                    case AutoArrangeDirection.down:
                        // If the obstacle's top is already past the mover's bottom, the result is
                        // 0 and nothing moves.
                        maxVertOffset = Math.Min(0, AOI_No2.Top - NOrM_2Move.Bottom);
                        break;
                    default:
                        throw new NotSupportedException("AutoArrangeDirection type not supported in this version");
                }
            }

            if (maxVertOffset != 0)
            {
                maxVertOffset = maxVertOffset > 0 ? maxVertOffset + 6 : maxVertOffset - 6;
            }
            return maxVertOffset;
        }


        /// <summary>
        /// Splits ms into groups of mutual dependents. It empties the caller's list as it goes.
        /// </summary>
        public List<MusObj_MarkType[]> GetMutualDependentsInGroups(List<MusObj_MarkType> ms, bool excludeAnythingWithNoMutuals)
        {
            List<MusObj_MarkType[]> mdgs = new List<MusObj_MarkType[]>();
            while (ms.Any())
            {
                // The group for ms[0] has to contain ms[0]; otherwise ms[0] is never removed and
                // the loop does not end.
                MusObj_MarkType[] curMMD = this.AlignVoltas ? ms[0].GetMutualAOIDependents_MarkType_All_AndContinuousVoltasIfRelevant(true).ToArray() : ms[0].GetMutualAOIDependants_MarkType_All().ToArray(); 
                // Only groups of exactly one item are skipped when exclusion is on.
                if(!excludeAnythingWithNoMutuals || curMMD.Length != 1)
                {
                    mdgs.Add(curMMD);
                }
                // Removing the whole group keeps any member from starting a second group.
                curMMD.ForEach(a => ms.Remove(a));
            }
            return mdgs;
        }


        /// <summary>
        /// Finds the smallest from or to beat, strictly after lastBeat, among marks and then notes
        /// at the priority. For example, with lastBeat 1, ranges [1,3] and [2,2] give 2.
        /// </summary>
        internal static float GetNextBeat(BarVisualRep b, float lastBeat, float AAP, out bool NoteOrMarkExistsOnBeatReturned)
        {
            float nextBeat = float.PositiveInfinity;
            for (int m = 0; m < b.b.MyMarks.Count; m++)
            {
                MusObj_MarkType curM = b.b.MyMarks[m];
                if (curM.AutoArrangePriority == AAP)
                {
                    // Scanning stops at the first item at this priority that does not start before
                    // the best candidate so far; items after it in the list are not examined.
                    if (!GenMethods.Beat1SmallerThan(curM.VR.Beat_Arrange_From, nextBeat))
                    {
                        break;
                    }
                    float candidate = GenMethods.MinWithCriteria(curM.VR.Beat_Arrange_From, curM.VR.Beat_Arrange_To, a => GenMethods.Beat1LargerThan(a, lastBeat));
                    // A NaN candidate means neither end of the item lies after lastBeat.
                    if (!float.IsNaN(candidate) && candidate < nextBeat)
                    {
                        nextBeat = candidate;
                    }
                }
            }
            for (int n = 0; n < b.b.MyNotes.Count; n++)
            {
                MusObj_NoteType curN = b.b.MyNotes[n];
                if (curN.AutoArrangePriority == AAP)
                {
                    if (!GenMethods.Beat1SmallerThan(curN.VR.Beat_Arrange_From, nextBeat))
                    {
                        break;
                    }
                    float candidate = GenMethods.MinWithCriteria(curN.VR.Beat_Arrange_From, curN.VR.Beat_Arrange_To, a => GenMethods.Beat1LargerThan(a, lastBeat));
                    if (!float.IsNaN(candidate) && candidate < nextBeat)
                    {
                        nextBeat = candidate;
                    }
                }
            }
            // With nothing found, the end of the bar is returned and the flag is false.
            if (nextBeat == float.PositiveInfinity)
            {
                nextBeat = b.b.TimeSig.EndOfBar;
                NoteOrMarkExistsOnBeatReturned = false;
            }
            else
            {
                NoteOrMarkExistsOnBeatReturned = true;
            }
            return nextBeat;
        }

        private static IEnumerable<IMusObjPlaceHolder> GetObjsOnBeat_Arrange(BarVisualRep b, float beat, float restrictToAAP)
        {
            IEnumerable<IMusObjPlaceHolder> allItems = b.b.MyMarks;
            // Notes are added only for negative priorities, and still must match that priority
            // exactly in the filter below.
            if (restrictToAAP < 0)
            {
                allItems = allItems.Concat(b.b.MyNotes);
            }
            allItems = GetObjsOnBeat_Arrange(beat, restrictToAAP, allItems);
            return allItems;
        }

        private static IEnumerable<IMusObjPlaceHolder> GetObjsOnBeat_Arrange(float beat, float restrictToAAP, IEnumerable<IMusObjPlaceHolder> allItems)
        {
            // AOI children move with their parents, so only top-level items are returned.
            allItems = allItems.Where(a => !a.IsAOIChild && MusObj.FallsOnOrAroundBeat_Arrange(a, beat) && a.AutoArrangePriority == restrictToAAP);
            return allItems;
        }

        /// <summary>
        /// Adds to currObjs everything reachable through chains of vertical obstruction that lies
        /// in an earlier bar, or in the same bar at or before the given beat. The list is then
        /// replaced by a deduplicated copy.
        /// </summary>
        private static void AddPrevMarks(ref List<IMusObjPlaceHolder> currObjs, int ignoreObjsAfterBar, float ignoreObjsAfterBeatInBar, float AAP)
        {
            Func<IMusObjPlaceHolder, bool> criteria = a =>
            {
                int barNo = a.VR.ParentContainer.b.BarNumber;
                // The non-child test binds only to the same-bar case, so children in earlier bars
                // are kept.
                return barNo < ignoreObjsAfterBar || (barNo == ignoreObjsAfterBar && GenMethods.BeatSmallerThanOrEqual(a.VR.Beat_Arrange_From, ignoreObjsAfterBeatInBar) && !a.IsAOIChild);
            };
            currObjs.AddRange(GetInTheWayOf_Vertical_All(currObjs, criteria));
            currObjs = currObjs.Distinct().ToList();
        }

        /// <summary>
        /// Merges the chains found from each object, removing duplicates.
        /// </summary>
        private static IEnumerable<IMusObjPlaceHolder> GetInTheWayOf_Vertical_All(List<IMusObjPlaceHolder> currObjs, Func<IMusObjPlaceHolder, bool> additionalCriteria)
        {
            List<IMusObjPlaceHolder> ret = new List<IMusObjPlaceHolder>();
            for (int i = 0; i < currObjs.Count; i++)
            {
                ret.AddRange(GetInTheWayOf_Vertical_All(currObjs[i], additionalCriteria, null, null));
            }
            return ret.Distinct();
        }

        /// <summary>
        /// Follows obstruction depth-first. Each direct obstacle is added to the ignore list before
        /// its own obstacles are searched, so a chain never revisits an item. The result can hold
        /// duplicates.
        /// </summary>
        private static List<IMusObjPlaceHolder> GetInTheWayOf_Vertical_All(IMusObjPlaceHolder obj, Func<IMusObjPlaceHolder, bool> additionalCriteria, List<IMusObjPlaceHolder> ignoreTheseMarksOrNull, List<IMusObjPlaceHolder> ignoreMutualsOfTheseMarksOrNull)
        {
            if (ignoreMutualsOfTheseMarksOrNull == null)
            {
                ignoreMutualsOfTheseMarksOrNull = new List<IMusObjPlaceHolder>();
            }
            if (ignoreTheseMarksOrNull == null)
            {
                ignoreTheseMarksOrNull = new List<IMusObjPlaceHolder>();
            }
            // The ignore lists are created only on the first call and are then shared by the whole
            // recursion.
            IEnumerable<IMusObjPlaceHolder> inTheWay = GetInTheWayOf_Vertical_Direct(obj).Where(a => additionalCriteria(a)).Except(ignoreTheseMarksOrNull);
            List<IMusObjPlaceHolder> ret = new List<IMusObjPlaceHolder>(inTheWay);
            foreach (IMusObjPlaceHolder curO in inTheWay)
            {
                ignoreTheseMarksOrNull.Add(curO);
                ret.AddRange(GetInTheWayOf_Vertical_All(curO, additionalCriteria, ignoreTheseMarksOrNull, ignoreMutualsOfTheseMarksOrNull));
            }
            return ret;
        }

        private static List<IMusObjPlaceHolder> GetInTheWayOf_Vertical_Direct(IMusObjPlaceHolder obj)
        {
            // Only items that move vertically can have something in their way vertically.
            if (obj.AutoArrangeDir != AutoArrangeDirection.up && obj.AutoArrangeDir != AutoArrangeDirection.down)
            {
                return new List<IMusObjPlaceHolder>(0);
            }
            // Starts from everything in the same container within the item's arrange range, minus
            // the item itself and its AOI dependants.
            List<IMusObjPlaceHolder> ret = obj.VR.ParentContainer.GetAllGuidesAndMusObjs_BeatsRangeBetween_Arrange(obj.VR.Beat_Arrange_From, obj.VR.Beat_Arrange_To).ToList();
            ret.Remove(obj);
            foreach (IMusObjPlaceHolder curDep in obj.GetAllAOIDependants_Yield().ToArray())
            {
                ret.Remove(curDep);
            }
            if (obj.AutoArrangeDir == AutoArrangeDirection.up)
            {
                // For up, an item is in the way when its plain AOI bottom is below this item's top
                // and the two share horizontal extent; down mirrors this with the top edge.
                ret = ret.Where(a => a.VR.AreaOfInfluence.Bottom > obj.VR.AreaOfInfluence.Top && GenMethods.OverlapsHorizontally(a.VR.AreaOfInfluence, obj.VR.AreaOfInfluence)).ToList();
            }
            else if (obj.AutoArrangeDir == AutoArrangeDirection.down)
            {
                ret = ret.Where(a => a.VR.AreaOfInfluence.Top < obj.VR.AreaOfInfluence.Bottom && GenMethods.OverlapsHorizontally(a.VR.AreaOfInfluence, obj.VR.AreaOfInfluence)).ToList();
            }
            return ret;
        }

        /// <summary>
        /// Horizontal distance from one bar and beat to another, listing the widths added up per
        /// bar. For example, bar 3 beat 2 with 40 to its right barline, bar 4 of width 200, and bar
        /// 5 at 30 from its left barline give 270, with widths [40, 200, 30].
        /// </summary>
        public static int DistanceBetween(Bar start_Bar, float start_beat, int start_offsetX, Bar end_Bar, float end_beat, int end_offsetX, out List<int> barWidths, bool safety_AllowNegativeValuesIfLeftAndRightReversed)
        {
            barWidths = new List<int>();
            // When the end comes first, the ends are swapped; the result and the widths list are
            // then negated and the list is reversed.
            bool reversed = end_Bar < start_Bar;
            if (reversed)
            {
                GenMethods.SwapItems(ref start_Bar, ref end_Bar);
                GenMethods.SwapItems(ref start_beat, ref end_beat);
                GenMethods.SwapItems(ref start_offsetX, ref end_offsetX);
            }
            int dist = 0;
            if (start_Bar.BarNumber == end_Bar.BarNumber)
            {
                // In one bar, the distance is the difference of the two beat positions plus the
                // offsets.
                int sameBarWidth = end_Bar.PosX.GetOnBeat(end_beat) + end_offsetX - (start_Bar.PosX.GetOnBeat(start_beat) + start_offsetX);
                barWidths.Add(sameBarWidth);
                dist = barWidths[0];
            }
            else
            {
                dist = start_Bar.PosX.GetWidth_ToRightBarline(start_beat, start_offsetX);
                barWidths.Add(dist);
                Bar nextBar = start_Bar.NextBar;
                // Adds the whole bars strictly between the two ends; when the bars are adjacent,
                // this adds nothing.
                dist += DistanceBetween_WholeBars(nextBar, end_Bar, ref barWidths, false);
                int endBarWidth = end_Bar.PosX.GetPos_Rel2LeftBarline(end_beat, end_offsetX);
                dist += endBarWidth;
                barWidths.Add(endBarWidth);
            }
            if (reversed)
            {
                barWidths = barWidths.Select(a => -a).Reverse().ToList();
                dist *= -1;
            }
            return dist;
        }

        /// <summary>
        /// Adds RightLastSentOut for each bar from start onward, following NextBar.
        /// </summary>
        public static int DistanceBetween_WholeBars(Bar start, Bar end_Bar, ref List<int> barWidths, bool IncludeEndBar)
        {
            int total = 0;
            // Without the end bar, the loop stops when the bar number equals end_Bar's and has no
            // null check, so start has to reach end_Bar. With the end bar, it also stops at a null
            // bar.
            for (Bar curB = start; IncludeEndBar ? !object.ReferenceEquals(curB, null) && !(curB.BarNumber > end_Bar.BarNumber) : !(curB.BarNumber == end_Bar.BarNumber); curB = curB.NextBar)
            {
                int curWidth = curB.PosX.RightLastSentOut;
                total += curWidth;
                barWidths.Add(curWidth);
            }
            return total;
        }

        #endregion



        #region MISC

        /// <summary>
        /// True only for the top class, 2.
        /// </summary>
        public static bool SuitableForOffsettingX_type(IMusObjPlaceHolder obj) 
        {
            return Arranger_Control.SuitableForOffsettingX_type_Byte(obj) == 2;
        }

        /// <summary>
        /// Sorts an object into 0, 1 or 2 for horizontal offsetting. Hidden objects, stems, beam
        /// parts and verses give 0. Arpeggios, rests, marks spanning a range, most text marks and
        /// flags give 1. Single-beat marks, vertical lines and other objects give 2.
        /// </summary>
        public static byte SuitableForOffsettingX_type_Byte(IMusObjPlaceHolder obj)
        {
            if (obj.DontDraw)
            {
                return 0;
            }

            byte ret = 2;
            if (obj is MusObj_MarkType)
            {
                MusObj_MarkType m = obj as MusObj_MarkType;
                if (m is Mark)
                {
                    MarkType mt = (m as Mark).Marktype;
                    if (mt == MarkType.NOTESTEM_UPDOWN || mt == MarkType.NOTESTEM_DOWNUP || mt == MarkType.CURVEDSTEM || mt == MarkType.STRAIGHTSTEM || m.DontDraw)
                    { // keep these even though they don't involve symbols for AA thing else they could end up within a stem (in a text mark), which overcomplicates a lot of things!
                        ret = 0;
                    }
                    else if (mt == MarkType.ARPEGGIOBRACKET || mt == MarkType.ARPEGGIOARROW)
                    {
                        ret = 1;
                    }
                    else if (mt == MarkType.REST)
                    {
                        ret = 1;
                    }
                    else if (!GenMethods.BeatEquals(obj.VR.Beat_Arrange_From, obj.VR.Beat_Arrange_To))
                    {
                        // A mark whose arrange range spans more than one beat position is limited
                        // to 1.
                        ret = 1;
                    }
                    else
                    {
                        // can stay as 2
                    }
                }
                else if (m is TextMark)
                {
                    // Text mark kinds not listed here throw, so a new kind needs a case.
                    switch ((m as TextMark).TMType)
                    {
                        case TextMarkType.NormalText:
                        case TextMarkType.Volta:
                        case TextMarkType.Tie_Text:
                        case TextMarkType.Tuplet_TextNumber:
                            ret = 1;
                            break;
                        case TextMarkType.VerticalLine:
                            ret = 2;
                            break;
                        default:
                            throw new NotSupportedException("Text Mark type type not supported in this version");
                    }
                }
            }
            else if (obj is IMusObjPlaceHolder_TailExtension)
            {
                TailType tt = (obj as IMusObjPlaceHolder_TailExtension).TType;
                // The flag test and the beam test are independent ifs; any other tail type stays
                // at 2.
                if (tt == TailType.FalgOrTail)
                {
                    ret = 1;
                }
                if (tt == TailType.BeamContinuation || tt == TailType.BeamStart)
                { // keep these even though they don't involve symbols for AA thing else they could end up within a beam (in a text mark), which overcomplicates a lot of things!
                    ret = 0;
                }
            }
            else if (obj is MusObj && (obj as MusObj).Type == MusObj.MusObjType.Verse)
            {
                // Verse objects are never offset horizontally.
                ret = 0;
            }
            return ret;
        }

        /// <summary>
        /// Y-suitable items other than ranging marks can take part in their parent's AOI.
        /// </summary>
        public static bool SuitableForOffsettingY_CombiningWithParentAOI(IMusObjPlaceHolder obj)
        {
            return Arranger_Control.SuitableForOffsettingY(obj) && !(obj is Mark_Ranging);
        }

        /// <summary>
        /// Any drawn item that is not a rest.
        /// </summary>
        public static bool SuitableForOffsettingY(IMusObjPlaceHolder obj)
        {
            return !obj.DontDraw && !Arranger_Control.SuitableForOffsettingY_NonSiblingsOnly(obj);
        }

        /// <summary>
        /// Only rest marks.
        /// </summary>
        public static bool SuitableForOffsettingY_NonSiblingsOnly(IMusObjPlaceHolder obj)
        {
            return obj is Mark && (obj as Mark).Marktype == MarkType.REST;
        }



        /// <summary>
        /// Detemines whether this item counts as an 'aircraft object', which means that it can be horizontally arranged to be next to (
        /// caveat: unless already attached) one of its type, and that horizontally relative to a fixed object will be offset
        /// as normal (since these things count as movable, but can move into other music symbols (islands) e.g. notehead
        /// </summary>
        public static bool AAircraftObj(IMusObjPlaceHolder obj)
        {
            // Counts marks that are standalone or of priority below 3, provided they sit on a
            // single beat position. Grace noteheads also count; everything else does not.
            if (obj is Mark)
            {
                Mark m = obj as Mark;
                return ((m.Marktype.IsStandalone() || m.AutoArrangePriority < 3) 
                    && GenMethods.BeatEquals(obj.VR.Beat_Arrange_From, obj.VR.Beat_Arrange_To));
            }
            else if (obj is Notehead_Grace)
            {
                return true;
            }
            return false;
        }


        public static bool MustSitAboveAllItemsWithSmallerAAPs(IMusObjPlaceHolder obj)
        {
            // Standalone marks must sit above smaller priorities, except arpeggio, undulating
            // arrow and glissando types.
            if (obj is Mark)
            {
                Mark m = (obj as Mark);
                return m.Marktype.IsStandalone() && m.Marktype != MarkType.ARPEGGIOARROW && m.Marktype != MarkType.ARPEGGIOBRACKET && m.Marktype != MarkType.UNDULATINGARROW && m.Marktype !=  MarkType.GLISSANDO;
            }
            // Every object that is not a Mark gets the sit-above rule.
            return true;
        }


        /// <summary>
        /// Only stems are stack objects.
        /// </summary>
        public static bool AutoArrange_StackObj(IMusObjPlaceHolder obj)
        {
            bool ret = false;
            if (obj is Stem)
            {
                return true;
            }
            return ret;
        }

        public static Rect GetRect4HorizOffset(VR_MusObj contr, Rect aoi2BaseOn)
        {
            // For these objects, the rectangle keeps its X and width but takes the fixed large
            // vertical extent below, so in practice only horizontal extent decides overlaps.
            if (AAircraftObj(contr.MusicRepresentation))
            {
                return new Rect(aoi2BaseOn.X, -536870912d, aoi2BaseOn.Width, 1073741823d);
            }
            else
            {
                return aoi2BaseOn;
            }
        }

        public static Rect GetRect4VertOffset(VR_MusObj contr, Rect aoi2BaseOn)
        {
            // For stack objects, the rectangle keeps its top and height but takes the fixed large
            // horizontal extent below, so only vertical extent decides overlaps.
            if (AutoArrange_StackObj(contr.MusicRepresentation))
            {
                return new Rect(-536870912d, aoi2BaseOn.Top, 1073741823d, aoi2BaseOn.Height);
            }
            else
            {
                return aoi2BaseOn;
            }
        }
        #endregion
        #endregion



        #region ArrangeSingleItem

        /// <summary>
        /// Arranges the given objects as one batch at the first object's beat, bar and priority,
        /// using plain AOIs. The dictionaries are not cleared afterwards.
        /// </summary>
        public void PreArrange(IMusObjPlaceHolder[] currObjs)
        {
            // Dictionaries are built only for the objects' own bars, so obstacles from other bars
            // are only found through the unplaced-item path.
            Bar[] bars = currObjs.Select(a => a.VR.ParentContainer.b).Distinct().ToArray();
           AlreadyArranged = bars.ToDictionary(a => a, a => new List<VR_MusObj>());
           AlreadyArranged_Horiz = bars.ToDictionary(a => a, a => new Dictionary<VR_MusObj, RectangleInt>());
           AlreadyArranged_Vert = bars.ToDictionary(a => a, a => new Dictionary<VR_MusObj, RectangleInt>());

           // First throws on an empty array.
           IMusObjPlaceHolder f = currObjs.First();
           this.AutoArrangeMarks2_Rect(currObjs.Select(a => a.VR).ToArray(), f.beat, f.VR.ParentContainer.b, f.AutoArrangePriority, false);
        }

        /// <summary>
        /// Moves aoiToArrange clear of the given objects without touching them. It leaves all three
        /// dictionaries null, so another entry point has to refill them before any helper runs
        /// again.
        /// </summary>
        public void AutoArrangeSingleItem(VR_MusObj[] moveAwayFrom, VR_MusObj curr_move, ref RectangleInt aoiToArrange)
        {
            // The mover's bar is always included, because the obstacle lookup indexes it.
            Bar[] bars = moveAwayFrom.Select(a => a.ParentContainer.b).Concat(new Bar[] { curr_move.ParentContainer.b }).Distinct().ToArray();
            AlreadyArranged = bars.ToDictionary(a => a, a => new List<VR_MusObj>());
            AlreadyArranged_Horiz = bars.ToDictionary(a => a, a => new Dictionary<VR_MusObj, RectangleInt>());
            AlreadyArranged_Vert = bars.ToDictionary(a => a, a => new Dictionary<VR_MusObj, RectangleInt>());
            
            // count as arrange There Already as unmovable so as not to move off gaps
            foreach (VR_MusObj currO in moveAwayFrom)
            {
                RectangleInt horiz_rel2beat;
                RectangleInt vert_rel2beat;
                // Each obstacle is taken at its own arrange-from beat with group AOIs, and passing
                // true undoes its stored AutoArrangeMoved.
                GetAOIRelativeToBeat(currO.Beat_Arrange_From, currO.ParentContainer.b, currO, true, true, out horiz_rel2beat, out vert_rel2beat);
                // Registers each obstacle without adding it to the per-bar lists. Duplicate
                // entries in moveAwayFrom would make Dictionary.Add throw.
                this.ReinsertMovedAOIRects(currO.ParentContainer.b, currO.Beat_Arrange_From, null, currO, horiz_rel2beat, vert_rel2beat, false);
            }

            // Only the rectangle passed by ref changes; curr_move's stored shift is not updated.
            this.AutoArrangeMarks2_Rect(moveAwayFrom, curr_move, ref aoiToArrange);

            this.AlreadyArranged = null;
            this.AlreadyArranged_Horiz = null;
            this.AlreadyArranged_Vert = null;
        }

        #endregion
    }
}
