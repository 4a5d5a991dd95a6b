using ProtoBuf;
using ST;
using ST.ControlLibrary;
using System;
using System.Collections.Generic;
using System.Windows; // for Point etc.
using System.Windows.Media; // for TranslateTransform, and Point et al
using System.Linq;
using DRWPF.HighLevel;
using DRWPF.ControlLibrary;

namespace DRWPF.SydeRio
{
    /// <summary>
    /// Root of a score. Sections are saved as member 1, settings as member 2 and file name as
    /// member 3; these tags fix the binary layout.
    /// </summary>
    [ProtoContract]
    public class Document_Silverlight : SafeActionObjectDud, IProtoSerialisable_HeirachialPostMod_BottomUp, IProtoSerialisable_HeirachialPostMod, IDocumentComponent, IBubbleGetParent
    {
        public List<Section> Sections;

        string _lastKnownFileName;

        #region AlienProperties
        public string LastKnownFilePath; // for convenience to make save easier
        /// <summary>
        /// The change event fires only when the name really changes, with old and new values.
        /// </summary>
        [ProtoMember(3)]public string LastKnownFileName { get { return _lastKnownFileName; } set
            {
                var _temp = _lastKnownFileName; 
                _lastKnownFileName = value;
                if (LastKnownFileNameChanged != null && !GenMethods.NullableEquals_Class(_temp, _lastKnownFileName))
                {
                    LastKnownFileNameChanged(this, new EventArgs_ChangedGeneric<string>(_temp, LastKnownFileName));
                }
            } }
        public event EventHandler<EventArgs_ChangedGeneric<string>> LastKnownFileNameChanged; 
        #endregion

        protected SettingsFile s;
        public SettingsFile S { get { return s; } }
        public Session SessionCurrent;
        

        [ProtoMember(1, OverwriteList = true)] 
        public Section[] Ser_Sections
        {
            get
            {
                // Publication output leaves out sections not marked for publication; every other
                // context saves all sections.
                if (this.GetSession().Serialiser.Context == SerialisationContext.XamlPublication)
                    return Sections.Where(a => a.IncludeInPublication).ToArray();
                else
                    return Sections.ToArray();
            }
            set
            {
                Sections = new List<Section>(value);
            }
        }
        [ProtoMember(2)]
        public SettingsFile Ser_Settings
        {
            get
            {
                return s;
            }
            set
            {
                s = value;
            }
        }
        bool _isDisposed;
        public bool IsDisposed { get { return _isDisposed; } }

        #region Event: SettingsFileChanged
        public event EventHandler<System.EventArgs> SettingsFileChanged; 
        #endregion
        #region Event: SectionAddedOrRemoved
        public event EventHandler<System.EventArgs> SectionAddedOrRemoved;
        #endregion

        //  Constructors
        public Document_Silverlight()
        {
            Sections = new List<Section>();
        }
        public Document_Silverlight(Session currSession)
        {

            s = new SettingsFile(null);
            Sections = new List<Section>();
            SessionCurrent = currSession;
        }
        /// <summary>
        /// Create a document with a single section built from the given stave details.
        /// </summary>
        public Document_Silverlight(Session currSession, int noBars, TimeSignature.TSType? tstype, Instruction_MakeStave[] musoDetails)
            : this(currSession)
        {
            if(tstype == null) tstype = S.defTimeSig;
            GenerateSection_Unsafe(tstype.Value, SectionType.Normal, noBars, musoDetails, startsNewPage: false);

        }

        public static Document_Silverlight FromDefaults()
        {
            int defNoBars = 4;
            var staves = new Instruction_MakeStave[1];
            for (int i = 0; i < staves.Length; i++)
                staves[i] = new Instruction_MakeStave();
            return new Document_Silverlight(
                Session.SessionCurrent, 
                defNoBars, 
                null,
                staves);
        }

        //
        // IProtoSerialisable_HeirachialPostMod
        // "Pre" and "Post" implementations 

