using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using DRWPF.ControlLibrary;
using DRWPF.HighLevel;

namespace DRWPF.SydeRio
{
    public class CopyHelper
    {
        //This is what appears in the temporary clipboard that we copy into
        //(note that more stuff may be added when changes happen to the piece)
        public readonly ObservableCollection2<CopyItem> Clipboard = new ObservableCollection2<CopyItem>();
        private Session Sess;
        internal int nextUCID = 0;


        public CopyHelper(Session session)
        {
            this.Sess = session;
        }

        //Is there anything copyable in the selected area?
        public Boolean LegalToCopy(IEnumerable<MusObj> ms)
        {
            return GetCopyable(ms).Any();
        }
        /// <summary>
        /// For a given selection, what stuff special stuff like slurs and triplets that would reasonably be 
        /// expected to be copied along with it does the user expect to be copied?
        /// </summary>
        public MusObj[] GetCopyable(IEnumerable<MusObj> ms)
        {
            // Dependants are gathered before DoNotCopy items are filtered out, so a dependant is
            // still considered even when the object that pulled it in is never copied. Sorting by
            // copy rule makes the later passes see items grouped in rule order.
            List<MusObj> retVal = ms.SelectMany(a => a.GetAllAOIDependants()).Concat(ms).Distinct().Where(a => a.GetCopyRule() != CopyRule.DoNotCopy).OrderBy(a => a.GetCopyRule()).ToList();

            //If there are two notes mutual notes, one of them should be getting ignored
            GetCopyable_ExcludeMutuals(retVal);

            //Notes that are intended to only be copied with other stuff, like slur ends, should be ignored if there's not other stuff there
            GetCopyable_ExcludeAloneOnly(retVal);

            List<MusObj> excludes = GetCopyable_GetExcludes(retVal);

            return retVal.Except(excludes).ToArray();
        }

        //Notes that are intended to only be copied with other stuff, like slur ends, should be ignored if there's not other stuff there
        private static void GetCopyable_ExcludeAloneOnly(List<MusObj> mo)
        {
            // Lone-only items are removed only when more than one Alone or WithOthers item is
            // present. A selection that reduces to a single such item keeps it.
            if (mo.Select(a=>a.GetCopyRule()).Where(a=>a == CopyRule.MustCopyAlone ||a == CopyRule.MustCopyWithOthers).Count() > 1)
            {
                for (int i = mo.Count - 1; i >= 0; i--)
                {
                    if (mo[i].GetCopyRule() == CopyRule.MustCopyAlone)
                    {
                        mo.RemoveAt(i);
                    }
                }
            }
        }

        //If there are two notes mutual notes, one of them should be getting ignored
        private static void GetCopyable_ExcludeMutuals(List<MusObj> mo)
        {
            List<MusObj_MarkType> remove = new List<MusObj_MarkType>();
            foreach (MusObj_MarkType cur in mo.OfType<MusObj_MarkType>())
            {
                if (!remove.Contains(cur))
                {
                    IEnumerable<MusObj_MarkType> syncBuds;
                    if (cur is TextMark)
                    {
                        TextMark asTm = cur as TextMark;
                        if (asTm.syncBuddy == null) { syncBuds = new TextMark[] { asTm }; }
                        else { syncBuds = asTm.syncBuddy.Items; }
                    }
                    else
                    {
                        Mark asMark = cur as Mark;
                        // Only free-standing marks take part in mutual exclusion. Marks owned by
                        // notes are dropped later with their parents.
                        if (asMark.GetCopyRule() != CopyRule.MustCopyWithOthers && asMark.GetCopyRule() != CopyRule.MustCopyAlone) { continue; }
                        syncBuds = NoteModifyingPanel.GetSiblings(new VR_MusObj[] { asMark.VR }).Select(a => a.MusicRepresentation as MusObj_MarkType).ToArray();
                    }

                    // When one mark and its synced siblings are all selected, only the copy in the
                    // topmost voice of the same muso is kept. That voice is the lowest VoiceIndex
                    // among the selected non-mark items, or the mark's own voice if there are
                    // none. This stops a mutual mark from being pasted once per voice.
                    syncBuds = syncBuds.Where(a => mo.Contains(a)).ToArray();
                    if (syncBuds.Count() >= 2) //If there are 2 of them in the selecction
                    {
                        Voice takeFromVoice = mo.Where(a => !(a is MusObj_MarkType) && a.ParentBar.parentVoice.ParentMuso == cur.ParentBar.parentVoice.ParentMuso).Select(a => a.ParentBar.parentVoice).Min_Safe(a => true, a => a.GetLocationDoc_Doc().VoiceIndex);
                        if (takeFromVoice == null || !syncBuds.Any(a => a.ParentBar.parentVoice == takeFromVoice)) { takeFromVoice = cur.ParentBar.parentVoice; }

                        IEnumerable<MusObj_MarkType> toRemove = syncBuds.Where(a => a.ParentBar.parentVoice != takeFromVoice);
                        remove.AddRange(toRemove);
                    }
                }
            }

            foreach (MusObj_MarkType cur in remove)
            {
                mo.Remove(cur);
            }

        }

