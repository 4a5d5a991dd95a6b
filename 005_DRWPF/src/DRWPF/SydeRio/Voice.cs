/*
 * Holds the ordered bars of one musical voice and keeps them consistent through serialisation,
 * editing and disposal. The bars travel through protobuf as a plain list snapshot and are rebuilt
 * into the live collection afterwards. The post-deserialisation passes then link neighbouring
 * bars, attach the display and register the voice's UID with the session. The editing helpers wrap
 * their changes in session safe actions, registered before and deregistered after. These include
 * beat arithmetic across bars, stem-direction choice, ranging marks, crescendos and voltas, and
 * splitting notes into legal durations with rests. Disposal walks the bars last to first and then
 * tells the parent musician.
 */
using DRWPF.ControlLibrary;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Xml.Serialization;
using static SymbolAndEnumMethods;
using static GenMethods;
using STSerialisationMethods;
using VelviRen;
using System.Security.Cryptography;
using System.Diagnostics.Contracts;
using static ProtoSerialisationUtility;
using System.Windows.Input;

namespace DRWPF.SydeRio
{
    /// <summary>
    /// Only members tagged with ProtoMember numbers are written. The live _bars collection is not
    /// tagged, so bars are carried through Ser_Bars. A tag number identifies its field in stored
    /// data, so renumbering a member stops existing data from reading back into it.
    /// </summary>
    [ProtoContract()]
    public class Voice : SafeActionObjectDud, IDisposable, IProtoSerialisable_HeirachialPostMod_BottomUp, IProtoSerialisable_HeirachialPostMod, IDocumentComponent, IBubbleGetParent
    {
        /// <summary>
        /// The code treats a bar's index in this collection as equal to its BarNumber;
        /// PostBarDeserialised and the volta index walks look bars up that way. PostSerialisation
        /// replaces this field with a new collection, so Bars returns whichever instance is
        /// current.
        /// </summary>
        private ObservableCollection2<Bar> _bars = new ObservableCollection2<Bar>();
        public ObservableCollection2<Bar> Bars { get { return _bars; } }
        /// <summary>
        /// Comes from the session's GetNextUID in the constructor and in SetVoiceNumber; it is
        /// registered with the session after deserialisation and deregistered in Dispose.
        /// </summary>
        int voiceNumber;
        public int VoiceNumber { get { return voiceNumber; } }
        public readonly sbyte StaveLine_Top = 1;
        public readonly sbyte StaveLine_Bottom = 9;
        sbyte _defLine;
        /// <summary>
        /// The setter writes only when the value differs; Ser_DefLine writes the same field with no
        /// comparison.
        /// </summary>
        public sbyte DefLine
        {
            get { return _defLine; }
            set
            {
                if (_defLine != value)
                {
                    sbyte odl = _defLine;
                    _defLine = value;
                }
            }
        }
        /// <summary>
        /// Lies just outside the 1 to 9 stave range: -1 above the top line when text goes above the
        /// stave, 11 below the bottom line otherwise.
        /// </summary>
        public sbyte DefLine4TextAndVoltaBrackets
        {
            get
            {
                if (_textAboveStave)
                {
                    return -1;
                }
                else
                {
                    return 11;
                }
            }
        }

        bool _textAboveStave;
        public bool TextAboveStave
        {
            get { return _textAboveStave; }
            set { _textAboveStave = value; }
        }

        Symbol _defSymbol;
        public Symbol DefSymbol
        {
            get { return _defSymbol; }
            set
            {
                if (_defSymbol != value)
                {
                    Symbol os = _defSymbol;
                    _defSymbol = value;
                }
            }
        }

        sbyte _defaultLine_Rests;
        public sbyte DefaultLine_Rests
        {
            get { return _defaultLine_Rests; }
            set
            {
                if (_defaultLine_Rests != value)
                {
                    sbyte odlr = _defaultLine_Rests;
                    _defaultLine_Rests = value;
                }
            }
        }



        /// <summary>
        /// Set to -1 by the full constructor; SetVoiceGroup_PosXCalc treats a group number of -1 as
        /// having no partner voice to sync with.
        /// </summary>
        [ProtoMember(1)]
        public sbyte VoiceGroup;

        /// <summary>
        /// Attached once in the full constructor and again during the top-down pass 0 after
        /// deserialisation, when it also receives the current bars.
        /// </summary>
        [ProtoMember(2)]
        public VR_Voice VR_Display = null;

        /// <summary>
        /// The full constructor fills this from sess.Serialiser.Copy of the settings passed in.
        /// SetStemDirection and the mark helpers read and write it.
        /// </summary>
        [ProtoMember(3)]
        public VoiceSettings settings;

        [ProtoMember(4)]
        public string VR_NameOfVoice_LastRecorded;

        /// <summary>
        /// Not a ProtoMember, so it is not restored by deserialisation. GetParent, GetBubbleParent,
        /// GetVoiceSettings and Dispose all read it, and Dispose sets it to null as its last step.
        /// </summary>
        public Musician_Silverlight ParentMuso;

        private bool _isDisposed;
        public bool IsDisposed { get { return _isDisposed; } }
        /// <summary>
        /// Guards Dispose_Prep so the bars are prepared only once, even when Dispose calls it after
        /// an earlier direct call.
        /// </summary>
        private bool IsDisposed_Prep;

        /// <summary>
        /// The setter writes voiceNumber directly and does not touch the session; the UID is
        /// registered or replaced later in PostDeserialisation_BottomUp.
        /// </summary>
        [ProtoMember(6)]
        public int Ser_VoiceNumber
        {
            get { return VoiceNumber; }
            set { voiceNumber = value; }
        }

        /// <summary>
        /// Filled only by PreSerialisation; between serialisations it may not match _bars.
        /// </summary>
        [ProtoMember(7)]
        public List<Bar> Ser_Bars;

        /// <summary>
        /// These Ser_ properties write their backing fields directly, skipping the change checks in
        /// the public setters.
        /// </summary>
        [ProtoMember(8)]
        public sbyte Ser_DefLine
        {
            get { return _defLine; }
            set { _defLine = value; }
        }

        [ProtoMember(9)]
        public bool Ser_TextAboveStave
        {
            get { return _textAboveStave; }
            set { _textAboveStave = value; }
        }

        [ProtoMember(10)]
        public Symbol Ser_DefSymbol
        {
            get { return _defSymbol; }
            set { _defSymbol = value; }
        }

