using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DRWPF.Sound;
using DRWPF.SydeRio;
using Sanford.Multimedia.Midi;
using Xunit;

namespace FenvaRo.Tests
{
    /// <summary>
    /// MIDI export and playback (001 Sound). The windows around them can't run headless
    /// (MidiGenerator's message and save dialog, MidiOutManager's dispatcher), so the tests take
    /// the step beneath each: the sequence MidiGenerator saves, and the bars of messages
    /// MidiOutManager queues from PlayWriter. These classes are internal, and Mono can't read
    /// FenvaRo's friend assemblies, so they are reached by reflection.
    /// </summary>
    [Collection("Session")]
    public class SoundTests
    {
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        static object Call(Type t, object target, string name, params object[] args)
        {
            return t.GetMethod(name, All).Invoke(target, args);
        }

        static Section NewScore(int noBars, params Instruction_MakeStave[] staves)
        {
            return Score.New(noBars, TimeSignature.TSType.a4_4, staves).Sections[0];
        }

        static sbyte C4(Bar b) => PitchMethods.LineOfMiddleC_CMaj(b.GetPrevClef(1));

        /// <summary>
        /// Three bars. Violin: C4 halves on beats 1 and 3 of bar 1 and beat 1 of bar 2, an E4 half
        /// on beat 3, a G4 whole in bar 3; a repeat barline ends bar 2 and a metronome marking of
        /// 90 opens bar 1. Flute: an E4 whole in each bar.
        /// </summary>
        static void BuildScore()
        {
            Section sec = NewScore(3, new Instruction_MakeStave { InstrumentOverride = GeneralMidiInstrument.Violin }, new Instruction_MakeStave { InstrumentOverride = GeneralMidiInstrument.Flute });
            var v1 = sec.Music[0].Music[0].Bars; var v2 = sec.Music[1].Music[0].Bars;
            sbyte c4 = C4(v1[0]);
            Note(v1[0], 1, c4, Symbol.o_2);
            Note(v1[0], 3, c4, Symbol.o_2);
            Note(v1[1], 1, c4, Symbol.o_2);
            Note(v1[1], 3, (sbyte)(c4 - 2), Symbol.o_2);
            Note(v1[2], 1, (sbyte)(c4 - 4), Symbol.o_1);
            for (int i = 0; i < 3; i++)
                Note(v2[i], 1, (sbyte)(c4 - 2), Symbol.o_1);
            sec.ChangeBarlineOrCreate(1, LeftOrRight.Right, MarkType.Barline_Repeat_Back);
            // As Insert > Marks > Metronome Marking's beat pick (AddStandaloneMark_BeatPicked) makes it,
            // with the default MIDI data 4; then its text edited.
            var marks = (List<Mark>)Call(typeof(Automation), null, "AddStandaloneMark", MarkType.MetronomeMarking, v1[0], 1f, true,
                Score.Internal(typeof(Automation), "AddStandAloneMark_GetBarsToAddTo", v1[0].VR, MarkType.MetronomeMarking), 4);
            marks[0].AOIDeps_TextMarks.Single().Text = "= 90";
        }

        /// <summary>A note as the program enters one: the short symbol, then its length.</summary>
        static Notehead Note(Bar b, float beat, sbyte line, Symbol s)
        {
            Notehead n = Automation.AddNote(b, beat, line, s.ToShortEquiv());
            if (s != s.ToShortEquiv())
                Automation.ToHalfNoteEtc(new MusObj_NoteType[] { n }, s, out _, out _);
            return b.MyNotes.Notes.OfType<Notehead>().Single(a => a.beat == beat && a.line == line);
        }

