using System;
using System.Linq;
using System.Runtime.CompilerServices;
using DRWPF.SydeRio;
using Sanford.Multimedia.Midi;

namespace DRWPF.Sound
{
    /// <summary>
    /// There's situations where creating a new message from a MidiMessage_Base and an additional bit of information is called for.
    /// With MessagePlus, shallow conversions can happen to add additional information.
    /// </summary>
    public class MessagePlus<T> where T : MidiMessage_Base
    {
        internal System.TimeSpan Time { get; set; }
        internal T Msg { get; set; }
        internal float pos;
        internal MusObj M;
        /// <summary>
        /// Position measured from M; it is kept alongside pos so both survive ShallowConvert.
        /// </summary>
        internal float pos_Since_M;

        // Probably inefficient copying, but easiest way to do it without dynamic keyword.
        internal MessagePlus<T_Msg> ShallowConvert<T_Msg>() where T_Msg : MidiMessage_Base => new MessagePlus<T_Msg>() { Time = Time, M = M, Msg = Msg as T_Msg, pos = pos, pos_Since_M = pos_Since_M };
    }
    /// <summary>
    /// Tempo can change a few times during the play of a piece.
    /// </summary>
    internal class TemporaryTempoChange
    {
        /// <summary>
        /// The Fermata and FollowingBeat fields form two beat/tempo pairs, with beats counted from
        /// the start of the piece.
        /// </summary>
        internal float beatsSinceStart_Fermata;
        internal int tempo_Fermata;
        internal float beatsSinceStart_FollowingBeat;
        internal int tempo_FollowingBeat;
    }

    internal class CrescendoMapEntry
    {
        internal Pair_Range_float BeatsBetween;
        internal Pair_Range_int VelocitiesBetween;
    }

}