        /// <summary>
        /// CopyWithOthers is checked before MustCopyWithParents because the second pass reads the
        /// excludes collected by the first. A child whose parent was excluded is excluded in turn,
        /// as long as parents come earlier in that order.
        /// </summary>
        private List<MusObj> GetCopyable_GetExcludes(IEnumerable<MusObj> mo)
        {
            List<MusObj> exclude = new List<MusObj>();

            // Anything is automatically excluded if its Notehead is not also to be copied
            GetCopyable_GetExcludes_Sub(mo, CopyRule.CopyWithOthers, exclude);
            GetCopyable_GetExcludes_Sub(mo, CopyRule.MustCopyWithParents, exclude);

            return exclude;
        }

        private List<MusObj> GetCopyable_GetExcludes_Sub(IEnumerable<MusObj> mo, CopyRule cr, List<MusObj> exclude)
        {
            foreach (MusObj cur in mo.Where(a => a.GetCopyRule() == cr)) //for each MusObj that follows the CopyRule we're currently looking at
            {
                bool addToExcludes = false;
                //This first bit is specifically talking about both the grace notes that are owned by noteheads, and the grace note/muso mark things that refer to their "parents"
                //In this case, we know the MusObj we're currently on is a grace not
                if (cur is Notehead_Grace)
                {
                    Notehead AssocNh = (cur as Notehead_Grace).AssocNh;
                    if (!mo.Contains(AssocNh) || exclude.Contains(AssocNh))
                    {
                        addToExcludes = true;
                    }
                }
                //In this case, we know the MusObj we're currently on is a muso mark
                else if (cur is IOwnsParents)//If the MusObject has a list of associated parents
                {
                    IEnumerable<MusObj> pars = (cur as IOwnsParents).GetParents().Select(a => a as MusObj);
                    if (!mo.ContainsAll(pars) || exclude.Any(a => pars.Contains(a)))
                    {
                        addToExcludes = true;
                    }
                }
                //And this part is all other objects that need an associated other object, and thus have an associated single parent
                else
                {
                    MusObj parent = cur.GetParent() as MusObj;
                    if (!mo.Contains(parent) || exclude.Contains(parent))
                    {
                        addToExcludes = true;
                    }
                }

                // A ranging mark is copied only from the bar holding its left end. This keeps a
                // slur or tie that spans several bars from being copied once for every bar it
                // crosses.
                if (cur is Mark_Ranging && cur.ParentBar != ((Mark_Ranging)cur).Bar_Left)
                {
                    addToExcludes = true;
                }

                //If none of the above were legal, exclude this one.
                if (addToExcludes)
                {
                    exclude.Add(cur);
                }

            }

            return exclude;
        }

