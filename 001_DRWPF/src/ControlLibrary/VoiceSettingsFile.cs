/*
 * Holds one voice's editable options as plain public fields, which the two-argument constructor
 * copies from a VoiceSettings and a MusoSettings. VoiceOptionsWindow loads these fields into its
 * controls and writes the user's choices back into them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using DRWPF.Sound;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
    public class VoiceSettingsFile
    {
        #region Voice Settings
        public StemDirection FermataSD;
        public AboveBelowAuto TupletsRelativeToStave;
        public StemDirection? stemDirection;
        public StemDirection CrescendoSD;
        public bool AllowBarNumbers;
        public bool TupletBracketsRangeOverGracenotes;
        public bool Tuplets_SplitByDefault;
        public bool HideStemsAndStandardTails;
        public byte MidiChannel;
        public bool SendMidiInstrumentInfo;
        public GeneralMidiInstrument MidiInstrument;
        public byte Volume;
        /// <summary>
        /// Two arrays keyed by MarkType, giving each mark's placement and whether it is kept off
        /// the stave. VoiceOptionsWindow looks up each MarkAADs key in Mark_KeepOffStave with
        /// First, which throws if the key is absent.
        /// </summary>
        public KeyValuePair<MarkType, ArrangeDirection_Mark>[] MarkAADs;
        public KeyValuePair<MarkType, bool>[] Mark_KeepOffStave;
        public sbyte MidiTranspose;
        /// <summary>
        /// Leaves every field at its default value. The other constructor fills them in.
        /// </summary>
        public VoiceSettingsFile() { }

        public VoiceSettingsFile(VoiceSettings settings, MusoSettings staveSettings)
            : this()
        {
            FermataSD = staveSettings.FermataStemDirection;
            TupletsRelativeToStave = staveSettings.TupletsRelativeToStave;
            stemDirection = settings.defStemDirection;
            CrescendoSD = staveSettings.CrescendoDefaultSD;
            TupletBracketsRangeOverGracenotes = staveSettings.TuplateBracketsRangeOverLeftMostGracenotes;
            // ToArray gives this object its own arrays of value-type pairs, so replacing entries
            // here does not alter the collections inside VoiceSettings.
            Mark_KeepOffStave = settings.Mark_KeepOffStave.ToArray();
            MarkAADs = settings.MarkAADs.ToArray();
            Tuplets_SplitByDefault = settings.tuplets_splitByDefault;
            HideStemsAndStandardTails = settings.HideStemsAndStandardTails;
            AllowBarNumbers = staveSettings.AllowBarNumbers;
            MidiChannel = settings.MidiChannel;
            MidiInstrument = settings.MidiInstrument;
            SendMidiInstrumentInfo = settings.SendMidiInstrument;
            Volume = (byte)settings.Volume;
            MidiTranspose = settings.MIDITranspose;
        }
        #endregion 
    }
}
