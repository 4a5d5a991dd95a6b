/*
 * Note-entry tests that drive the program's own editing code (Automation, MainControl, CopyHelper
 * and NoteModifyingPanel, with private members reached by reflection) and then check the notes,
 * marks, lyrics, MIDI export and saved-then-opened files that result. The static helpers build the
 * inputs the tests share: TypeLyrics, LyricLine and AddFreeText enter lyrics and texts, EditDelete
 * stands in for a click then Edit > Delete, and Lyrics, Line and Texts read results back as
 * strings. NoteModifyingPanel.Item2modify is a static list, so every test that fills it clears it
 * in a finally block. Editing steps that run inside a panel's action are wrapped by registering a
 * SafeActionObjectDud before the call and deregistering it after. After Undo or SaveThenOpen the
 * tests fetch voices again from Session.SessionCurrent.Doc rather than reusing the objects they
 * held before.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DRWPF.ControlLibrary;
using DRWPF.HighLevel;
using DRWPF.SydeRio;
using Xunit;
using static FenvaRo.Tests.Score;

namespace FenvaRo.Tests
{
    /// <summary>
    /// Note entry through the program's own code (documents made as the start makes them, see
    /// Score): copy, cut and paste, the note panel's marks, ties and symbols, and lyrics.
    /// </summary>
    [Collection("Session")]
    public class NoteEntryTests
    {
        [Fact]
        public void CopyThenPaste_OfNotesWithAnAccidentalOnTwoStaves_PastesEveryNoteAtThePickedBeat()
        {
            // Two staves of at least two bars each; the notes go in bar 1 of each stave and are
            // pasted into bar 2.
            var doc = Score.New(2, TimeSignature.TSType.a4_4, new Instruction_MakeStave(), new Instruction_MakeStave());
            var copied = new List<MusObj>();
            foreach (Bar b in new[] { Bars(doc, 0)[0], Bars(doc, 1)[0] })
            {
                // Each line above middle C raises the pitch one step: c4 - 3 is F4 and c4 - 4 is
                // G4, so each stave gets F#4 then G4.
                sbyte c4 = PitchMethods.LineOfMiddleC_CMaj(b.GetPrevClef(1));
                Notehead n1 = Automation.AddNote(b, 1, (sbyte)(c4 - 3), Symbol.o);
                Automation.AddNote(b, 2, (sbyte)(c4 - 4), Symbol.o);
                // The sharp and the staccato go on before the notes are collected, so the copy
                // carries both marks.
                Automation.ApplyMark(MarkType.Sharp, new MusObj_NoteType[] { n1 });
                Automation.ApplyMark(MarkType.Staccato, new MusObj_NoteType[] { n1 });
                copied.AddRange(b.MyNotes.Notes);
            }
            CopyHelper ch = Session.SessionCurrent.CopyHelper_Global;
            // Copy fills CopyHelper_Global.Clipboard; the Paste_Sub call below reads it back
            // grouped by VoiceIndex.
            ch.Copy(copied);
            // As CopyHelper.Paste at the picked bar 2, beat 3: each voice's items pasted from the
            // stave picked down (Paste then selects them in the note panel, which the stand-ins can't build).
            Picked(() => { foreach (var v in ch.Clipboard.GroupBy(a => a.VoiceIndex)) ch.Paste_Sub(Bars(doc, v.Key)[1], 3, v.ToArray()); });

            // Both staves are checked, because each group of the clipboard is pasted into its own
            // stave's bar 2.
            foreach (int stave in new[] { 0, 1 })
            {
                var src = Bars(doc, stave)[0].MyNotes.Notes; var pasted = Bars(doc, stave)[1].MyNotes.Notes;
                // Equal pitches show that the sharp came across with F#4 and did not stay behind
                // in bar 1.
                Assert.Equal(src.Select(a => a.GetPitch()), pasted.Select(a => a.GetPitch()));
                // Notes at beats 1 and 2 pasted from beat 3 keep their one-beat gap and land at 3
                // and 4.
                Assert.Equal("3 4", string.Join(" ", pasted.Select(a => a.beat)));
                // Ledger lines are left out of the comparison, so only the two entered marks,
                // Sharp and Staccato, are compared.
                Assert.Equal(new[] { MarkType.Sharp, MarkType.Staccato }.OrderBy(a => a), pasted[0].AOIDeps_Marks.Select(a => a.Marktype).Where(a => a != MarkType.LedgerLines).OrderBy(a => a));
            }
        }

        [Fact]
        public void ASharp_InABarWithALaterClefChange_LeavesTheNextNoteOnItsLineAnF()
        {
            // One stave with one bar; both notes sit on the F4 line of the starting clef.
            var doc = Score.New(1, TimeSignature.TSType.a4_4, new Instruction_MakeStave());
            Bar bar = Bars(doc)[0];
            sbyte f4 = (sbyte)(PitchMethods.LineOfMiddleC_CMaj(bar.GetPrevClef(1)) - 3);
            Notehead n1 = Automation.AddNote(bar, 1, f4, Symbol.o);
            Automation.AddNote(bar, 2, f4, Symbol.o);
            // A bass clef picked at beat 3 (the bar's rest), then the sharp on the first F.
            Picked(() => Internal(typeof(Automation), "AddClef", MarkType.ClefBass, 0, 3f, false, doc.Sections[0].Music[0]));
            Automation.ApplyMark(MarkType.Sharp, new MusObj_NoteType[] { n1 });
            // Sorted by beat: the first F carries the sharp and the second F on the same line
            // stays natural after the clef change.
            Assert.Equal(new[] { Pitch._4_fSharp, Pitch._4_f }, bar.MyNotes.Notes.OrderBy(a => a.beat).Select(a => a.GetPitch()).ToArray());
        }

        [Fact]
        public void ANaturalF_UnderAKeyOfCMajorAfterGMajor_KeepsItsPitch_AndANewNoteOnItsLineIsAnF()
        {
            // Three bars: G major at bar 1, a natural F in bar 2, C major at bar 2, then a plain F
            // in bar 3.
            var bars = Bars(Score.New(3, TimeSignature.TSType.a4_4, new Instruction_MakeStave()));
            sbyte f4 = (sbyte)(PitchMethods.LineOfMiddleC_CMaj(bars[0].GetPrevClef(1)) - 3);
            // G major from bar 1 puts the F line under its sharp, so the natural added below is
            // needed to give n the pitch F.
            Picked(() => Internal(typeof(Automation), "AddKeySignature", KeySigType.G_e, bars[0], 0, 1f, false));
            Notehead n = Automation.AddNote(bars[1], 1, f4, Symbol.o);
            Automation.ApplyMark(MarkType.Natural, new MusObj_NoteType[] { n });
            // Insert > Key signature: C major at bar 2 (its naturals stand on G major's F line).
            Picked(() => Internal(typeof(Automation), "AddKeySignature", KeySigType.C_a, bars[1], 1, 1f, false));
            Notehead n3 = Automation.AddNote(bars[2], 1, f4, Symbol.o);
            // Both notes must read as F4: n keeps its natural after the key changes, and n3 on the
            // same line in C major needs no accidental.
            Assert.Equal(new[] { Pitch._4_f, Pitch._4_f }, new[] { n.GetPitch(), n3.GetPitch() });
        }

        [Fact]
        public void TheNotePanelsStemDown_OnAC4_IsKeptInTheFileThatOpens()
        {
            // A single note on middle C's line, whose stem direction is read before it is flipped.
            var bar = Bars(Score.New(1, TimeSignature.TSType.a4_4, new Instruction_MakeStave()))[0];
            Notehead n = Automation.AddNote(bar, 1, PitchMethods.LineOfMiddleC_CMaj(bar.GetPrevClef(1)), Symbol.o);
            StemDirection flipped = n.StemDirection == StemDirection.Up ? StemDirection.Down : StemDirection.Up;
            // The stem check box changed with the note selected: Stem2MusObj inside the panel's safe action (a dud).
            var dud = new SafeActionObjectDud();
            // The dud is registered before the stem change and deregistered after it, pairing the
            // change with an action as the panel's check box does.
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(dud, UndoLevel.Undo5, SafeActionType.Stem);
            bar.VR.ChangeStemDirOfNoteAndGuides_Safe(flipped, bar.VR.GetTupletType(1));
            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(dud);
            Assert.Equal(flipped, n.StemDirection);
            // Checked twice: on the live note, and on the only note of the document after
            // SaveThenOpen, so the direction must survive the file.
            Assert.Equal(flipped, Bars(SaveThenOpen())[0].MyNotes.Notes.Single().StemDirection);
        }

        [Fact]
        public void Cut_RemovesTheNotesAndKeepsThemToPaste()
        {
            // Two quarter notes on middle C's line at beats 1 and 2, both then cut.
            var bars = Bars(Score.New(1, TimeSignature.TSType.a4_4, new Instruction_MakeStave()));
            sbyte c4 = PitchMethods.LineOfMiddleC_CMaj(bars[0].GetPrevClef(1));
            Automation.AddNote(bars[0], 1, c4, Symbol.o);
            Automation.AddNote(bars[0], 2, c4, Symbol.o);

            Automation.Cut(bars[0].MyNotes.Notes.ToArray());

            Assert.Empty(bars[0].MyNotes.Notes);
            // With both notes gone the 4/4 bar is filled by rests at every beat, 1 to 4.
            Assert.Equal("1 2 3 4", string.Join(" ", bars[0].MyNotes.Rests.Select(a => a.beat)));
            // Cut keeps what it removed: both notes are on the global clipboard, ready to paste.
            Assert.Equal(2, Session.SessionCurrent.CopyHelper_Global.Clipboard.Count);
        }

        [Fact]
        public void TheMarksToolStripsPToggle_PutsOnlyP_BesideTheAccent()
        {
            // The note is E4 (middle C's line minus 2).
            var bar = Bars(Score.New(1, TimeSignature.TSType.a4_4, new Instruction_MakeStave()))[0];
            Notehead n = Automation.AddNote(bar, 1, (sbyte)(PitchMethods.LineOfMiddleC_CMaj(bar.GetPrevClef(1)) - 2), Symbol.o);
            // The note panel (a WPF control the stand-ins can't build) with the note selected; each
            // toggle runs Mark2MusObj's steps: Accent its own, p then mf.
            var panel = (NoteModifyingPanel)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(NoteModifyingPanel));
            // GetUninitializedObject runs no constructor, so the private item2modify_Notes list is
            // set by reflection to hold the selected note.
            typeof(NoteModifyingPanel).GetField("item2modify_Notes", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(panel, new List<Tuple<VR_Notehead, MusObj_NoteType>> { Tuple.Create(n.VR as VR_Notehead, (MusObj_NoteType)n) });
            // The static selection list is filled as well; the finally block empties it so no
            // later test starts with this note selected.
            NoteModifyingPanel.Item2modify.Add(Tuple.Create(n.VR, (MusObj)n));
            try
            {
                // Each step calls the private Mark2MusObj_SubMethod inside Picked, in order
                // Accent, p, mf.
                foreach (MarkType step in new[] { MarkType.Accent, MarkType.DynamicMark_p, MarkType.DynamicMark_mf })
                    Picked(() => typeof(NoteModifyingPanel).GetMethod("Mark2MusObj_SubMethod", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(panel, new object[] { step }));
            }
            finally { NoteModifyingPanel.Item2modify.Clear(); }
            // After the three toggles only Accent and p remain on the note (ledger lines ignored);
            // mf is not added beside them.
            Assert.Equal(new[] { MarkType.Accent, MarkType.DynamicMark_p }.OrderBy(a => a), n.AOIDeps_Marks.Select(a => a.Marktype).Where(a => a != MarkType.LedgerLines).OrderBy(a => a));
        }

        [Fact]
        public void TheTieToggle_OnTwoChords_TiesEqualPitchesOnly()
        {
            // Two chords, beats 1 and 2, each of C4 (middle C's line) and E4 (two lines up).
            var bar = Bars(Score.New(1, TimeSignature.TSType.a4_4, new Instruction_MakeStave()))[0];
            sbyte c4 = PitchMethods.LineOfMiddleC_CMaj(bar.GetPrevClef(1));
            // Notes are made beat by beat, C4 before E4, so chords holds C4, E4, C4, E4.
            var chords = new[] { 1, 2 }.SelectMany(beat => new[] { c4, (sbyte)(c4 - 2) }.Select(line => Automation.AddNote(bar, beat, line, Symbol.o))).ToArray();
            // toggle_Tie_Click with both chords selected: Automation.TieNotes inside the panel's safe action.
            var dud = new SafeActionObjectDud();
            // TieNotes is run between registering and deregistering the dud, as the tie toggle
            // runs it inside its action.
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(dud, UndoLevel.Unlimited, SafeActionType.ToggleMarkOnNote);
            Internal(typeof(Automation), "TieNotes", new object[] { chords });
            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(dud);
            // MIDI plays each tied pair as one half note.
            Assert.Equal("+64@24 +60@24 -64@72 -60@72", SoundTests.Notes(SoundTests.Export(1, out _, 1)[0]));
            // Read back from the saved and reopened file, ordered with Comparers.LocComparer.
            var notes = Bars(SaveThenOpen())[0]
                .MyNotes.Notes.OfType<Notehead>().OrderBy(a => a, Comparers.LocComparer).ToArray();
            // For every note, each later note it is tied to yields the line difference; a tie
            // between C4 and E4 would give 2 or -2.
            var ties = notes.SelectMany(a => notes.Where(b => b.beat > a.beat && a.IsTiedTo(b, Strictness.NeedNotBeTechnicallyTie)).Select(b => a.line - b.line));
            // Exactly two ties, both between notes on equal lines: C4 to C4 and E4 to E4.
            Assert.Equal(new[] { 0, 0 }, ties);
        }

        [Fact]
        public void TheNotePanelsRestItem_TurnsTheNoteIntoARest()
        {
            var bar = Bars(Score.New(1, TimeSignature.TSType.a4_4, new Instruction_MakeStave()))[0];
            // A single note on middle C's line at beat 1, turned into a rest by the symbol chosen
            // below.
            Notehead n = Automation.AddNote(bar, 1, PitchMethods.LineOfMiddleC_CMaj(bar.GetPrevClef(1)), Symbol.o);
            // As the symbol combo's SelectionChanged: the item's Name parsed to a Symbol, then SetSymbol.
            var made = new List<VR_Notehead>();
            // Enum.Parse with ignoreCase true turns the item's name "Rest32" into the Symbol
            // value, as the combo's handler does.
            Automation.SetSymbol(new MusObj_NoteType[] { n }, (Symbol)Enum.Parse(typeof(Symbol), "Rest32", true), ref made, out _);
            Assert.Empty(bar.MyNotes.Notes);
            // The note is gone from Notes and a rest now stands at beat 1.
            Assert.Contains(bar.MyNotes.Rests, a => a.beat == 1);
        }

        [Fact]
        public void EditDeleteOfTheUpperNoteOfAChordOnBeat1_LeavesTheLowerNote_AndUndoGivesItBack()
        {
            // Beats 2 to 4 hold A4 (c4 - 5); beat 1 holds a chord of C5 (c4 - 7, MIDI 72) and E5
            // (c4 - 9, MIDI 76).
            var bar = Bars(Score.New(1, TimeSignature.TSType.a4_4, new Instruction_MakeStave()))[0];
            sbyte c4 = PitchMethods.LineOfMiddleC_CMaj(bar.GetPrevClef(1));
            for (int beat = 2; beat <= 4; beat++)
                Automation.AddNote(bar, beat, (sbyte)(c4 - 5), Symbol.o);
            Automation.AddNote(bar, 1, (sbyte)(c4 - 7), Symbol.o);
            // e5 is kept so that only its visual can be handed to EditDelete.
            MusObj e5 = Automation.AddNote(bar, 1, (sbyte)(c4 - 9), Symbol.o);
            // E5 clicked, then Edit > Delete.
            EditDelete(new[] { e5.VR });
            // Of the exported events, only status 0x90 (note-on, channel 1) is kept; grouped by
            // time, the first group is beat 1, and its first data bytes are the pitches, sorted.
            Func<IEnumerable<byte>> beat1 = () => SoundTests.Export(1, out _, 1)[0].Where(a => a.Item2 == 0x90).GroupBy(a => a.Item1).First().Select(a => a.Item3[0]).OrderBy(a => a);
            // After deleting E5 only C5 (72) sounds on beat 1.
            Assert.Equal(new byte[] { 72 }, beat1());
            UndoHelper.Undo();
            // Undo restores E5, so beat 1 plays 72 and 76 again.
            Assert.Equal(new byte[] { 72, 76 }, beat1());
        }

        [Fact]
        public void TheNotePanelsShortHeadType_SetsAHalfNoteBackToAQuarter_ThatPlaysOneBeat_AndUndoGivesTheHalfBack()
        {
            // A C5 quarter note (c4 - 7, MIDI 72) at beat 1 of bar 1, in a two-bar score.
            var bar = Bars(Score.New(2, TimeSignature.TSType.a4_4, new Instruction_MakeStave()))[0];
            Automation.AddNote(bar, 1, (sbyte)(PitchMethods.LineOfMiddleC_CMaj(bar.GetPrevClef(1)) - 7), Symbol.o);
            // The head type items Half, then Short, as Symbol2MusObj runs them: ToHalfNoteEtc inside
            // the panel's safe action (a dud).
            foreach (Symbol s in new[] { Symbol.NoteheadHalf, Symbol.NoteheadRound })
            {
                // A fresh dud for each step, registered around ToHalfNoteEtc as Symbol2MusObj
                // wraps it.
                var panel = new SafeActionObjectDud();
                Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(panel, UndoLevel.Undo5, SafeActionType.SetSymbolFromNoteModifyingPanel);
                Automation.ToHalfNoteEtc(bar.MyNotes.Notes.ToArray(), s, out _, out _);
                Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(panel);
            }
            // After NoteheadHalf then NoteheadRound, the note's symbol is back to o, the quarter.
            Assert.Equal(Symbol.o, bar.MyNotes.Notes.Single(a => a.beat == 1).SymbolType);
            // C5 starts at tick 24 and ends at 48: 24 ticks, one beat at 24 ticks per quarter.
            Assert.Equal("+72@24 -72@48", SoundTests.Notes(SoundTests.Export(1, out _, 1)[0]));
            // One undo reverses the last step only, so the note reads as the half again.
            UndoHelper.Undo();
            // Read from Session.SessionCurrent.Doc, not from bar, after the undo.
            Assert.Equal(Symbol.NoteheadHalf, Bars(Session.SessionCurrent.Doc)[0].MyNotes.Notes.Single().SymbolType);
        }

        [Fact]
        public void Crescendo_OverThePickedBeats_IsMadeAndArranged()
        {
            // Two bars, so the crescendo can run from bar 1 into bar 2.
            var bars = Bars(Score.New(2, TimeSignature.TSType.a4_4, new Instruction_MakeStave()));
            // Insert > Marks > Crescendo: AddCrescendo_BeatPicked_Step2 for the two picked beats.
            Picked(() => Voice.GenerateCrescendo(MarkType.Crescendo, 2, 3, bars[0], bars[1], out _));
            // The ranging mark is found among bar 2's marks, the bar where it ends.
            var cresc = bars[1].MyMarks.Marks.OfType<Mark_Ranging>().Single(a => a.Marktype == MarkType.Crescendo);
            // It starts at beat 2 of bar 1 (Bar_Left) and ends at beat 3 of the right bar.
            Assert.Equal(new object[] { bars[0], 2f, 3f }, new object[] { cresc.Bar_Left, cresc.BeatFromInLeftBar, cresc.BeatToInRightBar });
            // Edit > Delete of its start text takes the whole crescendo.
            MainControl.DeleteItems(bars[0].MyMarks.TextMarks.ToArray(), true);
            // After deleting bar 1's text marks, no ranging mark or text mark is left in either
            // bar.
            Assert.Empty(bars.SelectMany(b => b.MyMarks.Marks.OfType<Mark_Ranging>().Cast<MusObj>().Concat(b.MyMarks.TextMarks)));
        }

        [Fact]
        public void SpaceInALyric_MakesTheNextSyllable_AndMinusLeavesADashToIt()
        {
            // Notes at beats 1 and 2 give the lyric line two places to land.
            var bars = Bars(Score.New(1, TimeSignature.TSType.a4_4, new Instruction_MakeStave()));
            sbyte c4 = PitchMethods.LineOfMiddleC_CMaj(bars[0].GetPrevClef(1));
            Automation.AddNote(bars[0], 1, c4, Symbol.o);
            Automation.AddNote(bars[0], 2, c4, Symbol.o);
            // AddTextMark_AssumesLegal is private; its first returned text mark is the syllable at
            // beat 1.
            var first = ((TextMark[])Internal(typeof(Automation), "AddTextMark_AssumesLegal", TextMarkType.Lyrical, bars[0].VR, 1f))[0];

            Internal(typeof(Automation), "NotifySpacePressedWhileEditingLyrics", first, new KeyCombination { key = System.Windows.Input.Key.Space });
            // Space on the first syllable adds a second one at the next note, beat 2.
            Assert.Equal("1 2", string.Join(" ", bars[0].MyMarks.TextMarks.Where(a => a.TMType == TextMarkType.Lyrical).Select(a => a.beat).OrderBy(a => a)));

            // '-' on the first syllable, whose next one now exists: a dash from the first to it.
            Internal(typeof(Automation), "NotifySpacePressedWhileEditingLyrics", first, new KeyCombination { key = System.Windows.Input.Key.OemMinus });
            // Exactly one dash mark must exist, so a second one would fail this Single call.
            var dash = bars[0].MyMarks.Marks.OfType<Mark_Ranging>().Single(a => a.Marktype == MarkType.TextMarkDash);
            // The dash runs from the first syllable's beat to the next's: 1 to 2.
            Assert.Equal(new[] { 1f, 2f }, new[] { dash.BeatFromInLeftBar, dash.BeatToInRightBar });
        }

        /// <summary>
        /// Lyric syllables in line order: bar by bar, then by beat within each bar, so ElementAt(i)
        /// is the i-th syllable of the voice.
        /// </summary>
        static IEnumerable<TextMark> Lyrics(Voice v)
        {
            return v.Bars.SelectMany(b => b.MyMarks.TextMarks.Where(a => a.TMType == TextMarkType.Lyrical).OrderBy(a => a.beat));
        }

        /// <summary>
        /// Insert > Text > Lyrics at the beat, then the words typed, the text box handing each
        /// Space and '-' on: "Hap- py" is "Hap" '-' "py".
        /// </summary>
        internal static void TypeLyrics(Bar bar, float beat, string words)
        {
            // The variable is set inside the Picked lambda, so it starts as null and is read after
            // Picked returns.
            TextMark tm = null;
            Picked(() => tm = ((TextMark[])Internal(typeof(Automation), "AddTextMark_AssumesLegal", TextMarkType.Lyrical, bar.VR, beat))[0]);
            // Words are split on single spaces; a word ending in '-' asks for a dash to the next
            // syllable.
            string[] ws = words.Split(' ');
            for (int i = 0; ; i++)
            {
                // The '-' is dropped from the text: it selects the key pressed below and is never
                // typed into the syllable.
                tm.Text = ws[i].TrimEnd('-');
                // The last word returns before any key press, so no empty syllable is left after
                // it.
                if (i == ws.Length - 1)
                    return;
                // '-' sends OemMinus and any other word sends Space; either way the program adds
                // the next syllable.
                Internal(typeof(Automation), "NotifySpacePressedWhileEditingLyrics", tm, new KeyCombination { key = ws[i].EndsWith("-") ? System.Windows.Input.Key.OemMinus : System.Windows.Input.Key.Space });
                // The new syllable is the one right after tm in the whole voice's line, so it may
                // lie in the next bar; for "Hap- py", tm moves from "Hap" to the syllable that
                // then gets "py".
                tm = Lyrics(bar.parentVoice).SkipWhile(a => a != tm).ElementAt(1);
            }
        }

        /// <summary>
        /// A new score of quarter notes in voice 1 of one stave, and the words typed from bar 1's beat.
        /// </summary>
        internal static Voice LyricLine(int noBars, float beat, string words, int voices = 1)
        {
            // The voice is voice 1 of the first stave of the first section.
            Voice v = Score.New(noBars, TimeSignature.TSType.a4_4, new Instruction_MakeStave { NoVoices = voices }).Sections[0].Music[0].Music[0];
            // One note per beat: i / 4 picks the bar and i % 4 + 1 the beat, so 8 notes fill 2
            // bars of 4/4.
            for (int i = 0; i < 4 * noBars; i++)
                Automation.AddNote(v.Bars[i / 4], i % 4 + 1, PitchMethods.LineOfMiddleC_CMaj(v.Bars[0].GetPrevClef(1)), Symbol.o);
            // Lyrics start at the given beat of bar 1 and run as far as there are words.
            TypeLyrics(v.Bars[0], beat, words);
            // Voice 1 is returned; in a two-voice stave the second voice gets no notes here.
            return v;
        }

        /// <summary>
        /// The bar's notes selected, then the note panel's tuplet choice (its SelectionChanged): each
        /// of their tuplets set to the type.
        /// </summary>
        static void ChooseTuplet(Bar bar, TupletType.Type type)
        {
            // ToArray fixes the list of tuplet types before any ChangeTupletType call alters the
            // notes; the overload is chosen by its exact parameter types.
            Picked(() => { foreach (TupletType t in bar.MyNotes.Notes.Select(a => a.GetTupType()).Distinct((m, n) => m.Equals(n, true, true, false)).ToArray())
                typeof(BarVisualRep).GetMethod("ChangeTupletType", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(TupletType), typeof(TupletType.Type) }, null).Invoke(bar.VR, new object[] { t, type }); });
        }

        /// <summary>
        /// The voice's lyric line written as TypeLyrics takes it: a '-' after each syllable a dash starts at.
        /// </summary>
        internal static string Line(Voice v)
        {
            // A syllable gets a '-' only when a dash mark in its own bar starts at its beat with
            // that bar as Bar_Left; this yields TypeLyrics' input form, e.g. "a- b".
            return string.Join(" ", Lyrics(v).Select(a => a.Text + (a.ParentBar.MyMarks.Marks.OfType<Mark_Ranging>()
                .Any(d => d.Marktype == MarkType.TextMarkDash && d.Bar_Left == a.ParentBar && d.BeatFromInLeftBar == a.beat) ? "-" : "")));
        }

        /// <summary>
        /// Runs four cases: one or two voices, each with the note panel's Delete and with Edit &gt;
        /// Delete.
        /// </summary>
        [Fact]
        public void DeletingOneSyllable_ByTheNotePanelOrEditDelete_LeavesTheRestOfTheLine_InEachVoice()
        {
            foreach (int voices in new[] { 1, 2 })
                foreach (bool editDelete in new[] { false, true })
                {
                    // Each case starts from a new two-bar score, so no case sees the previous
                    // one's edits.
                    var stave = Score.New(2, TimeSignature.TSType.a4_4, new Instruction_MakeStave { NoVoices = voices }).Sections[0].Music[0];
                    Voice v = stave.Music[0];
                    // Five notes: four in bar 1 and the fifth at beat 1 of bar 2, one per
                    // syllable.
                    for (int i = 0; i < 5; i++)
                        Automation.AddNote(v.Bars[i / 4], i % 4 + 1, PitchMethods.LineOfMiddleC_CMaj(v.Bars[0].GetPrevClef(1)), Symbol.o);
                    // Five syllables; ElementAt(2) below is "birth".
                    TypeLyrics(v.Bars[0], 1, "Hap- py birth- day to");
                    // "birth" clicked: the note panel selects it with its siblings (SetItem2modify); then
                    // the panel's Delete (Delete_Sub) or Edit > Delete (MainPage.Delete).
                    foreach (VR_MusObj vr in NoteModifyingPanel.GetSiblings(Lyrics(v).ElementAt(2).VR))
                        NoteModifyingPanel.Item2modify.Add(Tuple.Create(vr, (MusObj)vr.MusicRepresentation));
                    try
                    {
                        // The uninitialized MainPage reaches Delete without building the page.
                        if (editDelete)
                            ((FenvaRo.MainPage)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(FenvaRo.MainPage))).Delete();
                        else
                        {
                            // Delete_Sub's steps, the panel's safe action a dud.
                            var panel = new SafeActionObjectDud();
                            // The dud stands in for the panel's own action around the delete,
                            // registered before and deregistered after.
                            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(panel, UndoLevel.Unlimited, SafeActionType.DeleteMusicItemUpdateDR);
                            // Only items that MainControl.Legal2Delete accepts are passed on to
                            // DeleteItems.
                            MainControl.DeleteItems(NoteModifyingPanel.Item2modify.Select(a => a.Item2).Where(a => MainControl.Legal2Delete(a)).ToArray(), false);
                            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(panel);
                        }
                    }
                    finally { NoteModifyingPanel.Item2modify.Clear(); }
                    // Every voice of the stave is checked; with two voices the second must lose
                    // "birth" too. Only Text is joined, so dashes don't show here.
                    Assert.All(stave.Music, a => Assert.Equal("Hap py day to", string.Join(" ", Lyrics(a).Select(b => b.Text))));
                    // Undo brings "birth" back, read from the current document rather than the old
                    // stave.
                    UndoHelper.Undo();
                    Assert.All(Session.SessionCurrent.Doc.Sections[0].Music[0].Music, a => Assert.Equal("Hap py birth day to", string.Join(" ", Lyrics(a).Select(b => b.Text))));
                }
        }

        [Fact]
        public void ClearBarsOfBar1_AlsoAfterAnUndoInVoice1_OrEditDeleteOfOneDash_LeavesTheRestOfTheLyricLine_AndUndoBringsItBack()
        {
            // Twelve syllables, one per note over three bars, with dashes after Al, le, lu, sing,
            // prais and high.
            const string line = "Al- le- lu- ia sing- ing prais- es to the high- est";
            // Job 0 clears bar 1, job 1 deletes the first dash, job 2 deletes and undoes a note
            // before clearing bar 1.
            foreach (int job in new[] { 0, 1, 2 })
            {
                // Two voices, but notes only in voice 1; the lyrics typed in voice 1 are checked
                // in both voices.
                var stave = Score.New(3, TimeSignature.TSType.a4_4, new Instruction_MakeStave { NoVoices = 2 }).Sections[0].Music[0];
                Voice v = stave.Music[0];
                for (int i = 0; i < 12; i++)
                    Automation.AddNote(v.Bars[i / 4], i % 4 + 1, PitchMethods.LineOfMiddleC_CMaj(v.Bars[0].GetPrevClef(1)), Symbol.o);
                TypeLyrics(v.Bars[0], 1, line);
                if (job == 2)
                {
                    // Voice 1's first note clicked, Edit > Delete, then Undo: voice 1's bar 1 is rebuilt,
                    // and voice 2's syllables must no longer be synced with its old ones.
                    MusObj note = v.Bars[0].MyNotes.OfType<Notehead>().First();
                    EditDelete(new[] { note.VR });
                    UndoHelper.Undo();
                    // The stave is fetched again after the undo, so the clear below works on the
                    // rebuilt bars.
                    stave = Session.SessionCurrent.Doc.Sections[0].Music[0];
                }
                if (job != 1)
                {
                    // Edit > Clear Bars of bar 1 in both voices: MainControl.ClearBars' steps with the
                    // flags it sets (it registers itself, which the stand-ins can't compare).
                    Bar[] bs = stave.Music.Select(a => a.Bars[0]).ToArray();
                    var dud = new SafeActionObjectDud();
                    // The dud is registered with undo level 0 and ChangeNote2Yield around the
                    // clearing of both voices' bar 1.
                    Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(dud, 0, SafeActionType.ChangeNote2Yield);
                    foreach (Bar b in bs)
                        MainControl.ClearBar(b, false, GenMethods.ContainsAll(bs, b.GetBarsToBeMarried()), true, false, false);
                    Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(dud);
                    // Clearing bar 1 removes Al, le, lu and ia; the line from "sing-" on stays
                    // intact in both voices.
                    Assert.All(stave.Music, a => Assert.Equal("sing- ing prais- es to the high- est", Line(a)));
                }
                else
                {
                    // The dash Al-le clicked (the note panel selects its siblings), then Edit > Delete.
                    EditDelete(NoteModifyingPanel.GetSiblings(v.Bars[0].MyMarks.Marks.OfType<Mark_Ranging>().First(a => a.BeatFromInLeftBar == 1).VR));
                    // Only the Al-le dash goes: "Al" loses its '-' and every other dash is kept.
                    Assert.Equal("Al le- lu- ia sing- ing prais- es to the high- est", Line(v));
                }
                // Undo restores the full line, checked in every voice of the current document.
                UndoHelper.Undo();
                Assert.All(Session.SessionCurrent.Doc.Sections[0].Music[0].Music, a => Assert.Equal(line, Line(a)));
            }
        }

        /// <summary>
        /// Insert > Text > Text at the beat, then the text typed: a free text gets spacers from its bar on.
        /// </summary>
        internal static TextMark AddFreeText(Bar bar, float beat, string text)
        {
            // Set inside Picked's lambda and read after it returns, as in TypeLyrics.
            TextMark tm = null;
            Picked(() => tm = ((TextMark[])Internal(typeof(Automation), "AddTextMark_AssumesLegal", TextMarkType.Free, bar.VR, beat))[0]);
            tm.Text = text;
            return tm;
        }

        /// <summary>The items clicked (as the note panel holds them), then Edit > Delete (MainPage.Delete).</summary>
        internal static void EditDelete(IEnumerable<VR_MusObj> selected)
        {
            // Each visual is paired with its MusicRepresentation, the form the note panel keeps
            // its selection in.
            foreach (VR_MusObj vr in selected)
                NoteModifyingPanel.Item2modify.Add(Tuple.Create(vr, (MusObj)vr.MusicRepresentation));
            // The finally block clears Item2modify even when Delete throws, so the selection never
            // leaks into another test.
            try { ((FenvaRo.MainPage)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(FenvaRo.MainPage))).Delete(); }
            finally { NoteModifyingPanel.Item2modify.Clear(); }
        }

        /// <summary>Each bar's texts, then a '+' for each text spacer.</summary>
        internal static string Texts(Voice v)
        {
            // Bars are joined by a space, each bar's texts run together with one '+' per spacer:
            // "dolce+ +" is "dolce" plus a spacer in bar 1 and one spacer in bar 2.
            return string.Join(" ", v.Bars.Select(b => string.Concat(b.MyMarks.TextMarks.Select(a => a.Text)) + new string('+', b.MyMarks.Marks.Count(a => a.Marktype == MarkType.None_Spacer))));
        }

        [Fact]
        public void EditDeleteOfAFreeText_TakesItsSpacers_AndUndoGivesThemBack()
        {
            // One stave, two bars, no notes; the text goes at beat 2 of bar 1.
            Voice v = Score.New(2, TimeSignature.TSType.a4_4, new Instruction_MakeStave()).Sections[0].Music[0].Music[0];
            TextMark tm = AddFreeText(v.Bars[0], 2, "dolce");
            // The free text brings one spacer into each of its two bars.
            Assert.Equal("dolce+ +", Texts(v));
            EditDelete(NoteModifyingPanel.GetSiblings(tm.VR));
            // Deleting the text and its siblings leaves two empty bars, joined by a single space.
            Assert.Equal(" ", Texts(v));
            UndoHelper.Undo();
            // Read through the current document after Undo: the text and both spacers are back.
            Assert.Equal("dolce+ +", Texts(Score.Bars(Session.SessionCurrent.Doc)[0].parentVoice));
        }

        [Fact]
        public void QuarterTripletsInBar2_AndBack_UnderALyricLine_InOneVoiceOrTwo_KeepEachSyllableOnItsNote_AndMoveOnlyTheDashesOfTheMovedSyllables()
        {
            // Run once with one voice and once with two.
            foreach (int voices in new[] { 1, 2 })
            {
                // Twelve notes over bars 1 to 3, one syllable each, a dash after every syllable
                // but the last; bar 2 holds e to h.
                Voice v = LyricLine(3, 1, "a- b- c- d- e- f- g- h- i- j- k- l", voices);
                // Bar 2 to quarter triplets, then back to none; the syllables are re-snapped by SetBeat.
                Bar b2 = v.Bars[1];
                // Each loop changes bar 2 and checks the same rules after the change.
                foreach (TupletType.Type type in new[] { TupletType.Type.Quarter3, TupletType.Type.nonTuplet })
                {
                    // Plain notes report Quarter1_nonTup rather than nonTuplet, hence the mapping
                    // in the assert below.
                    ChooseTuplet(b2, type);
                    // The change is made (not refused), each syllable stays on a note of its bar, and each
                    // dash piece still runs from its own syllable to the next.
                    Assert.All(b2.MyNotes.Notes, n => Assert.Equal(type == TupletType.Type.Quarter3 ? type : TupletType.Type.Quarter1_nonTup, n.GetTupType().ToTupletType()));
                    // Taken after the change, so the beats compared are those the change left.
                    TextMark[] syl = Lyrics(v).ToArray();
                    Assert.Equal("a- b- c- d- e- f- g- h- i- j- k- l", Line(v));
                    // BeatEquals compares each syllable's beat to a note's beat, so a syllable
                    // left between notes would fail.
                    Assert.All(syl, s => Assert.Contains(s.ParentBar.MyNotes.Notes, n => n.beat.BeatEquals(s.beat)));
                    // Every dash must match a pair of consecutive syllables: Bar_Left and start
                    // beat from the left syllable, Bar_Right and end beat from the right one.
                    Assert.All(v.Bars.SelectMany(b => b.MyMarks.Marks.OfType<Mark_Ranging>()), d => Assert.Contains(syl.Zip(syl.Skip(1), (l, r) => Tuple.Create(l, r)),
                        p => p.Item1.ParentBar == d.Bar_Left && p.Item1.beat == d.BeatFromInLeftBar && p.Item2.ParentBar == d.Bar_Right && p.Item2.beat == d.BeatToInRightBar));
                }
            }
        }

        [Fact]
        public void QuarterTripletsInBar2_AndBack_KeepTheStaccatoOfANote_AndBothSharpsOfAMovedChord_AndTheirMidiPitches()
        {
            // Bar 2 of a two-bar score is the one changed.
            Bar b2 = Bars(Score.New(2, TimeSignature.TSType.a4_4, new Instruction_MakeStave()))[1];
            // D5 is eight lines above middle C (MIDI 74).
            sbyte d5 = (sbyte)(PitchMethods.LineOfMiddleC_CMaj(b2.GetPrevClef(1)) - 8);
            // D5 at beat 1 carries a staccato.
            Notehead n1 = Automation.AddNote(b2, 1, d5, Symbol.o);
            Automation.ApplyMark(MarkType.Staccato, new MusObj_NoteType[] { n1 });
            // A D#5+F#5 chord a semiquaver in, which the triplets move to 1 1/6 and back.
            foreach (sbyte line in new[] { d5, (sbyte)(d5 - 2) })
                Automation.ApplyMark(MarkType.Sharp, new MusObj_NoteType[] { Automation.AddNote(b2, 1.25f, line, Symbol.o) });
            // The tuplet change takes its notes out and adds them back.
            foreach (TupletType.Type type in new[] { TupletType.Type.Quarter3, TupletType.Type.nonTuplet })
            {
                ChooseTuplet(b2, type);
                Assert.Contains(n1.AOIDeps_Marks, a => a.Marktype == MarkType.Staccato);
                // Note-ons of the export: D5 (74), then the chord's F#5 (78) and D#5 (75); the
                // sharps must still sound after each change.
                Assert.Equal(new byte[] { 74, 78, 75 }, SoundTests.Export(1, out _, 2)[0].Where(a => a.Item2 == 0x90).Select(a => a.Item3[0]));
            }
        }

        [Fact]
        public void MinusOnASyllableOfALineWithDashes_AddsItsOneDashToTheNext()
        {
            // Four notes in bar 1 of a two-bar score, one per beat.
            var bar = Bars(Score.New(2, TimeSignature.TSType.a4_4, new Instruction_MakeStave()))[0];
            for (int i = 0; i < 4; i++)
                Automation.AddNote(bar, i + 1, PitchMethods.LineOfMiddleC_CMaj(bar.GetPrevClef(1)), Symbol.o);
            // Gives a, b, c and d with one dash from a to b.
            TypeLyrics(bar, 1, "a- b c d");
            // '-' on c, whose next syllable d exists, twice.
            for (int i = 0; i < 2; i++)
                Internal(typeof(Automation), "NotifySpacePressedWhileEditingLyrics", Lyrics(bar.parentVoice).ElementAt(2), new KeyCombination { key = System.Windows.Input.Key.OemMinus });
            // Two presses still give one dash from c to d, and no extra syllable.
            Assert.Equal("a- b c- d", Line(bar.parentVoice));
            // The bar holds exactly two dashes: a-b and c-d.
            Assert.Equal(2, bar.MyMarks.Marks.OfType<Mark_Ranging>().Count());
        }

        [Fact]
        public void ALyricDashsStemDirection_SetWithoutItsDependants_LeavesItsSyllablesDirections()
        {
            // One bar, syllables a and b, one dash between them.
            Voice v = LyricLine(1, 1, "a- b");
            var dash = v.Bars[0].MyMarks.Marks.OfType<Mark_Ranging>().Single();
            StemDirection[] before = Lyrics(v).Select(a => a.StemDirection).ToArray();
            // The flipped direction is the opposite of the dash's current one, so the change shows
            // either way.
            StemDirection flipped = dash.StemDirection == StemDirection.Up ? StemDirection.Down : StemDirection.Up;
            // As Mark_Ranging.SetTM takes a percussion mark's direction from its text: this mark only, then its AOI.
            typeof(Mark).GetMethod("SetStemDir", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(StemDirection), typeof(bool), typeof(bool), typeof(bool), typeof(UpdateType) }, null)
                .Invoke(dash, new object[] { flipped, false, true, false, UpdateType.File_IO });
            // The dash takes the new direction.
            Assert.Equal(flipped, dash.StemDirection);
            // Each syllable's direction is as it was before the call.
            Assert.Equal(before, Lyrics(v).Select(a => a.StemDirection).ToArray());
        }

        [Fact]
        public void MinusOnASyllableOfATwoVoiceLine_AfterOpenOrUndo_OrAddVoice_AddsTheNextSyllableInEachVoice_SyncedWithItsCopy()
        {
            // Job 0 saves and opens, job 1 deletes and undoes a note, job 2 starts with one voice
            // and adds the second.
            foreach (int job in new[] { 0, 1, 2 })
            {
                // Two voices from the start except for job 2, which adds its second voice later.
                Voice v = Score.New(2, TimeSignature.TSType.a4_4, new Instruction_MakeStave { NoVoices = job == 2 ? 1 : 2 }).Sections[0].Music[0].Music[0];
                for (int i = 0; i < 4; i++)
                    Automation.AddNote(v.Bars[0], i + 1, PitchMethods.LineOfMiddleC_CMaj(v.Bars[0].GetPrevClef(1)), Symbol.o);
                TypeLyrics(v.Bars[0], 1, "a- b c");
                if (job == 2)
                    AddVoice(v);
                else if (job == 0)
                {
                    SaveThenOpen();
                }
                else
                {
                    // Voice 1's first note clicked, Edit > Delete, then Undo.
                    MusObj note = v.Bars[0].MyNotes.OfType<Notehead>().First();
                    EditDelete(new[] { note.VR });
                    UndoHelper.Undo();
                }
                // Voices are read from the current document, since each job may have replaced
                // them.
                var voices = Session.SessionCurrent.Doc.Sections[0].Music[0].Music;
                // "c" clicked in voice 1 (in the added voice 2 after Add Voice), '-' pressed, then "d" typed into the new syllable.
                Voice typed = voices[job == 2 ? 1 : 0];
                // '-' on "c", the third syllable, adds a fourth syllable and a dash from c to it.
                Internal(typeof(Automation), "NotifySpacePressedWhileEditingLyrics", Lyrics(typed).ElementAt(2), new KeyCombination { key = System.Windows.Input.Key.OemMinus });
                // The new syllable is typed only in the voice that was edited.
                Lyrics(typed).ElementAt(3).Text = "d";
                // Both voices must show the same line, so the new syllable and its text reach the
                // other voice.
                Assert.All(voices, a => Assert.Equal("a- b c- d", Line(a)));
                // Each voice's bar 1 has exactly two dashes: a-b and c-d.
                Assert.All(voices, a => Assert.Equal(2, a.Bars[0].MyMarks.Marks.Count(m => m.Marktype == MarkType.TextMarkDash)));
            }
        }

        /// <summary>The musician editor's Add Voice on the voice's stave (AddVoice_Sub's steps).</summary>
        static void AddVoice(Voice v)
        {
            // The undo state is started on the voice's musician before the dud is registered, and
            // the dud is deregistered after GenerateVoice.
            var dud = new SafeActionObjectDud();
            UndoHelper.StartUndoState_HigherLevel_Muso(v.ParentMuso, SafeActionType.MusicianEditor_AddVoice);
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(dud, null, SafeActionType.MusicianEditor_AddVoice);
            v.ParentMuso.GenerateVoice(-1, TimeSignature.TSType.C, null, null, StaveType.Single);
            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(dud);
        }

        [Fact]
        public void AddVoice_OnAOneVoiceStaveWithAMetronomeMarking_GivesTheNewVoiceTheLyricsButNotTheMarkingOrItsTempo()
        {
            // Two bars of notes with syllables a, b, c and a dash from a to b.
            Voice v = LyricLine(2, 1, "a- b c");
            // Insert > Marks > Metronome Marking picked at 1:1 (AddStandaloneMark_BeatPicked with its default 4), "= 120" typed.
            Picked(() => ((List<Mark>)Internal(typeof(Automation), "AddStandaloneMark", MarkType.MetronomeMarking, v.Bars[0], 1f, true,
                Internal(typeof(Automation), "AddStandAloneMark_GetBarsToAddTo", v.Bars[0].VR, MarkType.MetronomeMarking), 4))[0].AOIDeps_TextMarks.Single().Text = "= 120");
            // The new voice is added after the marking, so it is the marking that must not be
            // copied.
            AddVoice(v);
            var voices = v.ParentMuso.Music;
            // Voice 1 keeps its one metronome marking; the new voice has none.
            Assert.Equal(new[] { 1, 0 }, voices.Select(a => a.Bars[0].MyMarks.Marks.Count(m => m.Marktype == MarkType.MetronomeMarking)));
            // Voice 1's bar 1 holds the marking's "= 120" then a, b, c; the new voice has the
            // lyrics only. Bar 2 is empty in both, hence the trailing space.
            Assert.Equal(new[] { "= 120abc ", "abc " }, voices.Select(Texts));
        }

        [Fact]
        public void SpaceOnTheLastSyllableIntoTheNextBar_ThenUndoAndRedo_SavesAFileThatOpens_WithTheNewSyllable()
        {
            // Four bars, twelve syllables over bars 1 to 3, so bar 4 has a note but no syllable.
            Voice v = LyricLine(4, 1, "a- b c- d e f- g h i- j k l");
            // "l" (3:4) clicked and Space pressed: a syllable at 4:1; then Edit > Undo and Edit > Redo.
            Internal(typeof(Automation), "NotifySpacePressedWhileEditingLyrics", Lyrics(v).Last(), new KeyCombination { key = System.Windows.Input.Key.Space });
            // The new syllable is taken away by Undo and put back by Redo before the save.
            UndoHelper.Undo();
            UndoHelper.Redo();
            // The voice is read from the saved and reopened file.
            v = Bars(SaveThenOpen())[0].parentVoice;
            // The line after opening ends with the new syllable, whose text reads "<Text>".
            Assert.Equal("a- b c- d e f- g h i- j k l <Text>", Line(v));
            // Bar 4 holds exactly one text mark, at beat 1.
            Assert.Equal(1f, v.Bars[3].MyMarks.TextMarks.Single().beat);
        }
    }
}