        /// <summary>
        /// This method straight up puts whatever's legal to copy into the Clipboard variable
        /// </summary>
        public MusObj[] Copy(IEnumerable<MusObj> ms)
        {
            ClearClipboard();

            // The clipboard is cleared even when the selection is null or empty, so a failed copy
            // leaves nothing to paste.
            if (ms == null || !ms.Any()) { return new MusObj[0]; }

            MusObj[] ms2 = GetCopyable(ms);
            // Owned attributes are left out when finding the anchor bar, beat and voice. They are
            // copied only through their parents in Copy_GetAttributes.
            MusObj[] ms2NotAttributes = ms2.Where(a => a.GetCopyRule() != CopyRule.MustCopyWithParents).ToArray();         //Every non-owned item, to use for figuring out the definining location of the group of selected stuff

            if (!ms2.Any()) { return ms2; }

            // The anchor is the earliest bar, and then the earliest beat within that bar. Each
            // CopyItem is built against this anchor, so pasting keeps the relative positions.
            int firstBar = ms2NotAttributes.Min(a => a.ParentBar.BarNumber);
            float firstBeat = ms2NotAttributes.Where(a => a.ParentBar.BarNumber == firstBar).Min(a => a.beat);
            Voice[] allVoices = ms.First().ParentBar.GetParentSection().GetAllVoices();
            Voice topVoice = GenMethods.Min(ms2NotAttributes, a => allVoices.IndexOf(v1 => v1 == a.ParentBar.parentVoice)).ParentBar.parentVoice;
            Dictionary<int, CopyItem> madeSimplified = new Dictionary<int, CopyItem>();

            foreach (MusObj cur in ms2NotAttributes)
            {
                CopyRule rule = cur.GetCopyRule();
                CopyItem newMade;

                // Ties and slurs look up their end notes in madeSimplified, so those end notes
                // must have come earlier in ms2NotAttributes. The copy-rule ordering in
                // GetCopyable is what provides this. A missing entry throws KeyNotFoundException.
                if (cur.VR is VR_Mark_Ranging_Tie)
                {
                    CopyItem parentL = madeSimplified[((Mark_Ranging)cur).GetParent_LeftMost().UID];
                    CopyItem parentR = madeSimplified[((Mark_Ranging)cur).GetParent_RightMost().UID];
                    // Every CopyItem, attributes included, takes the next UCID. IDs stay unique
                    // within one clipboard, and ClearClipboard starts them again at 0.
                    newMade = new CopyItem(firstBar, firstBeat, topVoice, cur, parentL, parentR, nextUCID); nextUCID++;
                }
                else if (cur is Notehead_Grace)
                {
                    CopyItem parent = madeSimplified[((Notehead_Grace)cur).AssocNh.UID];
                    newMade = new CopyItem(firstBar, firstBeat, topVoice, cur as Notehead_Grace, parent, null, nextUCID); nextUCID++;
                }
                else if (rule != CopyRule.MustCopyWithOthers && rule != CopyRule.MustCopyAlone)
                {
                    // Items with any other rule, such as CopyWithOthers, are not added as
                    // top-level clipboard entries.
                    continue;
                }
                else
                {
                    newMade = new CopyItem(firstBar, firstBeat, topVoice, cur, null, null, nextUCID);
                    nextUCID++;
                }

                madeSimplified.Add(cur.UID, newMade);

                foreach (MusObj attribute in Copy_GetAttributes(cur))
                {
                    CopyItem att = new CopyItem(firstBar, firstBeat, topVoice, attribute, newMade, null, nextUCID);
                    nextUCID++;
                    newMade.Attributes.Add(att);
                }

                Clipboard.Add(newMade);
            }

            return ms2NotAttributes;
        }

        private void ClearClipboard()
        {
            Clipboard.Clear(); nextUCID = 0;
        }

        //Gets all of the attributes of a certain note that could possibly be relevant to copying
        private MusObj[] Copy_GetAttributes(MusObj curM)
        {
            IEnumerable<MusObj> rets;

            if (curM is MusObj_NoteType)
            {
                MusObj_NoteType curM2 = curM as MusObj_NoteType;
                rets = curM2.GetAllMarkDepsAndAssociatedMarks();
                if (curM2 is Notehead || curM2 is Notehead_Grace)
                {
                    // Of a note's stem tails, only the first roll tail is copied, and only for
                    // noteheads and grace notes.
                    Tail roll = curM2.GetAssociatedStem().AOIDeps_Tails.FirstOrDefault(a => Tail.TailTypeIsRoll(a.TType));
                    if (roll != null) { rets = rets.Concat(new MusObj[] { roll }); }
                }
            }
            else
            {
                rets = curM.AOIDeps_MarkType_IEnum;
            }

            // Only MustCopyWithParents dependants count as attributes. Other dependants are either
            // copied as top-level items or not at all.
            return rets.Where(a => a.GetCopyRule() == CopyRule.MustCopyWithParents).ToArray();
        }

