/*
 * Captures one selected music object as a placeholder for copy and paste, and decides whether
 * pasting it should also create a tuplet. The constructor records the object's beat relative to
 * the earliest selected item, its voice offset from the earliest copied voice, its copy rule, and
 * the UCIDs of the items to its left and right. CalcPasteTupletIfLegal later compares this item
 * with the other items going into the same bar, and with the bar's existing tuplets, notes and
 * marks, to choose a TupletPasteRule.
 */
using DRWPF.ControlLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf; // for ProtoContract, ProtoMember
using System.Windows; // for Point etc.
using System.Windows.Media; // for TranslateTransform, and Point et al
using ST;
using ST.ControlLibrary;

namespace DRWPF.SydeRio
{
    public class CopyItem
    {
        /// <summary>
        /// Always starts as an empty list; the constructor adds nothing to it.
        /// </summary>
        public List<CopyItem> Attributes =  new List<CopyItem>();
        /// <summary>
        /// Stays null for object types the constructor does not handle, which return right after
        /// Type is set.
        /// </summary>
        public DRWPF.ControlLibrary.MusObjPlaceHolder Item;
        public CopyRule Type;

        public bool TupletTypeIsAuto;
        /// <summary>
        /// True only for noteheads and rests; grace notes, tails, marks and text marks leave it
        /// false, so CalcPasteTupletIfLegal returns Default for them.
        /// </summary>
        public bool SuitableTypeForTupletPaste = false;
        
        /// <summary>
        /// Offset of this item's voice from the earliest copied voice in the section's voice list,
        /// not an absolute index.
        /// </summary>
        public int VoiceIndex;
        /// <summary>
        /// Set only for noteheads, rests and grace notes; null otherwise.
        /// </summary>
        public Pitch P;


        public int UCID;
        /// <summary>
        /// Stays 0 when there is no left or right parent, or when the constructor returns early.
        /// </summary>
        public int UCID_ParentL;
        public int UCID_ParentR;
        
        public CopyItem(int firstBarNo, float earliestSelectedItemToCopy, Voice earliestVoiceCopiedFrom, MusObj nh, CopyItem parentLeft, CopyItem parentRight, int myUCID)
        {
            // Beat offset from the earliest selected item, counted from the first copied bar, so
            // items keep their spacing when pasted elsewhere.
            var sess = nh.GetSession();
            UCID = myUCID;
            float realBeat = nh.ParentBar.parentVoice.GetBeatsBetween(earliestSelectedItemToCopy, firstBarNo, nh.beat, nh.ParentBar.BarNumber);
            // A tail is stored with a new stem placeholder built from its parent stem and attached
            // to the left parent's notehead placeholder, so parentLeft must already hold a
            // notehead placeholder.
            if (nh is Tail)
            {
                var tail = nh as Tail;
                var parentStem = tail.GetParentLeft() as Stem;
                var stem = new MusObjPlaceHolder_Stem(
                    realBeat, 
                    parentStem.GetTupType(), 
                    parentStem.StemDirection, 
                    parentStem.SymbolType, 
                    parentStem.GetLocationY(), 
                    parentStem.GetOffsetX(), 
                    parentStem.IsGraceNoteSize, 
                    parentLeft.Item as MusObjPlaceHolder_Notehead, 
                    sess);
                // A buzz tail keeps the Buzz type; any other tail stores its roll target.
                Item = new MusObjPlaceHolder_Tail(
                    tail.TType == TailType.Buzz ? TailType.Buzz : tail.RollTarget,
                    stem);
            }
            else if (nh is Notehead || nh is Rest || nh is Notehead_Grace)
            {
                var noteHead = nh as MusObj_NoteType;
                Item = new MusObjPlaceHolder_Notehead(noteHead, realBeat);
                Item.GnOrder = nh.GnOrder;
                SuitableTypeForTupletPaste = nh is Notehead || nh is Rest;
                P = PitchMethods.GetPitch(noteHead);
            }
            else if (nh is Mark) Item = new MusObjPlaceHolder_Mark(nh as Mark, realBeat);
            else if (nh is TextMark) Item = new MusObjPlaceHolder_TextMark(nh as TextMark, realBeat);
            else
            {
                // Unhandled types keep only their copy rule; tuplet flag, voice offset and parent
                // UCIDs keep their defaults.
                Type = nh.GetCopyRule(); 
                return;
            }
            TupletTypeIsAuto = nh.ParentBar.TupletIsAuto(nh.GetTupType());
            Type = nh.GetCopyRule();

            var voices = nh.ParentBar.parentVoice.ParentMuso.ParentSection.GetAllVoices();
            // Example: the object's voice is at position 3 and the earliest copied voice at
            // position 1, so VoiceIndex is 2.
            VoiceIndex = voices.IndexOf(_ => _ == nh.ParentBar.parentVoice) - voices.IndexOf(_ => _ == earliestVoiceCopiedFrom);

            if (parentLeft != null) UCID_ParentL = parentLeft.UCID;
            if (parentRight != null) UCID_ParentR = parentRight.UCID;
        }