        [ProtoMember(11)]
        public sbyte Ser_DefaultLine_Rests
        {
            get { return _defaultLine_Rests; }
            set { _defaultLine_Rests = value; }
        }

        /// <summary>
        /// Snapshots the live collection into a List so the serialiser writes the current bars
        /// under tag 7.
        /// </summary>
        [ProtoBeforeSerialization]
        public void PreSerialisation()
        {
            Ser_Bars = _bars.ToList();
        }

        /// <summary>
        /// Builds a fresh collection from the deserialised list and swaps it in, replacing whatever
        /// _bars held from the parameterless constructor.
        /// </summary>
        [ProtoAfterDeserialization]
        public void PostSerialisation()
        {
            ObservableCollection2<Bar> newBars = new ObservableCollection2<Bar>();
            newBars.AddRange(Ser_Bars);
            _bars = newBars;
        }

        /// <summary>
        /// Names the passes on which the hierarchical hooks run, 0 and 2; the two
        /// PostDeserialisation methods below branch on these same numbers.
        /// </summary>
        int[] IProtoSerialisable_HeirachialPostMod.ExecuteOnPassNo
        {
            get { return new int[] { 0, 2 }; }
        }

        /// <summary>
        /// Pass 0 first relinks the bars when the level is General or above, and then attaches the
        /// display to all bars when it is Voice or above. The checks rely on the UndoLevel
        /// ordering, and linking comes first so Attach sees connected bars.
        /// </summary>
        void IProtoSerialisable_HeirachialPostMod.PostDeserialisation_TopDown(int pass, UndoLevel level, SerialisationContext context)
        {
            if (pass == 0)
            {
                if (level >= UndoLevel.General)
                {
                    PostBarDeserialised();
                }
                if (level >= UndoLevel.Voice)
                {
                    VR_Display.Attach(this, Bars.ToArray());
                }
            }
        }

        /// <summary>
        /// Exposes the bars as children so hierarchical traversal can run the same hooks on each
        /// bar.
        /// </summary>
        IEnumerable<IProtoSerialisable_HeirachialPostMod> IProtoSerialisable_HeirachialPostMod.GetChildren()
        {
            return Bars.Select<Bar, IProtoSerialisable_HeirachialPostMod>(a => a);
        }

        IProtoSerialisable_HeirachialPostMod IProtoSerialisable_HeirachialPostMod.GetParent()
        {
            return ParentMuso;
        }

        /// <summary>
        /// On pass 0 at Voice level, a set AssignNewUIDs.Suppress flag takes a fresh UID through
        /// SetVoiceNumber without deregistering the old value. When the flag is clear, the
        /// deserialised voiceNumber is registered as is. On pass 2, paste and import re-apply the
        /// current voice settings with forceMusObjUpdatesForThisVoice set.
        /// </summary>
        void IProtoSerialisable_HeirachialPostMod_BottomUp.PostDeserialisation_BottomUp(int pass, UndoLevel levelOfDeserialisation, SerialisationContext context)
        {
            if (pass == 0)
            {
                if (levelOfDeserialisation >= UndoLevel.Voice)
                {
                    if (this.GetSession().Serialiser.AssignNewUIDs.Suppress)
                    {
                        SetVoiceNumber(false);
                        return;
                    }
                    this.GetSession().RegisterUID(voiceNumber);
                    return;
                }
            }
            else if (pass == 2)
            {
                if (context == SerialisationContext.Paste || context == SerialisationContext.Import)
                {
                    ApplySettings(GetVoiceSettings(), true, false, false, false, false, false);
                }
            }
        }

        /// <summary>
        /// Only bars with no parentVoice are touched. Each gets this voice as parent and is linked
        /// to the bar before it and the bar after it by index, using BarNumber as the position.
        /// Example: for bars numbered 0, 1 and 2, bar 1 is linked as bar 0's next bar and bar 2 as
        /// its own next bar.
        /// </summary>
        private void PostBarDeserialised()
        {
            foreach (Bar b in Bars)
            {
                if (b.parentVoice == null)
                {
                    b.parentVoice = this;
                    if (b.BarNumber > 0)
                    {
                        Bars[b.BarNumber - 1].SetNextBar(b, false);
                    }
                    if (b.BarNumber + 1 < Bars.Count)
                    {
                        b.SetNextBar(Bars[b.BarNumber + 1], false);
                    }
                }
            }
        }

        // ctor
        public Voice()
        {
        }
        /// <summary>
        /// With a null base bar, a new bar 0 is built from firstBarTSIfBarIsNull. Its .Value throws
        /// InvalidOperationException when that is also null. Otherwise the new bar is built from
        /// the given bar. Either way, exactly one bar exists afterwards, and the display is
        /// attached before that bar is added.
        /// </summary>
        public Voice(Bar baseFirstBarOnOrNull, TimeSignature? firstBarTSIfBarIsNull, sbyte defaultLine, sbyte defaultLineRests, bool textAboveStave, Symbol defSymb, VoiceSettings vs, Session sess)
        {
            settings = sess.Serialiser.Copy(vs);
            VR_NameOfVoice_LastRecorded = "";
            VoiceGroup = -1;
            _defLine = defaultLine;
            TextAboveStave = textAboveStave;
            _defSymbol = defSymb;
            voiceNumber = sess.GetNextUID(true);
            DefaultLine_Rests = defaultLineRests;
            this.VR_Display = new VR_Voice();
            this.VR_Display.Attach(this);

            Bars.Add(baseFirstBarOnOrNull == null
                ? new Bar(0, firstBarTSIfBarIsNull.Value, this)
                : new Bar(baseFirstBarOnOrNull, this));

        }

        /// <summary>
        /// Passes both arrays straight to the voice settings.
        /// </summary>
        public void SetArrangeSettings(KeyValuePair<MarkType, bool>[] keepOffStave, KeyValuePair<MarkType, ArrangeDirection_Mark>[] arrangeDir)
        {
            settings.SetArrangeStuffFromArrays(keepOffStave, arrangeDir);
        }

        /// <summary>
        /// Writes the default only when it differs, so setting the same value again does nothing.
        /// </summary>
        public void SetStemDirection(StemDirection? newSD) // null represents undefined 
        {
            if (settings.defStemDirection != newSD)
            {
                StemDirection? oldSD = settings.defStemDirection;

                settings.defStemDirection = newSD;
            }
        }

