/*
 * Builds live-playback MIDI channel messages for one voice, one bar per call, so playback can
 * begin before the whole track is written. PrepareForWriting must run first: it resets the shared
 * position state and calls Rewind. Each WriteNextBar call then reads the next bar-map entry and
 * emits that bar's messages. The instrument message comes only on the first call; mark, volume and
 * note messages follow. Times are computed relative to the end of the previous bar, which is
 * carried in endOfLastBar and endOfLastBar_beats.
 */
using DRWPF.SydeRio;
using Sanford.Multimedia.Midi;
using System;
using System.Collections.Generic;
using System.Windows;

namespace DRWPF.Sound
{
    internal class PlayWriter : TrackWriter_Base
    {
        /// <summary>
        /// Index of the last note already emitted; the next bar resumes at this index plus one.
        /// </summary>
        private int positionInNoteheadList = -1;
        private TimeSpan endOfLastBar;
        private float endOfLastBar_beats;

        private int rewinds;
        private int curBar;
        private int positionInBarMap;

        private bool instrumentWritten;
        private bool firstBarBuffered;

        internal PlayWriter(Voice voice, SortedDictionary<float, int> tempoMap, List<int> nextBarMap, float startFrom_sinceStartOfTrack, bool intendedForLoop) : base(voice, tempoMap, nextBarMap, startFrom_sinceStartOfTrack, false, intendedForLoop)
        {
            //Actual writing of messages is done later, because we might need to cancel playback before it's finished writing.
        }

        /// <summary>
        /// Starts rewinds at -1 so that the Rewind call below brings it to 0, marking the first
        /// pass.
        /// </summary>
        internal override void PrepareForWriting()
        {
            base.PrepareForWriting();

            endOfLastBar = new TimeSpan(0);
            instrumentWritten = false;
            firstBarBuffered = false;
            rewinds = -1;
            Rewind();
        }

        /// <summary>
        /// On the first pass the bar anchor starts at beat 0; on any later rewind it starts at beat
        /// 1 and the first-note lookup is told it is a repeat.
        /// </summary>
        internal void Rewind()
        {
            rewinds++;
            //position of the song may have been altered by the user, so need to rewind buffer writer itself 
            endOfLastBar_beats = (rewinds == 0 ? 0 : 1);
            // Set one before the first note because WriteNextBar starts scanning at
            // positionInNoteheadList + 1.
            positionInNoteheadList = GetIndexOfNote_First((rewinds > 0)) - 1;
            positionInBarMap = 0;
            curBar = GetNextBarNumber(positionInBarMap);
        }

        internal bool BarsLeftToWrite()
        {
            // GetNextBarNumber returns -1 once the bar map is exhausted.
            return GetNextBarNumber(positionInBarMap) != -1;
        }

        internal void WriteNextBar(bool writeMetronomeFULLONLY, out List<MessagePlus<ChannelMessage>> allMsgs, out List<MessagePlus<ChannelMessage>> metronome)
        {
            // The bar end is read at the current bar-map position before that position advances,
            // so both refer to the same bar.
            float endOfcurBar = GetEndOfBar_InBeatsSinceStart(positionInBarMap);
            curBar = GetNextBarNumber(positionInBarMap);
            positionInBarMap++;

            Bar b = V.Bars[curBar];

            List<MessagePlus<ChannelMessage>> plus = new List<MessagePlus<ChannelMessage>>();
            metronome = new List<MessagePlus<ChannelMessage>>();

            if (!instrumentWritten)
            {
                ChannelMessage msg = GetInstrumentMessage();
                if (msg != null)
                {
                    plus.Add(new MessagePlus<ChannelMessage>() { Time = new TimeSpan(0), Msg = msg, pos = 0 });
                }
                instrumentWritten = true;
            }

            // True only for the first buffered bar, so the volume written at the bar end is
            // included once.
            bool incEndBar = !firstBarBuffered;
            WriteMarkMessages(endOfLastBar_beats, endOfcurBar, plus);
            WriteVolume(endOfLastBar, endOfLastBar_beats, endOfcurBar,
                           (TimeSpan a1, float a2, ChannelMessage a3) => plus.Add(new MessagePlus<ChannelMessage>() { Time = a1, Msg = a3, pos = a2 }),
                           false, incEndBar, rewinds == 0);

            DoForEachMsNoteType_OneBar(
                            (int index, TimingWrapper<MusObj_NoteType> m) => WriteNotes_Sub(plus, index, m),
                            positionInNoteheadList + 1);

            // This entry carries only a time and position, with no Msg, placed at the bar end.
            if (GenMethods.BeatEquals(GetFullTrackLength(), endOfcurBar)) //If this is the last bar in the score, need to put final note off event now to avoid the 1/96000th sec hanging note.
            {
                plus.Add(new MessagePlus<ChannelMessage>() { Time = GetTime(endOfcurBar), pos = endOfcurBar });
            }

            // The previous end time serves as the anchor, so bar times accumulate bar by bar
            // rather than being recomputed from the track start.
            endOfLastBar = GetTime(endOfcurBar, endOfLastBar, endOfLastBar_beats); //Must be called BEFORE endOfLastBar_beats is reassigned!
            endOfLastBar_beats = endOfcurBar;
            firstBarBuffered = true;
            allMsgs = plus;
        }