        /// <summary>
        /// Like Copy, but pushes from the clipboard
        /// </summary>
        public void Paste(Bar startingBar, float startingBeat)
        {
            if (!Clipboard.Any()) { return; }

            //I think this is necessary for the tuplet paste to work. It's not a big deal if the changes don't happen all at once either.

            //The main problem this solves is that the undo framework currently doesn't always do a good job of detecting that something's changed when it pastes a "separated" item
            //in VR, if it needs to change tuplets while it's doing it. Because that will then result in those tuplees getting deleted in the middle of the paste operation

            SafeActionObjectDud saod = new SafeActionObjectDud();
            // A dud safe action is held open for the whole paste and released only after the new
            // selection is set. Each per-bar safe action inside Paste_Sub then nests inside it.
            Sess.SafeActionHelper_Global.RegisterSafeAction(saod, UndoLevel.UndoNothing, SafeActionType.MakeUndoable);

            Voice[] allVoices = startingBar.GetParentSection().GetAllVoices();
            int startingNum = allVoices.IndexOf(a => a == startingBar.parentVoice);
            Voice[] allVoicesAfter = allVoices.SubArray_Ienum(startingNum).ToArray();

            // Each group holds every clipboard item from one voice offset. The offset is read
            // against the voices from the paste target downward, so a clipboard copied from voices
            // 2 and 3 lands on the target voice and the voice after it.
            CopyItem[][] split = Clipboard.GroupBy(a => a.VoiceIndex).Select(a => a.ToArray()).ToArray();

            List<MusObj> Created = new List<MusObj>();

            foreach (CopyItem[] cur in split)
            {
                int VoiceIndex = cur.First().VoiceIndex;
                // Voice offsets that would run past the last voice of the section are dropped
                // without pasting.
                if (allVoicesAfter.Length > VoiceIndex)
                {
                    // The target bar is always found by the original starting bar's number, so
                    // every voice group begins pasting in the same bar as the top voice.
                    Created.AddRange(Paste_Sub(allVoicesAfter[VoiceIndex].Bars[startingBar.BarNumber], startingBeat, cur).Values);
                }
            }

            ModeManager.SetSelected(Created.Select(a => a.VR)); //Make whatever was pasted the new selection State

            Sess.SafeActionHelper_Global.DeRegisterSafeAction(saod);

            return;
        }