        public StemDirection GetStemDirectionBasedOnSettings(sbyte[] linesAllNoteheadsInTuplet)
        {
            if (settings.defStemDirection == null)
            {
                if (linesAllNoteheadsInTuplet == null || linesAllNoteheadsInTuplet.Length == 0)
                {
                    return StemDirection.UP;
                }
                else
                {
                    int[] allDistances = linesAllNoteheadsInTuplet.Select(a => a - 5).Distinct().ToArray();
                    int maxDis = allDistances.Max();
                    int minDis = allDistances.Min();

                    if (maxDis <= 0)
                    {
                        return StemDirection.UP;
                    }
                    else if (minDis > 0)
                    {
                        return StemDirection.DOWN;
                    }
                    else
                    {
                        if (Math.Abs(minDis) >= Math.Abs(maxDis))
                        {
                            return StemDirection.UP;
                        }
                        else
                        {
                            return StemDirection.DOWN;
                        }
                    }
                }
            }
            else
            {
                return settings.defStemDirection.Value;
            }

        }

        /// <summary>
        /// Grace-note stems take DOWN whatever the settings or note lines are.
        /// </summary>
        public StemDirection GetStemDirection_Grace()
        {
            return StemDirection.DOWN;
        }

        protected void WipeMusic()
        {
            _bars.Clear();
        }


        ////safeactions

        public VoiceSettingsFile GetVoiceSettings()
        {
            // Pairs this voice's settings with the parent musician's settings, so ParentMuso must
            // be set when this is called.
            return new VoiceSettingsFile(settings, ParentMuso.Settings);
        }

        public void ApplySettings(VoiceSettingsFile s, bool forceMusObjUpdatesForThisVoice, bool registerSafeUndo, bool applyForceSplitToExisting, bool applyDefStemDirectionToExisting, bool syncMarriedVoices, bool copyVolume)
        {
        }

        /// <summary>
        /// All bars are reset inside a single General-level safe action registered on this voice;
        /// the deregistration has to follow the loop to close the action.
        /// </summary>
        public void SetAllStemDirsToDefault()
        {
            this.GetSession().SafeActionHelper_Global.RegisterSafeAction(this, UndoLevel.General, SafeActionType.InputMusDependentToDisplay);

            foreach (Bar b in Bars)
            {
                BarVisualRep.SetStemsToDefault(b);
            }

            this.GetSession().SafeActionHelper_Global.DeRegisterSafeAction(this);
        }

        /// <summary>
        /// Each bar gets its own safe action around refreshing the visibility of its stems and
        /// tails, opened with StartSafeAction and closed with EndSafeAction.
        /// </summary>
        private void ApplySettings_HideAllStemsAndTails()
        {
            foreach (Bar b in Bars)
            {
                b.VR.StartSafeAction(UndoLevel.General, SafeActionType.InputMusDependentToDisplay);
                foreach (Stem st in b.MyNotes.Stems)
                {
                    st.RefreshVisibility();
                }
                foreach (Tail t in b.MyNotes.Tails)
                {
                    t.RefreshVisibility();
                }
                b.VR.EndSafeAction();
            }
        }


        /// <summary>
        /// Prepares the bars from last to first and then sets the flag, so a second call does
        /// nothing.
        /// </summary>
        internal void Dispose_Prep(bool sectionDisposing)
        {
            if (!IsDisposed_Prep)
            {
                for (int b = Bars.Count - 1; b >= 0; b--)
                {
                    Bars[b].Dispose_Prep(sectionDisposing);
                }
                IsDisposed_Prep = true;
            }
        }
        /// <summary>
        /// Runs in a fixed order: prepare the bars, mark the voice disposed, deregister its UID,
        /// dispose the bars last to first, and notify the parent. ParentMuso is cleared only after
        /// it has been notified, so it must be non-null on entry.
        /// </summary>
        public void Dispose()
        {
            Dispose_Prep(false);
            _isDisposed = true;

            this.GetSession().DeregisterUID(this.VoiceNumber);

            for (int b = Bars.Count - 1; b >= 0; b--)
            {
                Bars[b].Dispose();
            }

            ParentMuso.NotifyVoiceDisposed(this);
            ParentMuso = null;
        }

        /// <summary>
        /// Places a voice at the Voice undo level, below the musician returned as parent and above
        /// the bars returned as children.
        /// </summary>
        UndoLevel IDocumentComponent.GetUndoLevel()
        {
            return UndoLevel.Voice;
        }
        IDocumentComponent IDocumentComponent.GetParent()
        {
            return ParentMuso;
        }
        IEnumerable<IDocumentComponent> IDocumentComponent.GetChildrenDocComponents()
        {
            return Bars;
        }

        IBubbleGetParent IBubbleGetParent.GetBubbleParent()
        {
            return ParentMuso;
        }


        // gets the grace note owner at the given timing across all married bars,
        // as opposed to the individual bars
        internal Notehead GetGraceNoteOwner_AllMarried(int barNo, float timing)
        {
            // Fetches every bar married to bar barNo. The Select is lazy, so FirstOrDefault asks
            // each bar for its grace-note owner only until one returns a non-null notehead.
            Bar[] bars = ParentMuso.GetMarriedBars(Bars[barNo]).ToArray();

            IEnumerable<Notehead> heads = bars.Select(a => a.GetGraceNoteOwner(timing));

            return heads.FirstOrDefault(a => a != null);
        }


        /// <summary>
        /// Beats inside a bar are counted from 1, so a bar holds EndOfBar - 1 beats. Within one bar
        /// the result is to - from. Across bars it adds the rest of the first bar, every full bar
        /// in between and to - 1 in the last bar. Example with EndOfBar 5 for every bar: from beat
        /// 3 of bar 0 to beat 2 of bar 2 gives 2 + 4 + 1 = 7. When the bars differ, barTo must come
        /// after barFrom.
        /// </summary>
        public float GetBeatsBetween(float from, int barFrom, float to, int barTo)
        {

            float result = 0;

            if (barFrom == barTo)
            {
                result += to - from;
            }
            else
            {
                Bar barCur;

                barCur = Bars[barFrom];
                result += barCur.TimeSig.EndOfBar - from;
                barCur = barCur.NextBar;


                while (barCur.BarNumber < barTo)
                {
                    result += barCur.TimeSig.EndOfBar - 1;
                    barCur = barCur.NextBar;
                }

                result += to - 1;
            }

            return result;
        }


        /// <summary>
        /// Wraps GetBarAndBeat_EndOfBarDisallowed and returns only the bar.
        /// </summary>
        public Bar GetBar_EndOfBarDisallowed(float from, int barFrom, float addNoBeats)
        {
            Bar b;
            float beat;
            this.GetBarAndBeat_EndOfBarDisallowed(from, barFrom, addNoBeats, out b, out beat);
            return b;
        }

