/*
 * Tests the score model by driving the program's own code against the shared session. Most tests
 * first make a document with Score.New, which also makes it the session's loaded document, and
 * then edit it through Automation, MainControl or the safe-action helpers. Afterwards they check
 * bars, rests, marks, undo state or a project file written and read back. Notes turns a bar's
 * notes into a string, so one assertion can compare a whole bar. WithVersion and Read build raw
 * project files, so the file's version check can be tested without a real score.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
    /// The score model through the program's own code (documents made as the start makes them, see
    /// Score): new documents, notes, rests, ties and marks, the project file and undo.
    /// </summary>
    [Collection("Session")]
    public class ScoreModelTests
    {
        static string Notes(Bar b)
        {
            // Only MyNotes.Notes is read, so rests are left out, and an empty bar gives an empty
            // string; each note appears as beat:line:symbol number, in list order.
            return string.Join(" ", b.MyNotes.Notes.Select(a => a.beat + ":" + a.line + ":" + (int)a.SymbolType));
        }

        [Fact]
        public void NewDocument_FromTheNewDocumentWindowAndFromTheDefaults()
        {
            var doc = Score.New(2, TimeSignature.TSType.a3_4, new Instruction_MakeStave(), new Instruction_MakeStave());
            Assert.Equal(2, doc.Sections[0].Music.Count);
            foreach (Bar b in Bars(doc, 0).Concat(Bars(doc, 1)))
            {
                // Each bar must be found in its voice's list at its own BarNumber.
                Assert.Same(b, b.parentVoice.Bars[b.BarNumber]);
                // A new 3/4 bar with no notes holds one rest for each beat, on beats 1, 2 and 3.
                Assert.Equal("1 2 3", string.Join(" ", b.MyNotes.Rests.Select(a => a.beat)));
            }
            Assert.Same(doc.Sections[0], Session.SessionCurrent.LoadedSection);

            // The welcome page closed: SetDocument_Safe_Step2 loads the defaults, unchanged (no undo
            // error), and undo works afterwards.
            var def = Score.Load(Document_Silverlight.FromDefaults);
            // The defaults document has four 4/4 bars, unlike the two-bar 3/4 document made above.
            Assert.Equal(4, Bars(def, 0).Count);
            Assert.Equal(TimeSignature.TSType.a4_4, Bars(def, 0)[0].TimeSig.MyType);
            Assert.NotNull(def.S.PublishSettings);
            Assert.False(Session.SessionCurrent.Serialiser.ChangesMadeSinceLastSave);
            // Undo must take this note away; the check reads the bar back through
            // Session.SessionCurrent.Doc rather than through def.
            Automation.AddNote(Bars(def, 0)[1], 2, PitchMethods.LineOfMiddleC_CMaj(Bars(def, 0)[1].GetPrevClef(1)), Symbol.o);
            UndoHelper.Undo();
            Assert.Empty(Bars(Session.SessionCurrent.Doc, 0)[1].MyNotes.Notes);
        }

        [Fact]
        public void NotesARestAndAMark_ThenSaveAndOpenGivesTheSameScore()
        {
            var doc = Score.New(2, TimeSignature.TSType.a4_4, new Instruction_MakeStave());
            var bars = Bars(doc, 0);
            // The line of middle C depends on the clef in force at beat 1 of the first bar.
            sbyte c4 = PitchMethods.LineOfMiddleC_CMaj(bars[0].GetPrevClef(1));
            Automation.AddNote(bars[0], 1, c4, Symbol.o);
            Notehead from = Automation.AddNote(bars[0], 3, c4, Symbol.o);
            Notehead to = Automation.AddNote(bars[1], 1, c4, Symbol.o);
            // Making the beat-3 note a half (o_2) fills beats 3 and 4, so bar 1's only rest is
            // left on beat 2.
            Automation.ToHalfNoteEtc(new MusObj_NoteType[] { from, to }, Symbol.o_2, out _, out _);
            Automation.ApplyMark(MarkType.Staccato, new MusObj_NoteType[] { from });

            Assert.Equal("1:" + c4 + ":" + (int)Symbol.o + " 3:" + c4 + ":" + (int)Symbol.o_2, Notes(bars[0]));
            Assert.Equal(new float[] { 2 }, bars[0].MyNotes.Rests.Select(a => a.beat));
            Assert.Contains(from.AOIDeps_Marks, a => a.Marktype == MarkType.Staccato);

            var file = new MemoryStream();
            Serialisation.WriteProjectFile(Session.SessionCurrent.Serialiser.SModel, doc, file);
            var read = IOManager.OpenProject_FromFile(Session.SessionCurrent, file.ToArray(), "x", null, out string failed);
            Assert.Null(failed);
            Assert.Equal(Notes(bars[0]), Notes(Bars(read, 0)[0]));
            Assert.Equal(Notes(bars[1]), Notes(Bars(read, 0)[1]));
            // Index 1 is the beat-3 note, the one given the staccato; this relies on the read bar
            // keeping the notes in beat order.
            Assert.Contains(Bars(read, 0)[0].MyNotes.Notes[1].AOIDeps_Marks, a => a.Marktype == MarkType.Staccato);
        }

        [Fact]
        public void Undo_RemovesTheNoteAddedInALaterBar_AndRedoPutsItBack()
        {
            var doc = Score.New(3, TimeSignature.TSType.a4_4, new Instruction_MakeStave(), new Instruction_MakeStave());
            sbyte c4 = PitchMethods.LineOfMiddleC_CMaj(Bars(doc, 1)[0].GetPrevClef(1));
            // The flag is cleared first, so the assertion below can only pass if AddNote set it.
            Session.SessionCurrent.Serialiser.ChangesMadeSinceLastSave = false;
            Automation.AddNote(Bars(doc, 1)[2], 2, c4, Symbol.o);
            Assert.True(Session.SessionCurrent.Serialiser.ChangesMadeSinceLastSave);
            Assert.True(UndoHelper.UndoOperationsAvailable);

            UndoHelper.Undo();
            Assert.Empty(Bars(Session.SessionCurrent.Doc, 1)[2].MyNotes.Notes);
            // After undo, the third bar of the second stave is back to four rests, one for each
            // 4/4 beat.
            Assert.Equal(4, Bars(Session.SessionCurrent.Doc, 1)[2].MyNotes.Rests.Count);
            UndoHelper.Redo();
            Assert.Equal("2:" + c4 + ":" + (int)Symbol.o, Notes(Bars(Session.SessionCurrent.Doc, 1)[2]));
            // Redo must also leave the bars linked: bar 2's NextBar is bar 3.
            Assert.Same(Bars(Session.SessionCurrent.Doc, 1)[1].NextBar, Bars(Session.SessionCurrent.Doc, 1)[2]);
        }

        [Fact]
        public void CloneList_Deep_GivesCopiesOfTheRests_NotTheRestsThemselves()
        {
            var doc = Score.New(1, TimeSignature.TSType.a4_4, new Instruction_MakeStave());
            var rests = Bars(doc, 0)[0].MyNotes.Rests;
            // Each copy must keep its rest's beat but must not be found among the original rests.
            Rest[] copies = GenMethods_More.CloneList_Deep(rests);
            Assert.Equal(rests.Select(a => a.beat), copies.Select(a => a.beat));
            Assert.All(copies, a => Assert.DoesNotContain(a, rests));
        }

        [Fact]
        public void ReplacingARestInTheRests_ReplacesItInTheBarsSortedNotes()
        {
            var doc = Score.New(1, TimeSignature.TSType.a4_4, new Instruction_MakeStave());
            var notes = Bars(doc, 0)[0].MyNotes;
            Rest old = notes.Rests[0], with = (Rest)old.DeepClone();
            // Assigning through the Rests indexer must also change what the bar's Contains finds,
            // both when replacing a rest and when putting the old one back.
            notes.Rests[0] = with;
            Assert.True(notes.Contains(with));
            Assert.False(notes.Contains(old));
            notes.Rests[0] = old;
            Assert.True(notes.Contains(old));
        }

        static Document_Silverlight Read(Session sess, byte[] file, out string failedMessage)
        {
            return IOManager.OpenProject_FromFile(sess, file, "x", null, out failedMessage);
        }

        /// <summary>
        /// BinaryWriter writes the int as four little-endian bytes and then the body bytes
        /// unchanged, so the result is a version number followed by the body.
        /// </summary>
        static byte[] WithVersion(int version, byte[] body)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(version);
            w.Write(body);
            return ms.ToArray();
        }

        [Fact]
        public void ProjectFile_NewerVersionIsRefused_AndAnUnreadableOneFails()
        {
            // A separate Session is given to the reader, so these bad files are read into a
            // session other than the one holding the loaded document.
            var sess = new Session(true);
            string failed;

            // A version one above ProjectFileVersion gets the "newer" message; version 0, and the
            // current version followed by a body of 0xFF bytes, both get the general failure
            // message. Each of the three reads returns null.
            Assert.Null(Read(sess, WithVersion(Serialisation.ProjectFileVersion + 1, new byte[8]), out failed));
            Assert.Equal(Messages.ReadFile_FileVersionIsNewerThanReadable, failed);

            Assert.Null(Read(sess, WithVersion(0, new byte[8]), out failed));
            Assert.Equal(Messages.ReadFile_Failed, failed);

            Assert.Null(Read(sess, WithVersion(Serialisation.ProjectFileVersion, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }), out failed));
            Assert.Equal(Messages.ReadFile_Failed, failed);
        }

        [Fact]
        public void BarlineClefTimeSignatureAndVolta_AsTheirPickersMakeThem()
        {
            var doc = Score.New(4, TimeSignature.TSType.a4_4, new Instruction_MakeStave(), new Instruction_MakeStave());
            var sec = doc.Sections[0];

            // The pick is on bar 2 of stave 1 at beat 5, one past a 4/4 bar's four beats, yet the
            // loop below expects the repeat barline on both staves.
            Picked(() => MainControl.ChangeBarline_BeatPicked(MarkType.Barline_Repeat_Back, Tuple.Create(Bars(doc, 0)[1].VR, 5f)));
            foreach (int stave in new[] { 0, 1 })
                Assert.Contains(Bars(doc, stave)[1].MyMarks.Marks, a => a.Marktype == MarkType.Barline_Repeat_Back);

            // The bass clef is added only to the second stave's music, so from bar 3 the second
            // stave reads bass clef while the first stave does not.
            Picked(() => Internal(typeof(Automation), "AddClef", MarkType.ClefBass, 2, 1f, false, sec.Music[1]));
            Assert.Equal(MarkType.ClefBass, Bars(doc, 1)[2].GetPrevClef(2).Marktype);
            Assert.NotEqual(MarkType.ClefBass, Bars(doc, 0)[2].GetPrevClef(2).Marktype);

            // Only stave 1's bar 4 is passed, and the call is not wrapped in Picked, yet both
            // staves' bar 4 must become 3/4 with three rests.
            MainControl.ChangeTimeSignature(new[] { Bars(doc, 0)[3].VR }, new TimeSignature(TimeSignature.TSType.a3_4), true);
            foreach (int stave in new[] { 0, 1 })
            {
                Assert.Equal(TimeSignature.TSType.a3_4, Bars(doc, stave)[3].TimeSig.MyType);
                Assert.Equal("1 2 3", string.Join(" ", Bars(doc, stave)[3].MyNotes.Rests.Select(a => a.beat)));
            }

            // A volta made at bar 3 must show as a Volta text mark on bar 3 of both staves.
            Picked(() => MainControl.GenerateVolta_Unsafe(2, 2));
            foreach (int stave in new[] { 0, 1 })
                Assert.Contains(Bars(doc, stave)[2].MyMarks.TextMarks, a => a.TMType == TextMarkType.Volta);
        }

        [Fact]
        public void RemoveBars_TakesTheBarFromEveryStave_AndRenumbersTheRest()
        {
            var doc = Score.New(4, TimeSignature.TSType.a4_4, new Instruction_MakeStave(), new Instruction_MakeStave());
            sbyte c4 = PitchMethods.LineOfMiddleC_CMaj(Bars(doc, 0)[0].GetPrevClef(1));
            Automation.AddNote(Bars(doc, 0)[2], 1, c4, Symbol.o);
            // Removing bar 2 renumbers the remaining bars 0 to 2 and relinks them, so the note
            // added to old bar 3 is now at index 1.
            MainControl.RemoveBars_SafeUndoable(new[] { Bars(doc, 0)[1] });
            foreach (int stave in new[] { 0, 1 })
            {
                var bars = Bars(doc, stave);
                Assert.Equal(new[] { 0, 1, 2 }, bars.Select(a => a.BarNumber));
                Assert.Same(bars[1], bars[0].NextBar);
                Assert.Same(bars[2], bars[1].NextBar);
            }
            Assert.Single(Bars(doc, 0)[1].MyNotes.Notes);
        }

        [Fact]
        public void AStaveNameEdit_StartedWhileAVoiceNamesBumpIsPending_RunsTheOldBumpOnce_AndANestedSafeActionThenRunsItsOwn()
        {
            Score.New(1, TimeSignature.TSType.a4_4, new Instruction_MakeStave());
            // The safety net is the helper whose pending bump action is under test.
            var net = Session.SessionCurrent.SafeActionHelper_SafetyNet;
            var ran = new List<string>();
            // Each text box's NotifyEditStart arms its bump around opening its undo state; the voice name's edit never ended.
            foreach (string box in new[] { "voice name", "stave name" })
            {
                // Arming the stave name's bump while the voice name's bump is still pending must
                // not lose either one.
                net.SetBumpAction_Step1(() => ran.Add(box), SafeActionType.StaveNameTextBoxUndoWrapper);
                net.SetBumpAction_Step2();
            }
            // A safe action registered inside another offers the pending bump, which runs and is cleared.
            Picked(() => { var dud = new SafeActionObjectDud(); Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(dud, null, SafeActionType.ToggleMarkOnNote); Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(dud); });
            // Both bumps have run exactly once, in the order they were armed, when the nested safe
            // action was registered inside the one that Picked opened.
            Assert.Equal(new[] { "voice name", "stave name" }, ran);
        }
    }
}
