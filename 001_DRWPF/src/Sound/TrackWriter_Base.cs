using DRWPF.ControlLibrary;
using DRWPF.SydeRio;
using Sanford.Multimedia.Midi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DRWPF.Sound
{
    /// <summary>
    /// Turns one voice of the score into timed MIDI messages, for playback (PlayWriter) and for
    /// MIDI files (TrackGenerator).
    /// Positions are beats (quarter notes) since the start of the playback or track: the bars are
    /// laid end to end in the order of the bar map, so beat b of the first bar of the map is at
    /// b - startFrom. A playback that loops starts its later passes at the first bar's beat 0, so
    /// the first bar's beat 1 is at 1 there.
    /// </summary>
    internal abstract class TrackWriter_Base
    {
        /// <summary>120 quarter notes a minute, in microseconds per quarter note as MIDI has it.</summary>
        private const int DefaultTempo = 500000;
        /// <summary>Pitch counts semitones down from HighestPitchPossible: _4_c (80) is middle C, MIDI note 60.</summary>
        private const int MidiNoteOfPitchZero = 140;
        private const int Controller_Volume = 7;
        private const int Controller_SustainPedal = 64;

        internal Voice V { get; }

        private readonly SortedDictionary<float, int> tempoMap;
        private readonly List<int> nextBarMap;
        private readonly float startFrom_sinceStartOfTrack;
        private readonly DrumMap drumMap = new DrumMap();

        // Built by PrepareForWriting; positions are counted from the first bar's beat 0.
        private List<TimingWrapper<MusObj_NoteType>> notes;
        private List<int> notes_BarMapIndex;
        private List<TimingWrapper<Mark>> marks;
        private List<float> barStarts;
        /// <summary>The dynamic in force before the first bar of the bar map.</summary>
        private int velocityAtStart;
        private List<CrescendoMapEntry> crescendos;
        /// <summary>Added to the positions above to give those of the current pass.</summary>
        private float passOffset;
        /// <summary>Where the current pass starts: the start position, or a loop's first bar.</summary>
        private float passStart;
        private float endOfBarBeingWritten;

        /// <summary>
        /// writingToFile and intendedForLoop say which writer this is; the messages are the same
        /// for both.
        /// </summary>
        protected TrackWriter_Base(Voice voice, SortedDictionary<float, int> tempoMap, List<int> nextBarMap, float startFrom_sinceStartOfTrack, bool writingToFile, bool intendedForLoop)
        {
            V = voice;
            this.tempoMap = tempoMap;
            this.nextBarMap = nextBarMap;
            this.startFrom_sinceStartOfTrack = startFrom_sinceStartOfTrack;
        }

        internal virtual void PrepareForWriting()
        {
            var allNotes = new List<Tuple<TimingWrapper<MusObj_NoteType>, int>>();
            marks = new List<TimingWrapper<Mark>>();
            barStarts = new List<float>();
            var hairpins = new List<Tuple<CrescendoMapEntry, int>>();

            float barStart = 0;
            for (int k = 0; k < nextBarMap.Count; k++)
            {
                Bar b = V.Bars[nextBarMap[k]];
                barStarts.Add(barStart);

                foreach (MusObj_NoteType n in b.MyNotes.Where(a => a is Notehead || a is Rest || a is Notehead_Grace))
                {
                    float pos = barStart + n.beat;
                    if (n is Notehead_Grace)
                    {
                        // Grace notes sound in their order just before their beat, but not before the first bar played.
                        pos = Math.Max(barStart + new Location_Doc_Short(n).ActualBeat, k == 0 ? barStart + 1 : 0);
                    }
                    allNotes.Add(new Tuple<TimingWrapper<MusObj_NoteType>, int>(new TimingWrapper<MusObj_NoteType>(n, pos), k));
                }
                marks.AddRange(b.MyMarks.Marks.Select(a => new TimingWrapper<Mark>(a, barStart + a.beat)));
                // A hairpin is taken from its left bar, or from the first bar played when it began earlier.
                hairpins.AddRange(b.MyMarks.Marks.OfType<Mark_Ranging>().Where(a => (a.Marktype == MarkType.Crescendo || a.Marktype == MarkType.Decrescendo) && (a.Bar_Left == b || k == 0)).Select(a => Tuple.Create(new CrescendoMapEntry()
                {
                    BeatsBetween = new Pair_Range_float(barStart - BarsLength(a.Bar_Left.BarNumber, b.BarNumber) + a.BeatFromInLeftBar, barStart + BarsLength(b.BarNumber, a.Bar_Right.BarNumber) + a.BeatToInRightBar)
                }, a.Marktype == MarkType.Crescendo ? 1 : -1)));

                barStart += b.TimeSig.noQuartersPerBar;
            }

            allNotes = allNotes.OrderBy(a => a.Item1.BeatsSincePlaybackStart).ToList();
            notes = allNotes.Select(a => a.Item1).ToList();
            notes_BarMapIndex = allNotes.Select(a => a.Item2).ToList();
            marks = marks.OrderBy(a => a.BeatsSincePlaybackStart).ToList();

            velocityAtStart = V.Bars.Take(nextBarMap.FirstOrDefault()).SelectMany(a => a.MyMarks.Marks.OrderBy(m => m.beat)).Select(a => DynamicVelocity(a.Marktype)).LastOrDefault(a => a != null) ?? Constants_Midi.mf;
            // A hairpin ramps from the velocity at its start to the dynamic at its end, or one dynamic step on.
            crescendos = new List<CrescendoMapEntry>();
            foreach (var h in hairpins.OrderBy(a => a.Item1.BeatsBetween.From))
            {
                int start = GetVelocity(h.Item1.BeatsBetween.From);
                int? atEnd = marks.Where(a => a.BeatsSincePlaybackStart.BeatLargerThanOrEqual(h.Item1.BeatsBetween.To) && a.BeatsSincePlaybackStart.BeatSmallerThan(h.Item1.BeatsBetween.To + 1)).Select(a => DynamicVelocity(a.M.Marktype)).FirstOrDefault(a => a != null);
                h.Item1.VelocitiesBetween = new Pair_Range_int(start, atEnd ?? Math.Max(Constants_Midi.ppp, Math.Min(Constants_Midi.fff, start + h.Item2 * (Constants_Midi.f - Constants_Midi.mf))));
                crescendos.Add(h.Item1);
            }
            passOffset = -startFrom_sinceStartOfTrack;
            passStart = 0;
        }

        private float BarsLength(int fromBarNo, int toBarNoExclusive)
        {
            return V.Bars.Skip(fromBarNo).Take(toBarNoExclusive - fromBarNo).Sum(a => a.TimeSig.noQuartersPerBar);
        }

        /// <summary>
        /// Index of the first note to write: the first one at or after the start position, or the
        /// first of the bar map for a pass that starts again from the first bar (a loop).
        /// </summary>
        internal int GetIndexOfNote_First(bool fromStartOfFirstBar)
        {
            if (fromStartOfFirstBar)
            {
                passOffset = 0;
                passStart = 1;
                return 0;
            }

            passOffset = -startFrom_sinceStartOfTrack;
            passStart = 0;
            int i = notes.FindIndex(a => a.BeatsSincePlaybackStart.BeatLargerThanOrEqual(startFrom_sinceStartOfTrack));
            return i < 0 ? notes.Count : i;
        }

        /// <summary>The bar number at this position of the bar map, or -1 past its end.</summary>
        internal int GetNextBarNumber(int positionInBarMap)
        {
            return positionInBarMap < nextBarMap.Count ? nextBarMap[positionInBarMap] : -1;
        }

        /// <summary>
        /// The end of the bar at this position of the bar map. The notes of that bar are those
        /// DoForEachMsNoteType_OneBar writes next.
        /// </summary>
        internal float GetEndOfBar_InBeatsSinceStart(int positionInBarMap)
        {
            endOfBarBeingWritten = GetEndOfBar_Unshifted(positionInBarMap) + passOffset;
            return endOfBarBeingWritten;
        }

        private float GetEndOfBar_Unshifted(int positionInBarMap)
        {
            return barStarts[positionInBarMap] + V.Bars[nextBarMap[positionInBarMap]].TimeSig.EndOfBar;
        }

        internal float GetFullTrackLength()
        {
            if (!nextBarMap.Any())
            {
                return 0;
            }
            return GetEndOfBar_Unshifted(nextBarMap.Count - 1) + passOffset;
        }

        /// <summary>The position of beat 1 of every bar of the bar map.</summary>
        internal List<float> BeatsOfNextBars
        {
            get { return barStarts.Select(a => a + 1 + passOffset).ToList(); }
        }

        /// <summary>PercussiveDrumKit is no program: it selects the drum channel.</summary>
        private byte Channel => V.settings.SendMidiInstrument && V.settings.MidiInstrument == GeneralMidiInstrument.PercussiveDrumKit ? (byte)Constants_Midi.MidiChannel_Drums : V.settings.MidiChannel;

        internal ChannelMessage GetInstrumentMessage()
        {
            if (!V.settings.SendMidiInstrument || V.settings.MidiInstrument == GeneralMidiInstrument.PercussiveDrumKit)
            {
                return null;
            }
            return new ChannelMessage(ChannelCommand.ProgramChange, Channel, (int)V.settings.MidiInstrument, 0, true);
        }

        internal ChannelMessage CreatePedalOffMessage()
        {
            return new ChannelMessage(ChannelCommand.Controller, Channel, Controller_SustainPedal, 0, true);
        }

        #region Notes

        internal void DoForEachMsNoteType(Action<int, TimingWrapper<MusObj_NoteType>> write)
        {
            for (int i = 0; i < notes.Count; i++)
            {
                write(i, InPass(notes[i]));
            }
        }

        /// <summary>
        /// Writes the notes from startIndex up to the end of the bar last asked for through
        /// GetEndOfBar_InBeatsSinceStart.
        /// </summary>
        internal void DoForEachMsNoteType_OneBar(Action<int, TimingWrapper<MusObj_NoteType>> write, int startIndex)
        {
            for (int i = startIndex; i < notes.Count; i++)
            {
                TimingWrapper<MusObj_NoteType> m = InPass(notes[i]);
                if (!m.BeatsSincePlaybackStart.BeatSmallerThan(endOfBarBeingWritten))
                {
                    break;
                }
                write(i, m);
            }
        }

        private TimingWrapper<T> InPass<T>(TimingWrapper<T> m) where T : MusObj
        {
            return new TimingWrapper<T>(m.M, m.BeatsSincePlaybackStart + passOffset);
        }

        /// <summary>
        /// How long the note at this index sounds: up to the next note or rest, and no further than
        /// its bar, with the notes it is tied to joined on. A negative duration means it is not
        /// played: rests, and notes sounded by the note tied to them.
        /// </summary>
        internal float CalculateDuration(int index, MusObj_NoteType m)
        {
            if (m is Notehead_Grace)
            {
                return Settings_Midi.GraceNotes_ShiftBackBy;
            }

            Notehead nh = m as Notehead;
            // A note tied from a note of this or the previous bar played sounds as part of that note.
            if (nh == null || nh.GetTiedTo(Strictness.Ignore).Any(a => a.IsBefore(nh) && Enumerable.Range(0, index).Any(j => notes[j].M == a && notes_BarMapIndex[j] + 1 >= notes_BarMapIndex[index])))
            {
                return -1;
            }

            int last = index;
            Notehead cur = nh;
            while (true)
            {
                Notehead next = cur.GetTiedTo(Strictness.Ignore).OfType<Notehead>().FirstOrDefault(a => cur.IsBefore(a));
                int j = next == null ? -1 : notes.FindIndex(last + 1, a => a.M == next);
                if (j < 0 || notes_BarMapIndex[j] > notes_BarMapIndex[last] + 1)
                {
                    break;
                }
                last = j;
                cur = next;
            }

            return GetEndOfSound(last) - notes[index].BeatsSincePlaybackStart;
        }

        private float GetEndOfSound(int index)
        {
            float start = notes[index].BeatsSincePlaybackStart;
            float end = GetEndOfBar_Unshifted(notes_BarMapIndex[index]);
            // A caesura or breath mark ahead silences the note a little before it.
            end = Math.Min(end, marks.Where(a => (a.M.Marktype == MarkType.Caesura || a.M.Marktype == MarkType.BreathMark) && (a.BeatsSincePlaybackStart - Constants_Midi.Caesuras_ShiftBackBy).BeatLargerThan(start)).Select(a => a.BeatsSincePlaybackStart - Constants_Midi.Caesuras_ShiftBackBy).DefaultIfEmpty(end).Min());
            for (int i = index + 1; i < notes.Count; i++)
            {
                if (notes[i].BeatsSincePlaybackStart.BeatLargerThan(start))
                {
                    return Math.Min(end, notes[i].BeatsSincePlaybackStart);
                }
            }
            return end;
        }

        /// <summary>
        /// A note-on and a note-off for the note; rests give none.
        /// </summary>
        internal MessagePlus<ChannelMessage>[,] MusObjToChannelMessages(TimingWrapper<MusObj_NoteType> m, float duration)
        {
            if (!(m.M is Notehead || m.M is Notehead_Grace))
            {
                return new MessagePlus<ChannelMessage>[0, 2];
            }

            int pitch = GetMidiPitch(m.M);
            int velocity = GetVelocity(m.BeatsSincePlaybackStart - passOffset);

            var rtn = new MessagePlus<ChannelMessage>[1, 2];
            rtn[0, 0] = new MessagePlus<ChannelMessage>() { Msg = new ChannelMessage(ChannelCommand.NoteOn, Channel, pitch, velocity, true), pos = m.BeatsSincePlaybackStart, M = m.M, pos_Since_M = 0 };
            rtn[0, 1] = new MessagePlus<ChannelMessage>() { Msg = new ChannelMessage(ChannelCommand.NoteOff, Channel, pitch, 0, true), pos = m.BeatsSincePlaybackStart + duration, M = m.M, pos_Since_M = duration };
            return rtn;
        }

        private int GetMidiPitch(MusObj_NoteType n)
        {
            if (V.settings.IsPercussion)
            {
                return (int)drumMap.GetPercussionPitch(n);
            }

            int pitch = MidiNoteOfPitchZero - (int)n.GetPitch() + V.settings.MIDITranspose;
            return Math.Max(0, Math.Min(127, pitch));
        }

        /// <summary>
        /// The velocity at a position of the first pass: that of the last dynamic mark of the voice at
        /// or before it (before any, the one in force before the bar map, or mf), along a hairpin begun since.
        /// </summary>
        private int GetVelocity(float pos)
        {
            int velocity = velocityAtStart;
            float setAt = float.MinValue;
            foreach (var m in marks)
            {
                if (m.BeatsSincePlaybackStart.BeatLargerThan(pos))
                {
                    break;
                }
                int? v = DynamicVelocity(m.M.Marktype);
                if (v != null)
                {
                    velocity = v.Value;
                    setAt = m.BeatsSincePlaybackStart;
                }
            }
            CrescendoMapEntry c = crescendos.LastOrDefault(a => a.BeatsBetween.From.BeatLargerThanOrEqual(setAt) && a.BeatsBetween.From.BeatSmallerThanOrEqual(pos));
            if (c == null)
            {
                return velocity;
            }
            float done = c.BeatsBetween.Length > 0 ? Math.Min(1, (pos - c.BeatsBetween.From) / c.BeatsBetween.Length) : 1;
            return (int)Math.Round(c.VelocitiesBetween.From + c.VelocitiesBetween.Length_Exclusive * done);
        }

        private static int? DynamicVelocity(MarkType mt)
        {
            switch (mt)
            {
                case MarkType.DynamicMark_p: return Constants_Midi.p;
                case MarkType.DynamicMark_mf: return Constants_Midi.mf;
                case MarkType.DynamicMark_f: return Constants_Midi.f;
                case MarkType.DynamicMark_ff: return Constants_Midi.ff;
            }
            return null;
        }

        #endregion

        #region Marks, volume, tempo, key and time signatures

        /// <summary>
        /// The channel messages of the voice's marks from (inclusive) to (exclusive): the sustain
        /// pedal (a MIDI mark's data is its tempo, which the tempo map reads).
        /// </summary>
        internal void WriteMarkMessages(float from, float to, Action<MessagePlus<MidiMessage_Base>, TimingWrapper<Mark>> write)
        {
            foreach (var w in marks)
            {
                TimingWrapper<Mark> m = InPass(w);
                if (m.BeatsSincePlaybackStart.BeatSmallerThan(from) || !m.BeatsSincePlaybackStart.BeatSmallerThan(to))
                {
                    continue;
                }

                ChannelMessage msg = MarkToChannelMessage(m.M);
                if (msg != null)
                {
                    write(new MessagePlus<MidiMessage_Base>() { Msg = msg, pos = m.BeatsSincePlaybackStart, M = m.M }, m);
                }
            }
        }

        private ChannelMessage MarkToChannelMessage(Mark m)
        {
            switch (m.Marktype)
            {
                case MarkType.PedalDown:
                    return new ChannelMessage(ChannelCommand.Controller, Channel, Controller_SustainPedal, 127, true);
                case MarkType.PedalUp:
                    return CreatePedalOffMessage();
            }
            return null;
        }

        private TimeSpan GetTime(float timing, TimeSpan time, float from, bool writeTimingAsTrackTicks)
        {
            // Track messages are placed by their beats, so their time is not worked out.
            return writeTimingAsTrackTicks ? time : GetTime(timing, time, from);
        }

        /// <summary>
        /// The voice's volume (from its settings), written at the start of the pass when incStart.
        /// </summary>
        internal void WriteVolume(TimeSpan time, float from, float to, Action<TimeSpan, float, ChannelMessage> write, bool multipleMsgsPerVolchange, bool writeTimingAsTrackTicks, bool incStart)
        {
            if (incStart && from.BeatSmallerThanOrEqual(passStart))
            {
                write(time, from, new ChannelMessage(ChannelCommand.Controller, Channel, Controller_Volume, V.settings.Volume_MidiRange, true));
            }
        }

        /// <summary>
        /// The tempo in force at the start (when incStart), then every change of the tempo map
        /// from the start up to to; unless multipleMsgsPerTempochange, a tempo equal to the last
        /// one written is left out.
        /// </summary>
        internal void WriteTempo(TimeSpan time, float from, float to, Action<TimeSpan, float, MetaMessage> write, bool multipleMsgsPerTempochange, bool writeTimingAsTrackTicks, bool incStart)
        {
            int? last = null;
            if (incStart)
            {
                last = GetTempo(from);
                write(time, from, TempoMessage(last.Value));
            }

            foreach (var kvp in tempoMap)
            {
                float pos = TempoMapKeyToPosition(kvp.Key);
                if (pos.BeatSmallerThan(from) || (incStart && pos.BeatEquals(from)) || !pos.BeatSmallerThan(to))
                {
                    continue;
                }
                if (!multipleMsgsPerTempochange && last == kvp.Value)
                {
                    continue;
                }
                write(GetTime(pos, time, from, writeTimingAsTrackTicks), pos, TempoMessage(kvp.Value));
                last = kvp.Value;
            }
        }

        private static MetaMessage TempoMessage(int microsecondsPerQuarter)
        {
            return new MetaMessage(MetaType.Tempo, new byte[] { (byte)(microsecondsPerQuarter >> 16), (byte)(microsecondsPerQuarter >> 8), (byte)microsecondsPerQuarter });
        }

        /// <summary>
        /// The key signature in force at the start (when incStart), then the key signatures of the
        /// voice up to to; unless multipleMsgsPerKSChange, one equal to the last written is left out.
        /// </summary>
        internal void WriteKS(TimeSpan time, float from, float to, Action<TimeSpan, float, MetaMessage> write, bool multipleMsgsPerKSChange, bool writeTimingAsTrackTicks, bool incStart)
        {
            KeySigType? last = null;
            if (incStart && nextBarMap.Any())
            {
                TimingWrapper<Mark> before = marks.Select(InPass).LastOrDefault(a => a.M is KeySignature && a.BeatsSincePlaybackStart.BeatSmallerThanOrEqual(from));
                KeySignature ks = before != null ? (KeySignature)before.M : V.Bars[nextBarMap[0]].GetPrevKS(Math.Max(1, startFrom_sinceStartOfTrack));
                if (ks != null)
                {
                    last = ks.KSType;
                    write(time, from, KeySignatureMessage(ks.KSType));
                }
            }

            foreach (TimingWrapper<Mark> m in marks.Select(InPass).Where(a => a.M is KeySignature))
            {
                float pos = m.BeatsSincePlaybackStart;
                if (pos.BeatSmallerThan(from) || (incStart && pos.BeatEquals(from)) || !pos.BeatSmallerThan(to))
                {
                    continue;
                }
                KeySigType kst = ((KeySignature)m.M).KSType;
                if (!multipleMsgsPerKSChange && last == kst)
                {
                    continue;
                }
                write(GetTime(pos, time, from, writeTimingAsTrackTicks), pos, KeySignatureMessage(kst));
                last = kst;
            }
        }

        private static MetaMessage KeySignatureMessage(KeySigType kst)
        {
            // KeySigType lists C, then one to seven sharps, then one to seven flats.
            int k = (int)kst;
            int sharps = k <= 7 ? k : 7 - k;
            return new MetaMessage(MetaType.KeySignature, new byte[] { (byte)(sbyte)sharps, 0 });
        }

        /// <summary>
        /// A time signature at the first bar, and at every bar whose time signature differs from
        /// the previous bar's, up to to. With incStart, the one in force at the start is written
        /// there when the start is not on a bar.
        /// </summary>
        internal void WriteTimeSig(TimeSpan time, float from, float to, Action<TimeSpan, float, MetaMessage> write, bool multipleMsgsPerTimeSigChange, bool incStart)
        {
            TimeSignature.TSType? lastWritten = null, prev = null;
            for (int k = 0; k < nextBarMap.Count; k++)
            {
                TimeSignature.TSType ts = V.Bars[nextBarMap[k]].TimeSig.MyType;
                float pos = barStarts[k] + 1 + passOffset;
                if (pos.BeatSmallerThan(from))
                {
                    prev = ts;
                    continue;
                }
                if (!pos.BeatSmallerThan(to))
                {
                    break;
                }
                if (incStart && lastWritten == null && prev != null && pos.BeatLargerThan(from))
                {
                    write(time, from, TimeSigMessage(prev.Value));
                    lastWritten = prev;
                }
                bool changed = multipleMsgsPerTimeSigChange ? prev != ts : lastWritten != ts;
                if (changed)
                {
                    write(GetTime(pos, time, from), pos, TimeSigMessage(ts));
                    lastWritten = ts;
                }
                prev = ts;
            }
        }

        private static MetaMessage TimeSigMessage(TimeSignature.TSType ts)
        {
            TimeSignature.Type2Numbers(ts, out byte top, out byte bottom);
            // The denominator goes as a power of two; then 24 clocks a click, 8 32nds a quarter.
            byte power = 0;
            while ((1 << power) < bottom)
            {
                power++;
            }
            return new MetaMessage(MetaType.TimeSignature, new byte[] { top, power, 24, 8 });
        }

        #endregion

        #region Timing

        internal int TimingToTicks(float beats)
        {
            return (int)Math.Round(beats * Settings_Midi.NoTicksInQuarter);
        }

        /// <summary>
        /// The time of a position, given the time of an earlier one (from), following the tempo
        /// map in between.
        /// </summary>
        internal TimeSpan GetTime(float timingSinceStart, TimeSpan timeOfFrom, float from)
        {
            return timeOfFrom + TimeSpan.FromMilliseconds(MillisecondsBetween(from, timingSinceStart));
        }

        private double MillisecondsBetween(float from, float to)
        {
            if (to < from)
            {
                return -MillisecondsBetween(to, from);
            }

            double ms = 0;
            float pos = from;
            int tempo = GetTempo(from);
            foreach (var kvp in tempoMap)
            {
                float change = TempoMapKeyToPosition(kvp.Key);
                if (change.BeatSmallerThanOrEqual(pos))
                {
                    continue;
                }
                if (change.BeatLargerThanOrEqual(to))
                {
                    break;
                }
                ms += BeatsToMilliseconds(change - pos, tempo);
                pos = change;
                tempo = kvp.Value;
            }
            return ms + BeatsToMilliseconds(to - pos, tempo);
        }

        /// <summary>
        /// The tempo map's keys are positions of the first pass; a loop's later passes start at the
        /// first bar instead of the start position.
        /// </summary>
        private float TempoMapKeyToPosition(float key)
        {
            return key + passOffset + startFrom_sinceStartOfTrack;
        }

        private int GetTempo(float position)
        {
            if (!tempoMap.Any())
            {
                return DefaultTempo;
            }
            int tempo = tempoMap.First().Value;
            foreach (var kvp in tempoMap)
            {
                if (!TempoMapKeyToPosition(kvp.Key).BeatSmallerThanOrEqual(position))
                {
                    break;
                }
                tempo = kvp.Value;
            }
            return tempo;
        }

        /// <summary>Tempo is in microseconds per quarter note (beat).</summary>
        internal static double BeatsToMilliseconds(float beats, int tempo)
        {
            return beats * (double)tempo / 1000.0;
        }

        #endregion

        #region Maps

        /// <summary>
        /// The bar numbers in the order they are played: repeat barlines are played twice, one
        /// under a volta each time its bar is played, and volta bars only on the passes their bracket names.
        /// </summary>
        internal static List<int> GenerateMap_Repeats(Voice v, int firstBar, int endBarNoExclusive, bool repeatsAllowed = true)
        {
            var map = new List<int>();
            int repeatStart = firstBar;
            // A start under a volta starts on the first pass its bracket names, so that bar is played.
            int pass = GetVoltaPasses(v, firstBar)?.Min() ?? 1;
            var repeatEndsTaken = new HashSet<int>();
            bool jumpedHere = false;

            for (int i = firstBar; i < endBarNoExclusive; i++)
            {
                List<int> voltaPasses = null;
                if (repeatsAllowed)
                {
                    voltaPasses = GetVoltaPasses(v, i);
                    // A new section starts at a repeat-start barline, or after the voltas of the
                    // last section.
                    if (!jumpedHere && i != firstBar && (RepeatStartsAt(v, i) || (voltaPasses == null && pass > 1 && GetVoltaPasses(v, i - 1) != null)))
                    {
                        repeatStart = i;
                        pass = 1;
                        repeatEndsTaken.Clear();
                    }
                    jumpedHere = false;

                    if (voltaPasses != null && !voltaPasses.Contains(pass))
                    {
                        continue;
                    }
                }

                map.Add(i);

                if (repeatsAllowed && RepeatEndsAt(v, i))
                {
                    bool jump = voltaPasses != null || repeatEndsTaken.Add(i);
                    if (jump)
                    {
                        pass++;
                        i = repeatStart - 1;
                        jumpedHere = true;
                    }
                    else
                    {
                        repeatStart = i + 1;
                        pass = 1;
                        repeatEndsTaken.Clear();
                    }
                }
            }
            return map;
        }

        private static bool RepeatStartsAt(Voice v, int barNo)
        {
            Mark left = v.Bars[barNo].GetLeftBarline();
            if (left != null && left.Marktype == MarkType.Barline_Repeat_Forward)
            {
                return true;
            }
            MarkType? prevRight = barNo > 0 ? GetRightBarlineType(v.Bars[barNo - 1]) : null;
            return prevRight == MarkType.Barline_Repeat_Forward || prevRight == MarkType.Barline_Repeat_BackAndForward;
        }

        private static bool RepeatEndsAt(Voice v, int barNo)
        {
            MarkType? right = GetRightBarlineType(v.Bars[barNo]);
            return right == MarkType.Barline_Repeat_Back || right == MarkType.Barline_Repeat_BackAndForward;
        }

        private static MarkType? GetRightBarlineType(Bar b)
        {
            // The left barline sits at beat 0.3 (Bar.GetLeftBarline).
            return b.MyMarks.Marks.LastOrDefault(a => SymbolAndEnumMethods.IsBarline(a.Marktype) && !GenMethods.BeatEquals(a.beat, .3f))?.Marktype;
        }

        /// <summary>
        /// The marks a volta bracket leaves on each bar it spans (MainControl.GenerateVolta_Unsafe
        /// and Voice.GenerateRangingMark make them).
        /// </summary>
        private static bool IsVolta(MarkType mt)
        {
            return mt == MarkType.Volta || mt == MarkType.VoltaStart || mt == MarkType.VoltaBrack || mt == MarkType.Volta_Standard || mt == MarkType.Volta_OpenEnded;
        }

        private static bool HoldsVolta(Bar b)
        {
            return b.MyMarks.Marks.Any(a => IsVolta(a.Marktype))
                || b.MyMarks.TextMarks.Any(a => a.TMType == TextMarkType.VoltaBracket);
        }

        /// <summary>A volta starts here: its number text is here, or its bracket's left bar is this bar.</summary>
        private static bool VoltaStartsAt(Bar b)
        {
            return b.MyMarks.TextMarks.Any(a => a.TMType == TextMarkType.VoltaBracket)
                || b.MyMarks.Marks.OfType<Mark_Ranging>().Any(a => IsVolta(a.Marktype) && a.Bar_Left == b);
        }

        /// <summary>
        /// The passes a volta bar is played on, from the numbers in the text of its bracket
        /// ("1.", "1., 2.", written in the fancy digits of TextMarkControl); a bracket with no
        /// number is the n-th of its run of voltas and plays on pass n. Null for a bar under no
        /// volta.
        /// </summary>
        private static List<int> GetVoltaPasses(Voice v, int barNo)
        {
            if (!HoldsVolta(v.Bars[barNo]))
            {
                return null;
            }
            int start = barNo;
            while (start > 0 && !VoltaStartsAt(v.Bars[start]) && HoldsVolta(v.Bars[start - 1]))
            {
                start--;
            }
            TextMark t = v.Bars[start].MyMarks.TextMarks.FirstOrDefault(a => a.TMType == TextMarkType.VoltaBracket);
            List<int> passes = t == null ? new List<int>() : Regex.Matches(TextMarkControl.ConvertFromFancyNumbers(t.Text ?? ""), @"\d+").Cast<Match>().Select(a => int.Parse(a.Value)).ToList();
            if (passes.Any())
            {
                return passes;
            }
            int n = 1;
            for (int i = start - 1; i >= 0 && HoldsVolta(v.Bars[i]); i--)
            {
                if (VoltaStartsAt(v.Bars[i]))
                {
                    n++;
                }
            }
            return new List<int>() { n };
        }

        /// <summary>
        /// Tempo (microseconds per quarter note) by position, in the positions of the first pass
        /// (offset is added to those counted from the first bar's beat 0). Tempo comes from the
        /// metronome markings of the section's first voice: the number of its text per minute, of
        /// the note value its MIDI data gives (4, a quarter, by default). A fermata slows the tempo
        /// until the next note or rest by its MIDI data over FermataDenominatorMin; a caesura slows the
        /// Caesuras_ShiftBackBy before it, where the notes are silent, by its MIDI data over CaesuraMidiMin.
        /// </summary>
        internal static SortedDictionary<float, int> GenerateMap_Tempo(List<int> repeatMap, Section sec, bool fermatasChangeTempo = true, float offset = 0, bool playbackWillLoop = false)
        {
            Voice v = sec.Music[0].Music[0];
            var map = new SortedDictionary<float, int>();
            // The last metronome marking before the first bar played sets the tempo at the start.
            int tempo = v.Bars.Take(repeatMap.FirstOrDefault()).SelectMany(a => a.MyMarks.Marks.OrderBy(m => m.beat)).Where(a => a.Marktype == MarkType.MetronomeMarking).Select(a => GetTempo(a)).LastOrDefault(a => a != null) ?? DefaultTempo;
            map[1 + offset] = tempo;

            float barStart = 0;
            foreach (int barNo in repeatMap)
            {
                Bar b = v.Bars[barNo];
                foreach (Mark m in b.MyMarks.Marks.OrderBy(a => a.beat))
                {
                    // A standalone mark may sit just before its beat so marks of several staves
                    // don't overlap (BarVisualRep.GenerateStandaloneMark); it acts on the beat.
                    float pos = barStart + m.beat + (m.IsStandalone_BeatShifted() ? 0.0011000001f : 0) + offset;
                    if (m.Marktype == MarkType.MetronomeMarking)
                    {
                        int? t = GetTempo(m);
                        if (t != null)
                        {
                            tempo = t.Value;
                            map[pos] = tempo;
                        }
                    }
                    else if (fermatasChangeTempo && m.Marktype == MarkType.Fermata)
                    {
                        float followingBeat = b.MyNotes.Where(a => (a is Notehead || a is Rest) && a.beat.BeatLargerThan(m.beat)).Select(a => a.beat).DefaultIfEmpty(b.TimeSig.EndOfBar).Min();
                        var change = new TemporaryTempoChange()
                        {
                            beatsSinceStart_Fermata = pos,
                            tempo_Fermata = tempo * (m.GetMidiDataRaw() ?? Constants_Midi.FermataDenominatorDefault) / Constants_Midi.FermataDenominatorMin,
                            beatsSinceStart_FollowingBeat = barStart + followingBeat + offset,
                            tempo_FollowingBeat = tempo
                        };
                        map[change.beatsSinceStart_Fermata] = change.tempo_Fermata;
                        map[change.beatsSinceStart_FollowingBeat] = change.tempo_FollowingBeat;
                    }
                    else if (m.Marktype == MarkType.Caesura)
                    {
                        // The silence before a caesura lasts its MIDI data over CaesuraMidiMin times longer.
                        map[pos - Constants_Midi.Caesuras_ShiftBackBy] = tempo * (m.GetMidiDataRaw() ?? Constants_Midi.CaesuraMidiDefault) / Constants_Midi.CaesuraMidiMin;
                        map[pos] = tempo;
                    }
                }
                barStart += b.TimeSig.noQuartersPerBar;
            }
            return map;
        }

        private static int? GetTempo(Mark metronomeMarking)
        {
            Match bpm = metronomeMarking.AOIDeps_TextMarks.Select(a => Regex.Match(a.Text ?? "", @"\d+")).FirstOrDefault(a => a.Success);
            if (bpm == null || int.Parse(bpm.Value) == 0)
            {
                return null;
            }
            int noteValue = metronomeMarking.GetMidiDataRaw() ?? 4;
            // Microseconds a minute over quarter notes a minute.
            return (int)(60000000L * noteValue / (4L * int.Parse(bpm.Value)));
        }

        #endregion
    }
}