        /// <summary>
        /// MidiGenerator's sequence for bars firstBar to noBars - 1 (0 to 2), saved and read back: the
        /// header, and per track its events as (tick, status, data), meta events with status 0xFF00
        /// + their type.
        /// </summary>
        internal static List<List<Tuple<int, int, byte[]>>> Export(int noRepeats, out byte[] header, int noBars = 3, int firstBar = 0)
        {
            var gen = new MidiGenerator();
            Call(typeof(MidiGenerator), gen, "GenerateMidi_Inner", firstBar, noBars, noRepeats);
            var file = new MemoryStream();
            ((Sequence)typeof(MidiGenerator).GetField("s", All).GetValue(gen)).Save(file);
            byte[] b = file.ToArray();
            header = b.Take(14).ToArray();
            var tracks = new List<List<Tuple<int, int, byte[]>>>();
            for (int p = 14; p < b.Length;)
            {
                Assert.Equal("MTrk", new string(b.Skip(p).Take(4).Select(a => (char)a).ToArray()));
                int end = p + 8 + (b[p + 4] << 24 | b[p + 5] << 16 | b[p + 6] << 8 | b[p + 7]);
                var events = new List<Tuple<int, int, byte[]>>();
                int tick = 0;
                for (p += 8; p < end;)
                {
                    int delta = 0;
                    do delta = delta << 7 | b[p] & 0x7F; while ((b[p++] & 0x80) != 0);
                    tick += delta;
                    int status = b[p++], len = (status & 0xF0) == 0xC0 ? 1 : 2;
                    if (status == 0xFF)
                    {
                        status = 0xFF00 | b[p++];
                        len = b[p++];
                    }
                    events.Add(Tuple.Create(tick, status, b.Skip(p).Take(len).ToArray()));
                    p += len;
                }
                tracks.Add(events);
            }
            return tracks;
        }

        internal static string Notes(List<Tuple<int, int, byte[]>> track)
        {
            return string.Join(" ", track.Where(a => (a.Item2 & 0xE0) == 0x80).Select(a => ((a.Item2 & 0xF0) == 0x90 ? "+" : "-") + a.Item3[0] + "@" + a.Item1));
        }

        [Fact]
        public void ExportWritesEachVoiceAsATrackWithItsInstrumentTempoAndNotes()
        {
            BuildScore();
            var tracks = Export(1, out byte[] header);

            // MThd of length 6: format 1, two tracks, 24 ticks a quarter.
            Assert.Equal(new byte[] { 77, 84, 104, 100, 0, 0, 0, 6, 0, 1, 0, 2, 0, 24 }, header);
            // Violin on channel 0, flute on channel 1.
            Assert.Equal(new byte[] { 40 }, tracks[0].Single(a => a.Item2 == 0xC0).Item3);
            Assert.Equal(new byte[] { 73 }, tracks[1].Single(a => a.Item2 == 0xC1).Item3);
            // 90 quarters a minute: 666666 microseconds a quarter, from the start.
            var tempo = tracks[0].Single(a => a.Item2 == 0xFF51);
            Assert.Equal(Tuple.Create(0, 0xFF51), Tuple.Create(tempo.Item1, tempo.Item2));
            Assert.Equal(new byte[] { 0x0A, 0x2C, 0x2A }, tempo.Item3);
            // Beat 1 is tick 24. Bars 1-2 play twice, then bar 3.
            Assert.Equal("+60@24 -60@72 +60@72 -60@120 +60@120 -60@168 +64@168 -64@216 +60@216 -60@264 +60@264 -60@312 +60@312 -60@360 +64@360 -64@408 +67@408 -67@504", Notes(tracks[0]));
            Assert.Equal("+64@24 -64@120 +64@120 -64@216 +64@216 -64@312 +64@312 -64@408 +64@408 -64@504", Notes(tracks[1]));
        }

        [Fact]
        public void LoopExportRepeatsTheBarsEachStartingOnTheLastBeatOfThePrevious()
        {
            BuildScore();
            var track = Export(3, out byte[] header)[1];

            // 20 beats a pass (bars 1-2 twice, bar 3), 3 passes, a blank beat and a tick.
            Assert.Equal(Tuple.Create(61 * 24 + 1, 0xFF2F), track.Select(a => Tuple.Create(a.Item1, a.Item2)).Last());
            Assert.Equal(15, track.Count(a => a.Item2 == 0x91));
            Assert.Contains("-64@504 +64@504 -64@600", Notes(track));
            Assert.EndsWith("+64@1368 -64@1464", Notes(track));
        }

