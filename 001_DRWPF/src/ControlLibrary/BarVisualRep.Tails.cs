/*
 * Builds and refreshes the tails hanging off note stems in a bar, for both real Stem objects and
 * MusObjPlaceHolder_Stem placeholders. RefreshTails_Grace and RefreshTails_AndDots_NonGrace take
 * grouped stems and pass each group to RefreshTails_NonGrace_GenericSub. That routine snapshots
 * the existing standard tails and suppresses AOI work on their stems and tails. It then either
 * reuses or creates one singular tail, or builds joined tails. Finally it lifts the suppression
 * and recalculates AOI only for stems whose tails changed. The remaining static helpers choose
 * stem pairs, classify two durations into connected-line levels and set checklist bookkeeping.
 */
using DRWPF.ControlLibrary;
using DRWPF.SydeRio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DRWPF.ControlLibrary
{
    using System.Xml.Schema;
    using static DRWPF.SydeRio.GenMethods;
    using static System.Math;
    using static System.Windows.HorizontalAlignment;
    using static System.Windows.Visibility;


    /// <summary>
    /// The VR (visual representation) of a complete bar of music
    /// </summary>
    public partial class BarVisualRep : SafeActionObjectDud, ISafeActionPerformer, IProtoSerialisable_HeirachialPostMod_BottomUp
    {
        /// <summary>
        /// Groups placeholder stems for the tuplet starting at tupStartsOn. With durTup below 1
        /// every matching stem lands in one group; otherwise each stem gets its own group. Example
        /// with durTup 1 and three stems: groups end up as [], [s1], [], [s2], [], [s3], [], and
        /// the clean-up loop leaves three single-stem groups.
        /// </summary>
        private List<StemGroup<MusObjPlaceHolder_Stem>> GetStemsGrouped_GuideNotes(float tupStartsOn, bool gracenotes)
        {
            // Item1 supplies the tuplet type used for filtering and group sizing; Item2 becomes
            // the tuplet-relative duration that picks the grouping mode below.
            var xb = TupType[tupStartsOn];
            var tt = xb.Item1;
            var durTup = DurationType2DurationTup(xb.Item2);

            // Only stems of the requested grace size and matching tuplet type are kept, minus the
            // empty stemless eighth symbol; sorting by beat keeps each group in time order.
            MusObjPlaceHolder_Stem[] arrayStems = 
                (from a in empties_stems
                 where a.MusicRepresentation.IsGraceNoteSize == gracenotes
                 where GetTupletType(a.MusicRepresentation.beat).Equals(tt, false, true, false)
                 where !((a.MusicRepresentation as IMusObjPlaceHolder_NoteType).SymbolType == Symbol.Eighth_Note_Empty_noDot_noStem)
                 select a.MusicRepresentation as MusObjPlaceHolder_Stem).OrderBy(a => a.GetBeat()).ToArray();

            var returnVal = new List<StemGroup<MusObjPlaceHolder_Stem>>();
            int i = 0;
            // This first group receives every stem when durTup is below 1; in the other mode it
            // stays empty and is removed later.
            returnVal.Add(new StemGroup<MusObjPlaceHolder_Stem>(tt.GroupsOf, tt.GroupedIn));

            for (int j = 0; j < arrayStems.Length; j++)
            {
                // durTup is computed once before the loop, so every stem takes the same branch.
                if (durTup < 1f)
                {
                    returnVal[i].Add(new StemDurPair<MusObjPlaceHolder_Stem>(durTup, arrayStems[j]));
                }
                else
                {
                    // Each stem is wrapped between fresh groups, so consecutive stems never share
                    // a group; the padding groups remain empty.
                    i++;
                    returnVal.Add(new StemGroup<MusObjPlaceHolder_Stem>(tt.GroupsOf, tt.GroupedIn));
                    returnVal[i].Add(new StemDurPair<MusObjPlaceHolder_Stem>(durTup, arrayStems[j]));
                    i++;
                    returnVal.Add(new StemGroup<MusObjPlaceHolder_Stem>(tt.GroupsOf, tt.GroupedIn));
                }
            }

            // rm empties
            for (int j = returnVal.Count - 1; j > -1; j--)
            {
                // Walking from the end keeps RemoveAt from shifting indices that are still to be
                // visited.
                if (!returnVal[j].Any()) returnVal.RemoveAt(j);
            }

            return returnVal;
        }

        /// <summary>
        /// Refresh tails for gracenotes
        /// </summary>
        /// <param name="beat"></param>
        private void RefreshTails_Grace(float beat)
        {
            // When SuppressTailGeneration is set, no tails are touched for this beat.
            if (!SuppressTailGeneration)
            {
                // reloop gracenote stems
                StemGroup<Stem> stemDetails = b.GetStemsGrouped_Grace(beat);

                // leave if nothing here
                if (stemDetails == null) return;

                // Grace stems are handled as one group with the real Stem and Tail types; an empty
                // group is ignored by the generic routine itself.
                RefreshTails_NonGrace_GenericSub<Stem, Tail>(stemDetails);
            }
        }

        /// <summary>
        /// Refresh tails for all xml stem shapes. Flam+Strike is managed after the general tails are done
        /// </summary>
        /// <param name="tupT"></param>
        private void RefreshTails_AndDots_NonGrace(TupletType tupT)
        {
            if (!SuppressTailGeneration)
            {
                // Dotting is set over the tuplet's notes and rests before any tails are rebuilt
                // for it.
                var stemsAndRests = b.GetTupletGroup_NotesAndRestsOnly(tupT);
                b.SetDotted(stemsAndRests);
                foreach (var stemDetails_Old in b.GetStemsGrouped_NonGrace(tupT))
                {
                    StemGroup<Stem> stemDetails;
                    // Each group is converted to a StemGroup<Stem> so the generic routine runs
                    // with the real Stem and Tail types.
                    stemDetails = StemGroup<Stem>.FromOld(stemDetails_Old);

                    RefreshTails_NonGrace_GenericSub<Stem, Tail>(stemDetails);
                }
            }
        }

        /// <summary>
        /// This assumes that the flamstrike top stem is the first one
        /// </summary>
        /// <param name="stemDetails"></param>
        private void RefreshTails_NonGrace_GenericSub<TStem, TTail>(StemGroup<TStem> stemDetails)
            where TStem : class, IMusObjPlaceHolder_StemExtension, IMusObjPlaceHolder_NoteType, IMusObjPlaceHolder

            where TTail : class, IMusObjPlaceHolder_TailExtension, IMusObjPlaceHolder_NoteType, IMusObjPlaceHolder
        {
            // An empty group changes nothing, so no suppression flags are toggled and no stem tops
            // are aligned.
            if (stemDetails.Any())
            {
                // Snapshot of each standard tail with its type and left parent as they were before
                // editing; UpdateStemAOIIfTrue compares against it afterwards.
                var existingStandardTails = new List<Tuple<TTail, TailType, TStem>>();
                foreach (var beat in stemDetails)
                {
                    // Suppression is switched on for every stem before any tail edit and undone
                    // with RollBack once all edits are done.
                    beat.Stemm.VR.suppressAOIRequestsAndCalcs.Suppress = true;
                    existingStandardTails.AddRange(
                        from tail in beat.Stemm.GetAllTails<TTail>()
                        where Tail.TailTypeIsStandardType(tail.TType)
                        select new Tuple<TTail, TailType, TStem>(item1: tail, item2: tail.TType, item3: tail.GetParentLeft() as TStem));
                }
                // A joined tail is found from both of its stems with the same tail, type and left
                // parent; tuple equality compares those items, so Distinct keeps one entry.
                existingStandardTails = existingStandardTails.Distinct().ToList();
                // The snapshotted tails are suppressed too, for the duration of the rebuild.
                existingStandardTails.ForEach(a => a.Item1.VR.suppressAOIRequestsAndCalcs.Suppress = true);

                // A lone stem, or a group whose beats all match, gets one singular tail built on
                // its first stem.
                if (stemDetails.Count == 1 || stemDetails.AllBeatsAreIdentical())
                {
                    // newCreated is false when an existing standard tail was reused; that tail is
                    // already attached, so nothing is added for it.
                    var newCreateState = GenerateTail_Singular(stemDetails[0].Stemm,
                                                               out bool newCreated,
                                                               out Tail flamStrike);
                    if (newCreated)
                    {
                        // A new real Tail is registered through b.AddTail, while a placeholder
                        // tail only needs a control created for it.
                        if (newCreateState is Tail) b.AddTail((Tail)newCreateState);
                        else GenerateControl4Tail(newCreateState as MusObjPlaceHolder_Tail);
                    }
                    // A flam strike tail is added whether or not the main tail was newly created.
                    if (flamStrike != null) b.AddTail(flamStrike);
                }
                else
                {
                    // Joined path: the returned list holds only newly created tails, because
                    // reused ones were rewired in place.
                    List<TTail> tailsReturned = GenerateTails_Joined<TStem, TTail>(stemDetails, stemDetails.groupedIn);

                    // add new tails to bar collection first, or make controls
                    if (typeof(TTail) == typeof(Tail))
                    {
                        // Real tails go to b.AddTails.
                        b.AddTails(tailsReturned.Select(a => a as Tail));
                    }
                    else
                    {
                        // Placeholder tails are given a VR_Tail control positioned at b.PosX and
                        // added through AddObj.
                        foreach (TTail a in tailsReturned)
                        {
                            VR_Tail new_VR_Tail = new VR_Tail(this,
                                                              (Tail)null,
                                                              a as MusObjPlaceHolder_Tail,
                                                              b.PosX);

                            AddObj(new_VR_Tail, true);
                        }
                    }
                }
                // Real stems only. The first stem's grace size decides which clean-up runs for the
                // whole group.
                if (typeof(TStem) == typeof(Stem))
                {
                    if (stemDetails[0].Stemm.IsGraceNoteSize)
                        foreach (var k in stemDetails) (k.Stemm as Stem).RemoveUneededFlamStrike();
                    else
                        foreach (var k in stemDetails) (k.Stemm as Stem).UpdateAOIDependantRollTailType();
                }

                // Tail suppression is lifted before the stems are rolled back, so later
                // recalculations see tails in their normal state.
                existingStandardTails.ForEach(a => a.Item1.VR.suppressAOIRequestsAndCalcs.Suppress = false);
                for (int i = 0; i < stemDetails.Count; i++)
                {
                    // save time - clean up anything that's been updated
                    var currstem = stemDetails[i];
                    currstem.Stemm.VR.suppressAOIRequestsAndCalcs.RollBack();
                    // CalcAOI runs only when some standard tail on the stem passes
                    // UpdateStemAOIIfTrue, so stems whose tails were left unchanged skip the
                    // recalculation.
                    if (currstem.Stemm.GetAllTails<TTail>().Where(a => Tail.TailTypeIsStandardType(a.TType)).Any(b => UpdateStemAOIIfTrue(existingStandardTails, b, currstem.Stemm)))
                        currstem.Stemm.VR.CalcAOI();
                }

                // Stem tops are aligned once per group, keyed on the first stem's beat.
                AlignStemTops_Request(stemDetails[0].Stemm.beat, false);
            }
        }

        #region LINQ: UpdateStemAOI
        /// <summary>
        /// Returns false only when tail a is in the snapshot with the same left parent and type, no
        /// snapshotted tail of par is disposed, and no snapshotted tail of par has changed its left
        /// parent. Example: a stem whose single tail was retyped from its old type returns true and
        /// gets CalcAOI.
        /// </summary>
        private static bool UpdateStemAOIIfTrue<TStem, TTail>(List<Tuple<TTail, TailType, TStem>> existingStandardTails,
                                                              TTail a,
                                                              TStem par)
            where TStem : class, IMusObjPlaceHolder_StemExtension, IMusObjPlaceHolder_NoteType, IMusObjPlaceHolder
            where TTail : class, IMusObjPlaceHolder_TailExtension, IMusObjPlaceHolder_NoteType, IMusObjPlaceHolder
        {
            // Matching is by reference, so a tail created during this rebuild finds no entry and
            // falls through to true.
            var quickcheck = existingStandardTails.FirstOrDefault(b => b.Item1 == a);
            // An existing tail with the same left parent and type as before counts as unchanged
            // unless a disposed or reparented tail belonged to this stem.
            if (quickcheck != null && (object)a.GetParentLeft() == quickcheck.Item3 &&
                quickcheck.Item2 == a.TType)
            {
                if (!existingStandardTails.Any(b => b.Item1.IsDisposed && b.Item3 == par))
                    return existingStandardTails.Any(b => b.Item3 == par && (object)b.Item1.GetParentLeft() != b.Item3);
            }
            return true;
        }
        #endregion LINQ: UpdateStemAOI

        /// <summary>
        ///  Create or update tails
        /// </summary>
        private static void GenerateTails_Joined_Make<TStem, TTail>(StemGroup<TStem> listOfStemDetails,
                                                                    List<TTail> returnVal,
                                                                    List<ChecklistItem> checklist,
                                                                    int i,
                                                                    VR_Stem currControl,
                                                                    ConnectedTailDetails dets,
                                                                    int pair)
            where TStem : class, IMusObjPlaceHolder_StemExtension, IMusObjPlaceHolder_NoteType, IMusObjPlaceHolder
            where TTail : class, IMusObjPlaceHolder_TailExtension, IMusObjPlaceHolder_NoteType, IMusObjPlaceHolder
        {
            // Connects stem i to stem pair, reusing a standard tail already on stem i when
            // possible. Otherwise it builds a new tail and appends it to returnVal. Both checklist
            // entries are then marked as connected to each other.
            TTail newTail;
            // With the partner to the right, the tail to reuse is one whose left parent is stem i.
            // With the partner to the left, it is one whose right parent is stem i, or any
            // standard tail whose type is not none.
            if (pair > i)
            {
                newTail = listOfStemDetails[i].Stemm.GetAllTails<TTail>()
                    .FirstOrDefault(a =>
                        Tail.TailTypeIsStandardType(a.TType) &&
                        a.GetParentLeft() == listOfStemDetails[i].Stemm);
            }
            else
            {
                newTail = listOfStemDetails[i].Stemm.GetAllTails<TTail>()
                    .FirstOrDefault(a =>
                        Tail.TailTypeIsStandardType(a.TType) &&
                       (a.GetParentRight() == listOfStemDetails[i].Stemm || a.TType != TailType.none));
            }
            // A reused tail is turned into a connected tail by clearing its singular type and
            // setting the three line states from dets. Its parents become stem i followed by stem
            // pair.
            if (newTail != null)
            {
                newTail.SetTType(TailType.none);
                newTail.SetTTypeConn(dets.Line8th, dets.Line16th, dets.Line32nd);

                var GN_ObjStemParents = new IMusObjPlaceHolder_StemExtension[]
                    { listOfStemDetails[i].Stemm, listOfStemDetails[pair].Stemm };
                newTail.SetParents(GN_ObjStemParents);
            }
            else
            {
                // New tails depend on the stem type: real stems are looked up through checklist
                // indexInList on both sides. Placeholders take currControl's stem as the first
                // parent. Any other stem type throws.
                if (typeof(TStem) == typeof(Stem))
                {
                    newTail = new Tail(dets.Line8th,
                                       dets.Line16th,
                                       dets.Line32nd,
                                       listOfStemDetails[checklist[i].indexInList].Stemm as Stem,
                                       listOfStemDetails[checklist[pair].indexInList].Stemm as Stem) as TTail;
                }
                else if (typeof(TStem) == typeof(MusObjPlaceHolder_Stem))
                {
                    newTail = new MusObjPlaceHolder_Tail(dets.Line8th,
                                       dets.Line16th,
                                       dets.Line32nd,
                                       currControl.MusicRepresentation as MusObjPlaceHolder_Stem,
                                       listOfStemDetails[checklist[pair].indexInList].Stemm as MusObjPlaceHolder_Stem) as TTail;
                }
                else throw new NotSupportedException("Unexpected type");

                // Only newly built tails go into returnVal, matching the caller's registration of
                // new tails only.
                returnVal.Add(newTail);
            }

            // Earlier entries for the same partner are removed before adding one marked true, so
            // each partner appears once per side after this call.
            checklist[i].connectedTo.RemoveAll(a => a.Item1 == pair);
            checklist[i].connectedTo.Add(new Tuple<int, bool>(pair, item2: true));
            checklist[i].tailCreated.Add(newTail);

            checklist[pair].connectedTo.RemoveAll(a => a.Item1 == i);
            checklist[pair].connectedTo.Add(new Tuple<int, bool>(i, item2: true));
            checklist[pair].tailCreated.Add(newTail);
        }

        /// <summary>
        /// Maps highestLevelOfSim to connected line states. 1, 2 and 4 leave all lines at their
        /// defaults. 8 sets Line8th, 16 sets Line8th and Line16th, and 32 sets all three. Any other
        /// value, including 0, throws NotSupportedException.
        /// </summary>
        private static Tail SetConnStemVals(Stem stemLeft,
                                                    Stem stemRight,
                                                    List<ChecklistItem> checklist,
                                                    int i,
                                                    int pair,
                                                    byte highestLevelOfSim,
                                                    TailConnectedLineState setTo)
        {
            var details = new ConnectedTailDetails();

            switch (highestLevelOfSim)
            {
                case 1:
                case 2:
                case 4:
                    break;
                case 8:
                case 16:
                case 32:
                    // Example with 16: the first test fails, so Line32nd keeps its default, while
                    // Line16th and Line8th get setTo.
                    if (highestLevelOfSim == 32) details.Line32nd = setTo;
                    if (highestLevelOfSim != 8) details.Line16th = setTo;
                    details.Line8th = setTo;
                    // For line-drawing levels both stems are flagged tailDrawn and record each
                    // other with false, unlike the true entries written in
                    // GenerateTails_Joined_Make.
                    checklist[i].tailDrawn = true;
                    checklist[i].connectedTo.Add(new Tuple<int, bool>(pair, false));
                    checklist[pair].tailDrawn = true;
                    checklist[pair].connectedTo.Add(new Tuple<int, bool>(i, false));
                    break;
                default:
                    throw new NotSupportedException("Note duration not supported in this version");
            }

            // A new Tail is returned even for levels 1 to 4, carrying default line states.
            return new Tail(details.Line8th,
                            details.Line16th,
                            details.Line32nd,
                            stemLeft,
                            stemRight);
        }

        /// <summary>
        /// Generic counterpart for any stem type: it applies the same level mapping and checklist
        /// updates, but returns only the line details and leaves tail construction to the caller.
        /// </summary>
        private static ConnectedTailDetails SetConnStemVals<T>(T stemLeft,
                                                    T stemRight,
                                                    List<ChecklistItem> checklist,
                                                    int i,
                                                    int pair,
                                                    byte highestLevelOfSim,
                                                    TailConnectedLineState setTo)
        where T : IMusObjPlaceHolder_StemExtension, IMusObjPlaceHolder_NoteType, IMusObjPlaceHolder
        {
            var details = new ConnectedTailDetails();

            switch (highestLevelOfSim)
            {
                case 1:
                case 2:
                case 4:
                    break;
                case 8:
                case 16:
                case 32:
                    if (highestLevelOfSim == 32) details.Line32nd = setTo;
                    if (highestLevelOfSim != 8) details.Line16th = setTo;
                    details.Line8th = setTo;
                    checklist[i].tailDrawn = true;
                    checklist[i].connectedTo.Add(new Tuple<int, bool>(pair, false));
                    checklist[pair].tailDrawn = true;
                    checklist[pair].connectedTo.Add(new Tuple<int, bool>(i, false));
                    break;
                default:
                    throw new NotSupportedException("Note duration not supported in this version");
            }
            return details;
        }

        /// <summary>
        /// Chooses which neighbour stem i connects to. The first pairs with the second, so at least
        /// two stems are required. The last pairs with its predecessor, and a middle grace stem
        /// pairs with the next one. Other middle stems pair with the previous stem unless their
        /// duration differs from it and is at least the next one. Example durations 0.5, 0.25, 0.25
        /// at i = 1: it differs from 0.5 and equals 0.25, so the pair is 2.
        /// </summary>
        private static int FindIndexOfPair<T>(StemGroup<T> listOfStemDetails,
                                              int i)
            where T : IMusObjPlaceHolder, IMusObjPlaceHolder_StemExtension
        {
            int iPair;
            if (i == 0)
            {
                iPair = 1;
            }
            else if (i == listOfStemDetails.Count - 1)
            {
                iPair = i - 1;
            }
            else if (listOfStemDetails[0].Stemm.IsGraceNoteSize)
            {
                iPair = i + 1;
            }
            else
            {
                iPair = i - 1;
                float test = listOfStemDetails[i].Duration_tup;
                if (!test.BeatEquals(listOfStemDetails[iPair].Duration_tup) &&
                    test.BeatLargerThanOrEqual(listOfStemDetails[i + 1].Duration_tup))
                {
                    iPair = i + 1;
                }
            }

            return iPair;
        }
        #region Create or Update and rebuild __ Delegates by Subject
        /// <summary>
        /// generates and passes current Tail Parent
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="stemdetails"></param>
        /// <returns></returns>
        private IMusObjPlaceHolder_TailExtension GenerateTail_Singular<T>(T stemdetails,
                                                                          out bool newCreated,
                                                                          out Tail flamStrike)
        where T : IMusObjPlaceHolder_NoteType, IMusObjPlaceHolder_StemExtension, IMusObjPlaceHolder
        {
            // Keeps one singular tail on the stem. The first existing standard tail is reused,
            // detached from any right partner and retyped, and any further standard tails are
            // DeepDispose'd. Without an existing tail, a new Tail or placeholder tail is created.
            // A flam strike tail is built separately when the chosen type requires it.
            IMusObjPlaceHolder_TailExtension returnval;
            var gmpe = stemdetails.GetAllTails();
            IMusObjPlaceHolder_TailExtension[] existingsensible = gmpe
                .Where(a => Tail.TailTypeIsStandardType(a.TType))
                .Select(a => a)
                .ToArray();
            bool requiresFlamStrike;
            // The type is computed from the gap to the next event, limited to the tuplet's span.
            TailType newTT = GetTailType4NewTail_Singular(stemdetails.beat,
                                                  stemdetails.GetTupType(),
                                                  stemdetails.IsGraceNoteSize,
                                                  isForPlaceholder: stemdetails is MusObjPlaceHolder_Stem,
                                                  tupletLimited: true,
                                                  out requiresFlamStrike);
            if (existingsensible.Any())
            {
                returnval = existingsensible.First();
                returnval.SetParents(new IMusObjPlaceHolder_StemExtension[2] { stemdetails, null });
                returnval.SetTType(newTT);

                for (int i = 1; i < existingsensible.Length; i++)
                    existingsensible[i].DeepDispose();
                newCreated = false;
            }
            else
            {
                if (stemdetails is Stem stemSur)
                {
                    returnval = new Tail(stemSur, newTT);
                }
                else
                {
                    returnval = new MusObjPlaceHolder_Tail(tt: newTT, stemdetails as MusObjPlaceHolder_Stem);
                }
                newCreated = true;
            }

            if (requiresFlamStrike)
                flamStrike = new Tail(stemdetails as Stem, TailType.FlamStrike);
            else
                flamStrike = null;
            return returnval;
        }
        /// <summary>
        /// Derives the tail type from the gap between beatReal and the next later stem or note, or
        /// the bar end when none follows. With tupletLimited the end is clipped to the tuplet's
        /// last timing break. The gap is then converted to tuplet duration and capped at
        /// GroupsOf_AsDurationTup when forceSplit is Yes. Example: beat 2.5, bar end 4.0, last
        /// break 3.0 gives a real gap of 0.5.
        /// </summary>
        private TailType GetTailType4NewTail_Singular(float beatReal, TupletType tt, bool isGraceNoteSized, bool isForPlaceholder, bool tupletLimited, out bool requiresFlamStrike)
        {
            #region calculate tails
            float dur_tup;
            float y;
            if (isForPlaceholder)
            {
                // Placeholder stems are searched instead of notes, because placeholders are not in
                // b.MyNotes.
                var duh = (MinOrNull(a=>a.MusicRepresentation.beat.BeatLargerThan(beatReal),   empties_stems, b => b.MusicRepresentation.beat));
                if (duh == null) y = b.TimeSig.EndOfBar; else y = duh.MusicRepresentation.beat;
            }
            else
            {
                var xb = b.MyNotes.MinBeatLargerThan(beatReal);
                if (xb == null) y = b.TimeSig.EndOfBar;
                else y = xb.beat;
            }
            if (tupletLimited) y = Min(y, tt.GetTimingBreaks_Real().Last());
            dur_tup = TupletType.RealDuration2TupletDuration(y - beatReal, tt);
            if (tt.forceSplit == ForceSplitOption.Yes && dur_tup > tt.GroupsOf_AsDurationTup)
                dur_tup = tt.GroupsOf_AsDurationTup;
            #endregion calculate tails
            return Tail.DurationTup2TailType_Singular(dur_tup, isGraceNoteSized, out requiresFlamStrike);
        }

        /// <summary>
        /// does no searching or creating, edits the tail passed
        /// </summary>
        /// <param name="tail2Edit"></param>
        /// <param name="beat"></param>
        /// <param name="isGraceNoteSized"></param>
        /// <param name="requiresFlamStrike"></param>
        private void EditTailType_Singular(IMusObjPlaceHolder_TailExtension tail2Edit, float beat, bool isGraceNoteSized, out bool requiresFlamStrike)
        {
            // Uses the raw beat gap to the next note, without tuplet conversion or a bar-end
            // fallback, so a later note must exist for beat.
            TailType newTT = Tail.DurationTup2TailType_Singular(b.MyNotes.MinBeatLargerThan(beat).beat - beat, isGraceNoteSized, out requiresFlamStrike);
            tail2Edit.SetTType(newTT);
        }
        #endregion Create or Update and rebuild __ Delegates by Subject
 
        /// <summary>
        /// Compares two durations after scaling dotted ones by two thirds. Each count is uni
        /// divided by the duration and rounded. It returns 0 unless the left count exceeds the
        /// right; otherwise the left count maps to a line level. Example with no8thsPerBeat 2:
        /// durations 0.25 and 0.5 give 4 and 2; 4 equals 2 times 2, so the result is 16.
        /// </summary>
        private static sbyte GetHighestLevelOfDifference(float dur1, float dur2, byte no8thsPerBeat)
        {
            if (Bar.SeeIfNoteNeeds2BDotted(dur1)) dur1 = 0.6666667f * dur1;
            if (Bar.SeeIfNoteNeeds2BDotted(dur2)) dur2 = 0.6666667f * dur2;
            float uni = 0.5f * no8thsPerBeat;
            // no8thsPerBeat / 2 and the other comparisons below use integer arithmetic on the byte
            // parameter, so an odd value rounds down.
            int gt8th_left = (byte)Math.Round((double)(uni / dur1));
            int gt8th_righ = (byte)Math.Round((double)(uni / dur2));
            sbyte pointingRight;
            if (gt8th_left > gt8th_righ)
            {
                if (gt8th_left < 1)
                    pointingRight = -1;
                else if (gt8th_left == no8thsPerBeat / 2)
                    pointingRight = 4; // 16th notes i.e. double 8th note
                else if (gt8th_left == no8thsPerBeat)
                    pointingRight = 8; // crotchets i.e. 8ths
                else if (gt8th_left == no8thsPerBeat * 2)
                    pointingRight = 16; // minims i.e. 16ths
                else if (gt8th_left == no8thsPerBeat * 4)
                    pointingRight = 32; // semibreves i.e. 32nd
                else if (gt8th_left == no8thsPerBeat * 8)
                    pointingRight = 64; // longs we don't support these yet (2 x semibreves)
                else
                    pointingRight = -1;
            }
            else
            {
                pointingRight = 0; // i.e. not pointing right
            }

            return pointingRight;
        }

        /// <summary>
        /// Finds the deepest line level two notes share, with the longer note governing through the
        /// smaller ratio. Example with no8thsPerBeat 2: durations 0.25 and 0.5 give ratios 4 and 2;
        /// the minimum 2 matches no8thsPerBeat, so the result is 8. Two 0.25 durations give 4 and
        /// level 16.
        /// </summary>
        private static byte GetHighestLevelOfSimilarity(float dur1, float dur2, float no8thsPerBeat)
        {
            // round to nearest 1/1000 (sometimes 2 triplet 8th notes add to make 2.000000001)
            dur1 = (float)Math.Round((double)dur1, 3);
            dur2 = (float)Math.Round((double)dur2, 3);
            // Dotted durations are reduced to their undotted value, so a dotted note shares lines
            // like its plain equivalent.
            if (Bar.SeeIfNoteNeeds2BDotted(dur1)) dur1 = 0.6666667f * dur1;
            if (Bar.SeeIfNoteNeeds2BDotted(dur2)) dur2 = 0.6666667f * dur2;
            float uni = 0.5f * no8thsPerBeat;
            var gt8th_left = uni / dur1;
            var gt8th_right = uni / dur2;
            var gt8th_min = Math.Min(gt8th_left, gt8th_right);
            byte hsim;
            #region compare result to hsim

            if (gt8th_min.BeatsEqual(no8thsPerBeat / 8))
                hsim = 1;
            else if (gt8th_min.BeatsEqual(no8thsPerBeat / 4))
                hsim = 2;
            else if (gt8th_min.BeatsEqual(no8thsPerBeat / 2))
                hsim = 4;
            else if (gt8th_min.BeatsEqual(no8thsPerBeat))
                hsim = 8;
            else if (gt8th_min.BeatsEqual(no8thsPerBeat * 2))
                hsim = 16;
            else if (gt8th_min.BeatsEqual(no8thsPerBeat * 4))
                hsim = 32;
            else
                hsim = 0;
            #endregion compare result to hsim
            return hsim;
        }

        /// <summary>
        /// Within one MassDelete safe action, every notehead's music object is prepared for
        /// disposal before any notehead and control is removed. EndSafeAction then closes the
        /// action.
        /// </summary>
        internal void MassDelete(VR_Notehead[] deleteMes)
        {
            StartSafeAction(default(UndoLevel), SafeActionType.MassDelete);
            foreach (var item in deleteMes) (item.MRGeneric as MusObj).Prepare4Disposal();
            foreach (var item in deleteMes) RemoveNoteheadAndControl(item);
            EndSafeAction();
        }

        /// <summary>
        /// Opens an InternalOnly safe action with a null undo level and leaves it open for the
        /// caller to end.
        /// </summary>
        public void StartSafeAction_InternalOnly()
        {
            StartSafeAction(default(UndoLevel?), SafeActionType.InternalOnly);
        }
    }
}
