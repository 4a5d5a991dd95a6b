/*
 * Models one musician within a section: a name, an ordered list of voices and a MusoSettings
 * object, plus protobuf members that save and restore them. GenerateVoice is the main entry point.
 * It either builds a first voice with a run of empty bars or clones an existing voice through the
 * session serialiser, then picks a MIDI channel and instrument and places a clef. Instrument and
 * clef choices come from matching the stave name against GeneralMidiInstrument member names and a
 * nickname table. After deserialisation the top-down pass gives each voice its ParentMuso again,
 * and ParentSection must be set before GenerateVoice, CalcStaveType or disposal run.
 */
using DRWPF.ControlLibrary;
using DRWPF.Sound;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DRWPF.SydeRio
{
    [ProtoContract()]
    public partial class Musician_Silverlight : IProtoSerialisable_HeirachialPostMod_BottomUp, IProtoSerialisable_HeirachialPostMod, IDocumentComponent, IBubbleGetParent
    {
        private string _name;
        private List<Voice> _music;
        /// <summary>
        /// Back-reference to the owning section. The internal constructor sets it, and
        /// MusicianNumber, GenerateVoice, CalcStaveType and DeepDispose all read section type, MIDI
        /// channels and sync data through it.
        /// </summary>
        public Section ParentSection;
        /// <summary>
        /// Counts every voice ever generated here and is never decremented, so deleting voices does
        /// not reuse numbers. If voices 1 and 2 were added and 2 was deleted, the next voice is
        /// still named "Voice 3". GenerateVoice also tests whether it equals 1 to detect this
        /// musician's first voice.
        /// </summary>
        private int noVoicesEverAdded; 
        /// <summary>
        /// Shared per-musician settings. The Set... methods below write into this object and then
        /// push the new value into the marks of the bars.
        /// </summary>
        private MusoSettings _settings;
        /// <summary>
        /// Position of this musician in its section's Music list, found by IndexOf on every read.
        /// For example, a musician that is third in the list gives 2, and a detached musician gives
        /// -1.
        /// </summary>
        public int MusicianNumber {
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

        public string Name
        {
            get { return _name; }
            // Raises NameChanged only when the text actually differs, so assigning the same name
            // is a no-op with no event.
            set
            {
                if (!_name.Equals(value))
                {
                    // Keeps the previous name so the event can report both the old and the new
                    // value.
                    string old = string.Copy(_name);
                    _name = value;
                    if(NameChanged != null)
                    {
                        NameChanged(this,new EventArgs_ChangedGeneric<string>(old, value));
                    }
                }
            }
        }

        /// <summary>
        /// Returns the live list rather than a copy. Adding voices through AddVoice also sets their
        /// ParentMuso, which a direct Add does not do.
        /// </summary>
        public List<Voice> Music
        {
            get { return _music; }
        }

        public event EventHandler<EventArgs_ChangedGeneric<string>> NameChanged;

        public MusoSettings Settings
        {
            get { return _settings; }
        }
        private bool _isDisposed;

        public bool IsDisposed
        {
            get { return _isDisposed; }
        }


        /// <summary>
        /// Serialisation accessors write the backing fields directly, so loading a document never
        /// fires NameChanged.
        /// </summary>
        [ProtoMember(2)]
        public string Ser_Name
        {
            get { return _name; }
            set { _name = value; }
        }
        [ProtoMember(3)]
        public List<Voice> Ser_Music
        {
            get { return _music; }
            set { _music = value; }
        }
        [ProtoMember(4)]
        public int Ser_NoVoicesEverAdded
        {
            get { return noVoicesEverAdded; }
            set { noVoicesEverAdded = value; }
        }
        [ProtoMember(5)]
        public MusoSettings Ser_Settings
        {
            get { return _settings; }
            set { _settings = value; }
        }


        /// <summary>
        /// Requests the top-down post-deserialisation hook on pass 0 only.
        /// </summary>
        int[] IProtoSerialisable_HeirachialPostMod.ExecuteOnPassNo
        {
            get {return new int[] { 0 }; }
        }

        /// <summary>
        /// At NoteLevel or deeper undo levels, restores each voice's link back to this musician
        /// after it has been deserialised; shallower levels leave the voices untouched.
        /// </summary>
        void IProtoSerialisable_HeirachialPostMod.PostDeserialisation_TopDown(
            int pass, UndoLevel level, SerialisationContext context)
        {
            if (level >= UndoLevel.NoteLevel)
            {
                foreach (Voice v in this.Music)
                {
                    PostVoiceDeserialised_1(v);
                }
            }
        }

        /// <summary>
        /// Rebinds one voice to this musician; this is the same back-reference that AddVoice sets.
        /// </summary>
        public void PostVoiceDeserialised_1(Voice m)
        {
            m.ParentMuso = this;
        }


        /// <summary>
        /// Exposes the voices as hierarchy children so the post-deserialisation walk descends into
        /// them; each voice must implement the interface or the cast throws.
        /// </summary>
        IEnumerable<IProtoSerialisable_HeirachialPostMod> IProtoSerialisable_HeirachialPostMod.GetChildren()
        {
            return Music.Select(a => (IProtoSerialisable_HeirachialPostMod)a);
        }

        /// <summary>
        /// The walk's parent is the section, matching the IDocumentComponent and IBubbleGetParent
        /// parents below.
        /// </summary>
        IProtoSerialisable_HeirachialPostMod IProtoSerialisable_HeirachialPostMod.GetParent()
        {
            return ParentSection;
        }

        void IProtoSerialisable_HeirachialPostMod_BottomUp.PostDeserialisation_BottomUp(
            int pass, UndoLevel levelOfDeserialisation, SerialisationContext context)
        {
            //No voice has a specific need for POst-Deserialisation work atm.
        }

        /// <summary>
        /// Used by protobuf, which then fills name, voices, counter and settings through the Ser_
        /// members; until then _music and _settings stay null.
        /// </summary>
        public Musician_Silverlight()
        {

        }
        /// <summary>
        /// Creates a musician with new default settings and no voices; voices are added later
        /// through GenerateVoice.
        /// </summary>
        internal Musician_Silverlight(string name, Section ParentSect)
        {
            _settings = MusoSettings.CreateNew();
            _name = name;
            _music = new List<Voice>();
            ParentSection = ParentSect;
        }

        /// <summary>
        /// Generates a new voice. The very first voice gets noBars empty bars; any later voice is cloned from an existing one.
        /// </summary>
        public void GenerateVoice(int noBars, TimeSignature.TSType tsIfFirstEver, MarkType? clefIfFirstEver, GeneralMidiInstrument? instrumentOverride, StaveType st)
        {
            // The increment happens first, so the later test "noVoicesEverAdded == 1" means this
            // call is producing the musician's first-ever voice.
            noVoicesEverAdded++;//We use the +1 version when naming the voice, so the first voice = "Voice 1"

            // -1 means the voice is in no voice group, so SetupXPosCalculator gives each bar its
            // own position calculator instead of sharing one.
            sbyte voiceGroupNumber = -1;

            float MinDistBetweenQuarters = IDocumentComponent_ExtensionMethods.GetSession(this).P.minDistBetweenQuarters;

            // Drums are forced either by the requested stave type or by what the musician already
            // looks like (section layout, name, or last voice on channel 9).
            bool forceDrums = GetIsDrumStave(st);

            byte midiChannelToUse;
            GeneralMidiInstrument? inst;
            // Drum staves always get channel 9, the General MIDI percussion channel in zero-based
            // numbering; other staves ask the section for a free channel and its suggested
            // instrument.
            CalcMidiChannel(forceDrums, out midiChannelToUse, out inst);

            MarkType c;
            // With no clef supplied, drum staves get the drum clef and every other stave gets
            // treble.
            if (clefIfFirstEver == null)
            {
                c = forceDrums ? MarkType.Clef_DrumStave : MarkType.Clef_TrebleStave;
            }
            else
            {
                c = (MarkType)clefIfFirstEver;
            }


            Voice v;
            // Builds from scratch only when this is the musician's first voice and the musician is
            // the only one in the section; otherwise there is an existing voice to clone bars
            // from.
            if (noVoicesEverAdded == 1 && ParentSection.Music.Count == 1)
            {
                inst = GenerateVoice_SetInstrument(instrumentOverride, inst);

                // The second flag marks drum-layout sections, separately from forcing a drum
                // voice.
                VoiceSettings vs = VoiceSettings.CreateNew(forceDrums, ParentSection.SectionType == SectionType.DRDrumsLayout,midiChannelToUse, inst);
                v = new Voice(null,
                    new TimeSignature(tsIfFirstEver),
                    4, 4,
                    true,
                    Symbol.NoteOrChordOrRest,
                    vs,
                     IDocumentComponent_ExtensionMethods.GetSession(this)
                     );
                // Index of the bar being set up; right after construction the voice is read at
                // Bars[0], so the constructor is expected to have supplied that first bar.
                int i = 0;


                AddVoice(v);
                SetupXPosCalculator(voiceGroupNumber, v, i);

                GR.BarVRGenerator(ParentSection, v.Bars[i]);// A new VR will be generated for this bar, and the pre-existing XposCalculator will be applied
                // The clef goes at beat 0 of the first bar only; later bars get no clef mark.
                v.Bars[i].AddMark(new Mark(c, 0, IDocumentComponent_ExtensionMethods.GetSession(this), v.settings), false);
                v.Bars[i].KeySigManager.Setup();
                // The flag is true only when the first bar is also the last. For noBars = 1 (or 0,
                // which still yields one bar) it is true; for noBars = 3 it is false here, and the
                // loop below passes false for bar 1 and true for bar 2.
                v.Bars[i].GenerateBarlines(noBars < 2);
                v.Bars[i].VR.RefreshTimeSignatureMark();//Adds a visible signature if this is the first bar of the first stave only


                // Appends bars 1 to noBars-1, each with its own copy of the time signature, and
                // repeats the per-bar setup done above for bar 0.
                for (int i2 = 1; i2 < noBars; i2++)
                {
                    v.AddBarAtEnd(new Bar(i2, new TimeSignature(tsIfFirstEver), v));

                    SetupXPosCalculator(voiceGroupNumber, v, i2);
                    GR.BarVRGenerator(ParentSection, v.Bars[i2]);
                    v.Bars[i2].KeySigManager.Setup();
                    v.Bars[i2].GenerateBarlines(i2 == noBars - 1);
                }
            }
            else
            {
                Voice v2;
                bool resetVol;
                bool resetSett;
                bool setToDrum;
                
                // First voice of this musician while other musicians exist: copy the last voice of
                // the last other musician, so the new stave gets the same bar layout.
                if (noVoicesEverAdded == 1)
                {


                    // Picks the last musician in the section that is not this one, then its last
                    // voice. This throws if that musician has no voices.
                    v2 = ParentSection.Music.Last(a => a != this).Music.Last();
                    resetVol = true;
                    // resetSett and setToDrum are true only when the drum-ness of the new stave
                    // differs from the source musician, so settings are rebuilt in the matching
                    // style. For example, a drum stave copied from a piano stave sets setToDrum.
                    resetSett = !forceDrums && v2.ParentMuso.GetIsDrumStave(default(StaveType));
                    setToDrum = forceDrums && !v2.ParentMuso.GetIsDrumStave(default(StaveType));


                }
                else
                {
                    v2 = Music.Last();//You pick one integral to the muso, because binding visibility of v2 outside of else statement will cause compilation errors
                    resetVol = false;
                    resetSett = false;
                    setToDrum = false;
                }


                // Voices after the first are copied from this musician's own last voice with
                // volume and settings kept.
                v = CloneVoice_ToAdd(v2, resetVol, resetSett, setToDrum);//will add to the bottom of the list


                // The copied voice takes the newly calculated channel; only a cloned drum voice
                // (handled below) goes back to 9.
                v.settings.MidiChannel = midiChannelToUse;
                // Only a musician's first voice gets its own instrument, transpose and clef; later
                // voices inherit these from the copy.
                if (noVoicesEverAdded == 1)
                {
                    inst = GenerateVoice_SetInstrument(instrumentOverride, inst);
                    // Without a section or name-based instrument the voice falls back to acoustic
                    // grand piano and still sends the program change.
                    if (inst == null)
                    {
                        v.settings.MidiInstrument = GeneralMidiInstrument.AcousticGrandPiano;
                        v.settings.SendMidiInstrument = true;
                    }
                    else if (midiChannelToUse == 9)//If we specify a drumstave, then we cannot specify an instrument!
                    {
                        v.settings.MidiInstrument = (GeneralMidiInstrument)inst;
                        v.settings.SendMidiInstrument = false;
                    }
                    else
                    {
                        v.settings.MidiInstrument = (GeneralMidiInstrument)inst;
                        v.settings.SendMidiInstrument = true;
                    }
                    // Clears any transpose copied from the other musician's voice.
                    v.settings.MIDITranspose = 0;
                    v.Bars[0].AddMark(new Mark(c, 0, IDocumentComponent_ExtensionMethods.GetSession(this), v.settings), false);
                    // A stave's barlines live in its first voice only, so a copy of a later voice
                    // takes each bar's barlines from that stave's first voice.
                    if (v2.ParentMuso.Music[0] != v2)
                        v.TakeBarlinesFrom(v2.ParentMuso.Music[0]);
                }
                else if (v2.settings.MidiChannel == 9)
                {
                    // A later voice cloned from a drum voice stays on the percussion channel even
                    // if the section offered another free channel.
                    v.settings.MidiChannel = 9;
                }
            }
            // Label uses the ever-added counter, so numbers keep rising after deletions.
            v.VR_NameOfVoice_LastRecorded = "Voice " + noVoicesEverAdded.ToString();


        }

        /// <summary>
        /// Drum if the caller asked for a drum stave, or if the musician already looks like drums.
        /// </summary>
        private bool GetIsDrumStave(StaveType st)
        {
            return st == StaveType.Drum || CalcStaveType() == StaveType.Drum;
        }

        /// <summary>
        /// Does not take into effect a voices settings, but takes into effect existing voices midiChannels
        /// </summary>
        /// <returns></returns>
        internal StaveType CalcStaveType()
        {
            // The name test only counts while the musician has no voices; after that, drum-ness is
            // read from the last voice's MIDI channel. A drum-layout section always gives Drum.
            bool isDrum = ParentSection.SectionType == SectionType.DRDrumsLayout || this.GetNameIndicatesToUseDrums() && !Music.Any();

            if (!isDrum)
            {
                if (Music.Any())
                {
                    // Channel 9 on the last voice marks the stave as a drum stave.
                    isDrum = Music.Last().GetVoiceSettings().MidiChannel.Equals(9);
                }
                else
                {
                    isDrum = false;
                }
            }
            return isDrum ? StaveType.Drum : StaveType.TrebleOrBass;

        }

        /// <summary>
        /// Keeps an instrument already chosen by CalcMidiChannel. Only when that is null does it
        /// use the caller's override, and failing that the stave-name lookup. On the drum path
        /// CalcMidiChannel always supplies piano, so the override is never used there.
        /// </summary>
        private GeneralMidiInstrument? GenerateVoice_SetInstrument(GeneralMidiInstrument? instrumentOverride, GeneralMidiInstrument? inst)
        {
            if (inst == null)
            {
                if (instrumentOverride != null)
                {
                    inst = instrumentOverride;
                }
                else
                {
                    inst = CalcInstrumentBasedOnStaveName(Name);
                }
            }
            return inst;
        }

        /// <summary>
        /// For drums the piano instrument is only a placeholder; on channel 9 GenerateVoice stores
        /// it but does not send it.
        /// </summary>
        private void CalcMidiChannel(bool forceDrums, out byte midiChannelToUse, out GeneralMidiInstrument? inst)
        {
            if (forceDrums)
            {
                inst = GeneralMidiInstrument.AcousticGrandPiano;
                midiChannelToUse = 9;
            }
            else
            {
                ParentSection.GetFreeMidiChannel(out midiChannelToUse, out inst);
            }
        }

        /// <summary>
        /// Returns false if the name refers to an instrument in the list
        /// </summary>
        /// <returns></returns>
        private bool GetNameIndicatesToUseDrums()
        {
            return GetNameIndicatesToUseDrums(Name);
        }
        /// <summary>
        /// A name counts as drums when it contains "drum" or is exactly "percussion" (ignoring
        /// case) but does not exactly name a GeneralMidiInstrument member. For example, "Steel
        /// Drums" reduces to "steeldrums", which matches SteelDrums, so it returns false.
        /// </summary>
        private static bool GetNameIndicatesToUseDrums(String name)
        {
            if (name != null && (name.ToLowerInvariant().Contains("drum") || name.ToLowerInvariant().Equals("percussion")))
            {
                string al;
                // The reduced name is not needed here, only whether an exact member match exists.
                return CalcInstrumentBaseOnStaveName_MatchEnum(name, out al) == null;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Tries an exact member-name match first and falls back to the nickname table. For
        /// example, "Bass Guitar" reduces to "bassguitar"; if no member carries that name, the
        /// table maps it to ElectricBassFinger.
        /// </summary>
        private static GeneralMidiInstrument? CalcInstrumentBasedOnStaveName(String staveName)
        {
            string reducedName;


            // reducedName comes back null for blank input or input with no letters or digits, and
            // the nickname lookup is then skipped.
            GeneralMidiInstrument? inst = CalcInstrumentBaseOnStaveName_MatchEnum(staveName, out reducedName);
            if (reducedName != null)
            {
                if (inst == null)
                {
                    // Keys are lowercase letters and digits only, matching the reduced form, so
                    // the case-sensitive comparer still finds them.
                    Dictionary<string, GeneralMidiInstrument> nicknames = new Dictionary<string, GeneralMidiInstrument>(StringComparer.InvariantCulture)
                {
                    { "piano", GeneralMidiInstrument.AcousticGrandPiano },// Piano :3
                    { "bass", GeneralMidiInstrument.AcousticBass },
                    { "guitar", GeneralMidiInstrument.AcousticGuitarNylon },
                    { "saxophone", GeneralMidiInstrument.AltoSax },
                    {"sax", GeneralMidiInstrument.AltoSax },
                    { "organ", GeneralMidiInstrument.ChurchOrgan },//"church organ" with no space will match GeneralMidiInstrument.ChurchOrgan
                    { "bassguitar", GeneralMidiInstrument.ElectricBassFinger },
                    { "electricguitar", GeneralMidiInstrument.ElectricGuitarClean },
                    { "elecguitar", GeneralMidiInstrument.ElectricGuitarClean },
                    { "keyboard", GeneralMidiInstrument.RhodesPiano },
                    { "horn", GeneralMidiInstrument.FrenchHorn },
                    {"strings",GeneralMidiInstrument.Strings_Ensemble_1 },
                    {"voice",GeneralMidiInstrument.SynthVoice },
                    {"tenor",GeneralMidiInstrument.SynthVoice },
                    {"alto",GeneralMidiInstrument.SynthVoice },
                    {"doublebass",GeneralMidiInstrument.AcousticBass },
                    {"tympani",GeneralMidiInstrument.Timpani }
                };
                    // Names that match neither a member nor a nickname leave inst null, which
                    // callers treat as an unrecognised name.
                    if (nicknames.ContainsKey(reducedName))
                    {
                        inst = nicknames[reducedName];
                    }
                }
            }



            return inst;

        }


        /// <summary>
        /// nom receives the stave name reduced to lowercase letters and digits, or null if nothing is left.
        /// </summary>
        /// <param name="staveName"></param>
        /// <param name="nom"></param>
        /// <returns></returns>
        private static GeneralMidiInstrument? CalcInstrumentBaseOnStaveName_MatchEnum(String staveName, out string nom)
        {
            // Null, empty or whitespace-only names give no match and a null reduced name.
            if (string.IsNullOrWhiteSpace(staveName))
            {
                nom = null;
                return null;
            }
            else
            {
                nom = (new string((from a in staveName where char.IsLetterOrDigit(a) select a).ToArray())).ToLowerInvariant();//There's a million ways to type "Church Organ", "Church-Orgn", # etc.. strips away everything that's not a number or letter, then lowercases it.
                if (nom.Length == 0)
                {
                    nom = null;//Deal with irregular input
                    return null;
                }
                else
                {
                    GeneralMidiInstrument? match = null;
                    // Scans every member of the enum and compares member names with the reduced
                    // name ignoring case. For example, "Church-Orgn" reduces to "churchorgn" and
                    // matches nothing, while "Church Organ" reduces to "churchorgan" and matches
                    // ChurchOrgan.
                    Array Matches = Enum.GetValues(typeof(GeneralMidiInstrument));
                    for (int i = 0; i < Matches.Length; i++)
                    {
                        object value = Matches.GetValue(i);
                        if (value.ToString().Equals(nom, StringComparison.InvariantCultureIgnoreCase))
                        {
                            match = (GeneralMidiInstrument)value;
                        }
                    }
                    return match;
                }
            }
        }


        /// <summary>
        /// Use this when you want to match an instrument name to a clef, based on the musician/stave name the user provides. Do not use in code where you have not taken into account drumstaves, unless you know a piano staff will suffice
        /// </summary>
        /// <param name="staveName"></param>
        /// <returns></returns>
        public static MarkType CalcClefBasedOnInstrument(string staveName, MarkType clefIfDrums, out bool recognised, out GeneralMidiInstrument? gmi)
        {

            // recognised is true here even though no instrument is returned; callers that need an
            // instrument must check gmi for null.
            if (GetNameIndicatesToUseDrums(staveName))//Placing this here as many musicians are LAZY
            {
                recognised = true;
                gmi = null;
                return clefIfDrums;
            }
            else
            {
                // recognised reports whether the name resolved to an instrument; unrecognised
                // names still get a clef from the null-instrument overload (treble).
                gmi = CalcInstrumentBasedOnStaveName(staveName);
                recognised = (gmi != null);
                return CalcClefBasedOnInstrument(gmi);
            }


        }
        /// <summary>
        /// Use this when you want to match an instrument name to a clef, based on the musician/stave name the user provides. Do not use in code where you have not taken into account drumstaves, unless you know a piano staff will suffice
        /// </summary>
        /// <param name="gmi"></param>
        /// <returns></returns>
        public static MarkType CalcClefBasedOnInstrument(GeneralMidiInstrument? gmi)
        {
            // Unknown instruments and the "decide from notes" groups resolve to treble, while
            // drum-like members such as Woodblock or Whistle resolve to the drum clef.
            bool a; bool b;
            MarkType? mt = CalcClefBasedOnInstrument(gmi, MarkType.Clef_TrebleStave, MarkType.Clef_DrumStave, out a, out b);
            // The defaults passed above are non-null, so this branch only guards the nullable
            // return type.
            if (mt == null)
            {
                mt = MarkType.Clef_TrebleStave;
            }
            return (MarkType)mt;
        }

        /// <summary>
        /// A basic rule of thumb, use even if not drumstaff. True if a bass/tenor clef might be used for this instrument depending on range
        /// </summary>
        /// <param name="gmi"></param>
        /// <param name="defClefIfUnknown"></param>
        /// <param name="baseOnNotesInstead"></param>
        /// <returns></returns>
        public static MarkType? CalcClefBasedOnInstrument(GeneralMidiInstrument? gmi, MarkType? defClefIfUnknown, MarkType defClef_drums, out bool baseOnNotesInstead, out bool altoClefIsAllowedIfCalculatingFromNotes)
        {
            // Both out flags are given defaults first so that every return path leaves them
            // assigned.
            altoClefIsAllowedIfCalculatingFromNotes = true;
            baseOnNotesInstead = false;
            if (!gmi.HasValue)
            {
                baseOnNotesInstead = true;
                return defClefIfUnknown;
            }
            else
            {
                // Cases that set baseOnNotesInstead tell the caller to choose a clef from the
                // actual pitch range. Several other cases return defClefIfUnknown without that
                // flag, and so does default.
                switch (gmi.Value)
                {
                    case GeneralMidiInstrument.AcousticGrandPiano:// Piano :3
                    case GeneralMidiInstrument.BrightAcousticPiano:
                    case GeneralMidiInstrument.ElectricGrand_ElectricPiano:
                    case GeneralMidiInstrument.HonkyTonkPiano:
                    case GeneralMidiInstrument.RhodesPiano:
                    case GeneralMidiInstrument.ChorusedPiano:
                    case GeneralMidiInstrument.Harpsichord:
                    case GeneralMidiInstrument.Clavi:

                    case GeneralMidiInstrument.Celesta:
                    case GeneralMidiInstrument.GlockenSpiel:
                    case GeneralMidiInstrument.MusicBox:
                    case GeneralMidiInstrument.VibraphoneOrVibes:
                    case GeneralMidiInstrument.TubularBells_Chimes:
                    case GeneralMidiInstrument.DulcimerOrSantoor:

                    case GeneralMidiInstrument.DrawbarOrgan:
                    case GeneralMidiInstrument.PercussiveOrgan:
                    case GeneralMidiInstrument.RockOrgan:
                    case GeneralMidiInstrument.ChurchOrgan:
                    case GeneralMidiInstrument.ReedOrgan:
                    case GeneralMidiInstrument.Accordion:
                    case GeneralMidiInstrument.ConcertinaOrMiddleOrWaltzOrGypsy:

                    case GeneralMidiInstrument.OrchestralHarp:
                        // Keyboards, mallets, organs and harp may pick their clef from the notes
                        // but must not use the alto clef.
                        altoClefIsAllowedIfCalculatingFromNotes = false;
                        baseOnNotesInstead = true;
                        return defClefIfUnknown;

                    case GeneralMidiInstrument.Marimba:
                        return MarkType.Clef_TrebleStave;

                    case GeneralMidiInstrument.Xylophone:
                        return MarkType.Clef_TrebleStave;

                    case GeneralMidiInstrument.Harmonica:
                        return MarkType.Clef_TrebleStave;


                    case GeneralMidiInstrument.AcousticGuitarNylon:
                    case GeneralMidiInstrument.AcousticGuitarSteel:
                    case GeneralMidiInstrument.ElectricGuitarJazz:
                    case GeneralMidiInstrument.ElectricGuitarClean:
                    case GeneralMidiInstrument.ElectricGuitarMuted:
                    case GeneralMidiInstrument.ElectricGuitarOverdrive:
                    case GeneralMidiInstrument.ElectricGuitarDistorted:
                    case GeneralMidiInstrument.ElectricGuitarHarmonics:
                        return MarkType.Clef_TrebleStave;


                    case GeneralMidiInstrument.AcousticBass:
                    case GeneralMidiInstrument.ElectricBassFinger:
                    case GeneralMidiInstrument.ElectricBassPick:
                    case GeneralMidiInstrument.FretlessBass:
                    case GeneralMidiInstrument.SlapBass1:
                    case GeneralMidiInstrument.SlapBass2:
                    case GeneralMidiInstrument.SynthBass1:
                    case GeneralMidiInstrument.SynthBass2:
                        return MarkType.Clef_BassMarking;

                    case GeneralMidiInstrument.Violin:
                        return MarkType.Clef_TrebleStave;


                    // The only member mapped straight to the alto clef; Shamisen is the only one
                    // mapped to the tenor clef.
                    case GeneralMidiInstrument.Viola:
                        return MarkType.Alto_Clef;


                    case GeneralMidiInstrument.Cello:
                        return MarkType.Clef_BassMarking;


                    case GeneralMidiInstrument.Contrabass:
                        return MarkType.Clef_BassMarking;


                    case GeneralMidiInstrument.TremoloStrings:
                        return MarkType.Clef_TrebleStave;


                    case GeneralMidiInstrument.PizzicatoStrings:
                        return MarkType.Clef_TrebleStave;


                    case GeneralMidiInstrument.Timpani:
                        return MarkType.Clef_BassMarking;


                    case GeneralMidiInstrument.Strings_Ensemble_1:
                        return MarkType.Clef_TrebleStave;


                    case GeneralMidiInstrument.Strings_Ensemble_2:
                        return MarkType.Clef_TrebleStave;


                    case GeneralMidiInstrument.SynthStrings1:
                        return MarkType.Clef_TrebleStave;


                    case GeneralMidiInstrument.SynthStrings2:
                        return MarkType.Clef_TrebleStave;


                    case GeneralMidiInstrument.ChoirAahs:
                    case GeneralMidiInstrument.VoiceOohs:
                    case GeneralMidiInstrument.SynthVoice:
                    case GeneralMidiInstrument.Lead6Voice:
                    case GeneralMidiInstrument.Pad4Choir:
                        // Voices leave alto allowed, unlike the keyboard group, and choose their
                        // clef from the notes.
                        baseOnNotesInstead = true;
                        return defClefIfUnknown;


                    case GeneralMidiInstrument.OrchestraHit:
                        return MarkType.Clef_TrebleStave;


                    case GeneralMidiInstrument.Trumpet:
                    case GeneralMidiInstrument.MutedTrumpet:
                        return MarkType.Clef_TrebleStave;


                    case GeneralMidiInstrument.Trombone:
                        baseOnNotesInstead = true;
                        return defClefIfUnknown;


                    case GeneralMidiInstrument.Tuba:
                        return MarkType.Clef_BassMarking;


                    case GeneralMidiInstrument.FrenchHorn:
                        return MarkType.Clef_TrebleStave;


                    case GeneralMidiInstrument.BrassSection:
                    case GeneralMidiInstrument.SynthBrass1:
                    case GeneralMidiInstrument.SynthBrass2:
                        return MarkType.Clef_TrebleStave;


                    case GeneralMidiInstrument.SopranoSax:
                        return MarkType.Clef_TrebleStave;


                    case GeneralMidiInstrument.AltoSax:
                        return MarkType.Clef_TrebleStave;


                    case GeneralMidiInstrument.TenorSax:
                        return MarkType.Clef_TrebleStave;


                    case GeneralMidiInstrument.BaritoneSax:
                        return MarkType.Clef_TrebleStave;


                    case GeneralMidiInstrument.Oboe:
                        return MarkType.Clef_TrebleStave;


                    case GeneralMidiInstrument.EnglishHorn:
                        return MarkType.Clef_TrebleStave;


                    case GeneralMidiInstrument.Bassoon:
                        return MarkType.Clef_BassMarking;


                    case GeneralMidiInstrument.Clarinet:
                        return MarkType.Clef_TrebleStave;


                    case GeneralMidiInstrument.Piccolo:
                        return MarkType.Clef_TrebleStave;


                    case GeneralMidiInstrument.Flute:
                    case GeneralMidiInstrument.PanFlute:
                    case GeneralMidiInstrument.Shakuhachi:
                    case GeneralMidiInstrument.Ocarina:
                        return MarkType.Clef_TrebleStave;

                    case GeneralMidiInstrument.Recorder:
                        return MarkType.Clef_TrebleStave;

                    case GeneralMidiInstrument.Blown_Bottle:
                        return defClefIfUnknown;

                    // Returns the caller's drum clef for this member, as the percussion members
                    // below do.
                    case GeneralMidiInstrument.Whistle:
                        return defClef_drums;
                    
                    case GeneralMidiInstrument.Lead1_Square:
                    case GeneralMidiInstrument.Lead2_Sawtooth:
                    case GeneralMidiInstrument.Lead3Calliope:
                    case GeneralMidiInstrument.Lead4Chff:
                    case GeneralMidiInstrument.Lead5Charang:
                    case GeneralMidiInstrument.Lead7Fifths:
                        return defClefIfUnknown;

                    case GeneralMidiInstrument.Lead8Bass_Lead:
                        return MarkType.Clef_BassMarking;

                    case GeneralMidiInstrument.Pad1NewAge:
                    case GeneralMidiInstrument.Pad2Warm:
                    case GeneralMidiInstrument.Pad3Polysynth:
                    case GeneralMidiInstrument.Pad5Bowed:
                    case GeneralMidiInstrument.Pad6Metallic:
                    case GeneralMidiInstrument.Pad7Halo:
                    case GeneralMidiInstrument.Pad8Sweep:
                        return defClefIfUnknown;

                    case GeneralMidiInstrument.FX1Rain:
                    case GeneralMidiInstrument.FX2Soundtrack:
                    case GeneralMidiInstrument.FX3Crystal:
                    case GeneralMidiInstrument.FX4Atmosphere:
                    case GeneralMidiInstrument.FX5Brightness:
                    case GeneralMidiInstrument.FX6Goblins:
                    case GeneralMidiInstrument.FX7Echoes_Drops:
                    case GeneralMidiInstrument.FX8SciFi:
                        return defClefIfUnknown;

                    case GeneralMidiInstrument.Sitar:
                    case GeneralMidiInstrument.Banjo:
                        return MarkType.Clef_TrebleStave;

                    case GeneralMidiInstrument.Shamisen:
                        return MarkType.Clef_Tenor;

                    case GeneralMidiInstrument.Koto:
                    case GeneralMidiInstrument.Kalimba:
                        baseOnNotesInstead = true;
                        return defClefIfUnknown;

                    case GeneralMidiInstrument.Bagpipe:
                    case GeneralMidiInstrument.Fiddle:
                    case GeneralMidiInstrument.Shanai_SramanaReedAsParadise:
                        return MarkType.Clef_TrebleStave;

                    case GeneralMidiInstrument.Tinkling_Bell_Decay:
                    case GeneralMidiInstrument.Agogo:
                        baseOnNotesInstead = true;
                        return defClefIfUnknown;

                    case GeneralMidiInstrument.SteelDrums:
                        return MarkType.Clef_TrebleStave;

                    case GeneralMidiInstrument.Woodblock:
                    case GeneralMidiInstrument.Taiko_ConcertBassDrum:
                    case GeneralMidiInstrument.MelodicTom1:
                    case GeneralMidiInstrument.SynthDrum:
                        return defClef_drums;

                    case GeneralMidiInstrument.ReverseCymbel:
                    case GeneralMidiInstrument.Guitarfret_noise:
                    case GeneralMidiInstrument.BreathNoise:
                    case GeneralMidiInstrument.Seashore:
                    case GeneralMidiInstrument.Bird_Tweet:
                    case GeneralMidiInstrument.Telephone:
                    case GeneralMidiInstrument.Helicopter:
                    case GeneralMidiInstrument.Applause_Noise:
                    case GeneralMidiInstrument.Gunshot:
                        return defClefIfUnknown;
                    // Members not listed, and those not in any of the groups above, fall back to
                    // the caller's default without asking for a note-based choice.
                    default:

                        return defClefIfUnknown;
                }
            }
            
        }

        /// <summary>
        /// Deep-copies a voice through the session serialiser, gives it fresh post-serialisation
        /// processing and attaches it at the end of this musician's voices; optional flags reset
        /// the copy's volume and its settings.
        /// </summary>
        private Voice CloneVoice_ToAdd(Voice baseOn, bool resetVolume, bool resetSettings, bool resetSettingsToDrum)
        {
            Serialisation ser = IDocumentComponent_ExtensionMethods.GetSession(this).Serialiser;
            // The context depends on whether the musician already has voices: an extra voice on an
            // existing stave, or the first voice of a new stave.
            ser.Context = Music.Any() ? SerialisationContext.NewUndoBase_NewEXstingStaveAdded : SerialisationContext.NewStaveType;
            Voice outp = (Voice)ser.Copy(baseOn);

            if (resetVolume)
            {
                // 100 is used as the reset volume when the copy comes from another musician.
                outp.settings.Volume = 100;
            }
            // Suppression stays on only while the post-serialisation methods run, and RollBack
            // ends it afterwards.
            ser.AssignNewUIDs.Suppress = true;

            // Clears any voice group copied from the source so the clone is not grouped with the
            // original's partners.
            outp.VoiceGroup = -1;
            // The voice is attached before post-processing, so its ParentMuso and its location in
            // the document are in place when that pass runs.
            AddVoice(outp);

            ser.ExecutePostSerialisationMethods(ParentSection.ParentDoc, new LocationDoc_Doc[] { outp.GetLocationDoc_Doc() }, UndoLevel.NoteLevel);
            ser.AssignNewUIDs.RollBack();
            // The serialiser is left in the in-session undo context rather than in the value it
            // had before this call.
            ser.Context = SerialisationContext.IntraSesssion_UndoSystem;


            // Rebuilds settings in drum or non-drum style. The channel 1 given here is replaced in
            // GenerateVoice, which sets MidiChannel after cloning.
            if (resetSettings || resetSettingsToDrum)
            {

                VoiceSettingsFile arg = new VoiceSettingsFile(VoiceSettings.CreateNew(resetSettingsToDrum, ParentSection.SectionType ==
                    SectionType.DRDrumsLayout, 1, null), this.Settings);//Declaring as null because we'll take defaults otherwise
                outp.ApplySettings(arg, false, false, true, true, false, true);
            }



            return outp;
        }

        /// <summary>
        /// Fills bar barNo of a new voice with marks copied from the same bar of baseOn, recreating
        /// their tuplets and rest anchors and adding a clef and time signature in bar 0 when none
        /// were copied.
        /// </summary>
        private void SetupNewBar(sbyte voiceGroupNumber, Voice newV, Voice baseOn, int barNo)
        {
            SetupXPosCalculator(voiceGroupNumber, newV, barNo);

            Bar b = newV.Bars[barNo];
            GR.BarVRGenerator(ParentSection, b);
            // All edits below happen inside one bar-level safe action without redraw and are
            // closed by EndSafeAction at the end.
            b.VR.StartSafeAction(UndoLevel.BarLevel, SafeActionType.Type2_NoRedraw);
            Mark[] marks;

            TextMark[] textMarks;
            // Within the same musician, per-musician marks and text marks are copied too; from
            // another musician, only marks meant for every stave are copied.
            if (baseOn.ParentMuso == newV.ParentMuso)
            {
                marks = baseOn.Bars[barNo].MyMarks.Marks.Where(a => a.Marktype.ShouldAppearInEveryStave() || a.Marktype.ShouldAppearInEveryStave_OfThisMusoOnly()).Select(a => (Mark)a.DeepClone()).ToArray();
                textMarks = baseOn.Bars[barNo].MyMarks.TextMarks.Select(a => a.DeepClone_AndSync()).ToArray();

            }
            else
            {

                marks = baseOn.Bars[barNo].MyMarks.Marks.Where(a => a.Marktype.ShouldAppearInEveryStave()).Select(a => (Mark)a.DeepClone()).ToArray();
                textMarks = new TextMark[0];
            }

            List<TupletType> tupletsCont = new List<TupletType>();
            float next;
            TimeSignature TS = baseOn.Bars[barNo].TimeSig;
            // The last timing break of the source bar's time signature serves as the upper limit
            // of beats checked for tuplets.
            next = TS.TimingBreaks.Last();
            foreach (Mark m in marks)
            {

                // Only marks at beat 1 or later and before that limit add their tuplet type to the
                // list.
                if (m.beat.BeatLargerThanOrEqual(1) && m.beat.BeatSmallerThan(next))
                {
                    // Beat-shifted standalone marks are probed 0.0011 beats later than their
                    // stored beat when reading the source bar's tuplet type.
                    tupletsCont.Add(baseOn.Bars[barNo].VR.GetTupletType(m.beat + (m.IsStandalone_BeatShifted() ? 0.0011f : 0)));
                }
            }
            // Distinct stops the same tuplet from being applied twice when several marks fall
            // inside it.
            foreach (TupletType tt in tupletsCont.Distinct())
            {
                b.VR.ChangeTupletType_ThisBarOnly_Safe(b.VR.GetTupletType(tt.timingStartOn), tt);
            }


            // Each mark that is not standalone gets a rest at its beat on the voice's default line
            // to attach to, and that rest is flagged as not generated automatically.
            foreach (Mark m in marks)
            {
                if (!m.Marktype.IsStandalone())
                {
                    Rest r = b.VR.RequestRest_Unsafe(m.beat, newV.DefLine, false);
                    r.VR.IsAutomaticallyGenerated = false;
                    m.SetParents(r, false);
                }
            }



            // The copied marks are added in one call, after their rests exist.
            b.AddMark(marks, true);

            // Copied marks count as user content rather than generated content.
            foreach (Mark m in marks)
            {
                m.VR.IsAutomaticallyGenerated = false;
            }

            foreach (TextMark m in textMarks)
            {
                b.AddTextMark(m);
                m.VR.IsAutomaticallyGenerated = false;
            }

            // The first bar must carry a clef and a time signature. If none were copied, the clef
            // follows the section layout (drum or treble) and the time signature mark is
            // refreshed.
            if (barNo == 0)
            {
                if (!b.MyMarks.Marks.Any(a => a.Marktype.IsClef()))
                {
                    MarkType clefType = ParentSection.SectionType == SectionType.DRDrumsLayout ? MarkType.Clef_DrumStave : MarkType.Clef_TrebleStave;
                    newV.Bars[0].AddMark(new Mark(clefType, 0, IDocumentComponent_ExtensionMethods.GetSession(this), newV.settings), false);
                }

                if (!b.MyMarks.Marks.Any(a => a.Marktype == MarkType.TimeSignature))
                {
                    newV.Bars[0].VR.RefreshTimeSignatureMark();
                }
            }

            // The key-signature manager is set up after all marks, clefs included, are in place.
            b.KeySigManager.Setup();

            b.VR.EndSafeAction();

        }
        /// <summary>
        /// This overload always takes the deserialising path, so it always either creates a
        /// calculator or shares a group partner's.
        /// </summary>
        internal void SetupXPosCalculator(sbyte voiceGroupNumber, Voice newV, int barNo)
        {
            SetupXPosCalculator(voiceGroupNumber, newV, barNo, true); // Always set to true currently, so that we sync bar-by-bar
            
        }

        /// <summary>
        /// With no group, or no grouped partner that already has a calculator for this bar, the bar
        /// gets a new calculator (or, when not deserialising, keeps its existing one). Otherwise it
        /// shares the partner's, so grouped voices line up horizontally.
        /// </summary>
        internal void SetupXPosCalculator(sbyte voiceGroupNumber, Voice newV, int barNo, bool deserialising)
        {

            XPosCalculator2 newPos = null;

            if(voiceGroupNumber < 0)
            {
                if (deserialising)
                {
                    newPos = new XPosCalculator2(barNo, newV.Bars[barNo].TimeSig, null, ParentSection);
                    newV.Bars[barNo].SetXPosCalculator(newPos);
                }
                else
                {
                    newPos = newV.Bars[barNo].PosX;
                }
            }
            else 
            {
                Voice codependent = Music.FirstOrDefault(a => a != newV && a.VoiceGroup == voiceGroupNumber && a.Bars.Count > barNo && a.Bars[barNo].PosX != null);//This is the only bit of code in which we have to be super careful that the only visiable bars are the ones belonging to me (i.e that we will only attempt to use visible bars)
                if (codependent == null)
                {
                    if (deserialising)
                    {
                        newPos = new XPosCalculator2(barNo, newV.Bars[barNo].TimeSig, null, ParentSection);
                        newV.Bars[barNo].SetXPosCalculator(newPos);
                    }
                    else
                    {
                        newPos = newV.Bars[barNo].PosX;
                    }
                }
                else
                {
                    XPosCalculator2 codepenVoiceX = codependent.Bars[barNo].PosX;
                    newV.Bars[barNo].SetXPosCalculator(codepenVoiceX,deserialising);
                    // A shared calculator is handed to the section only if that bar's sync data
                    // does not already hold it, so it is never registered twice.
                    if (!ParentSection.GetSync(barNo).Synced.Contains(codepenVoiceX))
                    {
                        newPos = codepenVoiceX;
                    }
                }
            }

            if (newPos != null)//Null only if none of the above code was applicable to this bar and voice, because everything thus far is already been synced, and the relevant synchelper isn't the correct one to be sync'ing against
            {
                ParentSection.HookUpNewXposCalculator(newPos,  barNo);
            }
        }

        /// <summary>
        /// Appends the voice and sets its back-reference; both GenerateVoice paths add voices this
        /// way.
        /// </summary>
        private void AddVoice(Voice v)
        {
            this.Music.Add(v);
            v.ParentMuso = this;
        }
        
        /// <summary>
        /// Full teardown: prepare all voices, flag this musician as disposed, dispose the voices
        /// from last to first, and finally detach from the section.
        /// </summary>
        public void DeepDispose()
        {
            Dispose_Prep(false);
            this._isDisposed = true;
            ForEach_Voice_WorkBackward(a => { a.Dispose(); });

            
            // Removal from the section comes last, because voice disposal may still reach the
            // section through ParentSection.
            ParentSection.RemoveMusician_Unsafe(this, false);
        }
        internal void Dispose_Prep(bool sectionDisposing)
        {
            this.ForEach_Voice_WorkBackward(a => { a.Dispose_Prep(sectionDisposing); });
        }

        /// <summary>
        /// Walking from the end keeps the loop valid if the action removes the voice it is given,
        /// as NotifyVoiceDisposed does.
        /// </summary>
        internal void ForEach_Voice_WorkBackward(Action<Voice> act)
        {
            for (int i = Music.Count - 1; i >= 0; i--)
            {
                act(Music[i]);
            }
        }
        /// <summary>
        /// Returns the inclusive run of voices from whichever of v1 or v2 comes first to the other.
        /// A voice that does not belong here is replaced by the first or the last voice. For
        /// example, with voices [A,B,C,D], v1=C and v2=A are swapped and the result is [A,B,C].
        /// </summary>
        internal List<Voice> GetAllVoicesBetween(Voice v1, Voice v2)
        {
            List<Voice> outp = new List<Voice>();
            if (!Music.Any())
            {
                return outp;
            }
            else
            {
                // Without this replacement, First and IndexOf below could fail to find the voice.
                if (v1.ParentMuso != this)
                {
                    v1 = Music[0];
                }
                if (v2.ParentMuso != this)
                {
                    v2 = Music.Last();
                }

                // Finds which of the two comes earlier, so the do-while can walk forward until it
                // reaches the later one.
                Voice first = Music.First(a => a == v1 || a == v2);
                if (first == v2)
                {
                    v2 = v1;
                    v1 = first;
                }
                int indexStart = Music.IndexOf(v1);
                Voice newVoice;
                do
                {
                    newVoice = Music[indexStart];
                    outp.Add(newVoice);
                    indexStart++;
                }
                while (newVoice != v2);

                return outp;
            }

        }
        /// <summary>
        /// Voices sharing a non-negative VoiceGroup are treated as one group. A voice with group -1
        /// returns only itself; otherwise the result includes marriedTo when it belongs to this
        /// musician.
        /// </summary>
        public Voice[] GetMarriedVoices(Voice marriedTo)
        {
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
        /// Takes the bar with the same bar number from each grouped voice, so each of those voices
        /// must have at least that many bars.
        /// </summary>
        public IEnumerable<Bar> GetMarriedBars(Bar marriedTo)
        {
            return GetMarriedVoices(marriedTo.parentVoice).Select(a => a.Bars[marriedTo.BarNumber]);

        }

        /// <summary>
        /// Use this function when the bar's owner voice is in the music. This sets the fermata stem direction for all voices in the music array. This will be slow!
        /// </summary>
        /// <param name="newSD"></param>
        /// <param name="forceUpdate"></param>
        /// <param name="toUpdate"></param>
        public void SetFermataStemDirection(StemDirection newSD, bool forceUpdate, IEnumerable<Voice> toUpdate)
        {
            // Acts only when the direction changes or forceUpdate is set, then restyles every
            // fermata mark in every bar.
            if (!newSD.Equals(_settings.FermataStemDirection) || forceUpdate)
            {
                _settings.FermataStemDirection = newSD;
                Action<Bar> howToUpdate = new Action<Bar>(b =>
                {
                    b.MyMarks.Marks.Where(m => m.Marktype == MarkType.Fermata).ToArray().ForEach(m => m.SetStemDir(_settings.FermataStemDirection));
                });
                UpdateVoiceSetting(howToUpdate, toUpdate);
            }
        }

        /// <summary>
        /// Stores the new tuplet placement and then refreshes each bar that holds tuplet-related
        /// marks.
        /// </summary>
        public void SetTupletsRelativeToStave(AboveBelowAuto newArrangementInstruction, bool forceMusObjUpdates, IEnumerable<Voice> toUpdate)
        {
            if (!newArrangementInstruction.Equals(_settings.TupletsRelativeToStave) || forceMusObjUpdates)
            {
                _settings.TupletsRelativeToStave = newArrangementInstruction;

                Action<Bar> howToUpdate = new Action<Bar>(b =>
                {
                    SetTupletSettings_Sub(b);

                });

                UpdateVoiceSetting(howToUpdate, toUpdate);

            }
        }

        /// <summary>
        /// Bars without tuplet-related marks are skipped, so only bars holding tuplets get a safe
        /// action.
        /// </summary>
        private void SetTupletSettings_Sub(Bar b)
        {
            if (b.MyMarks.Marks.Any(a => a.Marktype.MarkTypesAreRelated(MarkType.Tuplet)))
            {
                b.VR.StartSafeAction(UndoLevel.BarLevel, SafeActionType.Type2_NoRedraw);
                b.VR.EndSafeAction();
            }
        }

        /// <summary>
        /// Same pattern for whether tuplet brackets span the leftmost grace notes.
        /// </summary>
        public void SetTupletsRangeOVerGraceNotes(bool newArrangementInstruction, bool forceMusObjUpdates, IEnumerable<Voice> toUpdate)
        {
            if (!newArrangementInstruction.Equals(_settings.TuplateBracketsRangeOverLeftMostGracenotes) || forceMusObjUpdates)
            {
                _settings.TuplateBracketsRangeOverLeftMostGracenotes = newArrangementInstruction;


                Action<Bar> howToUpdate = new Action<Bar>(b =>
                {
                   SetTupletSettings_Sub(b);

                });

                UpdateVoiceSetting(howToUpdate, toUpdate);


            }
        }

        public void SetCrescendoStemDirection(StemDirection newSD, bool forceUpdate, IEnumerable<Voice> toUpdate)
        {
            if (!newSD.Equals(_settings.CrescendoDefaultSD) || forceUpdate)
            {
                _settings.CrescendoDefaultSD = newSD;

                Action<Bar> howToUpdate = new Action<Bar>(b =>
                {
                    // Each mark related to crescendo is cast to Mark_Ranging and given the stored
                    // default stem direction.
                    var ranging = b.MyMarks.Marks.Where(m => m.Marktype.MarkTypesAreRelated(MarkType.Crescendo)).Select(a => a as Mark_Ranging).ToArray();
                    ranging.ForEach(m => m.SetStemDir(_settings.CrescendoDefaultSD));
                });
                UpdateVoiceSetting(howToUpdate, toUpdate);
            }
        }

        public void SetAllowBarNumbers(bool newVal, bool forceUpdate, IEnumerable<Voice> toUpdate)
        {
            if (!newVal.Equals(_settings.AllowBarNumbers) || forceUpdate)
            {
                _settings.AllowBarNumbers = newVal;

                // Bar numbers are refreshed through the section rather than bar by bar.
                ParentSection.RefreshBarNumbers_Unsafe(this);


            }
        }

        private void UpdateVoiceSetting(Action<Voice> howToUpdate, IEnumerable<Voice> toUpdate)
        {
            if (toUpdate == null)
            {
                toUpdate = this.Music;
            }
            // Applies the action to every voice currently in Music.
            foreach (Voice v in Music)
            {
                howToUpdate(v);
            }
        }
        /// <summary>
        /// Applies the action to every bar of every voice in Music.
        /// </summary>
        private void UpdateVoiceSetting(Action<Bar> howToUpdate, IEnumerable<Voice> toUpdate)
        {
            if (toUpdate == null)
            {
                toUpdate = this.Music;
            }
            foreach (Voice v in Music)
            {
                foreach (Bar b in v.Bars)
                {
                    howToUpdate(b);
                }
            }
        }




        /// <summary>
        /// Walks the Voicelabel-related marks in order from the start of the first voice and
        /// deletes each one that repeats the type of the one before it. For example, types X, X, Y,
        /// Y, X lose the second X and the second Y.
        /// </summary>
        internal void SimplifyStandaloneMarks()
        {
            List<Mark> outp = new List<Mark>();
            MarkType? prevMarkType = null;
            float beat = 0;
            // The walk starts at the first bar of the first voice, so the musician must have at
            // least one voice with one bar.
            Bar b = Music[0].Bars[0];
            while (true)
            {
                Mark m = b.GetNextMark(beat, a => a.Marktype.MarkTypesAreRelated(MarkType.Voicelabel));
                if (m == null)
                {
                    break;
                }
                else
                {
                    if (prevMarkType != null && m.Marktype == (MarkType)prevMarkType)
                    {
                        outp.Add(m);
                    }
                    prevMarkType = m.Marktype;
                    beat = m.beat;
                    // Continuing from the found mark's own bar lets the search move on across bar
                    // boundaries.
                    b = m.ParentBar;
                }
            }
            var Final = outp.ToArray();
            // All duplicates are deleted in one call after the walk, so the walk never runs over
            // marks that were just removed.
            MainControl.DeleteItems(Final, true);
        }

        /// <summary>
        /// Detaches a disposed voice: removes it from Music and clears its back-reference.
        /// </summary>
        internal void NotifyVoiceDisposed(Voice voice2)
        {
            this.Music.Remove(voice2);
            voice2.ParentMuso = null;

        }
        /// <summary>
        /// The musician sits at the musician level of the undo hierarchy, above its voices and
        /// below its section.
        /// </summary>
        UndoLevel IDocumentComponent.GetUndoLevel()
        {
            return UndoLevel.MusicianLevel;
        }

        IDocumentComponent IDocumentComponent.GetParent()
        {
            return this.ParentSection;
        }

        /// <summary>
        /// The voice list serves directly as the child components.
        /// </summary>
        IEnumerable<IDocumentComponent> IDocumentComponent.GetChildrenDocComponents()
        {
            return Music;
        }

        /// <summary>
        /// Bubbling goes from this musician up to its section.
        /// </summary>
        IBubbleGetParent IBubbleGetParent.GetBubbleParent()
        {
            return ParentSection;
        }
    }
}
