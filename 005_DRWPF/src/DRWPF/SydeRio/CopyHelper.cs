/*
 * Copies a selection of music objects into a clipboard of CopyItem records and pastes them back
 * starting at a chosen bar and beat. Copy filters the selection through GetCopyable, which applies
 * each object's CopyRule and drops dependants whose parents are not also copied. It then turns the
 * survivors into CopyItems that carry a bar, beat and voice origin and are numbered by nextUCID.
 * Paste groups the clipboard by voice index and hands each group to Paste_Sub, which recreates
 * noteheads and rests, then grace notes, then ties and slurs, linking them through UCIDs.
 */
using DRWPF.ControlLibrary;
using System.Collections.Generic;
using System.Linq;

namespace DRWPF.SydeRio
{
    public class CopyHelper
    {
        public readonly ObservableCollection2<CopyItem> Clipboard = new ObservableCollection2<CopyItem>();
        Session Sess { get; set; }
        /// <summary>
        /// This counter hands each CopyItem created since the last ClearClipboard its own UCID; the
        /// UCIDs let Paste_Sub link created objects back to their parents.
        /// </summary>
        internal int nextUCID;

        public CopyHelper(Session session)
        {
            this.Sess = session;
        }

        public bool LegalToCopy(IEnumerable<MusObj> ms)
        {
            return GetCopyable(ms).Any();
        }
        public MusObj[] GetCopyable(IEnumerable<MusObj> ms)
        {
            // The list takes in the selection plus all of its AOI dependants, removes duplicates,
            // drops anything whose rule is CopyRule.None, and orders the rest by CopyRule value,
            // which is the order Copy later walks them in.
            List<MusObj> a = ms.SelectMany((a0) => a0.GetAllAOIDependants()).Concat(ms)
                .Distinct().Where(a0 => a0.GetCopyRule() != CopyRule.None).OrderBy(a0 => a0.GetCopyRule()).ToList();
            GetCopyable_ExcludeAloneOnly(a);
            List<MusObj> exclude = GetCopyable_GetExcludes(a);
            return a.Except(exclude).ToArray();
        }
        private static void GetCopyable_ExcludeAloneOnly(List<MusObj> mo)
        {
            for (int a = mo.Count - 1; a >= 0; a--)
            {
                if (mo[a].GetCopyRule() == CopyRule.CannotCopyAlone)
                {
                    mo.RemoveAt(a);
                }
            }
        }
        private List<MusObj> GetCopyable_GetExcludes(IEnumerable<MusObj> mo)
        {
            List<MusObj> exclude = new List<MusObj>();
            // Both passes add to the same exclude list, so a MustCopyChild item whose parent was
            // excluded in the MustCopyParent pass is excluded as well.
            GetCopyable_GetExcludes_Sub(mo, CopyRule.MustCopyParent,exclude);
            GetCopyable_GetExcludes_Sub(mo, CopyRule.MustCopyChild,exclude);
            return exclude;
        }
        private List<MusObj> GetCopyable_GetExcludes_Sub(IEnumerable<MusObj> mo, CopyRule cr, List<MusObj> exclude)
        {
            // An item is excluded when its parent, or for IOwnsParents any of its parents, is
            // missing from the candidate set or already excluded. Exclusions made earlier in this
            // loop count against later items.
            foreach(MusObj p in mo.Where(a => a.GetCopyRule() == cr))
            {
                bool add2exclude = false;
                if (p is Notehead_Grace)
                {
                    Notehead asNH = (p as Notehead_Grace).AssocNh;
                    if (!mo.Contains(asNH) || exclude.Contains(asNH))
                    {
                        add2exclude = true;
                    }
                }
                else if (p is IOwnsParents)
                {
                    IEnumerable<MusObj> pars = (p as IOwnsParents).GetParents().Select(a => a as MusObj);
                    if (!mo.ContainsAll(pars) || exclude.Any(a => pars.Contains(a)))
                    {
                        add2exclude = true;
                    }
                }
                else
                {
                    MusObj parent = p.GetParent() as MusObj;
                    if (!mo.Contains(parent) || exclude.Contains(parent))
                    {
                        add2exclude = true;
                    }
                }
                if (p is Mark_Ranging
                    && p.ParentBar != (p as Mark_Ranging).Bar_Left)
                {
                    add2exclude = true;//disallows copying ranging marks, 
                    //unless the bar being considered is the same as the bar 
                    //holding the 1st member of the range.
                }
                if (add2exclude)
                {
                    exclude.Add(p);
                }
            }
            return exclude;
        }
        public MusObj[] Copy(IEnumerable<MusObj> ms)
        {
            // The clipboard is wiped before any checks, so copying an empty or uncopyable
            // selection still leaves the clipboard empty.
            ClearClipboard();
            if (ms == null || !ms.Any())
            {
                return new MusObj[0];
            }
            MusObj[] copyable = GetCopyable(ms);
            // MustCopyChild items are left out here because they are stored later as attributes of
            // their owner rather than as top-level clipboard entries.
            MusObj[] onlyAutoNG = copyable.Where(a => a.GetCopyRule() != CopyRule.MustCopyChild).ToArray();
            if (!copyable.Any())
            {
                return copyable;
            }

            // The origin is the lowest bar number among the items, then the smallest beat within
            // that bar. For example, items at bar 3 beat 2.5, bar 3 beat 1 and bar 4 beat 0 give
            // firstBar 3 and first 1.
            int firstBar = onlyAutoNG.Min(a => a.ParentBar.BarNumber);
            float first = onlyAutoNG.Where(a => a.ParentBar.BarNumber == firstBar).Min(a => a.beat);
            Voice[] vs = ms.First().ParentBar.GetParentSection().GetAllVoices();
            // The origin voice is the voice, among the items' voices, that appears earliest in the
            // section's full voice list.
            Voice first_vs = GenMethods.Min(onlyAutoNG, a => vs.IndexOf(v1 => v1 == a.ParentBar.parentVoice)).ParentBar.parentVoice;
            Dictionary<int, CopyItem> UID2CopyItem_Dic 
                = new Dictionary<int, CopyItem>();
            foreach (MusObj mo in onlyAutoNG)
            {
                CopyItem done;
                CopyRule cr = mo.GetCopyRule();
                if (mo.VR is DRWPF.ControlLibrary.VR_Mark_Ranging_Tie)
                {
                    // This lookup needs both ends of the tie to have received CopyItems earlier in
                    // this loop; otherwise the dictionary indexer throws KeyNotFoundException.
                    CopyItem p = UID2CopyItem_Dic[(mo as Mark_Ranging).GetParent_LeftMost().UID];
                    CopyItem c = UID2CopyItem_Dic[(mo as Mark_Ranging).GetParent_RightMost().UID];
                    done = new CopyItem(firstBar, first, first_vs, mo, p, c, nextUCID);
                    nextUCID++;
                }
                else if (mo is Notehead_Grace)
                {
                    // The associated notehead must have been processed before the grace note so
                    // that its CopyItem exists under its UID.
                    CopyItem p = UID2CopyItem_Dic[(mo as Notehead_Grace).AssocNh.UID];
                    done = new CopyItem(firstBar, first, first_vs, (mo as Notehead_Grace), p, null, nextUCID);
                    nextUCID++;
                }
                else if (cr == CopyRule.CanCopyAlone || cr == CopyRule.CannotCopyAlone)
                {
                    done = new CopyItem(firstBar, first, first_vs, mo, null, null, nextUCID);
                    nextUCID++;
                }
                else
                {
                    // Items matching none of the branches above, for example MustCopyParent
                    // objects that are not ties or grace notes, get no clipboard entry and no UID
                    // mapping.
                    continue;
                }
                UID2CopyItem_Dic.Add(mo.UID, done);


                //Copy the copyable attributes:
                MusObj[] attributes = Copy_GetAttributes(mo);
                foreach (MusObj a in attributes)
                {
                    // Each attribute becomes a child CopyItem whose parent is the owner's item. It
                    // is kept in that item's Attributes list, not in Clipboard.
                    CopyItem aItem = new CopyItem(firstBar, first, first_vs, a, done, null, nextUCID);
                    nextUCID++;
                    done.Attributes.Add(aItem);
                }
                Clipboard.Add(done);
            }
            return onlyAutoNG; //archived copies, hence no selection.
        }
        private void ClearClipboard()
        {
            this.Clipboard.Clear();
            this.nextUCID = 0;
        }
        private MusObj[] Copy_GetAttributes(MusObj curM)
        {
            IEnumerable<MusObj> backless;
            // For noteheads and grace notes, the first roll-type tail on the associated stem is
            // copied along with the note's marks. Only candidates whose rule is MustCopyChild are
            // kept.
            if (curM is MusObj_NoteType)
            {
                MusObj_NoteType asNT = curM as MusObj_NoteType;
                backless = asNT.GetAllMarkDepsAndAssociatedMarks();
                if (asNT is Notehead || asNT is Notehead_Grace)
                {
                    Tail assocT = asNT.GetAssociatedStem().AOIDeps_Tails.FirstOrDefault(a => Tail.TailTypeIsRoll(a.TType));
                    if (assocT != null)
                    {
                        backless = backless.Concat(new MusObj[] { assocT });
                    }
                }
            }
            else
            {
                backless = curM.AOIDeps_MarkType_IEnum;
            }
            return backless.Where(a => a.GetCopyRule() == CopyRule.MustCopyChild).ToArray();
        }
        public void Paste(Bar startingBar, float startingBeat)
        {
            if (!Clipboard.Any())
            {
                return;
            }

            // A placeholder safe action is registered at the MultipleBarChangesButNotLyrics undo
            // level for the whole paste and deregistered once every voice group has been
            // processed.
            SafeActionObjectDud sa = new SafeActionObjectDud();
            Sess.SafeActionHelper_Global.RegisterSafeAction (sa, UndoLevel.MultipleBarChangesButNotLyrics);
            Voice[] vs = startingBar.GetParentSection().GetAllVoices();
            int firstVoiceIndex = vs.IndexOf(a => a == startingBar.parentVoice);
            // The target voices are the starting voice and every voice after it in the section.
            // For example, with four voices and a start in voice index 2, clipboard VoiceIndex 0
            // lands in voice 2, VoiceIndex 1 lands in voice 3, and VoiceIndex 2 or above is
            // skipped.
            Voice[] neededVoices = vs.SubArray_Ienum(firstVoiceIndex).ToArray();
            //Paste in all notes and marks:
            CopyItem[][] cop = Clipboard.GroupBy(a => a.VoiceIndex).Select(a => a.ToArray()).ToArray();
            List<MusObj> toClean = new List<MusObj>();
            foreach (CopyItem[] toPaste in cop)
            {
                int curIndex = toPaste.First().VoiceIndex;
                if (neededVoices.Length > curIndex)
                {
                    // Each group is pasted into the bar that has the starting bar's number in its
                    // target voice.
                    toClean.AddRange(Paste_Sub(neededVoices[curIndex].Bars[startingBar.BarNumber], startingBeat, toPaste).Values);
                }
            }
            Sess.SafeActionHelper_Global.DeRegisterSafeAction(sa);
        }
        public Dictionary<int, MusObj> Paste_Sub(Bar startingBar, float startingBeat, CopyItem[] items)
        {
            Dictionary<int, MusObj> UCID_To_Created_Map = new Dictionary<int, MusObj>();
            // The first pass creates the normal-size noteheads and rests. Grace notes and ties in
            // the later passes are attached only to objects recorded in UCID_To_Created_Map, so
            // this order matters.
            foreach (CopyItem p in items.Where(a => a.Item is MusObjPlaceHolder_Notehead && !a.Item.IsGraceNoteSize))
            {
                MusObjPlaceHolder_Notehead i = p.Item as MusObjPlaceHolder_Notehead;
                Bar dest;
                float remainder;
                // This turns the paste start plus the item's stored beat into a destination bar
                // and a beat within it. A null bar means the position falls outside the voice; in
                // that case the loop breaks, ending this pass for all remaining items.
                startingBar.parentVoice.GetBarAndBeat_EndOfBarDisallowed(startingBeat,
                    startingBar.BarNumber, p.Item.beat, out dest, out remainder);
                if (dest == null)
                {
                    break;
                }
                dest.VR.StartSafeAction(UndoLevel.MultipleBarChangesButNotLyrics);
                TupletType tupType = dest.VR.GetTupletType(remainder);
                MusObj_NoteType mo = null;
                if (SymbolAndEnumMethods.IsRest(i.SymbolType))
                {
                    // The beat is snapped to the closest timing that is legal for the tuplet at
                    // that spot. A rest is skipped, leaving mo null, when a note already sits on
                    // that exact beat.
                    float timing = tupType.GetLegalTimings_Real().Closest(remainder);
                    if (dest.MyNotes.Notes.All(a => !GenMethods.BeatEquals(a.beat, timing)))//can't add rest right on top of another note!
                        mo = DRWPF.ControlLibrary.Automation.AddRest(dest, timing, p.Item.GetLocationY().Line);
                }
                else
                {
                    float timing = tupType.GetLegalTimings_Real().Closest(remainder);
                    mo = DRWPF.ControlLibrary.Automation.AddNote(dest, timing, p.Item.GetLocationY().Line,i.SymbolType);
                }

                PostCreatedStuff(UCID_To_Created_Map, p, mo);
                dest.VR.EndSafeAction();
            }
            foreach (CopyItem p in items.Where(a => a.Item is MusObjPlaceHolder_Notehead && a.Item.IsGraceNoteSize))
            {
                MusObjPlaceHolder_Notehead i = p.Item as MusObjPlaceHolder_Notehead;
                // A grace note is recreated only when its notehead was created in the first pass
                // and accepts grace notes; otherwise it is silently dropped.
                if (UCID_To_Created_Map.ContainsKey(p.UCID_ParentL))
                {
                    Notehead toAttachTo = UCID_To_Created_Map[p.UCID_ParentL] as Notehead;
                    if (toAttachTo.LegalToAddGraceNotes())
                    {
                        Bar dest = toAttachTo.ParentBar;
                        dest.VR.StartSafeAction(UndoLevel.MultipleBarChangesButNotLyrics);
                        Notehead_Grace created = dest.GenerateGraceNote(toAttachTo);
                        PostCreatedStuff(UCID_To_Created_Map, p, created);
                        dest.VR.EndSafeAction();
                    }
                }
            }
            foreach (CopyItem p in items.Where(a=> a.Item is MusObjPlaceHolder_Mark && 
            ((a.Item as MusObjPlaceHolder_Mark).Marktype == MarkType.Slur
            || (a.Item as MusObjPlaceHolder_Mark).Marktype == MarkType.Tie)))
            {
                // A tie or slur is recreated only when both of its ends were created. Ties must
                // pass the notehead tie check and slurs the slur check, after which every
                // generated mark gets the copied Y offsets and position override.
                if (UCID_To_Created_Map.ContainsKey(p.UCID_ParentL) && UCID_To_Created_Map.ContainsKey(p.UCID_ParentR))
                {
                    MusObj_NoteType par_l = UCID_To_Created_Map[p.UCID_ParentL] as MusObj_NoteType;
                    MusObj_NoteType par_r = UCID_To_Created_Map[p.UCID_ParentR] as MusObj_NoteType;
                    MusObjPlaceHolder_Mark asMark = p.Item as MusObjPlaceHolder_Mark;
                    MarkType ty = asMark.Marktype;
                    bool legaFlag = ty == MarkType.Tie ? (par_l as Notehead).IsLegalToTieTo(par_r as Notehead) : (par_l as INoteheadOrGracenote).IsLegalToSlurTo(par_r);
                    if (legaFlag)
                    {
                        var lists = BarVisualRep.GenerateTieOrSlur(par_l, par_r, ty);
                        foreach (var kvp in lists)
                        {
                            kvp.Key.VR.YOffset = asMark.OffsetY;
                            VR_Mark_Ranging_Tie vrm = kvp.Key.VR as VR_Mark_Ranging_Tie;
                            vrm.YOffsetRight = asMark.OffsetY_RHS;
                            vrm.PositionOverride = asMark.PositionOverride;
                        }
                    }
                }
            }
            return UCID_To_Created_Map;
        }
        private void PostCreatedStuff(Dictionary<int, MusObj> UCID_To_Created_Map, CopyItem item, MusObj_NoteType made)
        {
            // A null object, such as a skipped rest, is not recorded, so grace notes, ties and
            // slurs that refer to its UCID are skipped as well.
            if (made != null)
            {
                UCID_To_Created_Map.Add(item.UCID, made);

                //Adjust pitch:
                Bar.SetPitch_Unsafe(made, item.P);

                //Apply attributes:
                Paste_ApplyAttributes(made, item);

                //Adjust symbol, if necessary:
                Symbol neededSymbol = (item.Item as MusObjPlaceHolder_Notehead).symbolType;
                if (!SymbolAndEnumMethods.IsRest(made.SymbolType)
                    && made.SymbolType != neededSymbol)
                {
                    bool changeNeeded = true;
                    // Whole and half notes change only if Legal4WholeOrHalfNote reports success
                    // and every tuplet in the bar that overlaps a target tuplet at this beat is an
                    // automatic one.
                    if (SymbolAndEnumMethods.IsWholeNote(neededSymbol) || SymbolAndEnumMethods.IsHalfNote(neededSymbol))
                    {
                        Bar b = made.ParentBar;
                        TupletType tt_curr = b.VR.GetTupletType(made.beat);
                        TupletType.Type neededType = SymbolAndEnumMethods.IsHalfNote(neededSymbol) ? TupletType.Type.Half1_nonTup : TupletType.Type.Whole1_nonTup;
                        TupletType target = new TupletType(neededType, made.beat);//hopefully legal
                        bool success_0150_wh, success_0150_hf;
                        Automation.Legal4WholeOrHalfNote(made, neededSymbol, out success_0150_wh, out success_0150_hf);
                        if (success_0150_wh || success_0150_hf)
                        {
                            changeNeeded = b.VR.GetTuplets().Where(a => a.OverlapsTuplet(target))
                                .All(a => b.TupletIsAuto(a));
                        }
                        else
                        {
                            changeNeeded = false;
                        }
                    }
                    else
                    {
                        // For other symbols, the symbol changes only when the families differ. The
                        // new symbol is the created note's symbol converted into the needed
                        // symbol's family, so a different symbol within the same family is left
                        // alone.
                        changeNeeded = !SymbolAndEnumMethods.SymbolFamilyTypesSame(neededSymbol, made.SymbolType);
                        if (changeNeeded)
                        {
                            neededSymbol = SymbolAndEnumMethods.ToFamily(made.SymbolType, SymbolAndEnumMethods.GetSymbolFamily(neededSymbol));
                        }
                    }
                    if (changeNeeded)
                    {
                        List<DRWPF.ControlLibrary.VR_Notehead> toChangeNowAssoc = new List<DRWPF.ControlLibrary.VR_Notehead>();
                        bool isLegal; //ignored.
                        Automation.SetSymbol(new MusObj_NoteType[] { made }, neededSymbol,
                            ref toChangeNowAssoc, out isLegal);
                    }
                }
            }
        }
        private void Paste_ApplyAttributes(MusObj mo, CopyItem ci)
        {
            foreach (CopyItem a in ci.Attributes)
            {
                MusObj mk;
                if (a.Item is MusObjPlaceHolder_Mark)
                {
                    MusObjPlaceHolder_Mark asMarkPh = a.Item as MusObjPlaceHolder_Mark;
                    // Mark types shared by all notes on a beat are created once per beat, GnOrder
                    // and type. Later notes in the same chord skip a mark that already exists.
                    if (SymbolAndEnumMethods.IsSharedByAllNotesOnSameBeat(asMarkPh.Marktype))
                    {
                        if (mo.ParentBar.MyMarks.Marks.Any(
                            m => GenMethods.BeatEquals(m.beat, mo.beat) && m.GnOrder == mo.GnOrder && m.Marktype == asMarkPh.Marktype))
                        {
                            //Mark already created (from another note choice earlier in loop on same beat).
                            continue;
                        }
                    }
                    mk = Automation.ApplyMark(asMarkPh.Marktype, new MusObj_NoteType[] { mo as MusObj_NoteType }).First(); //Vertical group
                    mk.VR.YOffset = asMarkPh.OffsetY;
                }
                else if (a.Item is MusObjPlaceHolder_Tail)
                {
                    Stem asStem = (mo as MusObj_NoteType).GetAssociatedStem();
                    // A roll tail is added to the note's stem. If none is created, that attribute
                    // and its own nested attributes are skipped.
                    Tail made = Automation.AddOrChangeRoll(((a.Item as MusObjPlaceHolder_Tail).TType), asStem, true);
                    if (made == null)
                    {
                        continue;
                    }
                    mk = made;
                }
                else
                {
                    continue;
                }
                // Recursion applies any attributes stored under this attribute's CopyItem to the
                // mark or tail just created.
                Paste_ApplyAttributes(mk, a);
            }
        }
    }
}
