/*
 * Holds one voice's notation and MIDI playback settings, stored with protobuf field tags.
 * CreateNew builds a voice from drum and percussion flags. The two per-mark dictionaries override
 * defaults from Mark, and the lookup methods fall back to those defaults for mark types that have
 * no entry. SetIsPercussion keeps the channel, transpose and send-instrument flag consistent with
 * each other. Volume is kept as a signed offset from 100, so a voice with a fresh zeroed field
 * plays at full volume.
 */
using System;
using System.Collections.Generic;
using DRWPF.Sound;
using ProtoBuf;
using ST = DRWPF.SydeRio.SymbolAndEnumMethods;

namespace DRWPF.SydeRio
{
    [ProtoContract]
    public class VoiceSettings
    {
        public const bool Tuplets_splitByDefault_DefaultValue = false;
        /// <summary>
        /// Matches what Tuplets_ForceSplitDefault returns when tuplets_splitByDefault has its
        /// default value of false.
        /// </summary>
        public const ForceSplitOption Tuplets_splitByDefault_DefaultValue_AsFSO = ForceSplitOption.Invisible;

        /// <summary>
        /// The protobuf tag numbers identify fields in stored data, so renumbering a member would
        /// stop existing data from reading back into it.
        /// </summary>
        [ProtoMember(2)]
        public bool tuplets_splitByDefault;
        public ForceSplitOption Tuplets_ForceSplitDefault
        {
            // true maps to Visible and false to Invisible.
            get { return tuplets_splitByDefault ? ForceSplitOption.Visible : ForceSplitOption.Invisible; }
        }

        [ProtoMember(3)]
        public StemDirection? defStemDirection;

        [ProtoMember(4)]
        public Dictionary<MarkType, ArrangeDirection_Mark> MarkAADs;

        [ProtoMember(5)]
        public Dictionary<MarkType, bool> Mark_KeepOffStave;


        [ProtoMember(6)]
        public bool HideStemsAndStandardTails;  // if true, then stems and tails should not be drawn

        private GeneralMidiInstrument _midiInstrument;
        [ProtoMember(7)]
        public GeneralMidiInstrument MidiInstrument { get { return _midiInstrument; } set { 
                _midiInstrument = value;
            } }

        private byte _midiChannel;
        [ProtoMember(8)]
        public byte MidiChannel { get { return _midiChannel; } set {
                _midiChannel = value;
            } }
        [ProtoMember(9)]
        public bool SendMidiInstrument;


        [ProtoMember(10)]
        public sbyte Ser_Volume;

        /// <summary>
        /// Percussion is decided only by the channel index. SetIsPercussion assigns 9 whenever it
        /// is given true.
        /// </summary>
        public bool IsPercussion { get { return _midiChannel == 9; } }
        public bool IsMuted { get { return Volume == 0; } }
        /// <summary>
        /// The stored value is Volume minus 100, so the sbyte holds -100 to 0. Input is clamped
        /// first: 150 stores 0 (read back as 100), and -5 stores -100 (read back as 0, which is
        /// muted).
        /// </summary>
        public int Volume { get { return Ser_Volume + 100; } set { 
                if(value > 100) { value = 100; } else if(value < 0) { value = 0; }
                Ser_Volume = (sbyte)(value - 100); } } // for serialising
        public const byte VolumeMax = 100;
        /// <summary>
        /// Scales 0..100 onto 0..127 and truncates, so 50 gives 0.5 * 127 = 63.5, which becomes 63.
        /// </summary>
        public int Volume_MidiRange { get { return (int)(((float)Volume / 100f) * 127f); } }

        [ProtoMember(11)]
        public sbyte Ser_MIDITranspose;
        public sbyte MIDITranspose { get { return this.Ser_MIDITranspose; } set { Ser_MIDITranspose = value; } }


        public static VoiceSettings CreateNew(bool drumRules, bool sectionIsDrumKey, byte midiChannel, GeneralMidiInstrument? inst)
        {
            var vs = new VoiceSettings() { 
                tuplets_splitByDefault = VoiceSettings.Tuplets_splitByDefault_DefaultValue, 
                MarkAADs = VoiceSettings.GetMarkAAD_Default(drumRules), 
                Mark_KeepOffStave = VoiceSettings.GetMarkKeepOffStave_Default(), 
                Volume = 100 };

            if (drumRules) { vs.defStemDirection = DRWPF.SydeRio.StemDirection.Up; }
            else { vs.SendMidiInstrument = true; }
            if(sectionIsDrumKey) { vs.HideStemsAndStandardTails = true; }

            vs.SetIsPercussion(sectionIsDrumKey || drumRules, midiChannel);
            // Writes the backing field directly, with the same effect as the property setter.
            if (inst != null) { vs._midiInstrument = inst.Value; vs.SendMidiInstrument = true; }
            return vs;
        }

        /// <summary>
        /// Resolves the voice's stored or default mark arrangement to a concrete direction for the
        /// given stem direction.
        /// </summary>
        public AutoArrangeDirection GetMarkAAD(MarkType m, StemDirection sd)
        {
            ArrangeDirection_Mark aad_mark;
            if(MarkAADs.ContainsKey(m))
            { aad_mark = MarkAADs[m]; }
            else { aad_mark = DRWPF.SydeRio.Mark.MarkType2AutoArrangeDir_Default(m, false); }
            return aad_mark.ToAutoArrangeDirection(sd);
        }

        /// <summary>
        /// The keep-off-stave flag, from an override or the default, decides which line range Mark
        /// reports.
        /// </summary>
        public void GetMarkMinAndMaxLines(MarkType m, AutoArrangeDirection aad, out sbyte minLine, out sbyte maxLine)
        {
            var b = GetKeepOffStave(m);
            Mark.MarkType2MinAndMaxLines(m, b, aad, out minLine, out maxLine);
        }