        [Fact]
        public void PlaybackWritesABarOfTimedMessagesForEachVoice()
        {
            BuildScore();
            // As MidiOutManager.Play starts from beat 1 of bar 1 up to bar 3, without looping.
            var from = new Location_Doc_Short { barNum = 0, Beat = 1 };
            var maps = new object[] { from, 3, true, false, null, null, null };
            typeof(MidiOutManager).GetMethod("Play_GetMaps", All).Invoke(null, maps);
            Type pwType = typeof(MidiOutManager).Assembly.GetType("DRWPF.Sound.PlayWriter");
            object pw = Activator.CreateInstance(pwType, All, null, new[] { ((Voice[])maps[4])[0], maps[6], maps[5], from.ActualBeat, false }, null);
            Call(pwType, pw, "PrepareForWriting");
            var bar = new object[] { true, null, null };
            Call(pwType, pw, "WriteNextBar", bar);

            var written = ((IEnumerable)bar[1]).Cast<object>().Select(a =>
            {
                var msg = (ChannelMessage)a.GetType().GetProperty("Msg", All).GetValue(a);
                return string.Format("{0:X}{1} {2}@{3}", (int)msg.Command, msg.MidiChannel, msg.Data1, ((TimeSpan)a.GetType().GetProperty("Time", All).GetValue(a)).TotalMilliseconds);
            });
            // The violin, the voice's volume, then bar 1's notes at 666.666 ms a beat.
            Assert.Equal(new[] { "C00 40@0", "B00 7@0", "900 60@0", "800 60@1333", "900 60@1333", "800 60@2667" }, written);
            Assert.True((bool)Call(pwType, pw, "BarsLeftToWrite"));
        }

        [Fact]
        public void LoopedPlaybackRepeatsEveryVoice()
        {
            var sec = NewScore(1, new Instruction_MakeStave(), new Instruction_MakeStave());
            foreach (var m in sec.Music)
                Note(m.Music[0].Bars[0], 1, C4(m.Music[0].Bars[0]), Symbol.o_1);
            if (DRWPF.HighLevel.RegisteredManagers.instance.TryGetManager<ST.HighLevel.IErrorLogger>() == null)
                DRWPF.HighLevel.RegisteredManagers.instance.Register<ST.HighLevel.IErrorLogger>(new DRWPF.HighLevel.ErrorLogger(null));
            // As MidiOutManager.Play sets up bar 1 played twice (one repeat): a PlayWriter for each
            // voice, then buffering as the timer's refills do until no writer has bars left.
            var player = new MidiOutManager();
            typeof(MidiOutManager).GetField("repeatNoTimes", All).SetValue(player, 1);
            var from = new Location_Doc_Short { barNum = 0, Beat = 1 };
            var maps = new object[] { from, 1, true, true, null, null, null };
            typeof(MidiOutManager).GetMethod("Play_GetMaps", All).Invoke(null, maps);
            Type pwType = typeof(MidiOutManager).Assembly.GetType("DRWPF.Sound.PlayWriter");
            var pws = (IList)typeof(MidiOutManager).GetField("pw", All).GetValue(player);
            foreach (Voice v in (Voice[])maps[4])
            {
                object pw = Activator.CreateInstance(pwType, All, null, new[] { v, maps[6], maps[5], from.ActualBeat, true }, null);
                Call(pwType, pw, "PrepareForWriting");
                pws.Add(pw);
            }
            for (int i = 0; i < 4; i++)
                Call(typeof(MidiOutManager), player, "BufferPlayBack", pws);

            var noteOns = ((IEnumerable)typeof(MidiOutManager).GetField("messageQueue", All).GetValue(player)).Cast<object>()
                .Select(a => (ChannelMessage)a.GetType().GetProperty("Msg", All).GetValue(a)).Where(a => a?.Command == ChannelCommand.NoteOn);
            // Each voice's whole note sounds on both passes.
            Assert.Equal(new[] { 2, 2 }, new[] { 0, 1 }.Select(c => noteOns.Count(a => a.MidiChannel == c)));
        }

        [Fact]
        public void DrumVoicePlaysTheDrumOfEachNoteheadOnItsLine()
        {
            var bars = NewScore(2, new Instruction_MakeStave { StaveType = StaveType.Drum }).Music[0].Music[0].Bars;
            Note(bars[0], 1, 0, Symbol.x);
            Note(bars[0], 2, 0, Symbol.o);
            Note(bars[0], 3, 1, Symbol.x_2);
            Note(bars[1], 1, 8, Symbol.o_1);
            // Closed hi-hat, high tom, ride (a half x), bass drum, on the drum channel.
            Assert.Equal(new byte[] { 42, 50, 51, 36 }, Export(1, out _, 2)[0].Where(a => a.Item2 == 0x99).Select(a => a.Item3[0]));
        }

