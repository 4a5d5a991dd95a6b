/*
 * Holds a score document: its list of sections, its settings and the last file name, written
 * through protobuf members 1 to 3. After deserialisation, the top-down hook points sections back
 * at this document. The bottom-up hook then builds X-position calculators for any bar that lacks a
 * sync helper. It also resolves LocationDoc_Doc indices to a section, musician, voice or bar, in a
 * throwing form and a null-returning form. It removes sections and raises a change event, and
 * disposes the document in two phases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DRWPF;
using DRWPF.ControlLibrary;
using ProtoBuf;

namespace DRWPF.SydeRio
{
    [ProtoContract]
    public class Document_Silverlight : SafeActionObjectDud, IProtoSerialisable_HeirachialPostMod_BottomUp, IProtoSerialisable_HeirachialPostMod, IDocumentComponent, IBubbleGetParent
    {
        public List<Section> Sections;
        private string _lastKnownFileName;

        [ProtoMember(3)]
        public string LastKnownFileName
        {
            get { return _lastKnownFileName; }
            set
            {
                string oldValue = _lastKnownFileName;
                _lastKnownFileName = value;
                // The event is raised only when a handler is attached and the new name differs
                // from the old one.
                if (LastKnownFileNameChanged != null && !oldValue.NullableEquals_Class(_lastKnownFileName))
                {
                    LastKnownFileNameChanged(this, new EventArgs_ChangedGeneric<string>(oldValue, LastKnownFileName));
                }

            }
        }
        public event EventHandler<EventArgs_ChangedGeneric<string>> LastKnownFileNameChanged;

        public string LastKnownFilePath;
        protected SettingsFile s;

        public SettingsFile S
        {
            get
            {
                return s;
            }
        }

        /// <summary>
        /// In a publication context only sections flagged IncludeInPublication are written,
        /// otherwise all of them. OverwriteList makes a read replace the list instead of appending
        /// to it. The setter copies the array into a new list.
        /// </summary>
        [ProtoMember(1, OverwriteList = true)]
        public Section[] Ser_Sections
        {
            get
            {
                if(this.GetSession().Serialiser.Context == SerialisationContext.Publication)
                {
                    return Sections.Where(a => a.IncludeInPublication).ToArray();
                }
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
            get { return s; }
            set { s = value; }
        }

        public Session SessionCurrent;

        private bool _isDisposed;

        public bool IsDisposed
        {
            get
            {
                return _isDisposed;
            }
        }

        public event EventHandler<EventArgs> SectionAddedOrRemoved;

        /// <summary>
        /// Used when deserialising. The settings arrive through Ser_Settings, and SessionCurrent
        /// stays null.
        /// </summary>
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
        /// The top-down hook runs on pass 0 only.
        /// </summary>
        int[] IProtoSerialisable_HeirachialPostMod.ExecuteOnPassNo
        {
            get { return new int[] { 0 }; }
        }

        void IProtoSerialisable_HeirachialPostMod.PostDeserialisation_TopDown(int pass, UndoLevel level, SerialisationContext context)
        {
            // Only a read at Section level or wider re-parents sections, and only those whose
            // ParentDoc is still null.
            if (level >= UndoLevel.Section)
            {
                foreach (Section sect in Sections)
                {
                    if (sect.ParentDoc == null)
                    {
                        sect.ParentDoc = this;
                    }
                }
            }
        }

        void IProtoSerialisable_HeirachialPostMod_BottomUp.PostDeserialisation_BottomUp(int pass, UndoLevel levelOfDeserialisation, SerialisationContext context)
        {
            try
            {
                // Every bar of every voice in every musician is visited. A calculator is set up
                // only where the bar's PosX has no sync helper yet.
                if (levelOfDeserialisation >= 0)
                {
                    foreach (Section sect in Sections)
                    {
                        foreach (Musician_Silverlight mus in sect.Music)
                        {
                            foreach (IGrouping<sbyte, Voice> voiceGr in mus.Music.GroupBy(a => a.VoiceGroup))
                            {
                                foreach (Voice music in voiceGr)
                                {
                                    for (int i = 0; i < music.Bars.Count; i++)
                                    {
                                        if (music.Bars[i].PosX.syncHelper == null)
                                        {
                                            mus.SetupXPosCalculator(music.VoiceGroup, music, i, false);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure while building calculators is replaced by this fixed message, and
                // the original exception is not attached.
                throw new Exception("KNOWN ISSUE #169751. Check error log");
            }
        }

        IEnumerable<IProtoSerialisable_HeirachialPostMod> IProtoSerialisable_HeirachialPostMod.GetChildren()
        {
            return Sections;
        }

        IProtoSerialisable_HeirachialPostMod IProtoSerialisable_HeirachialPostMod.GetParent()
        {
            return null;
        }

        public virtual void DeepDispose()
        {
            // The safe-action registration brackets the whole disposal and is removed at the end.
            SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, UndoLevel.LowestPossibleDocumentState, SafeActionType.RecordCausedModification);//nothing creatable changes

            // Every section is prepared before any is deep-disposed, and the document is flagged
            // disposed between the two passes. Both passes run from the last section to the first.
            for (int i = Sections.Count - 1; i >= 0; i--)
            {
                Sections[i].Dispose_Prep();
            }

            _isDisposed = true;

            for (int i = Sections.Count - 1; i >= 0; i--)
            {
                Sections[i].DeepDispose();
            }

            SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);//nothing creatable changes
        }

        UndoLevel IDocumentComponent.GetUndoLevel()
        {
            return UndoLevel.Document;
        }

        IDocumentComponent IDocumentComponent.GetParent()
        {
            return null;
        }

        IEnumerable<IDocumentComponent> IDocumentComponent.GetChildrenDocComponents()
        {
            return Sections;
        }

        IBubbleGetParent IBubbleGetParent.GetBubbleParent()
        {
            return null;
        }
        /// <summary>
        /// Faster than the generic version using UndoLevel, as all locations are doc level - eg always an errors if level is section or lower
        /// </summary>
        public Bar GetBar(LocationDoc_Doc loc)
        {
            // Indices resolve in the order section, musician, voice, bar, and an index out of
            // range throws.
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
        /// If retrieving Bar until confirmed bar exists use this as its faster versus undo level TryGetFromDocument
        /// </summary>
        public Bar GetBarOrNull(LocationDoc_Doc loc)
        {
            // Each level returns null when its index is not below that collection's Count, and a
            // null at any level stops the chain.
            Voice voice = GetVoiceOrNull(loc);
            if (voice == null || voice.Bars.Count <= loc.BarNumber)
            {
                return null;
            }
            return voice.Bars[loc.BarNumber];
        }

        public Voice GetVoiceOrNull(LocationDoc_Doc loc)
        {
            Musician_Silverlight mus = GetMusicianOrNull(loc);
            if (mus == null || mus.Music.Count <= loc.VoiceIndex)
            {
                return null;
            }
            return mus.Music[loc.VoiceIndex];
        }

        public Musician_Silverlight GetMusicianOrNull(LocationDoc_Doc loc)
        {
            Section sect = GetSectionOrNull(loc);
            if (sect == null || sect.Music.Count <= loc.MusicianNumber)
            {
                return null;
            }
            return sect.Music[loc.MusicianNumber];
        }

        public Section GetSectionOrNull(LocationDoc_Doc loc)
        {
            if(Sections.Count <= loc.SectionIndex)
            {
                return null;
            }
            return Sections[loc.SectionIndex];
        }

        public void SetSettings(SettingsFile value, bool settingChangedAffectDoc = true)
        {
            // Only replaces the settings reference; no event is raised.
            this.s = value;
        }

        internal void RemoveSection(Section section, bool dispose)
        {
            // The event fires even when the section was not in the list, but disposal happens only
            // for a section that was actually removed.
            int index = Sections.IndexOf(section);
            if (index >= 0)
            {
                Sections.RemoveAt(index);
                if (dispose)
                {
                    section.DeepDispose();
                }
            }
            FireSectionAddedOrRemovedEvent();
        }

        public void FireSectionAddedOrRemovedEvent()
        {
            if (SectionAddedOrRemoved != null)
            {
                // Handlers receive null EventArgs.
                SectionAddedOrRemoved(this, null);
            }
        }

        public MusObj TESTING_GetItemWithUID(int uid)
        {
            // Searches the dependents of every bar across all voices, and returns the first with a
            // matching UID, or null.
            return Sections.SelectMany(sect => sect.GetAllVoices()).SelectMany(a => a.Bars).SelectMany(a=>a.GetAOIDependents_IEnum()).FirstOrDefault(a => a.UID == uid);
        }

    }
}