        internal bool GetKeepOffStave(MarkType m)
        {
            bool b;
            if (Mark_KeepOffStave.ContainsKey(m)) { b = Mark_KeepOffStave[m]; }
            else { b = Mark.MarkType2KeepOffStave_Default(m); }
            return b;
        }

        /// <summary>
        /// this really just exists because the serialiser wissed up with the original dictionaries :( 
        /// </summary>
        /// <param name="keepOffStave"></param>
        /// <param name="arrangeDir"></param>
        public void SetArrangeStuffFromArrays(KeyValuePair<MarkType,bool>[] keepOffStave, KeyValuePair<MarkType,ArrangeDirection_Mark>[] arrangeDir)
        {
            Mark_KeepOffStave = new Dictionary<MarkType, bool>(keepOffStave.Length);
            foreach(var a in keepOffStave)
            { Mark_KeepOffStave.Add(a.Key, a.Value); }
            MarkAADs = new Dictionary<MarkType, ArrangeDirection_Mark>(arrangeDir.Length);
            foreach (var a in arrangeDir)
            { MarkAADs.Add(a.Key, a.Value); }
        }

        /// <summary>
        /// Always resets the instrument to AcousticGrandPiano. Percussion forces channel 9, clears
        /// transpose and stops sending the instrument. Otherwise wantedChannel is used and the
        /// instrument is sent.
        /// </summary>
        public void SetIsPercussion(bool p, byte wantedChannel) // synchronising that pesky double
        {
            MidiInstrument = GeneralMidiInstrument.AcousticGrandPiano;
            if (p) { MidiChannel = 9; MIDITranspose = 0; SendMidiInstrument = false; }
            else { SendMidiInstrument = true; MidiChannel = wantedChannel; }
        }

        /// <summary>
        /// With compareMIDI false, channel, instrument, volume, transpose and the send flag are
        /// ignored, and only notation settings are compared. The dictionaries are matched entry by
        /// entry on key and value, with order ignored.
        /// </summary>
        public bool Equals(VoiceSettings vs, bool compareMIDI)
        {
            return (!compareMIDI || (SendMidiInstrument == vs.SendMidiInstrument && MidiChannel == vs.MidiChannel 
                && MidiInstrument == vs.MidiInstrument && Volume == vs.Volume && MIDITranspose == vs.MIDITranspose))
                && tuplets_splitByDefault == vs.tuplets_splitByDefault
                && Nullable.Equals(defStemDirection, vs.defStemDirection)
                && MarkAADs.ContentsMatch_OrderIrrelevant(vs.MarkAADs, (a,b) => a.Key== b.Key && a.Value== b.Value) 
                && Mark_KeepOffStave.ContentsMatch_OrderIrrelevant(vs.Mark_KeepOffStave, (a, b) => a.Key == b.Key && a.Value == b.Value) 
                && HideStemsAndStandardTails == vs.HideStemsAndStandardTails;
        }
        #region static methods

        /// <summary>
        /// Builds a fresh dictionary with one entry for each mark type whose arrangement is
        /// changeable, using the drum or non-drum default.
        /// </summary>
        public static Dictionary<MarkType, ArrangeDirection_Mark> GetMarkAAD_Default(bool drumRules)
        {
            var ms = VoiceSettings.GetMarkTypesWithChangeable_Arrange();
            var ret = new Dictionary<MarkType, ArrangeDirection_Mark>(ms.Length);
            foreach(var a in ms)
            { ret.Add(a, Mark.MarkType2AutoArrangeDir_Default(a, drumRules)); }
            return ret;
        }

        public static Dictionary<MarkType, bool> GetMarkKeepOffStave_Default()
        {
            var ms = VoiceSettings.GetMarkTypesWithChangeable_KeepOffStave();
            var ret = new Dictionary<MarkType, bool>(ms.Length);
            foreach (var a in ms)
            { ret.Add(a, Mark.MarkType2KeepOffStave_Default(a)); }
            return ret;
        }

        /// <summary>
        /// Each call returns a new array. This list and the keep-off-stave list hold the same 17
        /// mark types.
        /// </summary>
        public static MarkType[] GetMarkTypesWithChangeable_Arrange()  { return new MarkType [] { MarkType.FortePlus, MarkType.FortissimoPlus, MarkType.TrillBarAbove, MarkType.TrillBarBelow, MarkType.CircledX,
                    MarkType.Mordent, MarkType.MordentInverted, MarkType.MordentDouble, MarkType.MordentDoubleInverted, MarkType.Turn, MarkType.TurnInverted, MarkType.Plus, MarkType.DownBow, MarkType.UpBow, 
                    MarkType.StaccatoWedge, MarkType.StaccatoStrokePlusLigBelow, MarkType.StaccatoStrokePlusLigAbove}; }

        public static MarkType[] GetMarkTypesWithChangeable_KeepOffStave()  { return new MarkType [] {   MarkType.FortePlus, MarkType.FortissimoPlus, MarkType.TrillBarAbove, MarkType.TrillBarBelow, MarkType.CircledX, 
                MarkType.Mordent, MarkType.MordentInverted, MarkType.MordentDouble, MarkType.MordentDoubleInverted, MarkType.Turn, MarkType.TurnInverted, MarkType.Plus, MarkType.DownBow, MarkType.UpBow, 
                MarkType.StaccatoWedge, MarkType.StaccatoStrokePlusLigBelow, MarkType.StaccatoStrokePlusLigAbove }; }

        #endregion
    }
}