        /// <summary>
        /// Keeps moving into the next bar while the remaining part of the current bar still fits
        /// within addNoBeats. Landing exactly on a bar end moves on, giving beat 1 of the next bar
        /// instead of EndOfBar. Example with EndOfBar 5: from 2, adding 3 reaches bar end exactly,
        /// so the result is beat 1 of the next bar. Adding 2 gives beat 4 of the same bar. Walking
        /// past the last bar yields a null bar and beat -1.
        /// </summary>
        public void GetBarAndBeat_EndOfBarDisallowed(float from, int barFrom, float addNoBeats, out Bar BarTo, out float beatTo)
        {
            Bar barCur = Bars[barFrom];
            float fromTemp = from;

            float result = 0;

            while (BeatSmallerThanOrEqual((barCur.TimeSig.EndOfBar - fromTemp) + result, addNoBeats))
            {
                result += barCur.TimeSig.EndOfBar - fromTemp;
                fromTemp = 1;
                barCur = barCur.NextBar;
                if (barCur == null) break;
            }

            BarTo = barCur;

            beatTo = barCur == null ? -1 : addNoBeats - result + fromTemp;

            return;
        }

        /// <summary>
        /// Finds the first mark in startIn related to VoltaEnd. The result holds the matching marks
        /// before it when lookBackwardToo is set, then that mark, then the matches after it. With
        /// no such mark in startIn the list stays empty. The location filter keeps only marks whose
        /// bar shares startIn's document location.
        /// </summary>
        public List<Mark> GetVoltas_Continous(Bar startIn, bool mustHaveSameDocumentLocation, bool lookBackwardToo)
        {
            List<Mark> markList = new List<Mark>();

            Mark clickedVolta = startIn.MyMarks.Marks.FirstOrDefault(a => MarkTypesAreRelated(a.Marktype, MarkType.VoltaEnd));

            if (clickedVolta != null)
            {

                if (lookBackwardToo)
                {
                    markList.AddRange(GetVoltas_Continous_Exclusive(startIn, true));
                }

                markList.Add(clickedVolta);
                markList.AddRange(GetVoltas_Continous_Exclusive(startIn, false));
            }

            if (mustHaveSameDocumentLocation)
            {
                Location_Doc loc = startIn.Location;
                markList = markList.Where(a => a.ParentBar.Location.Equals(loc)).ToList();
            }

            return markList;


        }
        /// <summary>
        /// ChainReaction_Get receives three delegates. The first picks each bar's first
        /// VoltaEnd-related mark, or null. The second is a predicate that is false for startAfter.
        /// The third is a null test. The direction flag selects earlier or later bars, and the
        /// final Where drops any null entries.
        /// </summary>
        public static IEnumerable<Mark> GetVoltas_Continous_Exclusive(Bar startAfter, bool getPrevTrueGetAfterFalse)
        {
            return startAfter.ChainReaction_Get((Bar a) => { return new List<Mark>() { a.MyMarks.Marks.FirstOrDefault(m => MarkTypesAreRelated(m.Marktype, MarkType.VoltaEnd)) }; }, (Bar bar) => bar != startAfter, a => a == null, getPrevTrueGetAfterFalse).Where(a => a != null);
        }

        /// <summary>
        /// One General-level safe action on a throwaway SafeActionObjectDud covers the whole
        /// crescendo. Each bar receiving a mark also opens its own safe action around AddMark. The
        /// generated marks and their bars come back through added.
        /// </summary>
        public static void GenerateCrescendo(MarkType mt, float timingInLeftBar, float timingToInRightBar, Bar bar_Left, Bar bar_to, out List<KeyValuePair<MusObj_MarkType, Bar>> added)
        {
            SafeActionObjectDud soo = new SafeActionObjectDud();
            bar_Left.GetSession().SafeActionHelper_Global.RegisterSafeAction(soo, UndoLevel.General, SafeActionType.InputMusDependentToDisplay);


            added = GenerateCresc(mt, bar_Left, timingInLeftBar, bar_to, timingToInRightBar);
            foreach (var k in added)
            {
                k.Value.VR.StartSafeAction(UndoLevel.General, SafeActionType.InputMusDependentToDisplay);
                k.Value.AddMark(k.Key, false);
                k.Value.VR.EndSafeAction();
            }

            bar_Left.GetSession().SafeActionHelper_Global.DeRegisterSafeAction(soo);
        }
        /// <summary>
        /// Walks from barleft through rightBar by NextBar. Every bar gets one Mark_Ranging carrying
        /// the full range plus that bar. A placeholder direction text mark is added at the start
        /// timing in the left bar and at the end timing in the right bar. Example: bars 3 to 5
        /// yield three ranging marks and two text marks. When left equals right, one ranging mark
        /// and both text marks land in the same bar.
        /// </summary>
        private static List<KeyValuePair<MusObj_MarkType, Bar>> GenerateCresc(MarkType mt, Bar barleft, float timingInLeftBar, Bar rightBar, float timingToInRightBar)
        {

            StemDirection sd = barleft.parentVoice.ParentMuso.Settings.CrescendoDefaultSD;
            sbyte aad = Mark.MarkType2Line_Default(mt, barleft.parentVoice.ParentMuso.Settings.CrescendoDefaultAAD);
            string leftText = "<Text>";
            string rightText = "<Text>";

            List<KeyValuePair<MusObj_MarkType, Bar>> result = new List<KeyValuePair<MusObj_MarkType, Bar>>();

            Bar bCur = barleft;
            TextMark leftT = null;
            TextMark rightT = null;
            Session sess = barleft.GetSession();

            while (bCur != null && bCur.BarNumber <= rightBar.BarNumber)
            {

                float timingFromLeft;
                if (bCur == barleft)
                {
                    timingFromLeft = timingInLeftBar;
                }
                else
                {
                    timingFromLeft = 0;
                }

                float timingToRight;
                if (bCur == rightBar)
                {
                    timingToRight = timingToInRightBar;
                }
                else
                {
                    timingToRight = bCur.GetTimingBreaks(false, false, false).Last(); //eob
                }

                Mark_Ranging m = new Mark_Ranging(mt, aad, barleft, timingInLeftBar, rightBar, timingToInRightBar, bCur);

                result.Add(new KeyValuePair<MusObj_MarkType, Bar>(m, bCur));

                if (bCur == barleft)
                {
                    leftT = new TextMark(leftText, TextMarkType.DirText, aad, timingFromLeft, null, sess);
                    leftT.AutoArrangePriority = m.AutoArrangePriority;
                    result.Add(new KeyValuePair<MusObj_MarkType, Bar>(leftT, bCur));
                }
                if (bCur == rightBar)
                {
                    rightT = new TextMark(rightText, TextMarkType.DirText, aad, timingToRight, null, sess);
                    rightT.AutoArrangePriority = m.AutoArrangePriority;
                    result.Add(new KeyValuePair<MusObj_MarkType, Bar>(rightT, bCur));
                }

                bCur = bCur.NextBar;
            }

            // Attaching the text marks waits until after the loop because rightT is created only
            // when the walk reaches the right bar. Left text marks go on in this pass and right
            // text marks in the next.
            foreach (var k in result)
            {
                if (k.Key is Mark_Ranging)
                {
                    (k.Key as Mark_Ranging).SetTM(leftT, LeftOrRight.Left, false, true); //not registering undos, as a mark will be
                }
            }
            foreach (var k in result)
            {
                if (k.Key is Mark_Ranging)
                {
                    (k.Key as Mark_Ranging).SetTM(rightT, LeftOrRight.Right, false, true); //not registering undos, as a mark will be
                }
            }

            // Links every generated mark and text mark as mutually dependent, so they are treated
            // as one unit.
            MusObj_MarkType.MakeMutuallyDependent(result.ExtractKeys(), false, false);

            return result;
        }