        public Dictionary<int, MusObj> Paste_Sub(Bar startingBar, float startingBeat, CopyItem[] items)
        {
            // Tuplets are adjusted before any note is created, because every note snaps to the
            // legal timings of whatever tuplet covers its beat at the moment it is added.
            Paste_ChangeTuplets(startingBar, startingBeat, items);

            Dictionary<int, MusObj> UCID_To_Created_Map = new Dictionary<int, MusObj>();

            //Notes in Non-grace sizes (normal paste behavior)
            foreach (CopyItem cur in items.Where(a => a.Item is MusObjPlaceHolder_Notehead && !a.Item.IsGraceNoteSize))
            {
                MusObjPlaceHolder_Notehead itm = cur.Item as MusObjPlaceHolder_Notehead;

                Bar newBar;
                float newBeat;
                startingBar.parentVoice.GetBarAndBeat_EndOfBarDisallowed(startingBeat, startingBar.BarNumber, cur.Item.beat, out newBar, out newBeat);

                // Notes are handled in clipboard order, so once one note runs past the end of the
                // document, every note after it in that group is skipped as well.
                if (newBar == null) { break; } //If we've gone past the end of the document, stop

                MusObj_NoteType made = null;

                newBar.VR.StartSafeAction(UndoLevel.UndoNothing, SafeActionType.MakeUndoable);
                TupletType tup = newBar.VR.GetTupletType(newBeat);

                if (itm.SymbolType.IsRest())
                {
                    // Positions are snapped to the closest legal timing of the target tuplet.
                    // Pasting into a bar with a different tuplet therefore moves items rather than
                    // rejecting them.
                    float closestLEgalBeat = tup.GetLegalTimings_Real(false).Closest(newBeat);
                    // A rest is skipped when any note or rest already sits on the snapped beat. In
                    // that case no entry is mapped for it, and its attributes are not pasted.
                    if (newBar.MyNotes.Notes.All(a => !a.beat.BeatEquals(closestLEgalBeat))) //If there isn't a rest occupying that beat
                    {
                        made = Automation.AddRest(newBar, closestLEgalBeat, cur.Item.GetLocationY().Line); //Make one
                    }
                }
                else
                {
                    float closestLegalBeat = tup.GetLegalTimings_Real(false).Closest(newBeat);
                    made = Automation.AddNote(newBar, closestLegalBeat, cur.Item.GetLocationY().Line, itm.SymbolType);
                }

                PostCreatedStuff(UCID_To_Created_Map, cur, made);

                newBar.VR.EndSafeAction();
            }

            //Now grace notes happen afterwards. Reason: Otherwise they'll calculate different positions based on the prescence or lack of their
            //parents when the created order is different from the order they're placed
            foreach (CopyItem cur in items.Where(a => a.Item is MusObjPlaceHolder_Notehead && a.Item.IsGraceNoteSize))
            {
                if (UCID_To_Created_Map.ContainsKey(cur.UCID_ParentL))
                {
                    Notehead parNot = UCID_To_Created_Map[cur.UCID_ParentL] as Notehead;
                    if (parNot.LegalToAddGraceNotes())
                    {
                        Bar parBar = parNot.ParentBar;
                        parBar.VR.StartSafeAction(UndoLevel.UndoNothing, SafeActionType.MakeUndoable);
                        Notehead_Grace made = parBar.GenerateGraceNote(parNot);

                        PostCreatedStuff(UCID_To_Created_Map, cur, made);

                        parBar.VR.EndSafeAction();
                    }
                }
            }

            //These are "mutual marks", i.e. ones where they both always appear together
            foreach (CopyItem cur in items.Where(a => a.Item is MusObjPlaceHolder_Mark && ((a.Item as MusObjPlaceHolder_Mark).Marktype == MarkType.TieFromThis || (a.Item as MusObjPlaceHolder_Mark).Marktype == MarkType.SlurFromThis)))
            {
                // A tie or slur is only rebuilt when both of its end notes were created in this
                // same voice group. Ends that landed in another voice group are never matched.
                if (UCID_To_Created_Map.ContainsKey(cur.UCID_ParentL) && UCID_To_Created_Map.ContainsKey(cur.UCID_ParentR))
                {
                    MusObj_NoteType parL = UCID_To_Created_Map[cur.UCID_ParentL] as MusObj_NoteType;
                    MusObj_NoteType parR = UCID_To_Created_Map[cur.UCID_ParentR] as MusObj_NoteType;
                    MusObjPlaceHolder_Mark curMark = (cur.Item as MusObjPlaceHolder_Mark);
                    MarkType type = curMark.Marktype;
                    // Legality is checked against the newly created notes, since pitches or beats
                    // may differ from the source after snapping.
                    if (type == MarkType.TieFromThis ? (parL as Notehead).IsLegalToTieTo(parR as Notehead, Strictness.LegalToGenerate) : (parL as INoteheadOrGracenote).IsLegalToSlurTo(parR))
                    {
                        var made = BarVisualRep.GenerateTieOrSlur(parL, parR, type);
                        foreach (KeyValuePair<Mark_Ranging, Bar> kvp in made)
                        {
                            kvp.Key.VR.YOffset = curMark.OffsetY;
                            (kvp.Key.VR as VR_Mark_Ranging_Tie).YOffsetRight = curMark.OffsetY_RHS;
                            (kvp.Key.VR as VR_Mark_Ranging_Tie).PositionOverride = curMark.PositionOverride;
                        }
                    }
                }
            }

            //Attach Textmarks. Note: This version of the function accommodates differently dividisioned staves
            foreach (CopyItem cur in items.Where(a => a.Item is MusObjPlaceHolder_TextMark))
            {
                MusObjPlaceHolder_TextMark textMarkPh = cur.Item as MusObjPlaceHolder_TextMark;

                Bar newBar;
                float newBeat;
                startingBar.parentVoice.GetBarAndBeat_EndOfBarDisallowed(startingBeat, startingBar.BarNumber, cur.Item.beat, out newBar, out newBeat);

                if (newBar == null) { break; } //If we've gone past the end of the document, stop

                TextMark[] made;
                // The fuzzy add can create several synced text marks at once. Each of them is
                // given a copy of the clipboard text.
                bool addResult = Automation.AddTextMark_Fuzzy(newBar.VR, newBeat, textMarkPh.TMType, out made);
                if (addResult)
                {
                    //variable to be set
                    BarVisualRep.PerformASafeAction(made, a => a.ParentBar.VR, a => a.Text = String.Copy(textMarkPh.Text), UndoLevel.UndoNothing, sat: SafeActionType.FlagAsUnsafe);
                }
            }

            //This part handles positional dynamics (not symbol dynamics that get attached to notes, but dynamics that are their own object)
            foreach (MusObjPlaceHolder_Mark cur in items.Where(a => a.Type == CopyRule.MustCopyWithOthers).Select(a => a.Item).OfType<MusObjPlaceHolder_Mark>())
            {
                Bar newBar;
                float newBeat;
                startingBar.parentVoice.GetBarAndBeat_EndOfBarDisallowed(startingBeat, startingBar.BarNumber, cur.beat, out newBar, out newBeat);

                if (newBar == null) { break; } //If we've gone past the end of the document, stop

                Automation.AddMarkIfLegal(new Import.Intermediate_Mark
                {
                    Loc = new Location_Doc_Short { Beat = newBeat, barNum = newBar.BarNumber },
                    Mt = cur.Marktype,
                    MidiData = cur.MidiData
                }, newBar, true);
            }

            return UCID_To_Created_Map;
        }

