/*
 * Builds a complete Sanford MIDI Track for one voice, repeated a given number of times. WriteTrack
 * resets the track and loop offset, then on each repetition writes tempo, volume, key,
 * time-signature, mark and note messages. Every message passes through InsertInTrack, which
 * converts beat positions to ticks and shifts them by the current loop's offset. The fields t and
 * loopOffsetInTicks are therefore valid only during a WriteTrack call.
 */
using DRWPF.SydeRio;
using Sanford.Multimedia.Midi;
using System;
using System.Collections.Generic;

namespace DRWPF.Sound
{
    internal class TrackGenerator : TrackWriter_Base
    {
        private Track t;
        /// <summary>
        /// Tick offset of the current repetition, added to every inserted message.
        /// </summary>
        private int loopOffsetInTicks;

        internal TrackGenerator(Voice voice, SortedDictionary<float, int> tempoMap, List<int> nextBarMap) : base(voice, tempoMap, nextBarMap, 0, true, false)
        {
        }

        internal Track WriteTrack(int noRepeats)
        {
            PrepareForWriting();
            t = new Track();
            loopOffsetInTicks = 0;

            ChannelMessage msg = GetInstrumentMessage();
            if (msg != null)
            {
                InsertInTrack(msg, 0);
            }

            float soundDuration = 0;
            // Each following repetition starts one beat before the previous one ends. With an
            // 8-beat track and 2 repeats, the offsets are the ticks for beats 0 and 7,
            // soundDuration ends at 14, and the length is TimingToTicks(15)+1.
            float loopDuration = GetFullTrackLength();
            for (int i = 0; i < noRepeats; i++)
            {
                WriteTempoVolumeKsTimeSig(i);
                WriteMarkMessages();
                WriteTrack_Notes();
                soundDuration += loopDuration - 1; //-1 because we started the next track 1 beat early        
                loopOffsetInTicks = TimingToTicks(soundDuration);
            }

            t.Length = TimingToTicks(soundDuration + 1) + 1; //+1 to create a blank beat at the end
            return t;
        }

        private void WriteMarkMessages()
        {
            WriteMarkMessages(0, float.MaxValue, WriteMarkMessages_Sub);
        }
        private void WriteMarkMessages_Sub(MessagePlus<MidiMessage_Base> msg, TimingWrapper<Mark> m)
        {
            InsertInTrack(msg);
        }

        private void WriteTempoVolumeKsTimeSig(int loopNo)
        {
            TimeSpan time = new TimeSpan();

            // Start-position messages are included only on the first loop. Time signatures never
            // include the start, but later loops write multiple messages per change.
            bool incStart = loopNo == 0;
            WriteTempo(time, 0, float.MaxValue,
                    (TimeSpan a1, float a2, MetaMessage a3) => InsertInTrack(a3, a2),
                    multipleMsgsPerTempochange: false, writeTimingAsTrackTicks: true, incStart: incStart);

            WriteVolume(time, 0, float.MaxValue,
                    (TimeSpan a1, float a2, ChannelMessage a3) => InsertInTrack(a3, a2),
                    multipleMsgsPerVolchange: false, writeTimingAsTrackTicks: true, incStart: incStart
                    );

            WriteKS(time, 0, float.MaxValue,
                    (TimeSpan a1, float a2, MetaMessage a3) => InsertInTrack(a3, a2),
                    multipleMsgsPerKSChange: false, writeTimingAsTrackTicks: true, incStart: incStart
                    );

            WriteTimeSig(time, 0, float.MaxValue,
                    (TimeSpan a1, float a2, MetaMessage a3) => InsertInTrack(a3, a2),
                    multipleMsgsPerTimeSigChange: (loopNo > 0), incStart: false
                    );
        }

        private void WriteTrack_Notes()
        {
            DoForEachMsNoteType(WriteTrack_Notes_Sub);
        }
        /// <summary>
        /// Writes every element of the note's message array at its beat position inside the current
        /// loop.
        /// </summary>
        private void WriteTrack_Notes_Sub(int index, TimingWrapper<MusObj_NoteType> m)
        {
            float duration = CalculateDuration(index, m.M); //calc ties etc.
            if (duration < 0) //if calcduration was neg, then do not play this note at all (e.g. because it is below a cross-staff tie)
            {
                return;
            }

            MessagePlus<ChannelMessage>[,] messages = MusObjToChannelMessages(m, duration);
            int upbound0 = messages.GetUpperBound(0);
            int upbound1 = messages.GetUpperBound(1);
            for (int ix0 = messages.GetLowerBound(0); ix0 <= upbound0; ix0++)
            {
                for (int ix1 = messages.GetLowerBound(1); ix1 <= upbound1; ix1++)
                {
                    MessagePlus<ChannelMessage> cur = messages[ix0, ix1];
                    InsertInTrack(cur);
                }
            }
        }

        private void InsertInTrack<T>(MessagePlus<T> cur) where T : MidiMessage_Base
        {
            InsertInTrack(cur.Msg, cur.pos);
        }

        /// <summary>
        /// Follows the same route as WriteMarkMessages, inserting each mark message at its own
        /// position.
        /// </summary>
        private void WriteMarkMsgs()
        {
            WriteMarkMessages(0, float.MaxValue, WriteMarkMsgs_sub);
        }
        private void WriteMarkMsgs_sub(MessagePlus<MidiMessage_Base> cmp, TimingWrapper<Mark> mw)
        {
            InsertInTrack(cmp);
        }

        /// <summary>
        /// Converts the beat position to ticks first, then adds the loop offset, so positions stay
        /// loop-relative.
        /// </summary>
        private void InsertInTrack(MidiMessage_Base msg, float timingSinceLoopStart)
        {
            int ticksSinceLoopStart = TimingToTicks(timingSinceLoopStart);
            t.Insert(ticksSinceLoopStart + loopOffsetInTicks, msg, true);
        }
    }
}