        /// <summary>
        /// Numbers a new volta one higher than the one in the previous bar. That volta's text mark
        /// is converted from fancy numbers and cut into runs of digits. The last run, plus one, is
        /// used, so "1, 2" gives 3. If the text holds no digits, the number is one more than the
        /// count of volta starts found walking back. With no volta in the previous bar, numbering
        /// starts at 1. The result is converted back to fancy numbers.
        /// </summary>
        private string GenerateVolta_GetText(Bar barLeft)
        {
            Mark prevVolta = barLeft.PrevBar == null ? null : barLeft.PrevBar.MyMarks.Marks.FirstOrDefault(a => MarkTypesAreRelated(a.Marktype, MarkType.Volta));

            string numText;

            if (prevVolta == null)
            {
                numText = "1";
            }
            else
            {
                char[] prevTextChar = TextMarkControl.ConvertFromFancyNumbers((prevVolta.GetMutualAOIDependants_MarkType().First(a => a is TextMark) as TextMark).Text).ToArray().SplitAndExclude(a => a < '0' || a > '9').LastOrDefault();

                if (prevTextChar != null)
                {
                    int toNum = int.Parse(new string(prevTextChar), CultureInfo.InvariantCulture);
                    toNum++;
                    numText = toNum.ToString();
                }
                else
                {
                    List<int> allBarsHoldingVoltas = new List<int>();
                    List<int> closestVoltaStart = IndexVoltaStarts_OnOrBefore(barLeft.BarNumber - 1, ref allBarsHoldingVoltas);
                    numText = (closestVoltaStart.Count + 1).ToString();
                }

            }

            string result = TextMarkControl.ConvertToFancyNumbers(((numText)));
            return result;
        }

        /// <summary>
        /// Walks backwards from onOrBeforeBar. A bar with a VoltaText text mark counts as a start,
        /// a bar with only a volta mark is passed through, and a bar with neither stops the walk.
        /// Example: bars 4 and 6 with text, bar 5 with a volta mark only, bar 3 empty. Starting at
        /// 6 gives starts [6,4] and appends 6, 5 and 4 to allBarsHoldingVoltas. That list is
        /// appended to, never cleared.
        /// </summary>
        public List<int> IndexVoltaStarts_OnOrBefore(int onOrBeforeBar, ref List<int> allBarsHoldingVoltas)
        {
            List<int> result = new List<int>();

            for (int b = onOrBeforeBar; b >= 0; b--)
            {
                if (Bars[b].MyMarks.TextMarks.FirstOrDefault(a => a.TMType == TextMarkType.VoltaText) != null)
                {
                    result.Add(b);
                }
                else if (!Bars[b].MyMarks.Marks.Any(a => MarkTypesAreRelated(a.Marktype, MarkType.Volta)))
                {
                    break;
                }
                allBarsHoldingVoltas.Add(b);
            }

            return result;
        }
        /// <summary>
        /// Mirrors IndexVoltaStarts_OnOrBefore, walking forwards from onOrAfterBar to the last bar
        /// with the same start, pass-through and stop rules.
        /// </summary>
        public List<int> IndexVoltaStarts_OnOrAfter(int onOrAfterBar, ref List<int> allBarsHoldingVoltas)
        {
            List<int> result = new List<int>();

            for (int b = onOrAfterBar; b < Bars.Count; b++)
            {
                if (Bars[b].MyMarks.TextMarks.FirstOrDefault(a => a.TMType == TextMarkType.VoltaText) != null)
                {
                    result.Add(b);
                }
                else if (!Bars[b].MyMarks.Marks.Any(a => MarkTypesAreRelated(a.Marktype, MarkType.Volta)))
                {
                    break;
                }
                allBarsHoldingVoltas.Add(b);
            }

            return result;
        }