        [Fact]
        public void VoltasPlayTheirBarsOnThePassesTheyName()
        {
            Section sec = NewScore(4, new Instruction_MakeStave());
            var bars = sec.Music[0].Music[0].Bars;
            for (int i = 0; i < 4; i++)
                Note(bars[i], 1, (sbyte)(C4(bars[0]) - i), Symbol.o_1);
            sec.ChangeBarlineOrCreate(1, LeftOrRight.Right, MarkType.Barline_Repeat_Back);
            DRWPF.ControlLibrary.MainControl.GenerateVolta_Unsafe(1, 1);
            bars[1].MyMarks.TextMarks.Single(a => a.TMType == TextMarkType.VoltaBracket).Text = "1., 2.";
            DRWPF.ControlLibrary.MainControl.GenerateVolta_Unsafe(2, 2);
            // |: C |1., 2. D :|3. E | F
            Assert.Equal(new byte[] { 60, 62, 60, 62, 60, 64, 65 }, Export(1, out _, 4)[0].Where(a => a.Item2 == 0x90).Select(a => a.Item3[0]));
        }

        [Fact]
        public void ALoopStartingOnASecondEndingBarPlaysIt()
        {
            Section sec = NewScore(6, new Instruction_MakeStave());
            var bars = sec.Music[0].Music[0].Bars;
            for (int i = 0; i < 6; i++)
                Note(bars[i], 1, (sbyte)(C4(bars[0]) - i), Symbol.o_1);
            sec.ChangeBarlineOrCreate(0, LeftOrRight.Right, MarkType.Barline_Repeat_Forward);
            sec.ChangeBarlineOrCreate(2, LeftOrRight.Right, MarkType.Barline_Repeat_Back);
            DRWPF.ControlLibrary.MainControl.GenerateVolta_Unsafe(2, 2);
            DRWPF.ControlLibrary.MainControl.GenerateVolta_Unsafe(3, 3);
            // C |: D |1. E :|2. F | G | A; Export MIDI Loop of bars 4-6, twice.
            Assert.Equal(new byte[] { 65, 67, 69, 65, 67, 69 }, Export(2, out _, 6, 3)[0].Where(a => a.Item2 == 0x90).Select(a => a.Item3[0]));
        }

        [Fact]
        public void GraceNotesBeforeBeat1OfALaterBarSoundBeforeTheBeat()
        {
            var bars = NewScore(2, new Instruction_MakeStave()).Music[0].Music[0].Bars;
            Note(bars[0], 1, C4(bars[0]), Symbol.o_1);
            Notehead e = Note(bars[1], 1, (sbyte)(C4(bars[0]) - 2), Symbol.o_1);
            // The note panel's Add Grace, twice.
            for (int i = 0; i < 2; i++)
                DRWPF.ControlLibrary.BarVisualRep.PerformASafeAction(new[] { e }, a => a.ParentBar.VR, a => a.ParentBar.GenerateGraceNote(a), UndoLevel.Undo5, SafeActionType.AddGrace);
            // Beat 1 of bar 2 is tick 120; each grace sounds an eighth of a beat (3 ticks).
            Assert.Equal("+60@24 -60@114 +64@114 -64@117 +64@117 -64@120 +64@120 -64@216", Notes(Export(1, out _, 2)[0]));
        }

        [Fact]
        public void RecordingIsRefusedInThisEdition()
        {
            // As the start has it, an error logger is registered before MidiOutManager is made.
            if (DRWPF.HighLevel.RegisteredManagers.instance.TryGetManager<ST.HighLevel.IErrorLogger>() == null)
                DRWPF.HighLevel.RegisteredManagers.instance.Register<ST.HighLevel.IErrorLogger>(new DRWPF.HighLevel.ErrorLogger(null));
            Assert.Throws<ArgumentException>(() => new MidiOutManager().TogglePlay(new Location_Doc_Short(), 0, 1, true));
        }
    }
}
