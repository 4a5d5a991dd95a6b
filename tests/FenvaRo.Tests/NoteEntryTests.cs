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
    /// Score): copy, cut and paste, and lyrics.
    /// </summary>
    [Collection("Session")]
    public class NoteEntryTests
    {
        [Fact]
        public void CopyThenPaste_PutsTheNotesWithTheirMarkAtThePickedBeat()
        {
            var bars = Bars(Score.New(2, TimeSignature.TSType.a4_4, new Instruction_MakeStave()));
            sbyte c4 = PitchMethods.LineOfMiddleC_CMaj(bars[0].GetPrevClef(1));
            Notehead n1 = Automation.AddNote(bars[0], 1, c4, Symbol.o);
            Automation.AddNote(bars[0], 2, (sbyte)(c4 - 2), Symbol.o);
            Automation.ApplyMark(MarkType.Staccato, new MusObj_NoteType[] { n1 });

            CopyHelper ch = Session.SessionCurrent.CopyHelper_Global;
            ch.Copy(bars[0].MyNotes.Notes.ToArray());
            // As MainControl.Paste's beat pick runs CopyHelper.Paste: inside the picker's safe action,
            // the one voice's items pasted at the picked bar and beat (Paste then selects them in the
            // note panel, a WPF control the stand-ins can't build).
            Picked(() => ch.Paste_Sub(bars[1], 3, ch.Clipboard.ToArray()));

            Assert.Equal("3:" + c4 + " 4:" + (c4 - 2), string.Join(" ", bars[1].MyNotes.Notes.Select(a => a.beat + ":" + a.line)));
            Assert.Contains(bars[1].MyNotes.Notes[0].AOIDeps_Marks, a => a.Marktype == MarkType.Staccato);
            Assert.Equal(2, bars[0].MyNotes.Notes.Count);
        }

        [Fact]
        public void Cut_RemovesTheNotesAndKeepsThemToPaste()
        {
            var bars = Bars(Score.New(1, TimeSignature.TSType.a4_4, new Instruction_MakeStave()));
            sbyte c4 = PitchMethods.LineOfMiddleC_CMaj(bars[0].GetPrevClef(1));
            Automation.AddNote(bars[0], 1, c4, Symbol.o);
            Automation.AddNote(bars[0], 2, c4, Symbol.o);

            Automation.Cut(bars[0].MyNotes.Notes.ToArray());

            Assert.Empty(bars[0].MyNotes.Notes);
            Assert.Equal("1 2 3 4", string.Join(" ", bars[0].MyNotes.Rests.Select(a => a.beat)));
            Assert.Equal(2, Session.SessionCurrent.CopyHelper_Global.Clipboard.Count);
        }

        [Fact]
        public void TheFDynamic_IsAMarkBesideTheAccent()
        {
            var bar = Bars(Score.New(1, TimeSignature.TSType.a4_4, new Instruction_MakeStave()))[0];
            Notehead n = Automation.AddNote(bar, 1, PitchMethods.LineOfMiddleC_CMaj(bar.GetPrevClef(1)), Symbol.o);
            // The note panel's Accent and f toggles (Mark2MusObj).
            Automation.ApplyMark(MarkType.Accent, new MusObj_NoteType[] { n });
            Automation.ApplyMark(MarkType.DynamicMark_f, new MusObj_NoteType[] { n });
            Assert.Single(n.AOIDeps_Marks, a => a.Marktype == MarkType.Accent);
            Assert.Single(n.AOIDeps_Marks, a => a.Marktype == MarkType.DynamicMark_f);
        }

        [Fact]
        public void Crescendo_OverThePickedBeats_IsMadeAndArranged()
        {
            var bars = Bars(Score.New(2, TimeSignature.TSType.a4_4, new Instruction_MakeStave()));
            // Insert > Marks > Crescendo: AddCrescendo_BeatPicked_Step2 for the two picked beats.
            Picked(() => Voice.GenerateCrescendo(MarkType.Crescendo, 2, 3, bars[0], bars[1], out _));
            var cresc = bars[1].MyMarks.Marks.OfType<Mark_Ranging>().Single(a => a.Marktype == MarkType.Crescendo);
            Assert.Equal(new object[] { bars[0], 2f, 3f }, new object[] { cresc.Bar_Left, cresc.BeatFromInLeftBar, cresc.BeatToInRightBar });
        }

        [Fact]
        public void SpaceInALyric_MakesTheNextSyllable_AndMinusLeavesADashToIt()
        {
            var bars = Bars(Score.New(1, TimeSignature.TSType.a4_4, new Instruction_MakeStave()));
            sbyte c4 = PitchMethods.LineOfMiddleC_CMaj(bars[0].GetPrevClef(1));
            Automation.AddNote(bars[0], 1, c4, Symbol.o);
            Automation.AddNote(bars[0], 2, c4, Symbol.o);
            var first = ((TextMark[])Internal(typeof(Automation), "AddTextMark_AssumesLegal", TextMarkType.Lyrical, bars[0].VR, 1f))[0];

            Internal(typeof(Automation), "NotifySpacePressedWhileEditingLyrics", first, new KeyCombination { key = System.Windows.Input.Key.Space });
            Assert.Equal("1 2", string.Join(" ", bars[0].MyMarks.TextMarks.Where(a => a.TMType == TextMarkType.Lyrical).Select(a => a.beat).OrderBy(a => a)));

            // '-' on the first syllable, whose next one now exists: a dash from the first to it.
            Internal(typeof(Automation), "NotifySpacePressedWhileEditingLyrics", first, new KeyCombination { key = System.Windows.Input.Key.OemMinus });
            var dash = bars[0].MyMarks.Marks.OfType<Mark_Ranging>().Single(a => a.Marktype == MarkType.TextMarkDash);
            Assert.Equal(new[] { 1f, 2f }, new[] { dash.BeatFromInLeftBar, dash.BeatToInRightBar });
        }
    }
}
