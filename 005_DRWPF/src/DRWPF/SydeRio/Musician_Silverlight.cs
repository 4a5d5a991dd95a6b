/*
 * Holds one musician's voices inside a Section and links each voice back to it through ParentMuso.
 * It joins the document hierarchy and post-deserialisation passes through its explicit interface
 * members. Voices sharing a VoiceGroup share one X-position calculator per bar and can be merged
 * into the group's first voice. GenerateMMRs asks AddMultipleMeasuresRest_GetLegalBars for runs of
 * bars that hold only automatic rests in every voice, then collapses each long enough run into one
 * bar carrying a multiple-measures-rest mark and its bar count. ParentSection must be set before
 * MusicianNumber, SetupXPosCalculator, DeepDispose or GenerateMMRs are used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using DRWPF.Windows;
using DRWPF.SL;
using System.Windows;
using SL.SydeRio;
using System.Windows.Threading;
using ST.Library.UI.NodeEditor;

namespace DRWPF.SydeRio
{
    /// <summary>
    /// The musician class was designed to hold parts
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class Musician_Silverlight : DRWPF.SydeRio.IProtoSerialisable_HeirachialPostMod_BottomUp, DRWPF.SydeRio.IDocumentComponent, DRWPF.ControlLibrary.IBubbleGetParent
    {
        private string _name;
        /// <summary>
        /// Recomputed on every read as this musician's position in ParentSection.Music, so it
        /// changes when an earlier musician is removed; -1 when there is no parent section.
        /// </summary>
        public int MusicianNumber
        {
            get
            {
                if (ParentSection != null)
                {
                    return ParentSection.Music.IndexOf(this);
                }
                else
                {
                    return -1;
                }
            }
        }
        /// <summary>
        /// The name of the instrument
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                
                    // Assigning an equal name changes nothing and raises no event. Otherwise the
                    // old text is copied before being overwritten so NameChanged receives both the
                    // old and the new value.
                    if (!_name.Equals(value)){

                        string oldValue = string.Copy(_name);
                        _name = value;

                        if (NameChanged != null)
                            NameChanged(this, new DRWPF.SydeRio.EventArgs_ChangedGeneric<string>(oldValue, value));
                    }
            }
        }

        public event EventHandler<DRWPF.SydeRio.EventArgs_ChangedGeneric<string>> NameChanged;

        private List<Voice> _music;
        /// <summary>
        /// Collection of voices
        /// </summary>
        public List<Voice> Music
        {
            get { return _music; }
        }
        public Section ParentSection;
        private int noVoicesEverAdded;

        private MusoSettings _settings;
        /// <summary>
        /// The settings of the muso (what stem direction should it have by default etc.)
        /// </summary>
        public MusoSettings Settings
        {
            get
            {
                return _settings;
            }
        }

        private bool _isDisposed;
        /// <summary>
        /// Keeps a record of whether this instance has been disposed by not. 
        /// </summary>
        public bool IsDisposed
        {
            get { return _isDisposed; }
        }

        /// <summary>
        /// Defines whether this system should connect 'barlines' (top barline marks) with the muso above it. Is set last thing when sequence is created, so we just use it.. yeah
        /// </summary>
        public bool ConnectBarlinesWithMusoAbove = false;

        [ProtoBuf.ProtoMember(2)]
        public string Ser_Name { get { return _name; } set { _name = value; } }

        [ProtoBuf.ProtoMember(3)]
        public List<Voice> Ser_Music { get { return _music; } set { _music = value; } }

        [ProtoBuf.ProtoMember(4)]
        public int Ser_NoVoicesEverAdded { get { return noVoicesEverAdded; } set { noVoicesEverAdded = value; } }

        [ProtoBuf.ProtoMember(5)]
        public MusoSettings Ser_Settings { get { return _settings; } set { _settings = value; } }

        /// <summary>
        /// Post-deserialisation work for this type runs only on pass 0.
        /// </summary>
        int[] IProtoSerialisable_HeirachialPostMod.ExecuteOnPassNo
        {
            get
            {
                return new int[] { 0 };
            }
        }

        /// <summary>
        /// Only undo levels at or above Page trigger the relinking; for lower levels the voices'
        /// ParentMuso is left as it is.
        /// </summary>
        void IProtoSerialisable_HeirachialPostMod.PostDeserialisation_TopDown(int pass, UndoLevel level, SerialisationContext context)
        {
            if (level >= UndoLevel.Page)
            {
                foreach (Voice v in Music)
                {
                    PostVoiceDeserialised_1(v);
                }
            }
        }

        /// <summary>
        /// After deserialisation, sets this musician as the parent of the voice.
        /// </summary>
        /// <param name="m"></param>
        public void PostVoiceDeserialised_1(Voice m)
        {
            m.ParentMuso = this;
        }

        IEnumerable<IProtoSerialisable_HeirachialPostMod> IProtoSerialisable_HeirachialPostMod.GetChildren()
        {
            // Exposes the voices as the hierarchy children, so the post-deserialisation passes
            // descend from this musician into each voice.
            return Music.Select<Voice, IProtoSerialisable_HeirachialPostMod>(a => a);
        }

        IProtoSerialisable_HeirachialPostMod IProtoSerialisable_HeirachialPostMod.GetParent()
        {
            return ParentSection;
        }

        /// <summary>
        /// The bottom-up pass has nothing to do at this level.
        /// </summary>
        void IProtoSerialisable_HeirachialPostMod_BottomUp.PostDeserialisation_BottomUp(int pass, UndoLevel levelOfDeserialisation, SerialisationContext context)
        {
            
        }


        /// <summary>
        /// Protobuff constructor.
        /// </summary>
        public Musician_Silverlight()
        { }

        /// <summary>
        /// Insrtiument constructor
        /// </summary>
        /// <param name="ParentSect"></param>
        internal Musician_Silverlight(string name, Section ParentSect)
        {
            // The parameterless constructor leaves settings, name and voice list unset; these
            // values arrive through the Ser_ properties during deserialisation instead.
            _settings = MusoSettings.CreateNew();
            _name = name;
            _music = new List<Voice>();
            ParentSection = ParentSect;
        }

        internal void SetupXPosCalculator(sbyte voiceGroupNumber, Voice newV, int barNo)
        {
            // This overload always passes deserialising = true, so an unshared bar gets a newly
            // built calculator rather than keeping its existing PosX.
            SetupXPosCalculator(voiceGroupNumber, newV, barNo, true);
        }

        /// <summary>
        /// A negative voiceGroupNumber means the voice is ungrouped, so the bar gets its own
        /// calculator. A new one is built when deserialising; otherwise the bar's existing PosX is
        /// kept. For a grouped voice the bar shares the calculator of another group member that
        /// already has one at this bar, and falls back to the ungrouped handling if no such member
        /// exists.
        /// </summary>
        internal void SetupXPosCalculator(sbyte voiceGroupNumber, Voice newV, int barNo, bool deserialising)
        {
            XPosCalculator2 posCalc = null;
            if (voiceGroupNumber < 0)
            {
                if (deserialising)
                {
                    posCalc = new XPosCalculator2(barNo, newV.Bars[barNo].TimeSig, null, ParentSection);
                    newV.Bars[barNo].SetXPosCalculator(posCalc);
                }
                else
                {
                    posCalc = newV.Bars[barNo].PosX;
                }
            }
            else
            {
                // The Bars.Count check keeps shorter voices in the group from being indexed past
                // their last bar.
                Voice voice2 = Music.FirstOrDefault(a => a != newV && a.VoiceGroup == voiceGroupNumber && a.Bars.Count > barNo && a.Bars[barNo].PosX != null);
                if (voice2 == null)
                {

                    if (deserialising)
                    {
                        posCalc = new XPosCalculator2(barNo, newV.Bars[barNo].TimeSig, null, ParentSection);
                        newV.Bars[barNo].SetXPosCalculator(posCalc);
                    }
                    else
                    {
                        posCalc = newV.Bars[barNo].PosX;
                    }
                }
                else
                {
                    XPosCalculator2 posCalcOther = voice2.Bars[barNo].PosX;
                    newV.Bars[barNo].SetXPosCalculator(posCalcOther, deserialising);

                    // A shared calculator is registered with the section only if the sync for this
                    // bar does not already contain it. Leaving posCalc null prevents the same
                    // calculator from being hooked up twice.
                    if (!ParentSection.GetSync(barNo).Synced.Contains(posCalcOther))
                    {
                        posCalc = posCalcOther;
                    }
                }
            }

            if (posCalc != null)
            {
                ParentSection.HookUpNewXposCalculator(posCalc, barNo);
            }
        }

        /// <summary>
        /// Adds a Voice to the voice collection
        /// </summary>
        /// <param name="v"></param>
        private void AddVoice(Voice v)
        {
            Music.Add(v);
            v.ParentMuso = this;
        }


        public void DeepDispose()
        {
            // Voices are prepared, the flag is set, and then each voice is disposed before this
            // musician removes itself from its section.
            Dispose_Prep(false);
            _isDisposed = true;
            ForEach_Voice_WorkBackward(a => a.Dispose());
            ParentSection.RemoveMusician_Unsafe(this, false);
        }

        /// <summary>
        /// Prepares for disposition by notifying Voices
        /// </summary>
        internal void Dispose_Prep(bool sectionDisposing)
        {
            ForEach_Voice_WorkBackward(a => a.Dispose_Prep(sectionDisposing));
        }

        /// <summary>
        /// Performs an action for each voice in music, but also works backward.
        /// This method is used by code where actions are performed in the backward direction, as a Collection Modified exception can occur otherwise.
        /// </summary>
        /// <param name="act"></param>
        internal void ForEach_Voice_WorkBackward(Action<Voice> act)
        {
            // Walking from the last index down means that if the action removes the current voice
            // from Music, as NotifyVoiceDisposed does, the lower indexes still to be visited are
            // unchanged.
            for (int i = Music.Count - 1; i >= 0; i--)
            {
                act(Music[i]);
            }
        }

        /// <summary>
        /// Returns the inclusive run of voices from v1 to v2 in Music order, whichever of the two
        /// comes first. A voice that does not belong to this musician is replaced by the first
        /// voice (for v1) or the last voice (for v2). Example: with Music [A,B,C,D], v1 = C and v2
        /// = A, the first match is A, which equals v2, so the two are swapped and the result is
        /// [A,B,C]. If v1 equals v2, only that voice is returned.
        /// </summary>
        internal List<Voice> GetAllVoicesBetween(Voice v1, Voice v2)
        {
            List<Voice> res = new List<Voice>();
            if (!Music.Any())
            {
                return res;
            }
            if (v1.ParentMuso != this)
            {
                v1 = Music[0];
            }
            if (v2.ParentMuso != this)
            {
                v2 = Music.Last();
            }
            Voice vTemp = Music.First(a => a == v1 || a == v2);
            if (vTemp == v2)
            {
                v2 = v1;
                v1 = vTemp;
            }
            int index = Music.IndexOf(v1);
            Voice vCur;
            do
            {
                vCur = Music[index];
                res.Add(vCur);
                index++;
            }
            while (vCur != v2);
            return res;
        }
        /// <summary>
        /// Gets an array of all voices with the same voice group as the marriedTo parameter, or only that voice if it has no voice group.
        /// </summary>
        /// <param name="marriedTo"></param>
        /// <returns></returns>
        public Voice[] GetMarriedVoices(Voice marriedTo)
        {
            // A VoiceGroup of -1 means ungrouped. For a grouped voice, the result includes the
            // voice itself along with every other voice in Music that has the same group.
            if (marriedTo.VoiceGroup == -1)
            {
                return new Voice[] { marriedTo };
            }
            else
            {
                return Music.Where(a => a.VoiceGroup == marriedTo.VoiceGroup).ToArray();
            }
        }

        /// <summary>
        /// Gets the bars with the same bar number as marriedTo in all voices married to its voice.
        /// </summary>
        /// <param name="marriedTo"></param>
        /// <returns></returns>
        public IEnumerable<Bar> GetMarriedBars(Bar marriedTo)
        {


            // Every married voice must have a bar at marriedTo.BarNumber, or the Bars indexer
            // throws.
            return GetMarriedVoices(marriedTo.parentVoice).Select(a => a.Bars[marriedTo.BarNumber]);
        }

        public void SetFermataStemDirection(StemDirection newSD, bool forceUpdate, IEnumerable<Voice> toUpdate)
        {
            // The marks are rewritten only when the direction changes or forceUpdate is set. A
            // null toUpdate applies the change to every voice of this musician.
            if (newSD != Settings.FermataStemDirection || forceUpdate)
            {
                Settings.FermataStemDirection = newSD;
                Action<Bar> act = b =>
                {
                    // The fermata marks are copied to an array before SetStemDir is applied to
                    // each one.
                    b.MyMarks.Marks.Where(m => m.Marktype == MarkType.FERMATA).ToArray().ForEach(m =>
                    {
                        m.SetStemDir(Settings.FermataStemDirection);
                    });
                };

                UpdateVoiceSetting(act, toUpdate);
            }
        }

        /// <summary>
        /// Updates the voice setting with the provided action.
        /// </summary>
        /// <param name="howToUpdate"></param>
        /// <param name="toUpdate"></param>
        private void UpdateVoiceSetting(Action<Voice> howToUpdate, IEnumerable<Voice> toUpdate)
        {
            // A null toUpdate falls back to all of this musician's voices.
            if (toUpdate == null)
            {
                toUpdate = Music;
            }
            //voices will never be null.
            foreach (Voice v in toUpdate)
            {
                howToUpdate(v);
            }
        }
        /// <summary>
        /// The bar variant applies the action to every bar of each selected voice.
        /// </summary>
        private void UpdateVoiceSetting(Action<Bar> howToUpdate, IEnumerable<Voice> toUpdate)
        {
            if (toUpdate == null)
            {
                toUpdate = Music;
            }
            //voices will never be null.
            foreach (Voice v in toUpdate)
            {
                foreach (Bar b in v.Bars)
                {
                    howToUpdate(b);
                }
            }
        }

        /// <summary>
        /// Removes the voice from Music and clears its parent link, so the voice no longer reports
        /// this musician as its owner.
        /// </summary>
        internal void NotifyVoiceDisposed(Voice voice2)
        {
            Music.Remove(voice2);
            voice2.ParentMuso = null;
        }

        UndoLevel IDocumentComponent.GetUndoLevel()
        {
            return UndoLevel.Musician;
        }

        IDocumentComponent IDocumentComponent.GetParent()
        {
            return ParentSection;
        }

        IEnumerable<IDocumentComponent> IDocumentComponent.GetChildrenDocComponents()
        {
            return Music;
        }

        DRWPF.ControlLibrary.IBubbleGetParent DRWPF.ControlLibrary.IBubbleGetParent.GetBubbleParent()
        {
            return ParentSection;
        }
        
        /// <summary>
        /// For each VoiceGroup with more than one voice, every voice after the first is merged into
        /// the first and then disposed. Only notes that are not automatically generated and whose
        /// copy rule allows copying are moved. They are pasted into the first voice at the earliest
        /// bar they occupied and the earliest beat within that bar; for example, notes at bar 2
        /// beats 1.5 and 3 and at bar 3 beat 1 paste at bar 2, beat 1.5. The groups are built into
        /// arrays first, so disposing voices does not change the iteration.
        /// </summary>
        public void MarryVoices()
        {
            Voice[][] groups = Music.Where(a => a.VoiceGroup != -1).GroupBy(a => a.VoiceGroup).Where(a => a.Count() > 1).Select(a => a.ToArray()).ToArray();
            Session s = this.GetSession();
            if (groups.Any())
            {
                //I hate this code below.
                foreach (Voice[] group in groups)
                {
                    for (int i = 1; i < group.Length; i++)
                    {
                        MusObj_NoteType[] notesToCopy = group[i].Bars.SelectMany(a => a.MyNotes.Where(m => !m.VR.IsAutomaticallyGenerated && (m.GetCopyRule() == CopyRule.AlwaysCanCopy || m.GetCopyRule() == CopyRule.CanCopyOnce))).ToArray();
                        if (notesToCopy.Any())
                        {
                            int firstBar = notesToCopy.Min(a => a.ParentBar.BarNumber);
                            float firstBeat = notesToCopy.Where(a => a.ParentBar.BarNumber == firstBar).Min(a => a.beat);
                            s.CopyHelper_Global.Copy(notesToCopy);
                            s.CopyHelper_Global.Paste(group[0].Bars[firstBar], firstBeat);
                        }
                        group[i].Dispose();
                    }
                }
            }
        }

        public void GenerateMMRs()
        {
            // The minimum run length comes from the document's publish settings.
            byte minLength = this.GetDocument().S.PublishSettings.MinimumMMRLength;
            List<Pair_Range_int> addMMRBarPairs = AddMultipleMeasuresRest_GetLegalBars();

            // Runs are handled from the last to the first because each collapse removes bars.
            // Removing bars after a run leaves the bar numbers of earlier runs valid.
            for (int i = addMMRBarPairs.Count - 1; i >= 0; i--)
            {
                var cur = addMMRBarPairs[i];
                // The run's bar count is Length_Exclusive + 1; for example, a Length_Exclusive of
                // 3 gives 4 bars, which qualifies when minLength is 4 or less.
                if (cur.Length_Exclusive + 1 >= minLength)
                {
                    // The first bar of the run is captured in every voice before the later bars of
                    // the run are removed; that first bar is the one that carries the rest.
                    Bar[] addToNumbers = Music.Select(a => a.Bars[cur.From]).ToArray();
                    ParentSection.RemoveBars(GenMethods.IncrementalArray(cur.From + 1, cur.Length_Exclusive), true);
                    Bar parentBarOfRest = addToNumbers[0];
                    // The mark, text and offset changes below are bracketed by a safe action at
                    // bar level, closed by EndSafeAction at the end of this block.
                    parentBarOfRest.VR.StartSafeAction(UndoLevel.Bar, SafeActionType.RemoveTheeseThisActionGroupIfNegativeChangesMade);
                    Mark myMark = new Mark(MarkType.MULTIPLEMEASURESREST, 7, 1f, parentBarOfRest.TimeSig.EndOfBar - 0.0011000001f, null, parentBarOfRest.GetSession());
                    parentBarOfRest.AddMark(myMark, false);

                    int noOfBarsRepeat = cur.Length_Exclusive + 1;
                    // The bar count is drawn as a text mark attached to the multiple-measures-rest
                    // mark.
                    TextMark tm = new TextMark(DRWPF.ControlLibrary.TextMarkControl.ConvertToFancyNumbers(noOfBarsRepeat.ToString()), TextMarkType.UNDER, 1, 1f, myMark, this.GetSession());
                    parentBarOfRest.AddTextMark(tm);
                    tm.SetStemDir(StemDirection.NA);
                    float beatForOffset = 1f;
                    // The offset beat starts at 1 and moves forward in the same small step until
                    // no note or mark sits on it, so the added X offset lands on a free beat.
                    while (parentBarOfRest.MyNotes.Any(a => GenMethods.BeatEquals(a.beat, beatForOffset)) || parentBarOfRest.MyMarks.Any(a => GenMethods.BeatEquals(a.beat, beatForOffset)))
                    {
                        beatForOffset += 0.0011000001f;
                    }
                    parentBarOfRest.PosX.AddOffset_CheckPrevBeat(beatForOffset, (int)parentBarOfRest.GetSession().P.FromDesignUnits(800 * 10));
                    // If the previous bar has no single-measure rest mark, one is generated in the
                    // previous bar of each voice.
                    if (!parentBarOfRest.PrevBar.MyMarks.Marks.Any(a => a.Marktype == MarkType.SINGLEMEASURESREST))
                    {
                        foreach (var curAddTo in addToNumbers)
                        {
                            curAddTo.PrevBar.VR.GenerateStandaloneMark(MarkType.SINGLEMEASURESREST, parentBarOfRest.TimeSig.EndOfBar, false, false, false, null);
                        }
                    }
                    parentBarOfRest.VR.EndSafeAction();
                }

            }
        }

        /// <summary>
        /// Walks the bar numbers of the first voice, so at least one voice must exist, and groups
        /// consecutive legal bar numbers into From–To ranges. A range closes on an illegal bar, at
        /// the last bar, or after a legal bar that signals a new group; that signalling bar stays
        /// in the closing range. Example: if bars 1 to 4 are legal and bar 2 signals a new group,
        /// the ranges are 1–2 and 3–4.
        /// </summary>
        private List<Pair_Range_int> AddMultipleMeasuresRest_GetLegalBars()
        {
            List<Pair_Range_int> addMMRBarPairs = new List<Pair_Range_int>();
            int firstOfGroup = -1;
            int lastOfGroup = -1;
            //For each bar no
            for (int i = 0; i < Music[0].Bars.Count; i++)
            {
                bool startNewGroup;
                bool legalBar = AddMultipleMeasuresRest_BarLegalIfPrevBarLegal(i, out startNewGroup);
                if (legalBar)
                {
                    if (firstOfGroup == -1)
                    {
                        firstOfGroup = i;
                    }
                    lastOfGroup = i;
                }

                if (startNewGroup || !legalBar || i == Music[0].Bars.Count - 1)
                {
                    if (lastOfGroup != -1)
                    {
                        addMMRBarPairs.Add(new Pair_Range_int { From = firstOfGroup, To = lastOfGroup });
                    }
                    lastOfGroup = -1;
                    firstOfGroup = -1;
                }
            }
            return addMMRBarPairs;
        }

        /// <summary>
        /// The bar is legal if notes tied previous to it are legal, and it is legal itself.
        /// </summary>
        /// <param name="barNo"></param>
        /// <param name="startNewGroupNextBar"></param>
        /// <returns></returns>
        private bool AddMultipleMeasuresRest_BarLegalIfPrevBarLegal(int barNo, out bool startNewGroupNextBar)
        {
            // A bar number is legal only if its bar is legal in every voice. The scan stops at the
            // first illegal voice and forces a new group.
            bool legal = true;
            startNewGroupNextBar = false;

            foreach (var b in Music.Select(a => a.Bars[barNo]))
            {
                bool startNewGroupNextBarTemp;
                bool legalBarTemp = AddMultipleMeasuresRest_BarLegalIfPrevBarLegal(b, out startNewGroupNextBarTemp);
                legal = legal && legalBarTemp;
                startNewGroupNextBar = startNewGroupNextBar || startNewGroupNextBarTemp;
                if (!legal)
                {
                    startNewGroupNextBar = true;
                    break;
                }
            }
            return legal;
        }

        private bool AddMultipleMeasuresRest_BarLegalIfPrevBarLegal(Bar b, out bool startNewGroupNextBar)
        {
            // The flag starts true, so every illegal result also closes the current group.
            startNewGroupNextBar = true;
            // Any note that is not a rest, or a rest that is not automatically generated, makes
            // the bar illegal.
            if (b.MyNotes.Any(a => !(a is Rest) || !a.VR.IsAutomaticallyGenerated))
            {
                return false;
            }
            // Marks reached through the notes' AOIDeps_Marks are left out of the check. The
            // remaining visible marks must all be allowed alongside a multiple-measures rest, and
            // text marks must not force a repeat-bar mark or be visible and neither placed above
            // nor an MMR number.
            IEnumerable<Mark> tiedOut = b.MyNotes.SelectMany(a => a.AOIDeps_Marks);
            Mark[] remainMarks = b.MyMarks.Marks.Where(a => !a.DontDraw).Except(tiedOut).ToArray();
            if (b.MyMarks.TextMarks.Any(a => a.IsTextCommand_ForceRepeatBarMark || (a.TMType != TextMarkType.ABOVE && a.AdditionalAttribute != TMAttribute.MMRNumber && !a.DontDraw)) || remainMarks.Any(a => !a.Marktype.CanAppearWithMMR()))
            {
                return false;
            }

            // The first bar of a voice, or a bar whose previous bar holds an MMR break, can never
            // join a run, so a run never starts at bar 0.
            if (b.PrevBar == null || b.PrevBar.MyMarks.Marks.Any(a => a.Marktype == MarkType.MMRBREAK))
            {
                return false;
            }

            var ranging = remainMarks.Where(a => a is Mark_Ranging && (a as Mark_Ranging).Bar_Right == b);
            var leftBar = remainMarks.Where(a => a.Marktype.IsBarline() && a.Marktype != MarkType.STANDARD && GenMethods.BeatLargerThan(a.beat, 1f));
            var endBar = remainMarks.Where(a => a.Marktype == MarkType.MMRBREAK);

            // A legal bar still ends its group if the next bar has a visible left barline, a
            // ranging mark ends in this bar, a non-standard barline sits after beat 1, or this bar
            // holds an MMR break.
            startNewGroupNextBar =
                (b.NextBar != null ? b.NextBar.GetLeftBarline() != null && b.NextBar.GetLeftBarline().DontDraw == false : false) ||
                ranging.Any() ||
                leftBar.Any() ||
                endBar.Any();
            return true;
        }

    }
}
