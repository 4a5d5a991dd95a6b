/*
 * Works out where ranging marks may be placed on the loaded section, then drives the beat picker
 * that places them. For voltas and MMRs, per-voice minimum fragments are reduced to bars that are
 * legal in every voice, and then to the smallest ranges that no voice's fragment crosses. For
 * slurs, brackets and crescendos, each musician's pickable beats are indexed in order. Beats
 * inside existing related marks are blanked, the list is broken after volta endings, and it is
 * split into runs of at least two beats that are copied to every voice. AddSlurBracketCresc caches
 * those runs and restricts bars and beats while picking.
 */
using DRWPF.SydeRio;
using ProtoBuf;
using Sanford.Multimedia.Midi;
using ST;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DRWPF.ControlLibrary
{
    public partial class MainControl : Panel, ICustomRoutedEventBubbler<RoutedEventArgsCustom<IBubbleGetParent, ActionRequest>>, IBubbleGetParent, IDocumentComponentSurrogate, ISafeActionObject
    {
        /// <summary>
        /// A bar must be legal in all voices, not just the selected, for the selected voice
        /// </summary>
        static void AddVoltaOrMMR_GetLegalBars_Sub(List<Pair_Range_int>[] minSizeFragmentsByVoice, out int[] legalBars, out List<Pair_Range_int> minLegalFragments)
        {
            // Sized from the first voice of the first musician; an entry holds its own bar index
            // while legal and -1 once illegal.
            int[] legalBars_Working = new int[Session.SessionCurrent.LoadedSection.Music[0].Music[0].Bars.Count];

            //Step1: set legal/illegal for indivdual bars //27.05.23
            for (int bNo = 0; bNo < Session.SessionCurrent.LoadedSection.Music[0].Music[0].Bars.Count; bNo++)
                if (minSizeFragmentsByVoice.All(a => a.Any(range => range.From <= bNo && !(range.To < bNo))))
                    legalBars_Working[bNo] = bNo;
                else
                    legalBars_Working[bNo] = -1;
            //Step 2: Make illegal bars legal if, in their voice they are subsumed within a legal fragment        
            for (int bNo = 0; bNo < legalBars_Working.Length; bNo++)
                if (legalBars_Working[bNo] != -1)
                    foreach (var voice in minSizeFragmentsByVoice)
                        if (voice.Any(a => a.From <= bNo && !(a.To < bNo)))
                        {
                            // Only the first covering fragment is checked. Entries are cleared in
                            // place, so a bar cleared earlier in this loop can also clear later
                            // bars that share a fragment with it.
                            Pair_Range_int fragmentTheBarIsSubsumedInThisVoice = voice.First(a => a.From <= bNo && !(a.To < bNo));
                            for (int i = fragmentTheBarIsSubsumedInThisVoice.From; i <= fragmentTheBarIsSubsumedInThisVoice.To; i++)
                                if (legalBars_Working[i] == -1)
                                    legalBars_Working[bNo] = -1; //there is no way to have the set legal for this bar, that won't also clash with another set
                        }

            // Runs of consecutive legal bars, cut at every -1; e.g. [0,1,-1,3,4] gives [0,1] and
            // [3,4].
            var minSizeFragmentsByVoice_Corrected = GenMethods.SplitAndExclude(legalBars_Working, -1);
            legalBars = legalBars_Working.Where(a => a != -1).ToArray();      
            
            //step 3: Identify voice left most/right most limits in a bar, based on minSizeFragmentsByVoice_Corrected       
            minLegalFragments = new List<Pair_Range_int>();
            foreach (var legalFragment in minSizeFragmentsByVoice_Corrected)
            {
                // Each run is cut into consecutive ranges, starting at its first bar and
                // continuing until its last bar is covered.
                int legalFrom = legalFragment[0];

                while (legalFrom <= legalFragment.Last())
                {
                    int furthestAwayCurr;
                    int furthestAway = legalFrom;
                    do //find the bar furthest away from the start, where the fragmentss cni all overlap
                    {
                        furthestAwayCurr = furthestAway;
                        // Repeats until fixed: across voices, take the largest end of the fragment
                        // containing the current bar. E.g. voice A [0-1],[2-5] and voice B
                        // [0-3],[4-5] from bar 0 give 3, then 5, then 5 again, so the range is
                        // 0-5.
                        furthestAway = minSizeFragmentsByVoice.Max(a => a.First(range => range.WithinRange_Incl(furthestAwayCurr)).To);
                    } while (furthestAwayCurr != furthestAway);
                    minLegalFragments.Add(new Pair_Range_int(legalFrom, furthestAway));
                    // At loop exit furthestAwayCurr equals furthestAway, so the next range starts
                    // just after this one.
                    legalFrom = furthestAwayCurr + 1;
                }

            }

        }

        KeyValuePair<Bar, float>[][] AddRangingMark_IndexAllLegalBeatCombinations(Musician_Silverlight muso, MarkType mt)
        {
            // Sixteen beats per bar is only an initial capacity.
            var ret = new List<KeyValuePair<Bar, float>>(muso.Music[0].Bars.Count * 16);


            for (int c = 0; c < muso.Music[0].Bars.Count; c++)
            {
                Bar cur = muso.Music[0].Bars[c];
                // The beats selectable for this mark type are narrowed first;
                // CalculatePickableBeats then returns the candidate times used as (bar, beat)
                // entries.
                var limitedBeats = Automation.AddStandAloneMark_SplittingMarkOrSimilar_RestrictSelectableBeats(cur.VR, mt);
                float[] legalTimesCandidates; int[] noOfTimesBeatIsPickable;
                XLinkedPanel.CalculatePickableBeats(cur.VR, cur.PosX, limitedBeats, false, null, out noOfTimesBeatIsPickable, out legalTimesCandidates);
                ret.AddRange(legalTimesCandidates.Select(a => new KeyValuePair<Bar, float>(cur, a)));
            }
            //16.09.23
            AddRangingMark_IndexAllLegalBeatCombinations_ExcludeCresOverlaps(muso, ret, mt);
            // Volta breaks are inserted after overlap blanking because the blanking reads the bar
            // number of each entry it visits and does not check for default separators.
            AddRangingMark_IndexAllLegalBeatCombinations_BreakAtVoltaEndings(muso, ret);

            // Default entries act as separators; runs of one beat are dropped because a ranging
            // mark needs two beats, and each beat is repeated for the same-numbered bar in every
            // voice of the musician.
            return ret.ToArray().SplitAndExclude(default).Where(a => a.Length > 1).Select(frag =>  frag.SelectMany(item => muso.Music.Select(a => a.Bars[item.Key.BarNumber])
                .Select(a => new KeyValuePair<Bar, float>(a, item.Value))).ToArray()).ToArray();


        }

        //16.09.23
        static void AddRangingMark_IndexAllLegalBeatCombinations_ExcludeCresOverlaps(Musician_Silverlight muso, List<KeyValuePair<Bar, float>> legalBeats, MarkType mt)
        {
            // Only marks in the first voice that are related to the requested type are considered,
            // visited bar by bar.
            var allCreOrDims = muso.Music[0].Bars.SelectMany(a => a.MyMarks.Marks.Where(m => m.Marktype.MarkTypesAreRelated(mt)));

            // One cursor moves forward through the ordered beat list for all marks, merge-style,
            // and stops once the list is exhausted.
            int counter = 0;
            foreach (var cur in allCreOrDims)
            {
                var curBar = cur.ParentBar;
                var curBeat = cur.beat;
                // Skips beats before the mark's start bar and start beat.
                while (true)
                {
                    if (legalBeats[counter].Key.BarNumber < curBar.BarNumber)
                        { counter++; if (counter == legalBeats.Count) return; continue; }
                    else if (legalBeats[counter].Key.BarNumber == curBar.BarNumber && GenMethods.BeatSmallerThan(legalBeats[counter].Value, curBeat))
                        { counter++; if (counter == legalBeats.Count) return; continue; }
                    break;
                }

                // Blanks following beats in the mark's start bar that lie between its beat and
                // beat_to, as judged by BeatWithin.
                while (true)
                {
                    if (legalBeats[counter].Key.BarNumber == curBar.BarNumber && GenMethods.BeatWithin(legalBeats[counter].Value, curBeat, cur.beat_to))
                    {
                        legalBeats[counter] = new KeyValuePair<Bar, float>();
                        counter++; if (counter == legalBeats.Count) return; continue;
                    }
                    break;
                }
            }
        }

        static void AddRangingMark_IndexAllLegalBeatCombinations_BreakAtVoltaEndings(Musician_Silverlight muso, List<KeyValuePair<Bar, float>> legalBeats)
        {
            // Bar numbers of the right-hand bar of each volta ending, with duplicates removed.
            var voltasBack = muso.Music[0].Bars.SelectMany(a => a.MyMarks.Marks.Where(m => m.Marktype == MarkType.Volta_ENDING)).Select(a => (a as Mark_Ranging).Bar_Right.BarNumber).Distinct();
            int lastIdx = 0;
            foreach (var cur in voltasBack)
            {
                // Default separators are skipped, so the separator lands before the first beat of
                // the bar after the volta ending. Each search resumes from the previous insertion
                // point.
                int idx = GenMethods.IndexOf(legalBeats, a=> !a.Equals(default(KeyValuePair<Bar, float>)) && a.Key.BarNumber == cur + 1, lastIdx);
                if (idx != -1)
                { legalBeats.Insert(idx, default); lastIdx = idx; }
            }
        }
        void AddCrescendo_BeatPicked_Step2(MarkType mt, Tuple<BarVisualRep, float> timing_1, Tuple<BarVisualRep, float> timing_2)
        {
            //Step1: sort input args, so the left most one comes first//
            if (timing_1.Item1.b.BarNumber > timing_2.Item1.b.BarNumber || (timing_1.Item1.b == timing_2.Item1.b && GenMethods.BeatLargerThan(timing_1.Item2, timing_2.Item2)))
            { var tempTmg = timing_1; timing_1 = timing_2; timing_2 = tempTmg; }

            // Voices of this musician whose bars should receive the mark.
            var relevantVoicesON = (Automation.AddStandAloneMark_GetBarsToAddTo_ShouldAppearInEveryStave_OfThisMusoOnly(timing_1.Item1).Select(a => a.parentVoice));

            //!!!WARING: This code relies on the timing_1 being the the start point and timing_2 the end point

            int barNoL = timing_1.Item1.b.BarNumber;
            int barNoR = timing_2.Item1.b.BarNumber;
            var l = new List<TextMark>();
            var r = new List<TextMark>();

            foreach (var cur in relevantVoicesON)
            {
                // The crescendo is generated separately in each voice between the same two beats.
                Voice.GenerateCrescendo(mt, timing_1.Item2, timing_2.Item2, cur.Bars[barNoL], cur.Bars[barNoR], out List<KeyValuePair<MusObj_MarkType, Bar>> paths_markandbar);
                var allTmsMarks = paths_markandbar.Select(a => a.Key).Where(a => a is TextMark).Select(a => a as TextMark);

                // Picks the text marks the generation placed at the exact start and end beats, in
                // the left and right bars.
                l.Add(allTmsMarks.First(a => a.ParentBar.BarNumber == barNoL && GenMethods.BeatEquals(a.beat, timing_1.Item2)));
                r.Add(allTmsMarks.First(a => a.ParentBar.BarNumber == barNoR && GenMethods.BeatEquals(a.beat, timing_2.Item2)));


            }
            // Syncing is needed only when more than one voice received the mark.
            if (l.Count > 1)
            {
                TextMark.Sync(l);
                TextMark.Sync(r);
            }


            CancelBeatPickerMode();
        }

        public void AddSlurBracketCresc(MarkType mt)
        {
            var allLegalClickingSpots = AddSlurBracketCresc_GetAllLegalClickingSpots(mt);
            // Shows a notice and returns when no musician has a run of at least two legal beats.
            if (allLegalClickingSpots.Values.All(a => !a.Any()))
            {
                ChildWindowHelper.Show(new ConfirmationWindow(13), "AddSlurBracketCresc");
                return;
            }

            float[] allowedBeats = null;
            // The beat list is rebuilt only when the bar number or musician changes. Runs hold the
            // same beats for same-numbered bars in every voice, so a list cached from another
            // voice still fits.
            beatPickerMode_GetBeatsToRestrictTo = (old, newBc) =>
            {
                if (old == null || old.b.BarNumber != newBc.b.BarNumber || old.b.parentVoice.ParentMuso != newBc.b.parentVoice.ParentMuso)
                    allowedBeats = AddSlurBracketCresc_RestrictBeats(allLegalClickingSpots, newBc);
                return allowedBeats;
            };
            // Every bar in any run of any musician may be clicked.
            var allowedBars = allLegalClickingSpots.Values.SelectMany(a => a).SelectMany(a => a).Select(a => a.Key).Distinct().ToArray();
            BeatOrBarPickerMode_barIsLegal = b => allowedBars.Contains(b.b);
            beatPickerModeToDo_onbeatPicked_UndoLevel = UndoLevel.Musician_CreationOrDeletionOrInterpolation;
            beatPickerModeToDo_onbeatPicked_SAT = SafeActionType.AddCrescDim;
            beatPickerModeToDo_onbeatPicked = timing => AddSlurBracketCresc_BeatPicked_Step1(mt, allLegalClickingSpots, new Tuple<BarVisualRep, float>(timing.Item1, timing.Item2));
            BeatPickerMode_SetOnModeEndedToClearToolTip();
            // Slur starts and DIM_START prompt for the first beat; all other types prompt for the
            // second.
            var tooltip = mt == MarkType.SLUR_START_furhterInfo_BRACKET || mt == MarkType.SLUR_START_furhterInfo_LINE ? "Select the first beat of the mark" :
                mt == MarkType.DIM_START ? "Select the first beat of the mark" : "Select the second beat of the mark";
            SetToolTip(tooltip);
            StartBeatPickerMode(BeatPickerMode.Beats_On, false, null, null);
        }
        //performance optimised: 06.09.23
        public Dictionary<Musician_Silverlight, KeyValuePair<Bar, float>[][]> AddSlurBracketCresc_GetAllLegalClickingSpots(MarkType mt)
        {
            // Rebuilt in full on each call, with one entry per musician in the loaded section.
            Dictionary<Musician_Silverlight, KeyValuePair<Bar, float>[][]> allLegalClickingSpots = new Dictionary<Musician_Silverlight, KeyValuePair<Bar, float>[][]>(); //key is muso
            Session.SessionCurrent.LoadedSection.Music.ForEach(a => allLegalClickingSpots.Add(a, AddRangingMark_IndexAllLegalBeatCombinations(a, mt)));
            return allLegalClickingSpots;
        }

        static float[] AddSlurBracketCresc_RestrictBeats(Dictionary<Musician_Silverlight, KeyValuePair<Bar, float>[][]> allLegalClickingSpots, BarVisualRep newBc)
        {
            // Collects every beat of the clicked bar from all of its musician's runs.
            return allLegalClickingSpots[newBc.b.parentVoice.ParentMuso].SelectMany(a => a).Where(a => a.Key == newBc.b).Select(a => a.Value).ToArray();
        }
    }
}