        /// <summary>
        /// Records the note index first, so the next bar continues after this note even when the
        /// note is skipped.
        /// </summary>
        private void WriteNotes_Sub(List<MessagePlus<ChannelMessage>> created, int i, TimingWrapper<MusObj_NoteType> m)
        {
            positionInNoteheadList = i;
            float duration = CalculateDuration(i, m.M); //calc ties etc.
            //if calcduration was neg, then do not play this note at all (e.g. because it is below a cross-staff tie)
            if (duration >= 0)
            {
                MessagePlus<ChannelMessage>[,] messages = MusObjToChannelMessages(m, duration);
                int upbound0 = messages.GetUpperBound(0);
                int upbound1 = messages.GetUpperBound(1);
                // Flattens the 2-D message array and converts each beat position into a time
                // against the current bar anchor.
                for (int ix0 = messages.GetLowerBound(0); ix0 <= upbound0; ix0++)
                {
                    for (int ix1 = messages.GetLowerBound(1); ix1 <= upbound1; ix1++)
                    {
                        MessagePlus<ChannelMessage> b = messages[ix0, ix1];
                        b.Time = GetTime(b.pos);
                        created.Add(b);
                    }
                }
            }
            else
            {
                // A skipped rest still yields an entry that has no Msg but keeps its object in M
                // at the rest's beat position.
                if (m.M is Rest)
                {
                    created.Add(new MessagePlus<ChannelMessage>() { Time = GetTime(m.BeatsSincePlaybackStart), pos = m.BeatsSincePlaybackStart, M = m.M });
                }
            }
        }

        private void WriteMarkMessages(float from, float endOfcurBar, List<MessagePlus<ChannelMessage>> created)
        {
            WriteMarkMessages(from, endOfcurBar,
                    (MessagePlus<MidiMessage_Base> a, TimingWrapper<Mark> b) => WriteMarkMessages(a, b, created)
                    );
        }
        private void WriteMarkMessages(MessagePlus<MidiMessage_Base> msg, TimingWrapper<Mark> m, List<MessagePlus<ChannelMessage>> created)
        {
            // Only channel messages are kept; any other mark message is dropped here. Time is set
            // before the shallow conversion so that the converted entry carries it.
            if (msg.Msg is ChannelMessage c) //must be ChannelMessage, as this is only used for playback, not mp3, midi, etc writing.
            {
                msg.Time = GetTime(msg.pos);

                MessagePlus<ChannelMessage> cmp = msg.ShallowConvert<ChannelMessage>();
                created.Add(cmp);
            }
        }

        /// <summary>
        /// Measures times from the end of the last written bar, not from the track start.
        /// </summary>
        private TimeSpan GetTime(float timingSinceStart)
        {
            return GetTime(timingSinceStart, endOfLastBar, endOfLastBar_beats);
        }
    }
}