        int[] IProtoSerialisable_HeirachialPostMod.ExecuteOnPassNo { get { return new[] { 0 }; } }
        void IProtoSerialisable_HeirachialPostMod.PostDeserialisation_TopDown(int pass, UndoLevel level, SerialisationContext context)
        {

            // Restores section back-links after loading when the load covers at least a whole
            // section.
            if (level >= UndoLevel.PerSection)
            {
                foreach (var section in Sections)
                {
                    if (section.ParentDoc == null) section.ParentDoc = this;
                }
            }
        }
        void IProtoSerialisable_HeirachialPostMod_BottomUp.PostDeserialisation_BottomUp(int pass, UndoLevel levelOfDeserialisation, SerialisationContext context)
        {
            try
            {
                if (levelOfDeserialisation >= UndoLevel.SilentLittleHelpers)
                {
                    foreach (var section in Sections)
                    {
                        foreach (var musician in section.Music)
                        {
                            foreach (var vGroup in musician.Music.GroupBy(a => a.VoiceGroup))
                            {
                                foreach (var subV in vGroup)
                                {
                                    for (int i = 0; i < subV.Bars.Count; i++)
                                    {
                                        // Only bars with no sync helper get a position calculator,
                                        // since setting it up on an already synced bar overflowed
                                        // the stack.
                                        if (subV.Bars[i].PosX.syncHelper == null)
                                        {
                                            // if already serialised with the voice it's part of, we get a StackOverflow for some reason
                                            // so only if not synced
                                            musician.SetupXPosCalculator(subV.VoiceGroup, subV, i, false);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // catch errors for "scraped outline"
            catch (Exception ex)
            {
                // Getting the outline may itself fail, so the error text goes into the log in its
                // place. The original exception is then rethrown as a generic one.
                string outline;
                try { outline = this.GetDocumentOutline(); }
                catch (Exception dammit) { outline = "Crash trying to get outline:" + dammit.ToString(); }
                ErrorLogger.LogError_NonFatal_OBSELETE(ex, false, false,
                    "KNOWN ISSUE #169751: scraped outline " + outline
                    );
                throw new Exception("KNOWN ISSUE #169751. Check error log");

            }
        }

        IEnumerable<IProtoSerialisable_HeirachialPostMod> IProtoSerialisable_HeirachialPostMod.GetChildren()
        {
            return this.Sections;
        }
        IProtoSerialisable_HeirachialPostMod IProtoSerialisable_HeirachialPostMod.GetParent()
        {
            return null;
        }
        
        public virtual void DeepDispose()
        {
            // Every section is prepared for disposal, in reverse order, before any is disposed,
            // and the document is marked disposed between the two passes.
            this.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, UndoLevel.DeRegister, SafeActionType.Document);
            for (int i = Sections.Count - 1; i >= 0; i--)
                Sections[i].Dispose_Prep();
            this._isDisposed = true;
            for (int i = Sections.Count - 1; i >= 0; i--)
                Sections[i].DeepDispose();
            this.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
        }


        #region IDocumentComponent (inc. children)
        UndoLevel IDocumentComponent.GetUndoLevel()
        {
            return UndoLevel.PerSong;
        }
        IDocumentComponent IDocumentComponent.GetParent()
        {
            return null;
        }
        IEnumerable<IDocumentComponent> IDocumentComponent.GetChildrenDocComponents()
        {
            return this.Sections;
        }


        IBubbleGetParent IBubbleGetParent.GetBubbleParent()
        {
            return this.SessionCurrent.IO.MainPage_Bubbler;
        }

        #endregion

        public Bar GetBar(LocationDoc_Doc loc)
        {
            return GetVoice(loc).Bars[loc.BarNumber];
        }
        public Voice GetVoice(LocationDoc_Doc loc)
        {
            return GetMusician(loc).Music[loc.VoiceIndex];
        }
        public Musician_Silverlight GetMusician(LocationDoc_Doc loc)
        {
            return GetSection(loc).Music[loc.MusicianNumber];
        }
        public Section GetSection(LocationDoc_Doc loc)
        {
            return Sections[loc.SectionIndex];
        }


        /// <summary>
        /// Each OrNull lookup returns null when an index is past the end of its list; negative
        /// indexes are not checked.
        /// </summary>
        public Bar GetBarOrNull(LocationDoc_Doc loc)
        {
            var voice = GetVoiceOrNull(loc);
            if (voice == null || voice.Bars.Count <= loc.BarNumber) return null;
            return voice.Bars[loc.BarNumber];
        }
        public Voice GetVoiceOrNull(LocationDoc_Doc loc)
        {
            var musician = GetMusicianOrNull(loc);
            if (musician == null || musician.Music.Count <= loc.VoiceIndex) return null;
            return musician.Music[loc.VoiceIndex];
        }
        public Musician_Silverlight GetMusicianOrNull(LocationDoc_Doc loc)
        {
            var section = GetSectionOrNull(loc);
            if (section == null || section.Music.Count <= loc.MusicianNumber) return null;
            return section.Music[loc.MusicianNumber];
        }
        public Section GetSectionOrNull(LocationDoc_Doc loc)
        {
            if (Sections.Count <= loc.SectionIndex) return null;
            return Sections[loc.SectionIndex];
        }
        public Section GenerateSection(TimeSignature.TSType ts, SectionType sectType, int noBars, Instruction_MakeStave[] musoDetails, bool startsNewPage = false, SubRowTitle_ShowWhen subtitleoption = SubRowTitle_ShowWhen.Always)
        {
            // Opens a document-level undo state and wraps the unsafe build in a safe action.
            UndoHelper.StartUndoState_HigherLevel_Document(SafeActionType.GenerateSection);
            this.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, null, SafeActionType.GenerateSection);
            Section s = GenerateSection_Unsafe(ts, sectType, noBars, musoDetails, startsNewPage, subtitleoption);
            SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
            return s;
        }

        public Section GenerateSection_Unsafe(TimeSignature.TSType ts, SectionType sectType, int noBars, Instruction_MakeStave[] musoDetails, bool startsNewPage = false, SubRowTitle_ShowWhen subtitleoption = SubRowTitle_ShowWhen.Always)
        {
            string sName;
            // Drum keys are numbered by how many section names already start with "Drum Key";
            // other sections use the total section count plus one, so names can repeat after
            // removals.
            if (sectType == SectionType.DrumKey)
                sName =
                    "Drum Key " +
                    (
                    this.Sections.Where(a => a.Name.StartsWith("Drum Key")).Count() + 1
                    );
            else
                sName =
                    "Section " +
                    (
                    this.Sections.Count + 1
                    );
            var s = new Section(startsNewPage, sectType, new List<Musician_Silverlight>(), subtitleoption, this, sName);
            Sections.Add(s);
            foreach (var v in musoDetails)
            {
                // A piano stave becomes two musicians, treble then bass, joined by a bracket. The
                // instruction's Clefs is overwritten in place and is left as Clef_F.
                if (v.IsPianoStave)
                {
                    v.Clefs = MarkType.Clef_G;
                     var mG = GenerateSection_Unsafe_Sub( ts,  noBars, s, v);
                     v.Clefs = MarkType.Clef_F;
                     var mF = GenerateSection_Unsafe_Sub( ts, noBars, s, v);
                    s.AddBracket(false, new Musician_Silverlight[]{mG, mF});
                }
                else
                {
                    GenerateSection_Unsafe_Sub(ts, noBars, s, v);
                }
            }

            FireSectionAddedOrRemovedEvent();
            return s;
        }

        private static Musician_Silverlight GenerateSection_Unsafe_Sub(TimeSignature.TSType ts, int noBars, Section newS, Instruction_MakeStave instr)
        {
            var newMuso = newS.AddNewMusician(instr.Name);
            for (int i = 0; i < instr.NoVoices; i++) newMuso.GenerateVoice(noBars, ts, instr.Clefs, instr.InstrumentOverride, instr.StaveType);
            return newMuso;
        }

        public Section DuplicateSectionBlank_Unsafe(Section s, string nameOrNullForAuto, bool placeNewSectionUnderCopiedSection)
        {
            // The copy is made in cross-document copy-paste context, and the previous context is
            // restored once post-load processing is done.
            var oldSerCont = this.SessionCurrent.Serialiser.Context;
            SessionCurrent.Serialiser.Context = SerialisationContext.CrossDocCopyPaste;
            var news = SessionCurrent.Serialiser.Copy(s);
            news.Name = nameOrNullForAuto ?? "Section " + (Sections.Count + 1);
            if (placeNewSectionUnderCopiedSection)
            {
                int i = Sections.IndexOf(s) + 1;
                Sections.Insert(i, news);
            }
            else
                Sections.Add(news);
            news.ParentDoc = this;
            var ldoc = new LocationDoc_Doc() { SectionIndex = Sections.IndexOf(news) };
            var ser = SessionCurrent.Serialiser;
            // New UID assignment is suppressed while post-load methods run only on the new
            // section's location, then rolled back.
            ser.AssignNewUIDs.Suppress = true;
            ser.ExecutePostSerialisationMethods(this, new[] { ldoc }, UndoLevel.PerSection, null);
            ser.AssignNewUIDs.RollBack();
            ser.Context = oldSerCont;
            // The copy then gets three bars added at index 1, giving four bars when the source had
            // one. A double barline on the first bar becomes final, and bar 3 ends with a double
            // barline.
            news.AddBars(3, 1, null);
            if (news.Music[0].Music[0].Bars[0].GetRightBarline().Marktype == MarkType.Barline_Double)
                news.ChangeBarlineOrCreate(0, LeftOrRight.Right, MarkType.Barline_Final);
            news.ChangeBarlineOrCreate(3, LeftOrRight.Right, MarkType.Barline_Double);
            news.RefreshBarNumbers();
            FireSectionAddedOrRemovedEvent();
            return news;
        }

        public void SetSettings(SettingsFile value, bool settingChangedAffectDoc = true)
        {
            // The new settings are stored even when not applied; the change event fires in both
            // cases, with a null sender.
            s = value;
            if(settingChangedAffectDoc)
                ApplyNewSettings();
            if (SettingsFileChanged != null) SettingsFileChanged(null, new EventArgs());
        }

        protected void ApplyNewSettings()
        {
            // Whole-note stems are forced up only when the setting is on; dot positions are
            // recomputed every time.
            if (s.forceWholeNoteStemsUp) Sections.ForEach(sect => sect.Music.ForEach(a => a.Music.ForEach(b => b.Bars.ForEach(c =>
                c.VR.ChangeStemDirOfNoteAndGuides_Safe_NoteTypeOnly(StemDirection.Up, m => ((m as IMusObjPlaceHolder_NoteType).SymbolType.IsWholeNote()))
                ))));
            if (s.forceRestsToFallOnTheStave) Sections.ForEach(sect => sect.Music.ForEach(a => a.Music.ForEach(b => b.Bars.ForEach(c =>
                ApplyNewSettings_ForceRests(c)
                ))));
            Sections.ForEach(sect => sect.Music.ForEach(a => a.Music.ForEach(b => b.Bars.ForEach(c =>
                ApplyNewSettings_ChangeDotDurLocations(c)
                ))));
        }

        protected void ApplyNewSettings_ForceRests(Bar b)
        {
            // Rests on lines above 10 or below 0 are moved to the voice's default rest line inside
            // one silent safe action per bar, and only when such rests exist.
            var rs = b.MyNotes.Rests.Where(r => r.line > 10 || r.line < 0).ToArray();
            if (rs.Any())
            {
                b.VR.StartSafeAction(UndoLevel.SilentLittleHelpers, SafeActionType.Document);
                rs.ForEach(r => r.SetLine(r.ParentBar.parentVoice.DefaultLine_Rests, true, true, UpdateType.PartialRebeam));
                b.VR.EndSafeAction();
            }
        }

        protected void ApplyNewSettings_ChangeDotDurLocations(Bar b)
        {
            var ds = b.MyMarks.Marks.Where(a => a.Marktype == MarkType.Symbol_DotDuration);
            if (ds.Any())
            {
                b.VR.StartSafeAction(UndoLevel.SilentLittleHelpers, SafeActionType.Document);
                ds.ForEach(a => a.VR.SetImageInfo());
                b.VR.EndSafeAction();
            }
        }

        /// <summary>
        /// The change event fires even when the section was not in the list.
        /// </summary>
        internal void RemoveSection(Section section, bool dispose)
        {
            var i = this.Sections.IndexOf(section);
            if (i >= 0)
            {
                this.Sections.RemoveAt(i);
                if(dispose) section.DeepDispose();
            }
            this.FireSectionAddedOrRemovedEvent();
        }

        public void FireSectionAddedOrRemovedEvent()
        {
            if(SectionAddedOrRemoved != null) SectionAddedOrRemoved(this, null);
        }

        public MusObj TESTING_GetItemWithUID(int uid)
        {
            return
                    this.Sections
                    .SelectMany(sect => sect.GetAllVoices())
                    .SelectMany(a => a.Bars)
                    .SelectMany(a => a.GetAOIDependents_IEnum())
                    .FirstOrDefault(a => a.UID == uid)
                    ;
        }
    }
}
