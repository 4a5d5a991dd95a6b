/*
 * Captures one copied musical object as a position-independent snapshot, so that it can be pasted
 * elsewhere. The object's position is stored as beats from the start of the selection, and its
 * voice as an offset from the earliest copied voice. Links to parent objects are kept as copy IDs
 * (UCID) rather than references, so tails and brackets can be reattached to the copies of their
 * parents. A parent's CopyItem must be built before its children, because a child reads the
 * parent's UCID and, for tails, the parent's Item. At paste time CalcPasteTupletIfLegal uses the
 * other items going into the same bar to decide whether this item is pasted parentless, into a new
 * auto tuplet, or converted to a manual tuplet.
 */
using DRWPF.ControlLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DRWPF.SydeRio
{
    public class CopyItem
    {
        public MusObjPlaceHolder Item;
        public List<CopyItem> Attributes = new List<CopyItem>();
        public CopyRule Type;

        public bool TupletTypeIsAuto;
        public bool SuitableTypeForTupletPaste;

        public int VoiceIndex;

        //For Pitch reference copying for modified pitchslur variants
        public Pitch P = null;

        // for reference identifying tails and brackets - every object gets a copypaste ucid. Parents are copied, and their ucids entered
        // on the children
        public int UCID;
        public int UCID_ParentL;
        public int UCID_ParentR;

        /// <summary>
        /// Objects other than tails, noteheads, rests, grace noteheads, marks and text marks get
        /// only Type. For those, Item stays null and the voice and parent fields keep their
        /// defaults. For a tail, parentLeft must be non-null because its Item is read.
        /// </summary>
        public CopyItem(int firstBarNo, float earliestSelectedItemToCopy, Voice earliestVoiceCopiedFrom, MusObj nh, CopyItem parentLeft, CopyItem parentRight, int myUCID)
        {
            Session s = nh.GetSession();
            UCID = myUCID;

            // This is the distance from the earliest selected item (at beat
            // earliestSelectedItemToCopy in bar firstBarNo) to this object, measured by its own
            // voice, so a paste can add it to any target beat.
            float beatsFromSelStart = nh.ParentBar.parentVoice.GetBeatsBetween(earliestSelectedItemToCopy, firstBarNo, nh.beat, nh.ParentBar.BarNumber);
            if (nh is Tail)
            {
                //we dont copy parentright because tail only has one parent
                Tail t = nh as Tail;
                Stem stm = t.GetParentLeft() as Stem;
                // The stem is rebuilt from the tail's left parent, which is cast to Stem, and is
                // attached to the notehead placeholder already made for parentLeft.
                MusObjPlaceHolder_Stem stml = new MusObjPlaceHolder_Stem(beatsFromSelStart, stm.GetTupType(), stm.StemDirection, stm.SymbolType, stm.GetLocationY(), stm.GetOffsetX(), stm.IsGraceNoteSize, parentLeft.Item as MusObjPlaceHolder_Notehead, s);
                // A slash tail keeps the Slashes type; any other tail stores its RollTarget in
                // that slot instead.
                Item = new MusObjPlaceHolder_Tail(t.TType == TailType.Slashes ? TailType.Slashes : t.RollTarget, stml);
            }
            else if (nh is Notehead || nh is Rest || nh is Notehead_Grace)
            {
                MusObj_NoteType h = nh as MusObj_NoteType;
                Item = new MusObjPlaceHolder_Notehead( h, beatsFromSelStart);
                Item.GnOrder = nh.GnOrder;
                // Grace noteheads are copied but never take part in tuplet paste decisions.
                SuitableTypeForTupletPaste = nh is Notehead || nh is Rest;
                P = h.GetPitch();
            }
            else if (nh is Mark)
            {
                Item = new MusObjPlaceHolder_Mark(nh as Mark, beatsFromSelStart);
            }
            else if(nh is TextMark)
            {
                Item = new MusObjPlaceHolder_TextMark(nh as TextMark, beatsFromSelStart);
            }
            else
            {
                Type = nh.GetCopyRule(); // required on non-tuplettable objects to make sure paste doesnt fail
                return;
            }

            TupletTypeIsAuto = nh.ParentBar.TupletIsAuto(nh.GetTupType());

            Type = nh.GetCopyRule();


            Voice[] allVoicesInParentSect = nh.ParentBar.parentVoice.ParentMuso.ParentSection.GetAllVoices();
            // The voice is stored relative to the earliest copied voice within the section. For
            // example, earliest voice at index 1 and this voice at index 3 gives 2.
            VoiceIndex = allVoicesInParentSect.IndexOf(a => ReferenceEquals(a, nh.ParentBar.parentVoice)) - allVoicesInParentSect.IndexOf(a => ReferenceEquals(a, earliestVoiceCopiedFrom));
            // With no parent, the parent UCID stays 0.
            if (parentLeft != null)
            {
                UCID_ParentL = parentLeft.UCID;
            }
            if (parentRight != null)
            {
                UCID_ParentR = parentRight.UCID;
            }
        }

        //calc type of tuplet paste to be used on the paste need to take the MusObjPlaceHolderNoteheadType and calc a MusObjNoteHeadType and test the
        //area of the proposed paste to see if its legal
        public TupletPasteRule CalcPasteTupletIfLegal(IEnumerable<Tuple<CopyItem, Bar, float>> allToBePasteInThisBar, Bar b, float proposedPasteBeat)
        {
            // Items not flagged as suitable (grace notes, marks, text marks, tails and the rest)
            // fall through to ParentLess at the end.
            if (SuitableTypeForTupletPaste)
            {
                MusObjPlaceHolder_Notehead nh = Item as MusObjPlaceHolder_Notehead;
                //really annoying - parentless or first not in tuplets function - need to see if it can fit into a tuplet - rests only are 'speciall'
                if (nh.symbolType.IsRest())
                {
                    // A rest is a candidate only when it is outside a tuplet and its written
                    // duration is at least as long as its tuplet type's total length. Every other
                    // rest ends as ParentLess.
                    if (!Item.TupType.IsATuplet)
                    {
                        if (GenMethods.BeatLargerThanOrEqual(SymbolAndEnumMethods.Symbol2Duration_NoteOrRestOnly(nh.symbolType, 1f, true), Item.TupType.TotalLengthReal))
                        {
                            //dont fit into one? attempt to create new tuplet with overlapped tup
                            TupletType target = new TupletType(Item.TupType.GroupsOf, Item.TupType.GroupedIn, Item.TupType.TotalLengthReal, proposedPasteBeat, Item.TupType.forceSplit, 0);

                            TupletType[] overlapped = b.VR.GetTuplets().Where(a=>a.OverlapsTuplet(target)).ToArray();
                            // The overlapped tuplets can be replaced only when all of them are
                            // auto tuplets.
                            if (overlapped.All(a => b.TupletIsAuto(a)))
                            {
                                //create new tuplet from overlapped
                                float affected_From = overlapped.First().timingStartOn;
                                float affected_To = overlapped.Last().timingStartOn + overlapped.Last().TotalLengthReal;

                                // The range, excluding its end points, must hold no existing note
                                // and no existing splitting mark. It must also hold no pending
                                // non-rest notehead or splitting mark at its proposed paste beat.
                                if (b.MyNotes.Notes.All(a => !GenMethods.BeatWithin_Exlusive(a.beat, affected_From, affected_To)) &&
                                    b.MyMarks.Marks.All(a => !a.Marktype.IsSplittingMark() || !GenMethods.BeatWithin_Exlusive(a.beat, affected_From, affected_To)) &&
                                    allToBePasteInThisBar.All(a => !ToBeAddedInIsAffected(affected_From, affected_To, a)))
                                {
                                    // The rule follows the source tuplet: a manual source gives
                                    // AutoToManual, and an auto source gives AutoToNewAuto.
                                    if (!TupletTypeIsAuto)
                                    {
                                        return TupletPasteRule.AutoToManual;
                                    }
                                    else
                                    {
                                        return TupletPasteRule.AutoToNewAuto;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // A non-rest note keeps tuplet grouping only if another item pasted into this
                    // bar has an equal tuplet type at a different beat. The item itself is
                    // excluded by the beat test. A lone note goes in parentless.
                    if (allToBePasteInThisBar.Any(a => a.Item1.Item.TupType.Equals(Item.TupType, forPaste: false, comparingLegalityAsTheyHaveBeenInTheSameLocation: true, ignoreForceSplit: false) && !GenMethods.BeatEquals(a.Item1.Item.beat, Item.beat)))
                    {
                        if (!TupletTypeIsAuto)
                        {
                            return TupletPasteRule.AutoToManual;
                        }
                        else
                        {
                            return TupletPasteRule.AutoToNewAuto;
                        }
                    }
                    else
                    {
                        return TupletPasteRule.ParentLess;
                    }
                }
            }
            return TupletPasteRule.ParentLess;// this includes splitting marks, which must be paste parentless
        }

        private bool ToBeAddedInIsAffected(float affected_From, float affected_To, Tuple<CopyItem, Bar, float> a)
        {
            // Only non-rest noteheads and splitting marks can block the range. Item3 holds the
            // beat the pending item is proposed to be pasted at.
            bool b = (a.Item1.Item is MusObjPlaceHolder_Notehead && !(a.Item1.Item as MusObjPlaceHolder_Notehead).symbolType.IsRest()) || (a.Item1.Item is MusObjPlaceHolder_Mark && (a.Item1.Item as MusObjPlaceHolder_Mark).Marktype.IsSplittingMark());
            bool c = GenMethods.BeatWithin_Exlusive(a.Item3, affected_From, affected_To);
            return b && c;
        }
    }
}
