using System;
using System.Linq;
using System.Reflection;
using DRWPF.ControlLibrary;
using DRWPF.HighLevel;
using DRWPF.SydeRio;
using ST.ControlLibrary;
using Xunit;

namespace FenvaRo.Tests
{
    /// <summary>
    /// The score's structure: bars, sections and key signatures, each run as MainControl runs it
    /// once its window or picker has answered (MainControl itself can't be built on the stand-ins).
    /// </summary>
    [Collection("Session")]
    public class StructureTests
    {
        static SafeActionHelper Helper => Session.SessionCurrent.SafeActionHelper_Global;

        /// <summary>
        /// As AddBars_OnBeatPicked: the window's picker starts at the metre of the bar the new bars
        /// follow, and the bars are added under an all-voices undo step.
        /// </summary>
        static void AddBars(int noBars, int insertAt, BeatPickerModeLocation loc)
        {
            Section s = Session.SessionCurrent.LoadedSection;
            var dud = new SafeActionObjectDud();
            UndoHelper.StartUndoState_HigherLevel_AllVoices(SafeActionType.AddBarSA_SafeAction);
            Helper.RegisterSafeAction(dud, null, SafeActionType.AddBarSA_SafeAction);
            s.AddBars(noBars, insertAt, s.Music[0].Music[0].Bars[Math.Max(insertAt - 1, 0)].TimeSig, loc);
            Helper.DeRegisterSafeAction(dud);
        }

        static string Metres(Voice v)
        {
            return string.Join(" ", v.Bars.Select(b => b.BarNumber + ":" + b.TimeSig.MyType + ":" + b.MyNotes.Rests.Count));
        }

        [Fact]
        public void AddBars_AtTheEndInTheMiddleAndAtTheStart_KeepTheMetreAndTheFirstClef_AndCountAsAChange()
        {
            var doc = Score.New(2, TimeSignature.TSType.a3_4, new Instruction_MakeStave(), new Instruction_MakeStave());
            AddBars(1, 2, BeatPickerModeLocation.After);
            AddBars(2, 1, BeatPickerModeLocation.StartOfThirdOfFirstBar);
            Session.SessionCurrent.Serialiser.ChangesMadeSinceLastSave = false;
            AddBars(1, 0, BeatPickerModeLocation.StartOfFirstThirdOfFirstBar);

            foreach (Musician_Silverlight stave in doc.Sections[0].Music)
            {
                Voice v = stave.Music[0];
                Assert.Equal("0:a3_4:3 1:a3_4:3 2:a3_4:3 3:a3_4:3 4:a3_4:3 5:a3_4:3", Metres(v));
                Assert.True(v.Bars.Take(5).All(b => b.NextBar == v.Bars[b.BarNumber + 1]));
                Assert.Equal(MarkType.Barline_Final, v.Bars[5].GetRightBarline().Marktype);
                Assert.Contains(v.Bars[0].MyMarks.Marks, a => a.Marktype.IsClef());
                Assert.DoesNotContain(v.Bars[1].MyMarks.Marks, a => a.Marktype.IsClef());
            }
            Assert.True(Session.SessionCurrent.Serialiser.ChangesMadeSinceLastSave);
        }

        [Fact]
        public void BlankCopyOfTheSection_ThenSwitchingToIt_KeepsTheUndoHistory()
        {
            var doc = Score.New(2, TimeSignature.TSType.a4_4, new Instruction_MakeStave());
            Bar bar = Score.Bars(doc)[1];
            Automation.AddNote(bar, 1, PitchMethods.LineOfMiddleC_CMaj(bar.GetPrevClef(1)), Symbol.o);

            // As CopyBlankSection_Sub, then SetSection.
            var dud = new SafeActionObjectDud();
            UndoHelper.StartUndoState_HigherLevel_Document(SafeActionType.NewSection);
            Helper.RegisterSafeAction(dud, null, SafeActionType.NewSection);
            Section copy = doc.DuplicateSectionBlank_Unsafe(doc.Sections[0], null, true);
            Helper.DeRegisterSafeAction(dud);
            UndoHelper.StartUndoState_HigherLevel(UndoLevel.DoNothing, new[] { doc.Sections[0].GetLocationDoc_Doc() }, SafeActionType.SectionChangeViaControl);
            Helper.RegisterSafeAction(dud, default, SafeActionType.SectionChangeViaControl);
            Session.SessionCurrent.LoadedSection = copy;
            Helper.DeRegisterSafeAction(dud);

            Assert.Equal(new[] { "Section 2" }, doc.Sections.Skip(1).Select(a => a.Name));
            Assert.Empty(copy.Music[0].Music[0].Bars.SelectMany(a => a.MyNotes.Notes));
            object history = typeof(UndoHelper).GetField("UndoRollbacks", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal(3, (int)history.GetType().GetProperty("Length").GetValue(history));
            Assert.Equal(UndoLevel.SectionSwitched, UndoHelper.PeekNextUndo);
        }

        [Fact]
        public void KeySignature_InsideANote_AsksWhetherToSplit_AndOtherwiseGoesOnToTheNextNote()
        {
            var doc = Score.New(3, TimeSignature.TSType.a4_4, new Instruction_MakeStave());
            Bar bar = Score.Bars(doc)[1];
            Notehead n = Automation.AddNote(bar, 1, PitchMethods.LineOfMiddleC_CMaj(bar.GetPrevClef(1)), Symbol.o);
            Automation.ToHalfNoteEtc(new MusObj_NoteType[] { n }, Symbol.o_2, out _, out _);

            // As AddKS_BeatPicked on beat 2: the split question is asked; No puts the key on beat 3.
            object[] split = { MarkType.Key, bar, 1, 2f, null, null, null, null };
            typeof(Automation).GetMethod("AddKSOrClef_DetermineSplitParameter", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, split);
            Assert.Equal(new object[] { 3f, YesNoWindowResponse.Asking, 1, true }, split.Skip(4));
            var dud = new SafeActionObjectDud();
            Helper.RegisterSafeAction(dud, null, SafeActionType.AllOptions_AddKeySig);
            typeof(Automation).GetMethod("AddKeySignature", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { KeySigType.G_e, bar, 1, 3f, false });
            Helper.DeRegisterSafeAction(dud);

            Assert.Equal(new[] { KeySigType.C_a, KeySigType.G_e }, new[] { 2f, 3f }.Select(a => bar.KeySigManager.GetKSType(a)).ToArray());
            Assert.Equal("1 3 4", string.Join(" ", bar.MyNotes.Notes.Concat<MusObj_NoteType>(bar.MyNotes.Rests).Select(a => a.beat).OrderBy(a => a)));
            Assert.Equal(KeySigType.G_e, bar.NextBar.KeySigManager.GetKSType(1));
        }
    }
}