        private void PostCreatedStuff(Dictionary<int, MusObj> UCID_To_Created_Map, CopyItem item, MusObj_NoteType made)
        {
            if (made != null)
            {
                UCID_To_Created_Map.Add(item.UCID, made);     //Put it in our quick look-up Dictionary
                Bar.SetPitch_Unsafe(made, item.P);        //Might not be necessary but sets the pitch of the note
                Paste_ApplyAttributes(made, item);

                Symbol basedOffS = (item.Item as MusObjPlaceHolder_Notehead).symbolType;
                // A pasted note can come out with a different symbol than its source, because it
                // was fitted to the target tuplet. The source symbol is restored only where the
                // rules below allow it.
                if (!made.SymbolType.IsRest() && made.SymbolType != basedOffS)
                {
                    bool needToChange = true;
                    if (basedOffS.IsHalfNote() || basedOffS.IsWholeNote())
                    {
                        //Only half and whole notes have special functionailty (i.e. time alloted for them can be higher than expected)
                        //so we need to be more thorough with them here
                        Bar madeInB = made.ParentBar;
                        TupletType madeIn = madeInB.VR.GetTupletType(made.beat);
                        TupletType.Type baseType = basedOffS.IsHalfNote() ? TupletType.Type.Half1_nonTup : TupletType.Type.Whole1_nonTup;
                        TupletType target = new TupletType(baseType, made.beat);
                        Automation.Legal4WholeOrHalfNote(made, basedOffS, out bool left, out bool right);
                        // A half or whole note is restored only if its full length fits, and only
                        // when every tuplet it would overlap is automatic. Changing it would
                        // otherwise overwrite tuplets the user set.
                        if (left || right)
                        {
                            needToChange = madeInB.VR.GetTuplets(false).Where(a => a.OverlapsTuplet(target)).All(a => madeInB.TupletIsAuto(a));
                        }
                        else
                        {
                            needToChange = false;
                        }
                    }
                    else
                    {
                        needToChange = !basedOffS.SymbolFamilyTypesSame(made.SymbolType);
                        if (needToChange)
                        {
                            // For other symbols, only the symbol family is restored, for example
                            // the notehead style. The fitted duration is kept.
                            basedOffS = made.SymbolType.ToFamily(basedOffS.GetSymbolFamily()); //Get the symbol type in the same family as the existing note
                        }
                    }

                    if (needToChange)
                    {
                        List<VR_Notehead> needEntireGenerate = new List<VR_Notehead>();
                        bool needUpdateAlter;
                        Automation.SetSymbol(new[] { made }, basedOffS, ref needEntireGenerate, out needUpdateAlter);
                    }
                }
            }
        }

