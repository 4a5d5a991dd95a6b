/*
 * Holds a flat copy of per-voice and stave settings in public fields. The two-argument constructor
 * fills them from a VoiceSettings and a MusoSettings, while the parameterless one leaves every
 * field at its default. The mark lists are copied into new arrays, so later changes to the source
 * collections leave this object unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DRWPF.SydeRio;
namespace DRWPF.ControlLibrary
{
    public class VoiceSettingsFile
    {
        public VoiceSettingsFile(VoiceSettings settings, MusoSettings staveSettings)
        {

            FermataSD = staveSettings.FermataStemDirection;
            TupletsRelativeToStave = staveSettings.TupletsRelativeToStave;
            stemDirection = settings.defStemDirection;
            CrescendoSD = staveSettings.CrescendoDefaultSD;
            TupletBracketsRangeOverGracenotes = staveSettings.TuplateBracketsRangeOverLeftMostGracenotes;
            // ToArray creates new arrays, detaching these fields from the settings' collections.
            Mark_KeepOffStave = settings.Mark_KeepOffStave.ToArray();
            MarkAADs = settings.MarkAADs.ToArray();
            Tuplets_SplitByDefault = settings.tuplets_splitByDefault;
            HideStemsAndStandardTails = settings.HideStemsAndStandardTails;
            AllowBarNumbers = staveSettings.AllowBarNumbers;
            MidiChannel = settings.MidiChannel;
            MidiInstrument = settings.MidiInstrument;
            SendMidiInstrumentInfo = settings.SendMidiInstrument;
            // The explicit cast narrows the volume to a byte.
            Volume = (byte)settings.Volume;
            MidiTranspose = settings.MIDITranspose;
        }

        public VoiceSettingsFile() { }
        public StemDirection FermataSD;

        /// <summary>
        /// Nullable, copied from the voice's default stem direction.
        /// </summary>
        public AboveBelowAuto TupletsRelativeToStave; public StemDirection? stemDirection;
        public StemDirection CrescendoSD;
        public bool AllowBarNumbers;
        public bool TupletBracketsRangeOverGracenotes;
        public bool Tuplets_SplitByDefault;
        public bool HideStemsAndStandardTails;
        public byte MidiChannel;
        public bool SendMidiInstrumentInfo;
        public int MidiInstrument;
        public byte Volume;
        /// <summary>
        /// Stored as arrays of key-value pairs, one pair per mark type entry in the source
        /// settings.
        /// </summary>
        public KeyValuePair<MarkType, ArrangeDirection_Mark>[] MarkAADs;
        public KeyValuePair<MarkType, bool>[] Mark_KeepOffStave;
        public sbyte MidiTranspose;
    }
}