        /// <summary>
        /// Covers whole bars, from timing 0 in bar_Left to the EndOfBar of bar_to.
        /// </summary>
        public void GenerateRangingMark(int bar_Left, int bar_to, MarkType mt, out List<KeyValuePair<MusObj_MarkType, Bar>> added)
        {
            this.GenerateRangingMark(bar_Left, bar_to, 0, this.Bars[bar_to].TimeSig.EndOfBar, mt, out added);
        }
        /// <summary>
        /// Supplies an empty set of existing mutuals.
        /// </summary>
        public void GenerateRangingMark(int bar_Left, int bar_to, float timing, float timingTo, MarkType mt, out List<KeyValuePair<MusObj_MarkType, Bar>> added)
        {
            this.GenerateRangingMark(bar_Left, bar_to, timing, timingTo, mt, new MusObj_MarkType[0], out added);
        }
        internal void GenerateRangingMark(int bar_Left, int bar_to, float timing, float timingTo, MarkType mt, ICollection<MusObj_MarkType> existingMutuals, out List<KeyValuePair<MusObj_MarkType, Bar>> added) //bar_To is INCLUSIVE
        {
            // The outer safe action is registered as AddMark on a throwaway object; each bar still
            // opens its own display safe action around AddMark, as GenerateCrescendo does.
            SafeActionObjectDud soo = new SafeActionObjectDud();
            this.GetSession().SafeActionHelper_Global.RegisterSafeAction(soo, UndoLevel.General, SafeActionType.AddMark);


            added = GenerateRangingMark(Bars[bar_Left], timing, Bars[bar_to], timingTo, mt, existingMutuals);
            foreach (var k in added)
            {
                k.Value.VR.StartSafeAction(UndoLevel.General, SafeActionType.InputMusDependentToDisplay);
                k.Value.AddMark(k.Key, false);
                k.Value.VR.EndSafeAction();
            }

            this.GetSession().SafeActionHelper_Global.DeRegisterSafeAction(soo);
        }
        //bar_To is INCLUSIVE
        private static List<KeyValuePair<MusObj_MarkType, Bar>> GenerateRangingMark(Bar barleft, float timing, Bar rightBar, float timingTo, MarkType mt, ICollection<MusObj_MarkType> existingMutuals)
        {
            // The mark's AAD line is looked up from the voice settings for this mark type with
            // stem direction DOWN.
            StemDirection sd = StemDirection.DOWN;
            sbyte aad = Mark.MarkType2Line_Default(mt, barleft.parentVoice.settings.GetMarkAAD(mt, sd));

            List<KeyValuePair<MusObj_MarkType, Bar>> result = new List<KeyValuePair<MusObj_MarkType, Bar>>();

            Bar bCur = barleft;

            // Each bar from barleft through rightBar, compared by BarNumber, gets one Mark_Ranging
            // holding the whole range and its own bar.
            while (bCur != null && bCur.BarNumber <= rightBar.BarNumber)
            {
                float timingOfRangingMarkEnd;
                if (bCur.BarNumber == rightBar.BarNumber)
                {
                    timingOfRangingMarkEnd = bCur.TimeSig.EndOfBar;
                }
                Mark_Ranging ma = new Mark_Ranging(mt, aad, barleft, timing, rightBar, timingTo, bCur);

                result.Add(new KeyValuePair<MusObj_MarkType, Bar>(ma, bCur));

                bCur = bCur.NextBar;
            }

            // A volta also gets a VoltaText text mark at timing 0 in the left bar, numbered by
            // GenerateVolta_GetText and given the first ranging mark's arrange priority. A
            // rehearsal mark instead reuses any existing text marks at its start and end timings.
            if (mt == MarkType.Volta)
            {
                TextMark tManal = new TextMark("<Text>", TextMarkType.VoltaText, aad, 0, null, barleft.GetSession());
                tManal.Text = barleft.parentVoice.GenerateVolta_GetText(barleft);
                tManal.AutoArrangePriority = result[0].Key.AutoArrangePriority;
                result.Add(new KeyValuePair<MusObj_MarkType, Bar>(tManal, barleft));
            }
            else if (mt == MarkType.RehearsalMark)
            {
                GenerateRangingMark_Sub(existingMutuals, result, timing, LeftOrRight.Left);
                GenerateRangingMark_Sub(existingMutuals, result, timingTo, LeftOrRight.Right);


            }

            // Existing mutuals join the generated marks in one dependency group.
            MusObj_MarkType.MakeMutuallyDependent(result.ExtractKeys().Concat(existingMutuals).ToArray(), true, false); //override, query
            return result;

        }

        /// <summary>
        /// Takes the first existing text mark whose beat equals timingg and attaches it on the
        /// given side to every generated ranging mark. If none matches, nothing changes.
        /// </summary>
        private static void GenerateRangingMark_Sub(ICollection<MusObj_MarkType> existingMutuals, List<KeyValuePair<MusObj_MarkType, Bar>> generatedMarks, float timingg, LeftOrRight side)
        {
            TextMark tm = existingMutuals.OfType<TextMark>().FirstOrDefault(a => BeatEquals(a.beat, timingg));
            if (tm != null)
            {
                (generatedMarks.Select(a => a.Key).OfType<Mark_Ranging>()).ForEach(a => a.SetTM(tm, side, false, false));
            }
        }

        /// <summary>
        /// Counts both end bars, so bars 2 to 5 give 4.
        /// </summary>
        private string GenerateMultipleMeasureRest_GetText(Bar barLeft, Bar barRight)
        {
            int barsTotal = barRight.BarNumber - barLeft.BarNumber + 1;
            return barsTotal.ToString();
        }


        //Cleaning and preparing before adding tuplets
        protected void BreakUpNotesThatRequireTies(ObservableCollection2<Bar> bars)
        {
            // Runs the single-bar overload on each bar in order.
            for (int b = 0; b < bars.Count; b++)
            {
                BreakUpNotesThatRequireTies(bars[b]);
            }
        }

        //Cleaning and preparing before adding tuplets
        protected void BreakUpNotesThatRequireTies(Bar bar)
        {

            // For each note or rest, it reads the real duration from the bar and splits off the
            // rests needed to keep the note at a legal length. AddRests then runs on every pass of
            // the loop, even when that pass produced no rests.
            for (int i = 0; i < bar.MyNotes.Count; i++)
            {

                List<Rest> newRests = new List<Rest>();

                MusObj_NoteType n = bar.MyNotes[i];

                if (n is Notehead || n is Rest)
                {
                    float duration_Real = bar.GetBeatDuration(n.beat, null, DurationType.Real, n is Rest);

                    float newDuration;
                    List<Rest> sub = BreakUpNotesThatRequireTies_maxNoteLength(n, duration_Real, bar.GetParentDocument().S.forceRestsToFallOnTheStave, out newDuration);
                    newRests.AddRange(sub);
                }

                bar.AddRests(newRests);

            }

        }