        //Like the Visual rep version of this function, but with an added layer of removing attempts to change a tuplet to the same tuplet acting as tuplets
        private void Paste_ChangeTuplets(Bar startingBar, float startingBeat, CopyItem[] items)
        {
            Voice curVoice = startingBar.parentVoice;

            List<Tuple<CopyItem, Bar, float>> legalToDeal = new List<Tuple<CopyItem, Bar, float>>();

            foreach (CopyItem cur in items.Where(a => a.SuitableTypeForTupletPaste))
            {
                Bar newBar;
                float newBeat;
                curVoice.GetBarAndBeat_EndOfBarDisallowed(startingBeat, startingBar.BarNumber, cur.Item.beat, out newBar, out newBeat);

                if (newBar != null) //If we've gone past the end of the document, stop
                {
                    legalToDeal.Add(new Tuple<CopyItem, Bar, float>(cur, newBar, newBeat));
                }
            }

            foreach (Tuple<CopyItem, Bar, float>[] withSameBar in legalToDeal.GroupBy(a => a.Item2).Select(a => a.ToArray()).ToArray())
            {
                foreach (Tuple<CopyItem, Bar, float> cur in withSameBar)
                {
                    TupletPasteRule rules = cur.Item1.CalcPasteTupletIfLegal(withSameBar, cur.Item2, cur.Item3);
                    switch (rules)
                    {
                        // Nothing is done here.
                        case TupletPasteRule.NothingToDo:       //This should only be possible if the tuplets are long careted or acting as tuplets
                            break;
                        case TupletPasteRule.ShouldBeOrdinary:  //This really just means auto
                            TupletType existingTup = cur.Item2.VR.GetTupletType(cur.Item3);
                            TupletType toBe = cur.Item1.Item.TupType;
                            Bar parBar = cur.Item2;
                            // A change is only necessary if we are going to switch between a user-set ordinary and an left-over auto.
                            if (parBar.TupletIsAuto(existingTup))
                            {
                                if (!existingTup.Equals(toBe, false, false, true))
                                {
                                    // This is necessary because if splitting a left-over auto-ordinary, which starts at the same beat,
                                    // TupletType_ordinary does not set the original's length to zero, unlike SetLength, hence the 
                                    // pre-stuff fails.
                                    parBar.VR.ChangeTupletType(existingTup, toBe);
                                }
                            }
                            break;
                        case TupletPasteRule.MustMatch:
                            TupletType curTup = cur.Item2.VR.GetTupletType(cur.Item3);       //Get the tuplet we're copying to's forcesplit value
                            // Only the beaming rule is taken from the source. The grouping,
                            // length, start and force-split of the target tuplet are kept.
                            TupletType curTupDefForceSplit = new TupletType(curTup.GroupsOf, curTup.GroupedIn, curTup.TotalLengthReal, curTup.timingStartOn,curTup.forceSplit, cur.Item1.Item.TupType.BeamingRule);
                            Bar parBar2 = cur.Item2;
                            if (!curTup.Equals(curTupDefForceSplit, false, false, true))
                            {
                                parBar2.VR.ChangeTupletType(curTup, curTupDefForceSplit);
                            }
                            break;
                    }
                }
            }


        }

        private void Paste_ApplyAttributes(MusObj mo, CopyItem ci)
        {
            foreach (CopyItem curAtt in ci.Attributes)
            {
                MusObj created;
                if (curAtt.Item is MusObjPlaceHolder_Mark)
                {
                    MusObjPlaceHolder_Mark asMarkPh = curAtt.Item as MusObjPlaceHolder_Mark;
                    //SetPitch_Unsafe has given the note its accidental
                    if (asMarkPh.Marktype.IsAccidental())
                    {
                        continue;
                    }

                    //If there's already one here, skip
                    if (asMarkPh.Marktype.IsSharedByAllNotesOnSameBeat())
                    {
                        if (mo.ParentBar.MyMarks.Marks.Any(a => a.beat.BeatEquals(mo.beat) && a.GnOrder == mo.GnOrder && a.Marktype == asMarkPh.Marktype))
                        {
                            continue;
                        }
                    }

                    created = Automation.ApplyMark(asMarkPh.Marktype, new MusObj_NoteType[] { mo as MusObj_NoteType }).First();
                    created.VR.YOffset = asMarkPh.OffsetY;
                }

                else if (curAtt.Item is MusObjPlaceHolder_Tail)
                {
                    Stem st = (mo as MusObj_NoteType).GetAssociatedStem();
                    Tail tail = Automation.AddOrChangeRoll((curAtt.Item as MusObjPlaceHolder_Tail).TType, st, true);
                    if (tail == null) { continue; }

                    created = tail;
                }
                else { continue; }

                // Attributes can own attributes of their own, so the tree is applied recursively
                // under each created object.
                Paste_ApplyAttributes(created, curAtt);
            }
        }
    }
}
