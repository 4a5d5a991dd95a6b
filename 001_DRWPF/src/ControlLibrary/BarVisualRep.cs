/*
 * Manages the on-screen side of one bar: a sorted table from each tuplet's start beat to its
 * tuplet type and guide split duration, the empty guide controls built from that table, and the
 * rests that must sit at tuplet starts and splitting marks. After protobuf deserialisation, pass 1
 * (top-down) reattaches note and mark visuals and either rebuilds the table from the time
 * signature or regenerates guides from the stored table. Pass 2 (bottom-up) then inserts missing
 * rests. Tuplet type, force-split and beaming changes are applied to every married bar, each
 * wrapped in StartSafeAction/EndSafeAction, and all end in TupletChangeEndSub, which resyncs the
 * table, guides and tails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DRWPF.SydeRio;
using ProtoBuf;

namespace DRWPF.ControlLibrary;

[ProtoContract]
public partial class BarVisualRep : SafeActionObjectDud, IProtoSerialisable_HeirachialPostMod_BottomUp, IDocumentComponentSurrogate
{
    public static SuppressionStateHolder SuppressEmptiesClick = new SuppressionStateHolder(false);

    /// <summary>
    /// The top-down handler acts only in pass 1 and the bottom-up handler only in pass 2, so rests
    /// are added after every bar has reattached its notes and marks.
    /// </summary>
    int[] IProtoSerialisable_HeirachialPostMod.ExecuteOnPassNo => new int[] { 1, 2 };

    /// <summary>
    /// Reattaches every mark and note visual to this bar. A file reload discards the stored tuplet
    /// table and rebuilds it from the time signature from beat 1; any other context keeps the
    /// deserialised table and only regenerates its guide controls.
    /// </summary>
    void IProtoSerialisable_HeirachialPostMod.PostDeserialisation_TopDown(int pass, UndoLevel level, SerialisationContext context)
    {
        if (level < 0 || pass != 1)
            return;

        foreach (MusObj_MarkType mark in b.MyMarks)
            PostMusObjVRDeserialised(mark);
        foreach (MusObj_NoteType note in b.MyNotes)
            PostMusObjVRDeserialised(note);

        if (context == SerialisationContext.ReloadedFromFile)
        {
            // Clearing first is required because SetupEmptyControlsAndTups uses Add, which throws
            // on a start beat already in the table.
            TupType.Clear();
            b.NotifyTupletsChanged();
            SetupEmptyControlsAndTups(1);
        }
        else
        {
            Ser_GenerateGuides();
        }
    }

    /// <summary>
    /// Visuals attached through PostMusObjVRDeserialised; Kids hands them out as a plain sequence.
    /// </summary>
    private readonly List<VR_MusObj> _kids = [];
    public IEnumerable<VR_MusObj> Kids => _kids.AsEnumerable();
    void IProtoSerialisable_HeirachialPostMod_BottomUp.PostDeserialisation_BottomUp(int pass, UndoLevel levelOfDeserialisation, SerialisationContext context)
    {
        if (pass != 2) return;
        // Rests are inserted in pass 2 so that all notes and marks from pass 1 are already
        // registered with the bar. Otherwise NoteOrRestOnBeat would miss them and add duplicate
        // rests. A voice copied for a new voice or stave, and a blank section, come without notes.
        if (context == SerialisationContext.Undo || context == SerialisationContext.PureDeserialise || context == SerialisationContext.ReloadedFromFile
            || context == SerialisationContext.Voice_CopyIntoSameMuso || context == SerialisationContext.Voice_CopyIntoNewMuso || context == SerialisationContext.BlankSection)
        {
            // The rest insertions run inside one safe action so the follow-up recalculation
            // happens once, at EndSafeAction.
            StartSafeAction(UndoLevel.RecalcRelatedObjs, SafeActionType.XML_PostDeserialisationCleaning);
            InsertRestsAtStartOfTuplets();
            InsertRestsAtStartOfSplittingMarks();
            EndSafeAction();
        }
    }

    /// <summary>
    /// Walks the table in start-beat order, because it is a SortedDictionary, and builds guide
    /// controls for each tuplet from its stored split.
    /// </summary>
    private void Ser_GenerateGuides()
    {
        foreach (KeyValuePair<float, Tuple<TupletType, DurationLengthType>> keyValuePair in TupType) GenerateEmptyControls(keyValuePair.Value.Item1);
    }

    /// <summary>
    /// Links the object's visual to this bar, records it in _kids and subscribes to its changes;
    /// the top-down handler calls it for each mark and note.
    /// </summary>
    public void PostMusObjVRDeserialised(MusObj m)
    {
        m.VR.Ser_ParentContainer = this;
        _kids.Add(m.VR);
        SubscribeToMusObj(m);
    }

    /// <summary>
    /// Reports no children: the bar's notes and marks are reached directly through b in the
    /// top-down handler.
    /// </summary>
    IEnumerable<IProtoSerialisable_HeirachialPostMod> IProtoSerialisable_HeirachialPostMod.GetChildren() => [];

    IProtoSerialisable_HeirachialPostMod IProtoSerialisable_HeirachialPostMod.GetParent() => throw new Exception("Should be unused");

    /// <summary>
    /// The ProtoMember numbers are protobuf wire tags; renumbering one stops saved data from
    /// reading back into the same field.
    /// </summary>
    [ProtoMember(2)]
    public Size size_LastCalculated = new Size(0.0, 0.0);

    [ProtoMember(7)]
    public double widthIncludingText_LastCalculated;
    public static Tuple<BarVisualRep, float> HasMouseOver => _hasMouseOver;
    private VR_Notehead MouseOverGuide;
    public int LineZeroPos { get; private set; }
    public int Top { get; private set; }
    public int Bottom { get; private set; }
    /// <summary>
    /// Derived from Top and Bottom, e.g. Top 10 and Bottom 50 give 40.
    /// </summary>
    public int Height_LastCalculated => Bottom - Top;
    public static bool GuidePicker_LineChangingOn => guidePicker_LineChangingOn.Peek();
    /// <summary>
    /// True only while the shift flag and the top of the guidePickerOn stack are both true.
    /// </summary>
    public static bool GuidePickerOn => GuidePickerOn_ShiftKey && guidePickerOn.Peek();
    internal static bool GuidePickerOn_ShiftKey => _GuidePickerOn_ShiftKey;
    public BarControl control;
    public Bar b;
    private List<VR_Notehead> empties = [];
    private List<VR_Stem> empties_stems = [];
    private static bool LineZeroIsFrozen;
    private static readonly List<BarVisualRep> LineZeroInvalidated = [];
    private static Tuple<BarVisualRep, float> _hasMouseOver;
    private static sbyte MouseOverLine_Last;
    /// <summary>
    /// Both stacks start holding one false so Peek has a value before anything is pushed.
    /// </summary>
    private static Stack<bool> guidePicker_LineChangingOn = new([false]);
    private static Stack<bool> guidePickerOn = new([false]);
    private static bool _GuidePickerOn_ShiftKey = true;
    private SuppressionStateHolder suppressAlignStemTop_Requests = new(false);
    /// <summary>
    /// Keyed by the beat where each tuplet starts; the value pairs the tuplet with the duration its
    /// guides are split into. TupType and Ser_TupType both wrap this one field, so protobuf reads
    /// and writes the live table.
    /// </summary>
    private SortedDictionary<float, Tuple<TupletType, DurationLengthType>> _tupType;

    private SortedDictionary<float, Tuple<TupletType, DurationLengthType>> TupType { get => _tupType; set => _tupType = value; }
    private DurationLengthType defSplitGuidesInto;

    [ProtoMember(5)]
    public SortedDictionary<float, Tuple<TupletType, DurationLengthType>> Ser_TupType { get => _tupType; set => _tupType = value; }

    [ProtoMember(6)]
    public DurationLengthType Ser_DefSplitGuidesInto { get => defSplitGuidesInto; set => defSplitGuidesInto = value; }
    public Symbol DefSymbol => b.parentVoice.DefSymbol;
    public bool SuppressTailGeneration { get; set; }
    public bool SuppressStemGeneration { get; set; }
    private List<float> record_RefreshGuideLine = [];
    private readonly List<float> record_RefreshTails_Grace = [];
    private readonly List<float> record_RefreshTails = [];
    private readonly List<float> record_RefreshTails_Guides = [];
    private readonly List<Tuple<float, Type>> record_AlignStemTops = [];
    private readonly List<VR_MusObj> record_AOIInvalidKids = [];
    private readonly List<MusObj_NoteType> record_RefreshLEdgerLines = [];
    private readonly List<MusObj_NoteType> record_RefreshStemDirection = [];
    private bool suppressAlignStemTopsForGuidesOnly;
    public int SafeActionsInProgress => safeActionsInProgress;
    private int safeActionsInProgress;
    public bool carryOutFullSafeActionToDoList;
    private double width_LastCalculated;
    public bool AOICalcsInProgress
    {
        get => _AOICalcsInProgress;
        private set => _AOICalcsInProgress = value;
    }

    private bool _AOICalcsInProgress;
    public bool IsDisposed => _isDisposed;
    private bool _isDisposed;

    public bool IsSelected { get; set; }
    IDocumentComponent IDocumentComponentSurrogate.MusicRepresentation => b;
    public VR_Voice ParentVR => b.parentVoice.VR_Display;

    /// <summary>
    /// Registers both shift keys, with and without Control. The key-down handlers are registered
    /// with Shift among the modifiers and the key-up handlers without it, matching the modifier
    /// state while Shift is held and after it is released.
    /// </summary>
    static BarVisualRep()
    {
        KeyPressedManager.Register_KeyDown(Key.LeftShift, ModifierKeys.Shift, ShiftDown_HideGuides);
        KeyPressedManager.Register_KeyDown(Key.RightShift, ModifierKeys.Shift, ShiftDown_HideGuides);
        KeyPressedManager.Register_KeyUp(Key.LeftShift, ModifierKeys.None, ShiftUp_StopHidingGuides);
        KeyPressedManager.Register_KeyUp(Key.RightShift, ModifierKeys.None, ShiftUp_StopHidingGuides);

        KeyPressedManager.Register_KeyDown(Key.LeftShift, ModifierKeys.Control | ModifierKeys.Shift, ShiftDown_HideGuides);
        KeyPressedManager.Register_KeyDown(Key.RightShift, ModifierKeys.Control | ModifierKeys.Shift, ShiftDown_HideGuides);
        KeyPressedManager.Register_KeyUp(Key.LeftShift, ModifierKeys.Control, ShiftUp_StopHidingGuides);
        KeyPressedManager.Register_KeyUp(Key.RightShift, ModifierKeys.Control, ShiftUp_StopHidingGuides);
    }

    /// <summary>
    /// protobuf-net creates instances through this constructor; fields then come from the stream
    /// and are completed by the post-deserialisation passes.
    /// </summary>
    public BarVisualRep()
    {

    }

    /// <summary>
    /// Builds the visual for a new bar with no notes: links bar and visual both ways, fills the
    /// tuplet table from beat 1, then inserts rests at each tuplet start, all inside one safe
    /// action.
    /// </summary>
    public BarVisualRep(Bar emptyBar, DurationLengthType splitGuidesInto)
    {
        StartSafeAction(UndoLevel.RecalcRelatedObjs, SafeActionType.XML_PostDeserialisationCleaning);

        b = emptyBar;
        b.VR = this;

        defSplitGuidesInto = splitGuidesInto;
        _ = b.TimeSig.TimingBreaks;
        _tupType = [];

        SetupEmptyControlsAndTups(1);
        InsertRestsAtStartOfTuplets();

        EndSafeAction();
    }

    /// <summary>
    /// Asks the time signature for its tuplets from startAt and adds each to the table, then
    /// notifies the bar once after all are added.
    /// </summary>
    private void SetupEmptyControlsAndTups(float startAt)
    {
        TimeSignature ts = b.TimeSig;
        Dictionary<float, TupletType> tups = ts.ToTuplets(startAt, b.parentVoice.settings);
        foreach (KeyValuePair<float, TupletType> kvp in tups)
        {
            // Adding the entry first makes the table non-empty, so CalcSplitInto runs its search
            // that refines the split against notes and rests already in the bar; the indexer then
            // overwrites the entry with that result.
            TupType.Add(kvp.Key, new Tuple<TupletType, DurationLengthType>(kvp.Value, defSplitGuidesInto));
            DurationLengthType calcSplit = (DurationLengthType)CalcSplitInto(kvp.Value);
            TupType[kvp.Key] = new Tuple<TupletType, DurationLengthType>(kvp.Value, calcSplit);
            GenerateEmptyControls(kvp.Value);
        }
        b.NotifyTupletsChanged();
    }

    /// <summary>
    /// Collects the unshifted beats of splitting marks that lie strictly after beat 1 and before
    /// the end of the bar, merging beats that BeatEquals treats as equal, so marks at 2, 2 and 1
    /// leave only 2. Each such beat without a note or rest gets a rest on the voice's default rest
    /// line.
    /// </summary>
    internal void InsertRestsAtStartOfSplittingMarks()
    {
        var markTimings_All = b.MyMarks.Marks
            .Where(a => a.Marktype.IsSplittingMark()).Select(a => a.Beat_NotShifted)
            .Where(a => a.BeatLargerThan(1) && a.BeatSmallerThan(b.TimeSig.EndOfBar))
            .Distinct((a1, a2) => a1.BeatEquals(a2))
            .ToArray();
        foreach (float timing in markTimings_All)
        {
            if (!b.NoteOrRestOnBeat(timing))
                //Rest at the start of split mark ⇒ the original rest(s) will have been split
                RequestRest_Unsafe(timing, b.parentVoice.DefaultLine_Rests, false);
        }
    }

    /// <summary>
    /// For each tuplet, checks every timing break except the last. A must-split break is skipped
    /// only when a note or rest sits exactly on it; any other break is also skipped when a notehead
    /// precedes it. Otherwise rests are inserted there, using the stem direction of the next note.
    /// </summary>
    private bool InsertRestsAtStartOfTuplets()
    {
        bool result = true;
        //Circular references occur if we foreach the bar dictionary
        for (int i = 0; i < TupType.Keys.Count; i++)
        {
            // Count and ElementAt are read from the table on every pass of the index loop.
            float key = TupType.Keys.ElementAt(i);
            TupletType tup = TupType[key].Item1;
            foreach (Tuple<float, bool> timingAndMustSplit in tup.GetTimingBreaks_Real_MustSplitOn_ExludeLast())
            {
                float timing = timingAndMustSplit.Item1;
                if (timingAndMustSplit.Item2 ? b.NoteOrRestOnBeat(timing) : b.NoteOrRestOnOrNoteheadPreceeds(timing)) continue;
                StemDirection sdPrevTail = b.GetStemDirOfNextNote(timing);
                b.InsertRests(timing, tup, sdPrevTail);
            }
        }
        return result;
    }

    public void RefreshSplitInto(float timing) => RefreshSplitInto(GetTupletType(timing));

    /// <summary>
    /// Recomputes the split from the notes now in the tuplet; ChangeSplitInto leaves the guides
    /// alone when the value is unchanged.
    /// </summary>
    public void RefreshSplitInto(TupletType tt)
    {
        DurationLengthType currSplitInto = (DurationLengthType)CalcSplitInto(tt);
        ChangeSplitInto(tt, currSplitInto);
    }

    /// <summary>
    /// Replaces the table entry, notifies the bar and rebuilds the tuplet's guide controls only
    /// when the split really changed. The tuplet's start beat must already be a key, or the indexer
    /// throws KeyNotFoundException.
    /// </summary>
    public void ChangeSplitInto(TupletType tt, DurationLengthType newSplitInto_tup)
    {
        StartSafeAction(UndoLevel.NoUndo, SafeActionType.LineZeroInvalidation);
        if (newSplitInto_tup != TupType[tt.timingStartOn].Item2)
        {
            TupType[tt.timingStartOn] = new Tuple<TupletType, DurationLengthType>(tt, newSplitInto_tup);
            b.NotifyTupletsChanged();
            RemoveGuideControls(tt);
            GenerateEmptyControls(tt);
        }
        EndSafeAction();
    }

    /// <summary>
    /// The two non-tuplet triple types get the fixed codes 101 and 102 and skip the search. Any
    /// other tuplet starts from the shorter of the default split and its GroupsOf value; when the
    /// table has entries, the value doubles (4 → 8 → 16 → 32) until every distinct note or rest
    /// beat in the group falls on a guide timing. The search stops once the value reaches 32,
    /// whether or not it fits.
    /// </summary>
    private byte CalcSplitInto(TupletType tt)
    {
        byte currSplitInto;
        TupletType.Type currTt = tt.ToTupletType();
        if (currTt == TupletType.Type.Half3_nonTup) currSplitInto = 101;
        else if (currTt == TupletType.Type.Quarter3_nonTup) currSplitInto = 102;
        else
        {
            currSplitInto = (byte)(defSplitGuidesInto.DurationIsLongerThan((DurationLengthType)tt.GroupsOf)
                ? (DurationLengthType)tt.GroupsOf
                : defSplitGuidesInto);
            if (TupType.Any())
            {
                BeatComparer beatcomp = new BeatComparer();
                float[] timings_Real = b.GetTupletGroup_NotesAndRestsOnly(tt.timingStartOn).Select(a => a.beat).Distinct(beatcomp).ToArray();
                while (currSplitInto < 32)
                {
                    float[] timings = tt.GetTimings_Real((DurationLengthType)currSplitInto, false);
                    if (timings_Real.All(a => timings.Contains(a, beatcomp)))
                        break;
                    currSplitInto *= 2;
                }
            }
        }
        return currSplitInto;
    }

    /// <summary>
    /// Applies the change returned by ChangeTupletType_GetToChange and combines each legality
    /// result by bitwise OR. Only when removing a tuplet does it repeat, while each step is legal
    /// and the span just reset ends at or before changeMe's start, so earlier tuplets overlapping
    /// the default group are reset first.
    /// </summary>
    internal TupletChangeLegality ChangeTupletType(TupletType changeMe, TupletType.Type newType)
    {
        TupletChangeLegality r = TupletChangeLegality.Legal;
        TupletChangeLegality rCurr;
        TupletType changeFirst, changeFirstsNewTT;
        do
        {
            ChangeTupletType_GetToChange(changeMe, newType, out changeFirst, out changeFirstsNewTT);
            rCurr = ChangeTupletType(changeFirst, changeFirstsNewTT);
            r |= rCurr;
        } while (rCurr == TupletChangeLegality.Legal && newType == TupletType.Type.nonTuplet && (changeFirstsNewTT.timingStartOn + changeFirstsNewTT.TotalLengthReal).BeatSmallerThanOrEqual(changeMe.timingStartOn));
        return r;
    }

    /// <summary>
    /// On removal, finds the time signature's default tuplet covering toChange's start, the current
    /// tuplet at that default's start, and the default that replaces it, so the whole default group
    /// is considered. For any other type, toChange is replaced at the same start, with NeverBreak
    /// when the voice settings split tuplets by default, and the default beaming rule.
    /// </summary>
    private void ChangeTupletType_GetToChange(TupletType toChange, TupletType.Type newType, out TupletType changeFirst, out TupletType changeFirstsNewTT)
    {
        if (newType == TupletType.Type.nonTuplet)
        {
            //User is about to remove this. If this is a quaver3, then the whole tuplet in considered. Like Marks
            TupletType t = b.TimeSig.ToTupletType(toChange.timingStartOn, b.parentVoice.settings, false);
            changeFirst = GetTupletType(t.timingStartOn);
            changeFirstsNewTT = b.TimeSig.ToTupletType(changeFirst.timingStartOn, b.parentVoice.settings, false);
        }
        else
        {
            changeFirst = toChange;
            changeFirstsNewTT = new TupletType(newType, changeFirst.timingStartOn, b.parentVoice.settings.tuplets_splitByDefault ? ForceSplitOption.NeverBreak : ForceSplitOption.Default, default(BeamingRule));
        }
    }

    /// <summary>
    /// Walks the bar from beat 1, replacing each current tuplet that differs from the time
    /// signature default and jumping by the default's length. If each default spans one beat, it
    /// visits beats 1, 2, 3 and so on until the next start is no longer before EndOfBar.
    /// </summary>
    public void ChangeAllTupletsToDefault()
    {
        StartSafeAction(UndoLevel.NoUndo, SafeActionType.SetBarToDefaultSplitting);

        float beat = 1;
        do
        {
            TupletType currTT = GetTupletType(beat);
            TimeSignature ts = b.TimeSig;
            TupletType newTT = ts.ToTupletType(beat, b.parentVoice.settings, false);
            if (!currTT.Equals(newTT, true, true, true))
                ChangeTupletType(currTT, newTT);
            beat = newTT.timingStartOn + newTT.TotalLengthReal;
        } while (beat.BeatSmallerThan(b.TimeSig.EndOfBar));
        EndSafeAction();
    }

    /// <summary>
    /// Checks legality once on this bar. Only if the change is legal and not equal under the given
    /// Equals flags is it applied to each married bar visual, each inside its own safe action; the
    /// legality result is returned either way.
    /// </summary>
    internal TupletChangeLegality ChangeTupletType(TupletType currTupletType, TupletType newType)
    {
        BarVisualRep[] marriedBarVisuals = b.GetBarsToBeMarried().Select(a => a.VR).ToArray();
        TupletChangeLegality r = b.CheckLegalToChangeTupType(currTupletType, newType);
        if (r == TupletChangeLegality.Legal && currTupletType.Equals(newType, true, false, true) == false)
        {
            foreach (BarVisualRep barVR in marriedBarVisuals)
            {
                barVR.StartSafeAction(UndoLevel.NoUndo, SafeActionType.XML_PostDeserialisationCleaning);
                barVR.ChangeTupletType_ThisBarOnly_US(currTupletType, newType);
                barVR.EndSafeAction();
            }
        }

        return r;
    }

    public TupletChangeLegality ChangeTupletType_ThisBarOnly_Safe(TupletType currTupletType, TupletType newType)
    {
        StartSafeAction(UndoLevel.NoUndo, SafeActionType.NOTE_ModifyTupletTypeOneBarOnly);
        TupletChangeLegality r = b.CheckLegalToChangeTupType(currTupletType, newType);
        if (r == TupletChangeLegality.Legal && currTupletType.Equals(newType, true, false, true) == false)
            ChangeTupletType_ThisBarOnly_US(currTupletType, newType);
        EndSafeAction();
        return r;
    }

    /// <summary>
    /// Opens no safe action itself, so callers must already be inside one. Tail generation is
    /// suppressed during the bar change, and TupletChangeEndSub restores the previous flag.
    /// </summary>
    private void ChangeTupletType_ThisBarOnly_US(TupletType currTupletType, TupletType newType)
    {
        bool prevSuppressT = SuppressTailGeneration;
        SuppressTailGeneration = true;
        List<TupletType> newTups = b.ChangeTupType(currTupletType, newType.forceSplit, newType.BeamingRequested, newType, false, out TupletType[] tupsRemoved);
        TupletChangeEndSub(prevSuppressT, tupsRemoved, newTups);
    }

    /// <summary>
    /// Applies the new force-split setting to every married bar within one outer safe action.
    /// </summary>
    public void ChangeTupletForceSplit(TupletType currTupletType, bool newForceSplit)
    {
        StartSafeAction(UndoLevel.NoUndo, SafeActionType.NOTE_ModifyForceSplit);
        Bar[] marriedBars = b.parentVoice.ParentMuso.GetMarriedBars(b).ToArray();
        foreach (Bar bar in marriedBars) bar.VR.ChangeTupletForceSplit_ThisBarOnly(currTupletType, newForceSplit);
        EndSafeAction();
    }

    private void ChangeTupletForceSplit_ThisBarOnly(TupletType currTupletType, bool newForceSplit)
    {
        StartSafeAction_InternalOnly();
        ForceSplitOption newFS = newForceSplit ? ForceSplitOption.NeverBreak : ForceSplitOption.Default;
        // Does nothing when the requested setting already matches.
        if (currTupletType.forceSplit != newFS)
        {
            bool prevSuppT = SuppressTailGeneration;
            SuppressTailGeneration = true;
            List<TupletType> newTT = b.ChangeTupForceSplit(currTupletType, newFS, false, out TupletType[] tupsRemoved);
            TupletChangeEndSub(prevSuppT, tupsRemoved, newTT);
        }
        EndSafeAction();
    }

    public void ChangeTupletBeamingRule(TupletType currTupletType, BeamingRule newRule)
    {
        StartSafeAction(UndoLevel.NoUndo, SafeActionType.NOTE_ModifyBeamingRule);
        Bar[] marriedBars = b.parentVoice.ParentMuso.GetMarriedBars(b).ToArray();
        foreach (Bar bar in marriedBars) bar.VR.ChangeTupletBeamingRule_ThisBarOnly(currTupletType, newRule);
        EndSafeAction();
    }

    private void ChangeTupletBeamingRule_ThisBarOnly(TupletType currTupletType, BeamingRule newRule)
    {
        StartSafeAction(UndoLevel.NoUndo, SafeActionType.NOTE_ModifyBeamingRule);
        // Does nothing when the requested rule already matches.
        if (currTupletType.BeamingRule != newRule)
        {
            bool prevSuppT = SuppressTailGeneration;
            SuppressTailGeneration = true;
            List<TupletType> newTT = b.ChangeTupBeamingRule(currTupletType, newRule, false, out TupletType[] tupsRemoved);
            TupletChangeEndSub(prevSuppT, tupsRemoved, newTT);
        }
        EndSafeAction();
    }

    /// <summary>
    /// Removals run before additions, because a new tuplet can start on the same beat as a removed
    /// one and Add would throw on that key. New entries first take GroupsOf as a placeholder split
    /// and are then overwritten by CalcSplitInto once all of them are in the table. Tails are
    /// refreshed and guides built only after the bar and its music objects have been updated.
    /// </summary>
    private void TupletChangeEndSub(bool prevT, TupletType[] tupsRemoved, List<TupletType> newTups)
    {
        foreach (TupletType tt in tupsRemoved)
        {
            TupType.Remove(tt.timingStartOn);
            RemoveGuideControls(tt);
        }

        foreach (TupletType tt in newTups)
            TupType.Add(tt.timingStartOn, new Tuple<TupletType, DurationLengthType>(tt, (DurationLengthType)tt.GroupsOf));

        SuppressTailGeneration = prevT;
        foreach (TupletType tt in newTups)
        {
            byte newSplit = CalcSplitInto(tt);
            TupType[tt.timingStartOn] = new Tuple<TupletType, DurationLengthType>(tt, (DurationLengthType)newSplit);
        }
        b.NotifyTupletsChanged();
        b.ChangeTupType_ChangeMusObjs(newTups, tupsRemoved);

        //And tell the user if we've made something they created backwards
        IEnumerable<VR_MusObj> objsToDelete = NoteModifyingPanel.GetSiblings(b.MyMarks.Marks.OfType<Mark_Ranging>().Where(a => a.HasIllegalDuration()).Select(a => a.VR));
        if (objsToDelete.Any())
            MainControl.DeleteItems(objsToDelete.Select(a => a.MusicRepresentation).Cast<MusObj>().ToArray(), false);//No need for all that safe action stuff. Might slow it down a lot

        foreach (TupletType tt in newTups)
        {
            RefreshTails_NonGrace_Request(tt.timingStartOn);
            GenerateEmptyControls(tt);
        }
    }



    public void BisectTuplet(float splitAt) => BisectTuplet(splitAt, false);
    /// <summary>
    /// Splits the tuplet at splitAt into left and right pieces and first replaces the current
    /// tuplet with the left piece. The tuplet at splitAt is read again because that change may
    /// already have produced the right piece, and it is changed only if it differs.
    /// </summary>
    private void BisectTuplet(float splitAt, bool applyToThisBarOnly_Unsafe)
    {
        StartSafeAction(UndoLevel.NoUndo, SafeActionType.TUPLET_bisect);

        TupletType currT = GetTupletType(splitAt);
        #region Split Tuplet
        TupletType splitLeft = SplitTuplet_CreateTuplet(splitAt, currT, LeftOrRight.Left);
        TupletType splitRight = SplitTuplet_CreateTuplet(splitAt, currT, LeftOrRight.Right);
        #endregion Split Tuplet
        if (applyToThisBarOnly_Unsafe) ChangeTupletType_ThisBarOnly_US(currT, splitLeft);
        else ChangeTupletType(currT, splitLeft);
        TupletType currT2 = GetTupletType(splitAt);
        if (!currT2.Equals(splitRight, true, true, true))
        {
            if (applyToThisBarOnly_Unsafe) ChangeTupletType_ThisBarOnly_US(currT2, splitRight);
            else ChangeTupletType(currT2, splitRight);
        }

        EndSafeAction();
    }

    /// <summary>
    /// Allowed only for a note that is not grace-note size, lies strictly after its tuplet's start
    /// and belongs to a non-tuplet; with a group starting at 1, a note at 1 gives false and a note
    /// at 1.5 can give true.
    /// </summary>
    public static bool Legal2BisectTuplet(MusObj_NoteType bisectAt)
    {
        TupletType tt = bisectAt.GetTupType();
        return !bisectAt.IsGraceNoteSize && bisectAt.beat.BeatLargerThan(tt.timingStartOn) && !tt.IsATuplet;//is greater than, bc splitting the 1st beat in a bar up into 2 doesn't count as bisecting a tuplet
    }

    /// <summary>
    /// Resolves the target the same way ChangeTupletType does and checks only that first step,
    /// changing nothing.
    /// </summary>
    public TupletChangeLegality CheckLegalToChangeTupType(TupletType currTupletType, TupletType.Type newType)
    {
        ChangeTupletType_GetToChange(currTupletType, newType, out TupletType changeFirst, out TupletType changeFirstsNewTT);
        return b.CheckLegalToChangeTupType(changeFirst, changeFirstsNewTT);
    }
}