        /// <summary>
        /// A note whose duration is illegal for its symbol is handled in one of two ways. A whole
        /// or half note whose duration is legal in general keeps that duration and switches symbol.
        /// Any other note shrinks to the largest legal duration below it. The remainder becomes
        /// rests of floor-sized legal durations, placed one after another after the note. Example:
        /// 2.5 becomes 2, and the 0.5 left over becomes one 0.5 rest. A remainder of 1.25 would
        /// give rests of 1 and 0.25.
        /// </summary>
        public static List<Rest> BreakUpNotesThatRequireTies_maxNoteLength(MusObj_NoteType note, float duration_tup, bool restsMustFallOnStave, out float newNoteDuration_real)
        {
            List<Rest> result = new List<Rest>();

            float duration = duration_tup;

            float newDuration;

            if (NoteDurationIsIllegal(duration, note, true))
            {
                if ((IsWholeNote(note.SymbolType) || IsHalfNote(note.SymbolType)) && !NoteDurationIsIllegal(duration))
                {
                    note.SetSymbolType(SymbolAndEnumMethods2.Duration2NoteSymbol_Tup(duration, note.SymbolType));
                    newDuration = duration;
                }
                else
                {
                    newDuration = ClosestNoteDuration_LessThan(duration);
                }
            }
            else
            {
                newDuration = duration;
            }

            TupletType noteParentTuplets = note.GetTupType();

            duration -= newDuration;
            newNoteDuration_real = TupletType.TupletDuration2RealDuration(newDuration, noteParentTuplets, false);

            float newDurationBeat = note.beat + newNoteDuration_real;

            Session parSess = note.ParentBar.GetSession();


            while (Beat1LargerThan(duration, 0))
            {
                float restLength = ClosestNoteDuration_Floor(duration);
                Rest re = new Rest(restLength, note.line, newDurationBeat, restsMustFallOnStave, parSess);
                result.Add(re);

                duration -= restLength;
                newDurationBeat += TupletType.TupletDuration2RealDuration(restLength, noteParentTuplets, false);

            }

            return result;
        }
        /// <summary>
        /// Works in tuplet units. While the remaining duration is illegal, the largest legal rest
        /// not above it is cut from the end, placed at beat plus the real length of what remains.
        /// Rests are therefore produced from the end backwards. Example: 2.5 yields a rest of 2 at
        /// beat + 0.5 and leaves a legal 0.5. What remains is returned in real units as the new
        /// note duration.
        /// </summary>
        protected static List<Rest> BreakUpNotesThatRequireTies_maxRestLength(MusObj_NoteType note, float duration, bool restsMustFallOnStave, out float newNoteDuration)
        {
            List<Rest> result = new List<Rest>();

            bool determineNewNoteDuration = true;

            TupletType noteParentTuplets = note.GetTupType();

            duration = TupletType.RealDuration2TupletDuration(duration, noteParentTuplets);

            Session parSess = note.ParentBar.GetSession();

            while (Beat1LargerThan(duration, 0))
            {
                if (NoteDurationIsIllegal(duration, note, true))
                {
                    determineNewNoteDuration = false;

                    float restLength = ClosestNoteDuration_Floor(duration);
                    float maxPos = note.beat + TupletType.TupletDuration2RealDuration(duration - restLength, noteParentTuplets, false);

                    Rest re = new Rest(restLength, note.line, maxPos, restsMustFallOnStave, parSess);
                    result.Add(re);
                    duration -= restLength;
                }
                else if (NoteDurationIsIllegal(duration, note, true))
                {
                    determineNewNoteDuration = false;

                    float restLength = ClosestNoteDuration_LessThan(duration);
                    float maxPos = note.beat + duration - restLength;
                    Rest re = new Rest(restLength, note.line, maxPos, restsMustFallOnStave, parSess);
                    result.Add(re);
                    duration -= restLength;

                }
                else
                {
                    if (!determineNewNoteDuration) break;

                    break;
                }
            }

            duration = TupletType.TupletDuration2RealDuration(duration, noteParentTuplets, false);
            newNoteDuration = duration;


            return result;
        }




        /// <summary>
        /// Returns the largest legal duration at or below the input, so 2.5 gives 2 and 2 gives 2.
        /// Anything under 0.125 throws.
        /// </summary>
        public static float ClosestNoteDuration_Floor(float duration)
        {
            float[] floorTup = GetAllLegalDurations_Tup().Where(a => Beat1SmallerThanOrEqual(a, duration)).ToArray();

            if (floorTup.Length > 0)
            {
                return floorTup.Max();
            }
            else
            {
                throw new Exception(" the input note or rest duration is smaller than all known note and rest durations ");
            }
        }
        /// <summary>
        /// Like ClosestNoteDuration_Floor but strictly below the input, so 2 gives 1.5. An input of
        /// 0.125 or less throws.
        /// </summary>
        public static float ClosestNoteDuration_LessThan(float duration_tup)
        {

            float[] legTups = GetAllLegalDurations_Tup().Where(a => Beat1SmallerThan(a, duration_tup)).ToArray();

            if (legTups.Length > 0)
            {
                return legTups.Max();
            }
            else
            {
                throw new Exception(" the input note or rest duration is smaller than all known note and rest durations ");
            }
        }

        /// <summary>
        /// Plain values 0.125, 0.25, 0.5, 1, 2 and 4, plus 0.375, 0.75, 1.5, 3 and 6, each 1.5
        /// times one of the plain values. A new array is built on every call.
        /// </summary>
        public static float[] GetAllLegalDurations_Tup()
        {
            return new float[] { 0.125f, 0.25f, 0.375f, 0.5f, 0.75f, 1f, 1.5f, 2f, 3f, 4f, 6f };
        }
        /// <summary>
        /// Checks against the full legal table using BeatEquals.
        /// </summary>
        public static bool NoteDurationIsIllegal(float duration_tup)
        {
            return GetAllLegalDurations_Tup().Any(a => BeatEquals(a, duration_tup)) == false;
        }
        /// <summary>
        /// When ignoreRestSymbolLimits is set, a rest is checked against the full table. Otherwise
        /// the allowed durations depend on the symbol, and unlisted symbols use the default list
        /// that ends at 1.5. Example: a symbol with the { 2, 3 } list accepts 2 and 3 and rejects
        /// 1.5.
        /// </summary>
        public static bool NoteDurationIsIllegal(float duration_tup, MusObj_NoteType note, bool ignoreRestSymbolLimits)
        {
            float[] legalDurs_Tup;

            if (ignoreRestSymbolLimits && IsRest(note.SymbolType))
            {
                legalDurs_Tup = GetAllLegalDurations_Tup();
            }
            else
            {
                switch (note.SymbolType)
                {
                    case Symbol.BREVE:
                    case Symbol.CROCHET:
                    case Symbol.SEMIBREVE:
                    case Symbol.CROTCHET_REST:
                        legalDurs_Tup = new float[] { 0.125f, 0.25f, 0.375f, 0.5f, 0.75f, 1, 1.5f, 2, 3, 4, 6 };
                        break;
                    case Symbol.BREVE_DOTTED:
                    case Symbol.CROCHET_DOTTED:
                    case Symbol.SEMIBREVE_DOTTED:
                        legalDurs_Tup = new float[] { 4, 6 };
                        break;
                    case Symbol.MINIM:
                    case Symbol.QUAVER:
                    case Symbol.MINIM_REST:
                        legalDurs_Tup = new float[] { 2, 3 };
                        break;
                    case Symbol.MINIM_DOTTED:
                        legalDurs_Tup = new float[] { 4, 6 };
                        break;
                    case Symbol.MINIM_BACKWARDS:
                        legalDurs_Tup = new float[] { 2, 3 };
                        break;
                    case Symbol.SEMIQUAVER:
                        legalDurs_Tup = new float[] { 0.25f, 0.375f };
                        break;
                    case Symbol.DEMISEMIQUAVER:
                        legalDurs_Tup = new float[] { 0.125f };
                        break;
                    case Symbol.QUAVER_DOTTED:
                        legalDurs_Tup = new float[] { 0.5f, 0.75f };
                        break;
                    default:
                        legalDurs_Tup = new float[] { 0.125f, 0.25f, 0.375f, 0.5f, 0.75f, 1f, 1.5f };
                        break;
                }
            }

            return legalDurs_Tup.Any(a => BeatEquals(a, duration_tup)) == false;
        }


