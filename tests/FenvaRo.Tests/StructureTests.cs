/*
 * Exercises score-structure edits by calling the same entry points the editor's handlers use, then
 * checking bars, marks, notes, saved files and undo. The edits are adding and removing bars,
 * copying a section, adding key signatures, clefs, barlines and voltas, inserting a stave,
 * changing a time signature and deleting a voice. Each test starts from a new score built by
 * Score.New or NoteEntryTests.LyricLine and reaches it through Session.SessionCurrent, which all
 * tests share; the Session collection keeps xUnit from running them in parallel. Edits not made
 * through a handler are wrapped by hand: open an undo step, register a SafeActionObjectDud with
 * the global SafeActionHelper, run the edit, deregister the dud. Handlers on MainControl and
 * NoteModifyingPanel run on uninitialised instances, with private members reached by reflection.
 */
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
        /// <summary>
        /// Read anew on each use, so it follows whichever session is current; every hand-wrapped
        /// edit below registers and deregisters its dud here.
        /// </summary>
        static SafeActionHelper Helper => Session.SessionCurrent.SafeActionHelper_Global;

        /// <summary>
        /// As AddBars_OnBeatPicked: the window's picker starts at the metre of the bar the new bars
        /// follow, and the bars are added under an all-voices undo step.
        /// </summary>
        static void AddBars(int noBars, int insertAt, BeatPickerModeLocation loc)
        {
            // Bars go into whatever section is loaded, so a score must already have been built;
            // the metre offered comes from stave 1's first voice only.
            Section s = Session.SessionCurrent.LoadedSection;
            var dud = new SafeActionObjectDud();
            // The undo step is opened before the safe action is registered, and the dud stays
            // registered only while Section.AddBars runs.
            UndoHelper.StartUndoState_HigherLevel_AllVoices(SafeActionType.AddBarSA_SafeAction);
            Helper.RegisterSafeAction(dud, null, SafeActionType.AddBarSA_SafeAction);
            // insertAt - 1 is the bar the new ones follow; Math.Max clamps it to 0 for an
            // insertion at the start, so AddBars(1, 0, ...) takes bar 0's metre, and AddBars(1, 2,
            // ...) takes bar 1's.
            s.AddBars(noBars, insertAt, s.Music[0].Music[0].Bars[Math.Max(insertAt - 1, 0)].TimeSig, loc);
            Helper.DeRegisterSafeAction(dud);
        }

        static string Metres(Voice v)
        {
            // Each bar becomes number:metre:rest count, space-separated, so one string compare
            // checks numbering, metre and fill at once; an empty 3/4 bar 0 gives "0:a3_4:3".
            return string.Join(" ", v.Bars.Select(b => b.BarNumber + ":" + b.TimeSig.MyType + ":" + b.MyNotes.Rests.Count));
        }

        [Fact]
        public void AddBars_AtTheEndInTheMiddleAndAtTheStart_KeepTheMetreAndTheFirstClef_AndCountAsAChange()
        {
            // Two bars on two staves in 3/4. The three calls append one bar after bar 1, insert
            // two at index 1, then one at index 0: 2 + 1 + 2 + 1 = 6 bars, numbered 0 to 5.
            var doc = Score.New(2, TimeSignature.TSType.a3_4, new Instruction_MakeStave(), new Instruction_MakeStave());
            AddBars(1, 2, BeatPickerModeLocation.After);
            AddBars(2, 1, BeatPickerModeLocation.StartOfThirdOfFirstBar);
            // Cleared just before the last insertion, so the final assertion shows that the
            // insertion at the start marks the document changed on its own.
            Session.SessionCurrent.Serialiser.ChangesMadeSinceLastSave = false;
            AddBars(1, 0, BeatPickerModeLocation.StartOfFirstThirdOfFirstBar);

            foreach (Musician_Silverlight stave in doc.Sections[0].Music)
            {
                Voice v = stave.Music[0];
                // Old and new bars alike keep 3/4 and hold three rests, in both staves.
                Assert.Equal("0:a3_4:3 1:a3_4:3 2:a3_4:3 3:a3_4:3 4:a3_4:3 5:a3_4:3", Metres(v));
                // The NextBar links must run through the list in order after the insertions; the
                // last bar is skipped as it has no successor to compare.
                Assert.True(v.Bars.Take(5).All(b => b.NextBar == v.Bars[b.BarNumber + 1]));
                // The final barline ends up on the new last bar rather than staying on a bar in
                // the middle.
                Assert.Equal(MarkType.Barline_Final, v.Bars[5].GetRightBarline().Marktype);
                // After the insertion at index 0 the old first bar sits at index 1: the clef must
                // have moved to the new bar 0 and not be left on it.
                Assert.Contains(v.Bars[0].MyMarks.Marks, a => a.Marktype.IsClef());
                Assert.DoesNotContain(v.Bars[1].MyMarks.Marks, a => a.Marktype.IsClef());
            }
            Assert.True(Session.SessionCurrent.Serialiser.ChangesMadeSinceLastSave);
        }

        [Fact]
        public void BlankCopyOfTheSection_ThenSwitchingToIt_KeepsTheUndoHistory()
        {
            var doc = Score.New(2, TimeSignature.TSType.a4_4, new Instruction_MakeStave());
            // The second bar; its note gives the blank copy something it must not carry over.
            Bar bar = Score.Bars(doc)[1];
            Automation.AddNote(bar, 1, PitchMethods.LineOfMiddleC_CMaj(bar.GetPrevClef(1)), Symbol.o);

            // As CopyBlankSection_Sub, then SetSection.
            var dud = new SafeActionObjectDud();
            UndoHelper.StartUndoState_HigherLevel_Document(SafeActionType.NewSection);
            Helper.RegisterSafeAction(dud, null, SafeActionType.NewSection);
            // The arguments are passed as the handler passes them; the copy is checked below to
            // hold no notes although its source does.
            Section copy = doc.DuplicateSectionBlank_Unsafe(doc.Sections[0], null, true);
            Helper.DeRegisterSafeAction(dud);
            // A second step, DoNothing level, naming section 0, the section being left, opened
            // before LoadedSection is switched to the copy.
            UndoHelper.StartUndoState_HigherLevel(UndoLevel.DoNothing, new[] { doc.Sections[0].GetLocationDoc_Doc() }, SafeActionType.SectionChangeViaControl);
            Helper.RegisterSafeAction(dud, default, SafeActionType.SectionChangeViaControl);
            Session.SessionCurrent.LoadedSection = copy;
            Helper.DeRegisterSafeAction(dud);

            Assert.Equal(new[] { "Section 2" }, doc.Sections.Skip(1).Select(a => a.Name));
            Assert.Empty(copy.Music[0].Music[0].Bars.SelectMany(a => a.MyNotes.Notes));
            // UndoRollbacks is private and static, so its length is read by reflection: the switch
            // to the new section must not have emptied the history, which still holds 3 entries.
            object history = typeof(UndoHelper).GetField("UndoRollbacks", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal(3, (int)history.GetType().GetProperty("Length").GetValue(history));
            // The next undo is the section switch itself, the last step opened.
            Assert.Equal(UndoLevel.SectionSwitched, UndoHelper.PeekNextUndo);
        }

        [Fact]
        public void KeySignature_InsideANote_AsksWhetherToSplit_AndOtherwiseGoesOnToTheNextNote()
        {
            var doc = Score.New(3, TimeSignature.TSType.a4_4, new Instruction_MakeStave());
            Bar bar = Score.Bars(doc)[1];
            Notehead n = Automation.AddNote(bar, 1, PitchMethods.LineOfMiddleC_CMaj(bar.GetPrevClef(1)), Symbol.o);
            // Symbol.o_2 makes the note on beat 1 a half note, so it covers beat 2, where the key
            // is asked for.
            Automation.ToHalfNoteEtc(new MusObj_NoteType[] { n }, Symbol.o_2, out _, out _);

            // As AddKS_BeatPicked on beat 2: the split question is asked; No puts the key on beat 3.
            object[] split = { MarkType.Key, bar, 1, 2f, null, null, null, null };
            // Invoke writes out parameters back into the array it was given, which is why the
            // array is kept in a variable and read after the call.
            typeof(Automation).GetMethod("AddKSOrClef_DetermineSplitParameter", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, split);
            // Beat 2 lies inside the half note from beat 1, so the fallback beat is 3, where it
            // ends, and the answer is still being asked.
            Assert.Equal(new object[] { 3f, YesNoWindowResponse.Asking, 1, true }, split.Skip(4));
            var dud = new SafeActionObjectDud();
            Helper.RegisterSafeAction(dud, null, SafeActionType.AllOptions_AddKeySig);
            // The No path: AddKeySignature is called straight at the fallback beat 3 with false,
            // under a registered dud.
            typeof(Automation).GetMethod("AddKeySignature", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { KeySigType.G_e, bar, 1, 3f, false });
            Helper.DeRegisterSafeAction(dud);

            // Beat 2 still reads C and beat 3 reads G, so the key took effect only where the note
            // ends.
            Assert.Equal(new[] { KeySigType.C_a, KeySigType.G_e }, new[] { 2f, 3f }.Select(a => bar.KeySigManager.GetKSType(a)).ToArray());
            // Notes and rests sit on beats 1, 3 and 4 only: the half note was left whole, not cut
            // at beat 2.
            Assert.Equal("1 3 4", string.Join(" ", bar.MyNotes.Notes.Concat<MusObj_NoteType>(bar.MyNotes.Rests).Select(a => a.beat).OrderBy(a => a)));
            // The new key carries into the following bar.
            Assert.Equal(KeySigType.G_e, bar.NextBar.KeySigManager.GetKSType(1));
        }

        /// <summary>
        /// MainControl's picked-beat handlers with the split question answered as stored (the
        /// window's "don't ask again"); the control is an empty shell, as picker mode is off.
        /// </summary>
        static MainControl Mc => (MainControl)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(MainControl));

        /// <summary>
        /// Stores r as the answer to the move-or-split question so handlers act on it without
        /// opening the window; each test that sets Yes or No restores Ask in finally, so the stored
        /// answer does not reach other tests.
        /// </summary>
        static void Answer(YesNoWindowResponse r)
        {
            Messages.SetDoWithoutAsking_YesNo(Messages.MsgKey_MoveMarkOrSplitNoteType, r, null);
        }

        static string NotesAndRests(Bar b)
        {
            // Notes first, then rests, each in list order with its beat, as in "n3 n4 r1 r2"; the
            // order of the string therefore also checks where new notes went in the lists.
            return string.Join(" ", b.MyNotes.Notes.Select(a => "n" + a.beat).Concat(b.MyNotes.Rests.Select(a => "r" + a.beat)));
        }

        static Pitch[] Pitches(Bar b)
        {
            // Sorted by beat, then by descending line, so a chord's notes come in a fixed order
            // and cut chords compare element by element.
            return b.MyNotes.Notes.OrderBy(a => a.beat).ThenByDescending(a => a.line).Select(a => a.GetPitch()).ToArray();
        }

        [Fact]
        public void YesToTheSplit_KeyOverAHalfNoteAndClefInsideARest_CutThemAtTheMark_AndUndoRestoresTheBar()
        {
            var doc = Score.New(3, TimeSignature.TSType.a4_4, new Instruction_MakeStave());
            Bar bar = Score.Bars(doc)[1];
            // An F4 half note, nothing after the key.
            Notehead n = Automation.AddNote(bar, 3, (sbyte)(PitchMethods.LineOfMiddleC_CMaj(bar.GetPrevClef(1)) - 3), Symbol.o);
            Automation.ToHalfNoteEtc(new MusObj_NoteType[] { n }, Symbol.o_2, out _, out _);
            Answer(YesNoWindowResponse.Yes);
            try
            {
                // Key G at beat 4, inside the half note; with Yes stored the note is cut instead
                // of the key being moved.
                Mc.AddKS_BeatPicked(KeySigType.G_e, Tuple.Create(bar.VR, 4f));
                // The half note became notes on beats 3 and 4, appended after the existing note,
                // and the rests on beats 1 and 2 are untouched.
                Assert.Equal("n3 n4 r1 r2", NotesAndRests(bar));
                // Both pieces read F4, though the second now lies under the G key.
                Assert.Equal(new[] { Pitch._4_f, Pitch._4_f }, Pitches(bar));
                Assert.Equal(KeySigType.G_e, bar.KeySigManager.GetKSType(4));
                // After undo the bar is looked up again through the session's document instead of
                // reusing bar.
                UndoHelper.Undo();
                Assert.Equal("n3 r1 r2", NotesAndRests(Score.Bars(Session.SessionCurrent.Doc)[1]));

                Bar bar2 = Score.Bars(Session.SessionCurrent.Doc)[2];
                // Bass clef at beat 2.5 of the empty third bar, inside the rest on beat 2; with
                // Yes stored that rest is cut.
                Mc.AddClef_BeatPicked(MarkType.ClefBass, Tuple.Create(bar2.VR, 2.5f));
                // The rest on beat 2 is cut at 2.5, giving five rests.
                Assert.Equal("r1 r2 r2.5 r3 r4", NotesAndRests(bar2));
                Assert.Equal(MarkType.ClefBass, bar2.GetPrevClef(2.5f).Marktype);
                UndoHelper.Undo();
                Assert.Equal("r1 r2 r3 r4", NotesAndRests(Score.Bars(Session.SessionCurrent.Doc)[2]));
            }
            finally { Answer(YesNoWindowResponse.Ask); }
        }

        [Fact]
        public void YesToTheSplit_OfAChordUnderAKey_EachCutNoteKeepsThePitchItWasCutFrom()
        {
            // F4 and A4 (a smaller Pitch is higher).
            Pitch f = Pitch._4_f, a = f - 4;
            // The chord goes into bar index 2 of a three-bar score.
            Bar bar = Score.Bars(Score.New(3, TimeSignature.TSType.a4_4, new Instruction_MakeStave()))[2];
            sbyte f4 = (sbyte)(PitchMethods.LineOfMiddleC_CMaj(bar.GetPrevClef(1)) - 3);
            // A chord F4+A4 with an F4 after it.
            Automation.AddNote(bar, 2, f4, Symbol.o);
            // Two lines above F4 is A4, added on the same beat to form the chord.
            Automation.AddNote(bar, 2, (sbyte)(f4 - 2), Symbol.o);
            Automation.AddNote(bar, 3, f4, Symbol.o);
            Answer(YesNoWindowResponse.Yes);
            try
            {
                // Beat 2.5 falls inside both chord notes; the F4 on beat 3 is not reached.
                Mc.AddKS_BeatPicked(KeySigType.G_e, Tuple.Create(bar.VR, 2.5f));
                // Five notes by beat then line: the chord on beat 2, its cut halves on 2.5, then
                // the F4 on beat 3; each cut half keeps the pitch of the note it came from.
                Assert.Equal(new[] { f, a, f, a, f }, Pitches(bar));
                UndoHelper.Undo();
                Assert.Equal(new[] { f, a, f }, Pitches(Score.Bars(Session.SessionCurrent.Doc)[2]));
            }
            finally { Answer(YesNoWindowResponse.Ask); }
        }

        [Fact]
        public void StoredNoToTheSplit_MovesTheKeyOrClefOnToTheNextBar()
        {
            var doc = Score.New(3, TimeSignature.TSType.a4_4, new Instruction_MakeStave());
            Bar bar = Score.Bars(doc)[1];
            Notehead n = Automation.AddNote(bar, 1, PitchMethods.LineOfMiddleC_CMaj(bar.GetPrevClef(1)), Symbol.o);
            // With No stored, both marks asked for at beat 2 over this o_1 note end up at the
            // start of the next bar, as the asserts below show.
            Automation.ToHalfNoteEtc(new MusObj_NoteType[] { n }, Symbol.o_1, out _, out _);
            Answer(YesNoWindowResponse.No);
            try
            {
                // Key first, then clef, both at beat 2 inside the note.
                Mc.AddKS_BeatPicked(KeySigType.G_e, Tuple.Create(bar.VR, 2f));
                Mc.AddClef_BeatPicked(MarkType.ClefBass, Tuple.Create(bar.VR, 2f));
            }
            finally { Answer(YesNoWindowResponse.Ask); }

            // Beat 4 still reads C, so no part of this bar took the key.
            Assert.Equal(KeySigType.C_a, bar.KeySigManager.GetKSType(4));
            Assert.Equal(KeySigType.G_e, bar.NextBar.KeySigManager.GetKSType(1));
            Assert.DoesNotContain(bar.MyMarks.Marks, a => a.Marktype == MarkType.ClefBass);
            Assert.Equal(MarkType.ClefBass, bar.NextBar.GetPrevClef(1).Marktype);
        }

        [Fact]
        public void AddBars_AtTheStartOfAGMajorStave_KeepG()
        {
            var doc = Score.New(2, TimeSignature.TSType.a4_4, new Instruction_MakeStave());
            // The handler puts the key at beat 1 of the first bar.
            Mc.AddKS_BeatPicked(KeySigType.G_e, Tuple.Create(Score.Bars(doc)[0].VR, 1f));
            // Inserting at index 0 moves the keyed bar to index 1; the new first bar must still
            // read G.
            AddBars(1, 0, BeatPickerModeLocation.StartOfFirstThirdOfFirstBar);
            Assert.Equal(new[] { KeySigType.G_e, KeySigType.G_e, KeySigType.G_e }, Score.Bars(doc).Select(a => a.KeySigManager.GetKSType(1)).ToArray());
            // One KeySignature mark serves all three bars: none is copied for the new bar.
            Assert.Single(Score.Bars(doc).SelectMany(a => a.MyMarks.Marks.OfType<KeySignature>()));
        }

        [Fact]
        public void RepeatStart_PickedAtTheStartOfABar_GoesOnItsLeftBarline()
        {
            var bars = Score.Bars(Score.New(3, TimeSignature.TSType.a4_4, new Instruction_MakeStave()));
            // The spot ChangeBarline_GetBeats offers at the start of bar 2, whose previous bar shows no control:
            // the barline between bars 1 and 2.
            Score.Picked(() => MainControl.ChangeBarline_BeatPicked(MarkType.Barline_Repeat_Forward, Tuple.Create(bars[1].VR, MainControl.ChangeBarline_GetBeats(bars[1].VR)[0])));
            // The repeat-start lands on the first bar's right barline, the line at the second
            // bar's left edge, and the second bar's own right barline stays normal.
            Assert.Equal(MarkType.Barline_Repeat_Forward, bars[0].GetRightBarline().Marktype);
            Assert.Equal(MarkType.Barline_Normal, bars[1].GetRightBarline().Marktype);
        }

        [Fact]
        public void RepeatStart_AtTheEndOfTheLastBar_LeavesABarline_ThatFinalReplaces()
        {
            Bar last = Score.Bars(Score.New(2, TimeSignature.TSType.a4_4, new Instruction_MakeStave()))[1];
            // The spot ChangeBarline_GetBeats offers at the end of the bar, as the picker runs it.
            Score.Picked(() => MainControl.ChangeBarline_BeatPicked(MarkType.Barline_Repeat_Forward, Tuple.Create(last.VR, last.TimeSig.EndOfBar)));
            // At the very end of the score the repeat-start does not stay: the right barline reads
            // normal.
            Assert.Equal(MarkType.Barline_Normal, last.GetRightBarline().Marktype);
            // Final at the same spot then replaces that normal barline.
            Score.Picked(() => MainControl.ChangeBarline_BeatPicked(MarkType.Barline_Last, Tuple.Create(last.VR, last.TimeSig.EndOfBar)));
            Assert.Equal(MarkType.Barline_Last, last.GetRightBarline().Marktype);
        }

        [Fact]
        public void IncludeInScore_CountsAsAChange_AndIsAnUndoStepOfTheSection()
        {
            var doc = Score.New(1, TimeSignature.TSType.a4_4, new Instruction_MakeStave());
            // Cleared first, so the later assertion shows that the toggle handler alone set it.
            Session.SessionCurrent.Serialiser.ChangesMadeSinceLastSave = false;
            // The panel's handler, on an empty shell of the panel (the stand-ins can't lay out its
            // toolbars) with its suppression flag; the stand-ins' toggle reads unchecked.
            var panel = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(NoteModifyingPanel));
            // The handler reads this private field, which an uninitialised object leaves null; a
            // SuppressionStateHolder built with false is put in, and the asserts show the handler
            // then acts.
            typeof(NoteModifyingPanel).GetField("suppressAllInternalEvents", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(panel, new SuppressionStateHolder(false));
            // The sender is a new ToggleButton and the event args are null.
            typeof(NoteModifyingPanel).GetMethod("checkBox_includeInScore_CheckedChanged", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(panel, new object[] { new System.Windows.Controls.Primitives.ToggleButton(), null });
            Assert.False(doc.Sections[0].IncludeInPublication);
            Assert.True(Session.SessionCurrent.Serialiser.ChangesMadeSinceLastSave);
            // Undo puts back the section's stored state; restoring it reloads the section into
            // MainControl, which the stand-ins can't build.
            Assert.Equal(UndoLevel.vSection, UndoHelper.PeekNextUndo);
        }

        /// <summary>A MainControl shell showing no stave's editor.</summary>
        static MainControl McShowingNoEditors()
        {
            // Mc builds a new uninitialised MainControl each time it is read, so the field must be
            // set on this one instance, which is then returned.
            MainControl mc = Mc;
            FieldInfo editors = typeof(MainControl).GetField("generator_editors", BindingFlags.NonPublic | BindingFlags.Instance);
            // Creates an instance of whatever type the field declares, passing a single null
            // constructor argument.
            editors.SetValue(mc, Activator.CreateInstance(editors.FieldType, new object[] { null }));
            return mc;
        }

        /// <summary>
        /// A voice-level undo asks UndoHelper.mc (App.Start sets it) for the stave's editor: a
        /// MainControl shell showing none.
        /// </summary>
        static void UndoAllVoices()
        {
            // UndoHelper.mc is static and shared, so it is reset to null in finally even if Undo
            // throws.
            UndoHelper.mc = McShowingNoEditors();
            try { UndoHelper.Undo(); }
            finally { UndoHelper.mc = null; }
        }

        [Fact]
        public void RemoveBars_OfTheBarAHairpinStartsIn_DropsItInBothVoices_AndUndoGivesItBack()
        {
            // One stave with two voices in a four-bar score.
            var stave = Score.New(4, TimeSignature.TSType.a4_4, new Instruction_MakeStave { NoVoices = 2 }).Sections[0].Music[0];
            // Insert > Marks > Crescendo from bar 2 beat 4 to bar 3 beat 1, in both voices, their texts synced.
            Bar[] bars = stave.Music[0].Bars.ToArray();
            // The private second step of the crescendo handler, invoked by reflection on a fresh
            // shell, from bar index 1 beat 4 to bar index 2 beat 1.
            Score.Picked(() => typeof(MainControl).GetMethod("AddCrescendo_BeatPicked_Step2", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Mc, new object[] { MarkType.Crescendo, Tuple.Create(bars[1].VR, 4f), Tuple.Create(bars[2].VR, 1f) }));
            // Counts a voice's ranging marks and text marks together; the crescendo shows as four
            // such marks in each voice.
            Func<Voice, int> hairpin = a => a.Bars.Sum(b => b.MyMarks.Marks.OfType<Mark_Ranging>().Count() + b.MyMarks.TextMarks.Count);
            Assert.All(stave.Music, a => Assert.Equal(4, hairpin(a)));

            // Removing bar index 1, where the hairpin starts, must take all of its marks from both
            // voices, not only the piece in that bar.
            MainControl.RemoveBars_SafeUndoable(new[] { bars[1] });
            Assert.All(stave.Music, a => Assert.Equal(new[] { 3, 0 }, new[] { a.Bars.Count, hairpin(a) }));

            UndoAllVoices();
            // Undo is read from the session's document again: both voices are back to four bars
            // and four hairpin marks.
            Assert.All(Session.SessionCurrent.Doc.Sections[0].Music[0].Music, a => Assert.Equal(new[] { 4, 4 }, new[] { a.Bars.Count, hairpin(a) }));
        }

        [Fact]
        public void RemoveBars_UnderALyricLine_EndsTheDashIntoTheBar_KeepsTheOtherSyllables_AndUndoGivesTheLineBack()
        {
            Voice v = NoteEntryTests.LyricLine(3, 3, "a- b- c- d- e- f- g h");

            // Removes the middle of the three bars.
            MainControl.RemoveBars_SafeUndoable(new[] { v.Bars[1] });
            // Syllables c to f lived in the removed bar; a, b, g and h remain, b keeping its dash.
            Assert.Equal("a- b- g h", NoteEntryTests.Line(v));
            // The dash b-c is ended in bar 1, as a crescendo into the bar is, and stays in the group of its line.
            Mark_Ranging dash = v.Bars[0].MyMarks.Marks.OfType<Mark_Ranging>().Single(a => a.beat == 4);
            Assert.Same(v.Bars[0], dash.Bar_Right);
            // Every text mark left in the voice must still be among the dash's mutual dependants.
            Assert.All(v.Bars.SelectMany(b => b.MyMarks.TextMarks), a => Assert.Contains(a, dash.GetMutualAOIDependants_MarkType_All()));
            // The dash f-g went with its syllable f: no piece is left in bar 2 (was 3) pointing at the removed
            // bar, and the score saves and reopens with the line as it reads, each dash running forwards.
            Action<Voice> dashesInTheScore = a => Assert.All(a.Bars.SelectMany(b => b.MyMarks.Marks.OfType<Mark_Ranging>()), d => Assert.True(a.Bars.Contains(d.Bar_Left)
                && a.Bars.Contains(d.Bar_Right) && (d.Bar_Left.BarNumber < d.Bar_Right.BarNumber || d.BeatFromInLeftBar < d.BeatToInRightBar)));
            dashesInTheScore(v);
            // The project is written to memory and read back, so the same checks run on the loaded
            // copy.
            var file = new System.IO.MemoryStream();
            Serialisation.WriteProjectFile(Session.SessionCurrent.Serialiser.SModel, Session.SessionCurrent.Doc, file);
            // failed carries any load error; null means the read went through.
            Voice read = IOManager.OpenProject_FromFile(Session.SessionCurrent, file.ToArray(), "x", null, out string failed).Sections[0].Music[0].Music[0];
            Assert.Null(failed);
            Assert.Equal("a- b- g h", NoteEntryTests.Line(read));
            dashesInTheScore(read);

            UndoAllVoices();
            // Undo restores all eight syllables with their dashes.
            Assert.Equal("a- b- c- d- e- f- g h", NoteEntryTests.Line(Score.Bars(Session.SessionCurrent.Doc)[0].parentVoice));
        }

        [Fact]
        public void RemoveBars_OfTheBarALyricDashEndsIn_WithBarsInsertedInsideIt_EndsTheDashIntoTheBarBefore_AndUndoGivesThemBack()
        {
            Voice v = NoteEntryTests.LyricLine(6, 1, "a b c d e f g blow- ing x");
            // Two bars inserted before bar 3: the dash runs from bar 2 into bar 5, with no piece in the new bars.
            AddBars(2, 2, BeatPickerModeLocation.StartOfThirdOfFirstBar);

            // Indices 3 and 4 are the second inserted bar and the bar the dash ends in.
            MainControl.RemoveBars_SafeUndoable(new[] { v.Bars[3], v.Bars[4] });
            // Eight bars less the two removed.
            Assert.Equal(6, v.Bars.Count);
            Assert.Equal("a b c d e f g blow-", NoteEntryTests.Line(v));
            // The piece in bar 2 is kept and, with the new one in bar 3, ends in bar 3, as a crescendo's pieces do.
            Assert.All(v.Bars.SelectMany(b => b.MyMarks.Marks.OfType<Mark_Ranging>()), d => Assert.Same(v.Bars[2], d.Bar_Right));

            UndoAllVoices();
            Voice undone = Score.Bars(Session.SessionCurrent.Doc)[0].parentVoice;
            // Eight, the count after the insertion: undo reverts only the removal.
            Assert.Equal(8, undone.Bars.Count);
            Assert.Equal("a b c d e f g blow- ing x", NoteEntryTests.Line(undone));
        }

        [Fact]
        public void RemoveBars_OfTheBarHoldingAText_TakesItsSpacersInTheLaterBars()
        {
            Voice v = Score.New(4, TimeSignature.TSType.a4_4, new Instruction_MakeStave()).Sections[0].Music[0].Music[0];
            // Free text on bar index 1 at beat 3.
            NoteEntryTests.AddFreeText(v.Bars[1], 3, "dolce espressivo");
            Assert.Equal(" dolce espressivo+ + +", NoteEntryTests.Texts(v));
            MainControl.RemoveBars_SafeUndoable(new[] { v.Bars[1] });
            // Neither the text nor its spacers in the later bars survive the removal of the bar
            // holding the text.
            Assert.Equal("  ", NoteEntryTests.Texts(v));
        }

        [Fact]
        public void RemoveBars_OfABarOpeningWithABassClef_KeepsTheClefForTheNextBar_AndUndoGivesTheBarBack()
        {
            var doc = Score.New(4, TimeSignature.TSType.a4_4, new Instruction_MakeStave());
            // Bass clef at beat 1 of bar index 2.
            Mc.AddClef_BeatPicked(MarkType.ClefBass, Tuple.Create(Score.Bars(doc)[2].VR, 1f));

            MainControl.RemoveBars_SafeUndoable(new[] { Score.Bars(doc)[2] });
            Assert.Equal(3, Score.Bars(doc).Count);
            // The bar that followed, now at index 2, reads bass from its beat 1, so the clef
            // carried over.
            Assert.Equal(MarkType.ClefBass, Score.Bars(doc)[2].GetPrevClef(1).Marktype);

            UndoAllVoices();
            Bar bar3 = Score.Bars(Session.SessionCurrent.Doc)[2];
            Assert.Equal(4, bar3.parentVoice.Bars.Count);
            // The restored clef is matched at beat 0.1 through BeatEquals, although it was picked
            // at beat 1.
            Assert.Contains(bar3.MyMarks.Marks, a => a.Marktype == MarkType.ClefBass && a.beat.BeatEquals(0.1f));
        }

        /// <summary>Each bar's volta brackets and numbers in every voice.</summary>
        static string Voltas(Document_Silverlight doc)
        {
            // Two digits per bar of every voice in section 0: bracket marks of any related volta
            // type, then volta bracket texts; "11" is one bracket with its number.
            return string.Join(" ", doc.Sections[0].GetAllVoices().SelectMany(v => v.Bars).Select(b => b.MyMarks.Marks.Count(a => a.Marktype.MarkTypesAreRelated(MarkType.VoltaBrack))
                + "" + b.MyMarks.TextMarks.Count(a => a.TMType == TextMarkType.VoltaBracket)));
        }

        [Fact]
        public void EditDeleteOfAVoltaInStave1_RemovesItFromEveryStave_AndUndoGivesItBack()
        {
            // Four bars on two staves.
            var doc = Score.New(4, TimeSignature.TSType.a4_4, new Instruction_MakeStave(), new Instruction_MakeStave());
            // The repeat-back goes at the end of bar index 1, given as beat 5.
            Score.Picked(() => MainControl.ChangeBarline_BeatPicked(MarkType.Barline_Repeat_Back, Tuple.Create(Score.Bars(doc)[1].VR, 5f)));
            // Volta 1, then volta 2; the expected string shows them on bar indices 1 and 2 of both
            // staves.
            Score.Picked(() => MainControl.GenerateVolta_Unsafe(1, 1));
            Score.Picked(() => MainControl.GenerateVolta_Unsafe(2, 2));
            Assert.Equal("00 11 11 00 00 11 11 00", Voltas(doc));
            // Volta 1's bracket in stave 1 clicked (the note panel selects its siblings), then Edit > Delete.
            NoteEntryTests.EditDelete(NoteModifyingPanel.GetSiblings(Score.Bars(doc)[1].MyMarks.Marks.First(a => a is Mark_Ranging).VR));
            // Volta 1 is gone from both staves while volta 2 stays.
            Assert.Equal("00 00 11 00 00 00 11 00", Voltas(doc));
            UndoHelper.Undo();
            // Undo brings volta 1 back in both staves of the session's document.
            Assert.Equal("00 11 11 00 00 11 11 00", Voltas(Session.SessionCurrent.Doc));
        }

        /// <summary>Insert > Stave: AddMusician_Sub's steps, its safe action a dud.</summary>
        static void InsertStave()
        {
            var dud = new SafeActionObjectDud();
            // An EverythingDocLevel step for the loaded section, opened before the dud is
            // registered.
            UndoHelper.StartUndoState_HigherLevel(UndoLevel.EverythingDocLevel, new[] { Session.SessionCurrent.LoadedSection.GetLocationDoc_Doc() }, SafeActionType.AddMusician);
            Helper.RegisterSafeAction(dud, null, SafeActionType.AddMusician);
            // The stave is added through a fresh shell with the arguments passed as given.
            Mc.AddMusicians_US(1, 1, 0, default(TimeSignature.TSType), null);
            Helper.DeRegisterSafeAction(dud);
        }

        [Fact]
        public void InsertStave_OnAScoreWithAVolta_GivesTheNewStaveTheVoltaWithItsNumber_LinkedToStave1s()
        {
            var doc = Score.New(4, TimeSignature.TSType.a4_4, new Instruction_MakeStave());
            Score.Picked(() => MainControl.GenerateVolta_Unsafe(1, 1));
            InsertStave();
            // The new stave's bar index 1 shows the same bracket and number as stave 1's.
            Assert.Equal("00 11 00 00 00 11 00 00", Voltas(doc));
            // The volta's number in stave 1 clicked (the note panel selects its copies), then Edit > Delete.
            NoteEntryTests.EditDelete(NoteModifyingPanel.GetSiblings(Score.Bars(doc)[1].MyMarks.TextMarks.Single().VR));
            // Deleting the number in stave 1 removes it in the new stave too while both brackets
            // stay, so the numbers are linked.
            Assert.Equal("00 10 00 00 00 10 00 00", Voltas(doc));
        }

        [Fact]
        public void InsertStave_ThenEditUndo_KeepsTheRedoEntryThroughTheDocumentsUnload()
        {
            Score.New(4, TimeSignature.TSType.a4_4, new Instruction_MakeStave(), new Instruction_MakeStave());
            InsertStave();
            // Edit > Undo reloads the document: the redo entry is read as the reload's safe action
            // starts on the unloaded document. The stand-ins can't carry MainControl's
            // SetDocument_Safe_Step2, so the undo then fails and its state is cleared after.
            bool? redoAfterUnload = null;
            // Safe actions start more than once; the redo flag is recorded only for a start seen
            // while no document is loaded.
            EventHandler started = (s, e) => { if (Session.SessionCurrent.Doc == null) redoAfterUnload = UndoHelper.RedoOperationsAvailable; };
            Helper.SafeActionsStarted += started;
            UndoHelper.mc = McShowingNoEditors();
            try { UndoHelper.Undo(); }
            finally { UndoHelper.mc = null; Helper.SafeActionsStarted -= started; Helper.NotifyDocUnloaded(); UndoHelper.NotifyAllSafeActionsCompleted(); }
            // A null, meaning the unloaded start was never seen, fails Assert.True as well.
            Assert.True(redoAfterUnload);
        }

        [Fact]
        public void InsertStave_CopyingAStavesSecondVoice_GivesTheNewStaveThatStavesRepeatBarlines()
        {
            var doc = Score.New(4, TimeSignature.TSType.a4_4, new Instruction_MakeStave { NoVoices = 2 });
            Bar[] bars = Score.Bars(doc).ToArray();
            // Repeat-forward at the end of bar 0, repeat-back at the end of bar 1, on the
            // two-voice stave.
            Score.Picked(() => MainControl.ChangeBarline_BeatPicked(MarkType.Barline_Repeat_Forward, Tuple.Create(bars[0].VR, bars[0].TimeSig.EndOfBar)));
            Score.Picked(() => MainControl.ChangeBarline_BeatPicked(MarkType.Barline_Repeat_Back, Tuple.Create(bars[1].VR, bars[1].TimeSig.EndOfBar)));
            InsertStave();
            // The first two bars read with Score.Bars(doc, 1) must carry forward then back.
            Assert.Equal(new[] { MarkType.Barline_Repeat_Forward, MarkType.Barline_Repeat_Back }, Score.Bars(doc, 1).Take(2).Select(b => b.GetRightBarline().Marktype).ToArray());
        }

        [Fact]
        public void ChangeTimeSignatureOfBar2To3_4_UnderALyricLine_CutsOnlyTheSyllableOnBeat4WithItsDash_AndUndoGivesItBack()
        {
            const string line = "a- b- c- d- e- f- g- h- i- j- k- l";
            Voice v = NoteEntryTests.LyricLine(3, 1, line);

            // Bar index 1 becomes 3/4; true is passed as given.
            MainControl.ChangeTimeSignature(new[] { v.Bars[1].VR }, new TimeSignature(TimeSignature.TSType.a3_4), true);
            // Only h, on the removed beat 4 of bar index 1, is lost.
            Assert.Equal("a- b- c- d- e- f- g- i- j- k- l", NoteEntryTests.Line(v));
            // The dash g-h is ended in bar 2, as a crescendo is; h-i's piece in bar 3 went with h.
            Assert.Same(v.Bars[1], v.Bars[1].MyMarks.Marks.OfType<Mark_Ranging>().Single(a => a.beat == 3).Bar_Right);
            // Three dash pieces remain in bar index 2.
            Assert.Equal(3, v.Bars[2].MyMarks.Marks.OfType<Mark_Ranging>().Count());

            UndoHelper.Undo();
            // Undo gives back the whole line, read from the session's document.
            Assert.Equal(line, NoteEntryTests.Line(Score.Bars(Session.SessionCurrent.Doc)[0].parentVoice));
        }

        [Fact]
        public void DeleteVoice_OfAStavesFirstVoice_HandsItsRepeatBarlinesToTheNextVoice_AndMidiStillPlaysTheRepeat()
        {
            // Stave 1 with two voices plus a second stave, four bars each.
            var doc = Score.New(4, TimeSignature.TSType.a4_4, new Instruction_MakeStave { NoVoices = 2 }, new Instruction_MakeStave());
            foreach (Bar b in doc.Sections[0].GetAllVoices().SelectMany(a => a.Bars))
                Automation.AddNote(b, 1, (sbyte)(PitchMethods.LineOfMiddleC_CMaj(b.GetPrevClef(1)) - b.BarNumber), Symbol.o);
            Bar[] bars = Score.Bars(doc).ToArray();
            // Forward repeat at the end of bar 0, back repeat at the end of bar 2.
            Score.Picked(() => MainControl.ChangeBarline_BeatPicked(MarkType.Barline_Repeat_Forward, Tuple.Create(bars[0].VR, bars[0].TimeSig.EndOfBar)));
            Score.Picked(() => MainControl.ChangeBarline_BeatPicked(MarkType.Barline_Repeat_Back, Tuple.Create(bars[2].VR, bars[2].TimeSig.EndOfBar)));

            // As ConfirmDelete_WindowClosed on stave 1's voice 1 (the stand-ins give its control no editor above it).
            Musician_Silverlight stave = doc.Sections[0].Music[0];
            var dud = new SafeActionObjectDud();
            // The undo step is opened at the stave's level before the delete.
            UndoHelper.StartUndoState_HigherLevel_Muso(stave, SafeActionType.DeleteVoice);
            Helper.RegisterSafeAction(dud, null, SafeActionType.DeleteVoice);
            // Deletes stave 1's first voice, passing a MainControl shell that shows no editors.
            VoiceEditorControl2.DeleteVoiceManually_Unsafe(stave.Music[0], null, McShowingNoEditors());
            Helper.DeRegisterSafeAction(dud);

            // The voice now first in the stave holds both repeats, on bars 0 and 2.
            Assert.Equal(new[] { MarkType.Barline_Repeat_Forward, MarkType.Barline_Repeat_Back }, new[] { 0, 2 }.Select(a => stave.Music[0].Bars[a].GetRightBarline().Marktype).ToArray());
            // C |: D | E :| F, in both voices left.
            Assert.All(SoundTests.Export(1, out _, 4), t => Assert.Equal(new byte[] { 60, 62, 64, 62, 64, 65 }, t.Where(a => (a.Item2 & 0xF0) == 0x90).Select(a => a.Item3[0])));
        }
    }
}