        /// <summary>
        /// Returns CreateNoCollide when this item's own tuplet was auto, CreateWithCollide when it
        /// was not, and Default when no tuplet should be made.
        /// </summary>
        public TupletPasteRule CalcPasteTupletIfLegal(IEnumerable<Tuple<CopyItem, Bar, float>> allToBePasteInThisBar, Bar b, float proposedPasteBeat)
        {
            if (SuitableTypeForTupletPaste)
            {
                var nh = Item as MusObjPlaceHolder_Notehead;
                // A rest qualifies only if its tuplet type is not yet a tuplet and its plain
                // duration is at least that type's total length.
                if (SymbolAndEnumMethods.IsRest(nh.symbolType))
                {
                    if (
                        !Item.TupType.IsATuplet &&
                        GenMethods.BeatLargerThanOrEqual(SymbolAndEnumMethods.Symbol2Duration_NoteOrRestOnly(nh.symbolType, 1, true), Item.TupType.TotalLengthReal)
                        )
                    {
                        // Places the rest's tuplet type at the proposed paste beat so it can be
                        // checked against the tuplets already in the bar.
                        var target = new TupletType(Item.TupType.GroupsOf, Item.TupType.GroupedIn, Item.TupType.TotalLengthReal, proposedPasteBeat, Item.TupType.forceSplit, BeamingRule.Default);
                        var overlaps = b.VR.GetTuplets().Where(a => a.OverlapsTuplet(target)).ToArray();
                        // Needs at least one overlapping tuplet, and every overlapping tuplet must
                        // be auto.
                        if (overlaps.Length > 0 &&
                            overlaps.All(a => b.TupletIsAuto(a)))
                        {
                            var affected_From = overlaps.First().timingStartOn;
                            // The affected span runs from the start of the first overlapping
                            // tuplet to the end of the last one.
                            var affected_To = overlaps.Last().timingStartOn + overlaps.Last().TotalLengthReal;


                            // Existing notes, splitting marks and incoming pasted items that fall
                            // strictly inside the span all block the tuplet.
                            var noteOkay =
                                b.MyNotes.Notes.All(a => !GenMethods.BeatWithin_Exlusive(a.beat, affected_From, affected_To));
                            var markOkay =
                                b.MyMarks.Marks.All(a => !SymbolAndEnumMethods.IsSplittingMark(a.Marktype) || !GenMethods.BeatWithin_Exlusive(a.beat, affected_From, affected_To));
                            var copyOkay =
                                allToBePasteInThisBar.All(a => !ToBeAddedInIsAffected(affected_From, affected_To, a));
                            
                            if (noteOkay && markOkay && copyOkay)
                            {
                                return TupletTypeIsAuto ? TupletPasteRule.CreateNoCollide : TupletPasteRule.CreateWithCollide;
                            }
                        }
                    }
                }
                else if(allToBePasteInThisBar.Any(
                            a =>
                            a.Item1.Item.TupType.Equals(Item.TupType, false, true, false)
                            && !GenMethods.BeatEquals(a.Item1.Item.beat, Item.beat)
                        ))
                {
                    return TupletTypeIsAuto ? TupletPasteRule.CreateNoCollide : TupletPasteRule.CreateWithCollide;
                }
                return TupletPasteRule.Default;
            }
            return TupletPasteRule.Default;
        }
        /// <summary>
        /// Uses the paste beat in Item3, not the item's copied beat, for the range test.
        /// </summary>
        private bool ToBeAddedInIsAffected(float affected_From, float affected_To, Tuple<CopyItem, Bar, float> a)
        {
            // basically, both the to be added thing must be notes or splitting symbols, and the division has to result in it being split
            var noteOK =
                a.Item1.Item is MusObjPlaceHolder_Notehead &&
                !SymbolAndEnumMethods.IsRest((a.Item1.Item as MusObjPlaceHolder_Notehead).symbolType) ||
                a.Item1.Item is MusObjPlaceHolder_Mark &&
                SymbolAndEnumMethods.IsSplittingMark((a.Item1.Item as MusObjPlaceHolder_Mark).Marktype);
            
            var inRange = GenMethods.BeatWithin_Exlusive(a.Item3, affected_From, affected_To);
            return noteOK && inRange;
        }
    }
    
}