        /// <summary>
        /// Parses the leading run of Char.IsNumber characters and cuts it off the text. Example:
        /// "12abc" yields 12, leaves "abc" and returns true. An all-digit "42" leaves an empty
        /// string. Text with no leading digit, including an empty string, returns false, keeps the
        /// text unchanged and sets removedNum to -1.
        /// </summary>
        public static bool RemoveNumberFromFrontOfString_Int(ref string text, out float removedNum)
        {
            removedNum = -1;

            int lastIndex = text.Length - 1;

            for (int i = 0; i < text.Length; i++)
            {
                if (!Char.IsNumber(text[i]))
                {
                    lastIndex = i - 1;
                    break;
                }
            }

            if (lastIndex >= 0)
            {
                removedNum = float.Parse(text.Substring(0, lastIndex + 1), CultureInfo.InvariantCulture);
                text = text.Substring(lastIndex + 1);
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Like the integer version, but the first '.' counts as part of the number. Example:
        /// "3.5x" yields 3.5 and leaves "x", while "1.2.3" yields 1.2 and leaves ".3". A lone "."
        /// is rejected and returns false.
        /// </summary>
        public static bool RemoveNumberFromFrontOfString_Float(ref string text, out float removedNum)
        {
            removedNum = -1;

            bool hasD = false;

            int lastIndex = text.Length - 1;

            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '.' && !hasD)
                {
                    hasD = true;
                }
                else if (!Char.IsNumber(text[i]))
                {
                    lastIndex = i - 1;
                    break;
                }
            }

            if (lastIndex >= 0 && text.Substring(0, lastIndex + 1) != ".")
            {
                removedNum = float.Parse(text.Substring(0, lastIndex + 1), CultureInfo.InvariantCulture);
                text = text.Substring(lastIndex + 1);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Every bar is processed even after one fails. Within a bar, rests are inserted, then
        /// tuplet notes and rests are split, then dots are set. The result is false if any bar's
        /// InsertRests returned false.
        /// </summary>
        protected bool InsertRests()
        {
            bool result = true;

            for (int b = 0; b < _bars.Count; b++)
            {
                if (!_bars[b].InsertRests())
                {
                    result = false;
                }

                _bars[b].SplitTupNotesAndRests();

                _bars[b].SetDotted();
            }

            return result;
        }



        ////BARSTUFF

        public void AddBarAtEnd(Bar b)
        {
            // The current last bar is pointed at the new bar before the add, so the chain stays in
            // step with the list.
            if (Bars.Any())
            {
                Bars.Last().SetNextBar(b);
            }
            Bars.Add(b);
        }
        /// <summary>
        /// The new last bar's next-bar link is cleared so it no longer points at the removed bar.
        /// </summary>
        public void RemoveBarAtEnd()
        {
            Bars.RemoveAt(Bars.Count - 1);

            if (Bars.Any())
            {
                Bars.Last().SetNextBar(null);
            }
        }



        ////ETC

        internal void SetVoiceNumber(bool deregisterOldUID)
        {
            // The voice number is a sorting parameter for the bars' dependent objects. Each one is
            // told before the change and again after the new UID is assigned, and both calls go to
            // the same snapshot array. The old UID is deregistered only when asked.
            MusObj[] d = Bars.SelectMany(a => a.GetAOIDependents_IEnum()).ToArray();
            d.ForEach(a => a.OnSortingParameterToBeChanged());

            if (deregisterOldUID)
            {
                this.GetSession().DeregisterUID(this.voiceNumber);
            }

            this.voiceNumber = this.GetSession().GetNextUID(true);
            d.ForEach(a => a.OnSortingParameterChangeCompleted());

        }

        /// <summary>
        /// Inserting means the old group is empty. With an empty new group as well, nothing
        /// changes. For each bar index, the first voice of the new group that has that many bars
        /// lends its PosX calculator. Without one, an inserting voice keeps its own calculator and
        /// a leaving voice gets a fresh XPosCalculator2. Example: a 4-bar voice joining voices of 2
        /// and 3 bars syncs bars 0 and 1 to the first, bar 2 to the second, and keeps bar 3.
        /// </summary>
        public void SetVoiceGroup_PosXCalc(sbyte newVoiceGroupNumber, Voice[] voicesOfNewNumber, Voice[] voicesOfOld)
        {
            bool inserting = !voicesOfOld.Any();

            if (voicesOfNewNumber.Any() || !inserting)
            {
                Session par = this.GetSession();

                for (int b = 0; b < this.Bars.Count; b++)
                {
                    Voice relVoice = newVoiceGroupNumber == -1 ? null : voicesOfNewNumber.FirstOrDefault(a => a.Bars.Count > b); // so, for newVoiceGroupNumber ==-1, we can return null (even if we know its gunna be replaced)
                    Bar parBar = this.Bars[b];

                    XPosCalculator2 xPosToSync;

                    if (relVoice != null)
                    {
                        xPosToSync = relVoice.Bars[b].PosX;
                    }
                    else if (inserting)
                    {
                        xPosToSync = null;
                    }
                    else
                    {
                        xPosToSync = new XPosCalculator2(b, parBar.TimeSig, parBar.PosX.syncHelper, this.GetSection());
                    }

                    if (xPosToSync != null)
                    {
                        parBar.SetXPosCalculator(xPosToSync);
                    }
                }
            }
        }
    }

}
