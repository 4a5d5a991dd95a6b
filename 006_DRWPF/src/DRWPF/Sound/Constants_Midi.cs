/*
 * Shared MIDI settings: timing resolution, channel range, event ordering ranks, velocity levels
 * and ornament limits.
 */
namespace DRWPF.Sound {
    public class Constants_Midi {
        /// <summary>
        /// 1/8 of a beat
        /// </summary>
        public const float GraceNotes_ShiftBackBy = 0.125f;

        public const float Caesuras_ShiftBackBy = 0.054f;

        /// <summary>
        /// At 480 ticks per quarter, the grace-note shift of 0.125 beat is 60 ticks.
        /// </summary>
        public const int NoTicksInQuarter = 480;

        /// <summary>
        /// MIDI has 16 channels, numbered 0–15 here. Channel 9 is the General MIDI percussion
        /// channel, counted as 10 from one.
        /// </summary>
        public const int MidiChannelMinValue = 0;
        public const int MidiChannelMaxValue = 15;
        public const int MidiChannel_Drums = 9;

        public const int Playback_IdealNoBarsBuffered = 2;

        public const int WaitForBufferTimeout = 5000;

        /// <summary>
        /// Ranks for events at the same time: note-off below note-on, with all-off and track end
        /// highest.
        /// </summary>
        public const short SubSortOrder_NoteOff = 50;
        public const short SubSortOrder_Def = 100;
        public const short SubSortOrder_NoteOn = 200;
        public const short SubSortOrder_NoteAllOff = 900;
        public const short SubSortOrder_TrackEnd = 999;

        /// <summary>
        /// Velocity is 7-bit (0–127), and the dynamic marks rise in steps of 16.
        /// </summary>
        public const int velocity_min = 0;
        public const int ppp = 16;
        public const int pp = 32;
        public const int p = 48;
        public const int mp = 64;
        public const int mf = 80;
        public const int f = 96;
        public const int ff = 112;
        public const int fff = 127;
        public const int velocity_max = 127;

        public const int volume_max = 127;

        public const int FermataDenominatorMin = 10;
        public const int FermataDenominatorDefault = 15;
        public const int FermataDenominatorMax = 40;

        public const int CaesuraMidiMin = 1;
        public const int CaesuraMidiDefault = 4;
        public const int CaesuraMidiMax = 10;
    }
}
