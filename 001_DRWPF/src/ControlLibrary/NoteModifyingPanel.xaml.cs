/*
 * Links the note panel's symbol combo box, stem checkbox, grace-note button and tuplet combo box
 * to the selected notes in item2modify_Notes, in both directions. Each user-driven handler
 * registers a safe action with the session's global helper at Undo5. It then applies the change
 * through Automation or a bar's visual rep, and deregisters afterwards. The FromMusObj methods go
 * the other way: they read the selected notes to set each control's selection and enabled state.
 * While they do, flags such as suppressStem_CheckedChanged and
 * suppressTupletChoices_SelectionChanged are set so the resulting control events do not write
 * back. The public SafeIfIllegal methods only move a control when both it and the target item are
 * enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// Interaction logic for NoteModifyingPanel.xaml
    /// </summary>
    public partial class NoteModifyingPanel : UserControl, ISafeActionPerformer
    {
        #region dealing with symbols

        /// <summary>
        /// Ignored while internal events or symbol events are suppressed; otherwise the first newly
        /// selected item is turned into a symbol change.
        /// </summary>
        private void comboBox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (suppressAllInternalEvents.Suppress || suppressSymbolSelectionChangedEvent) return;
            Symbol2MusObj(e.AddedItems[0] as ComboBoxItem);
        }
       
        private void Symbol2MusObj(ComboBoxItem cbi)
        {
            // Selecting Many, the placeholder for mixed symbols, changes nothing.
            if (cbi == Many) return;

            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, UndoLevel.Undo5, SafeActionType.SetSymbolFromNoteModifyingPanel);

            bool success;
            List<VR_Notehead> stuffToPush = new List<VR_Notehead>();
            // Selection updates are held off while Automation reshapes the notes and rolled back
            // afterwards, so the selection is reset only once at the end.
            suppressSetItem2modify.Suppress = true;
            // The stem suppression flag is saved and restored after the change; when whole-note
            // stems are forced up, the stem checkbox is not refreshed from the notes during the
            // change.
            bool stemSuppression = suppressStemFromMusObj;

            if (Session.SessionCurrent.Doc.S.forceWholeNoteStemsUp)
                suppressStemFromMusObj = true;

            // Only the note objects (Item2) go to Automation; the visual noteheads (Item1) are
            // used later to rebuild the selection.
            var stuff = item2modify_Notes.Select(a => a.Item2).ToArray();

            #region set symbolS (SetSymbolFamily), because it maintaings stuff like smart ties
            // The round, X and triangle items switch notehead family, while WholeType, HalfType
            // and ShortType change the note value; ShortType maps to NoteheadRound.
            if (cbi == this.o_type)
                Automation.SetSymbolFamily(stuff, Symbol.NoteheadRound, out stuffToPush, out success);
            else if (cbi == x_type)
                Automation.SetSymbolFamily(stuff, Symbol.NoteheadX, out stuffToPush, out success);
            else if (cbi == triangle_type)
                Automation.SetSymbolFamily(stuff, Symbol.NoteheadTriangle, out stuffToPush, out success);
            else if (cbi == this.WholeType)
                Automation.ToHalfNoteEtc(stuff, Symbol.NoteheadWhole, out stuffToPush, out success);
            else if (cbi == this.HalfType)
                Automation.ToHalfNoteEtc(stuff, Symbol.NoteheadHalf, out stuffToPush, out success);
            else if (cbi == this.ShortType)
                Automation.ToHalfNoteEtc(stuff, Symbol.NoteheadRound, out stuffToPush, out success);
            else
            {
                // Any other item's Name must match a Symbol member, ignoring case, or Enum.Parse
                // throws an ArgumentException.
                Symbol symb = (Symbol)(Enum.Parse(typeof(Symbol), cbi.Name, true));
                Automation.SetSymbol(stuff, symb, ref stuffToPush, out success);      
            }
            #endregion 

            suppressSetItem2modify.RollBack();
            suppressStemFromMusObj = stemSuppression;

            // On success, the new selection is the Item1 of each original pair whose note was not
            // disposed, plus the noteheads Automation returned in stuffToPush; on failure the
            // selection is left as it was.
            if (success)
                SetItem2modify(Item2modify.Where(a => !a.Item2.IsDisposed).Select(a => a.Item1).Concat(stuffToPush).ToArray());

            // hack to get rid of stupid leak
            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
        }

        /// <summary>
        /// Chooses the combo item whose Name describes the selected notes' symbol and selects it.
        /// </summary>
        private void SymbolFromMusObj()
        {
            string newName;
            // More than one distinct symbol type among the notes selects the Many item. Otherwise
            // a Rest as the first item selects Rest32, and anything else selects the declared name
            // of the first note's symbol.
            if (item2modify_Notes.Select(a => a.Item2.SymbolType).Distinct().Count() > 1)
                newName = "Many";
            else
                newName = (Item2modify[0].Item2 is Rest ? "Rest32" : item2modify_Notes[0].Item2.SymbolType.ToDeclaredName());

            // Reassigns only when the name differs, so an unchanged selection raises no
            // SelectionChanged; if no item has the name, FirstOrDefault yields null and the
            // selection is cleared.
            var localCurrent = comboBox_Symbol.SelectedItem as ComboBoxItem;
            if(localCurrent == null ||
                !localCurrent.Name.Equals(newName))
                comboBox_Symbol.SelectedItem = ControlHelperMethods.Items_ComboBox(comboBox_Symbol).FirstOrDefault(a => a.Name.Equals(newName));
        }

        /// <summary>
        /// Each item group starts disabled and is enabled as soon as one selected note gets either
        /// flag from Legal4WholeOrHalfNote, first for the half notehead and then for the whole
        /// notehead; break stops at that note. With no selected notes, every item stays disabled.
        /// </summary>
        private void DisableIllegalSymbs()
        {
            o_2.IsEnabled = false;
            x_2.IsEnabled = false;
            triangle_2.IsEnabled = false;
            HalfType.IsEnabled = false;

            foreach (Tuple<VR_Notehead, MusObj_NoteType> a in item2modify_Notes)
            {
                bool sizeIsIllegal, symbIsDisallowed;
                Automation.Legal4WholeOrHalfNote(a.Item2, Symbol.NoteheadHalf, out sizeIsIllegal, out symbIsDisallowed);
                if (symbIsDisallowed || sizeIsIllegal)
                {
                    o_2.IsEnabled = true;
                    x_2.IsEnabled = true;
                    triangle_2.IsEnabled = true;
                    HalfType.IsEnabled = true;
                    break;
                }
            }

            o_1.IsEnabled = false;
            x_1.IsEnabled = false;
            triangle_1.IsEnabled = false;
            WholeType.IsEnabled = false;

            foreach (Tuple<VR_Notehead, MusObj_NoteType> a in item2modify_Notes)
            {
                bool sizeIsIllegal, symbIsDisallowed;
                Automation.Legal4WholeOrHalfNote(a.Item2, Symbol.NoteheadWhole, out sizeIsIllegal, out symbIsDisallowed);
                if (symbIsDisallowed || sizeIsIllegal)
                {
                    o_1.IsEnabled = true;
                    x_1.IsEnabled = true;
                    triangle_1.IsEnabled = true;
                    WholeType.IsEnabled = true;
                    break;
                }
            }

            // Rest32 is enabled when at least one selected note can be turned into a rest.
            Rest32.IsEnabled = item2modify_Notes.Any(a => Automation.ToRest_Legal(a.Item2));
        }

       
        /// <summary>
        /// Round noteheads map to o_type, X noteheads to x_type, and every other symbol to
        /// triangle_type.
        /// </summary>
        public void SymbolFamily2MusObj_SafeIfIllegal(Symbol s)
        {
            if (comboBox_Symbol.IsEnabled)
            {
                ComboBoxItem newSelection;

                if (s.IsRoundTypeNotehead())
                    newSelection = o_type;
                else if (s.IsXTypeNotehead())
                    newSelection = x_type;
                else
                    newSelection = triangle_type;

                // Nothing happens when the target item is disabled or already selected, so calling
                // this with an illegal or current family is harmless.
                if (newSelection.IsEnabled && comboBox_Symbol.SelectedItem != newSelection)
                    comboBox_Symbol.SelectedItem = newSelection;
            }
        }

        /// <summary>
        /// Like the other SafeIfIllegal methods, this only selects the target item when both the
        /// combo box and the item are enabled.
        /// </summary>
        public void ToRest_SafeIfIllegal()
        {
            if(comboBox_Symbol.IsEnabled && Rest32.IsEnabled)
                comboBox_Symbol.SelectedItem = (Rest32);
        }
        
        public void ToHalfNote_SafeIfIllegal()
        {
            if (comboBox_Symbol.IsEnabled && HalfType.IsEnabled)
                comboBox_Symbol.SelectedItem = (HalfType);
        }

        public void ToWholeNote_SafeIfIllegal()
        {
            if (comboBox_Symbol.IsEnabled && WholeType.IsEnabled)
                comboBox_Symbol.SelectedItem = (WholeType);
        }
        
        public void ToShortNote_SafeIfIllegal()
        {
            if (comboBox_Symbol.IsEnabled && ShortType.IsEnabled)
                comboBox_Symbol.SelectedItem = (ShortType);
        }
        #endregion 

        #region dealing with stems

        /// <summary>
        /// Returns early while StemFromMusObj is writing the checkbox, so displaying the notes'
        /// state does not change them.
        /// </summary>
        private void checkBox_Stem_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (suppressStem_CheckedChanged)
                return;

            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, UndoLevel.Undo5, SafeActionType.Stem);
            Stem2MusObj();

            // hack to get rid of stupid leak
            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
        }

        private void Stem2MusObj()
        {
            // An indeterminate (null) checkbox, shown when the notes' stems differ, applies
            // nothing; checked means Up, unchecked means Down.
            if(checkBox_Stem.IsChecked.HasValue)
            {
                StemDirection dir = (checkBox_Stem.IsChecked.Value ?
                    StemDirection.Up : StemDirection.Down);

                // Grace notes below are grouped by bar and reduced to one per beat, so several
                // grace notes before the same beat lead to a single ChangeStemDirOfGraceNotes_Safe
                // call.
                foreach (var tuple in GetTuplets(true)) // side effect - sets ttype.NoteValue
                    tuple.Item1.ChangeStemDirOfNoteAndGuides_Safe(dir, tuple.Item2); // handles spawning etc

                // handle GraceNotes -
                // we're calling ChangeStemDirOfGraceNotes_Safe, not ChangeStemDirOfNoteAndGuides_Safe.
                // therefore have to do illegal stem dir checking *manually*,
                // which is fine since this is for grace notes not normal notes
                foreach(IEnumerable<MusObj_NoteType> grace in item2modify_Notes
                    .Select(a => a.Item2)
                    .Where(a => a is Notehead_Grace)
                    .GroupBy(a => a.ParentBar)
                    .Select(a => a.Distinct(
                        (m, n) => m.beat.BeatEquals(n.beat))).ToArray())
                    foreach(MusObj_NoteType a in grace)
                        a.ParentBar.VR.ChangeStemDirOfGraceNotes_Safe(dir, a.beat);
            }
        }

        /// <summary>
        /// Sets the stem checkbox from the selected notes unless stem refresh is suppressed, for
        /// example during a forced-stems-up symbol or tuplet change.
        /// </summary>
        private void StemFromMusObj()
        {
            if (!suppressStemFromMusObj)
            {
                // Suppression is saved and set so assigning IsChecked below does not re-enter
                // checkBox_Stem_CheckedChanged; the saved value is restored at the end.
                var tempbool = this.suppressStem_CheckedChanged;
                suppressStem_CheckedChanged = true;

                // Only notes whose container allows a stem-direction change for their tuplet type
                // take part.
                var regularNoteModificationObjsSelected =
                    item2modify_Notes.Where(
                        a => a.Item1.ParentContainer.Legal2ChangeStemDir_IncludingMarriedBars(a.Item2.GetTupType(), null)
                    ).ToArray();

                if (regularNoteModificationObjsSelected.Any())
                {
                    // Mixed directions show the indeterminate state; for example, one Up and one
                    // Down note give IsChecked = null.
                    if (regularNoteModificationObjsSelected.Select(a => a.Item2.StemDirection).Distinct().Count() > 1)
                        this.checkBox_Stem.IsChecked = null;
                    else
                        this.checkBox_Stem.IsChecked = (regularNoteModificationObjsSelected[0].Item2.StemDirection == StemDirection.Up);

                    // The checkbox stays disabled when every selected note is a rest.
                    checkBox_Stem.IsEnabled = !(item2modify_Notes.All(a => a.Item2 is Rest));
                }
                else
                    checkBox_Stem.IsEnabled = false;

                suppressStem_CheckedChanged = tempbool;
            }
        }

        /// <summary>
        /// The checkbox is only changed when enabled; assigning the value it already has raises no
        /// Checked or Unchecked event.
        /// </summary>
        public void Stem2MusObj_SafeIfIllegal(StemDirection sd)
        {
            if (checkBox_Stem.IsEnabled)
                checkBox_Stem.IsChecked = (sd == StemDirection.Up);
        }
        #endregion 

        #region dealing with grace notes

        private void button_AddGrace_Click(object sender, RoutedEventArgs e)
        {
            if (suppressAllInternalEvents.Suppress) return;

            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, UndoLevel.Undo5, SafeActionType.AddGrace);
            AddGrace2MusObj();

            // hack to get rid of stupid leak
            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
        }

        private void AddGrace2MusObj()
        {
            // The query is fixed into an array before any grace notes are generated in the bars.
            var ntsToModify = GetNoteheadForGraceNotes().ToArray(); // do toArray to avoid stupidness next line

            List<Notehead_Grace> newGraces = new List<Notehead_Grace>();
            // Each notehead is routed to its bar's visual rep, and GenerateGraceNote runs for it
            // under a single AddGrace safe action.
            BarVisualRep.PerformASafeAction(ntsToModify,
                a => a.ParentBar.VR, n => newGraces.Add(n.ParentBar.GenerateGraceNote(n)), UndoLevel.Undo5, SafeActionType.AddGrace);
        }

        /// <summary>
        /// Candidates are selected items that are Notehead instances and pass LegalToAddGraceNotes,
        /// deduplicated with CompareByLocation_GNOwners so owners at one location receive one grace
        /// note.
        /// </summary>
        private IEnumerable<Notehead> GetNoteheadForGraceNotes()
        {
            return item2modify_Notes
                .Where(a => a.Item2 is Notehead)
                .Select(a => a.Item2 as Notehead)
                .Where(a => a.LegalToAddGraceNotes())
                .Distinct((a, b) => CompareByLocation_GNOwners.Equals(a, b));
        }
        

        /// <summary>
        /// The add button is enabled only when at least one selected notehead can take a grace
        /// note.
        /// </summary>
        private void GraceFromMusObj()
        {
            button_AddGrace.IsEnabled = GetNoteheadForGraceNotes().Any();
        }
        #endregion 

        #region dealing with tuplets

        /// <summary>
        /// Ignored while TupletFromMusObj is setting the tuplet combo box.
        /// </summary>
        private void comboBox_Expandable_TupletChoices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (suppressTupletChoices_SelectionChanged)
                return;

            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this,
                UndoLevel.Undo5, SafeActionType.TupletChoice);

            ComboBoxItem cbi = e.AddedItems[0] as ComboBoxItem;
            // The item's Tag must be an exact, case-sensitive TupletType.Type member name, or
            // Enum.Parse throws.
            string newTupTypeString = cbi.Tag as string;

            TupletType.Type asTtype =
                    (TupletType.Type)Enum.Parse(typeof(TupletType.Type), newTupTypeString, false);

            // Symbol selection events are suppressed during the tuplet change, and all three saved
            // flags are restored afterwards.
            bool symbolsuppress = suppressSymbolSelectionChangedEvent;
            suppressSymbolSelectionChangedEvent = true;
            bool tupfromobjsuppress = suppressAllTupletFromMusObjMethods;
            suppressAllTupletFromMusObjMethods = symbolsuppress;
            bool stemsuppress = suppressStemFromMusObj;

            if (Session.SessionCurrent.Doc.S.forceWholeNoteStemsUp)
                suppressStemFromMusObj = true;

            // Within each bar, each distinct tuplet type is changed once; results from every call
            // are OR-ed into acc, so one bar reporting the clef error is enough to show the
            // message.
            var noteGroupedByBar = item2modify_Notes.Select(a => a.Item2).GroupBy(a => a.ParentBar).ToArray();
            TupletChangeLegality acc = TupletChangeLegality.Success;
            foreach (var a in noteGroupedByBar)
                foreach (var b in a.Select(m => m.GetTupType()).Distinct((m, n) => m.Equals(n, true, true, false)).ToArray())
                    acc |= a.Key.VR.ChangeTupletType(b, asTtype);

            suppressSymbolSelectionChangedEvent = symbolsuppress;
            suppressAllTupletFromMusObjMethods = tupfromobjsuppress;
            suppressStemFromMusObj = stemsuppress;

            // The message appears at most once per click, however many bars failed.
            if (acc.HasFlag(TupletChangeLegality.error_containsClefsEtcAndCouldntRebaseTuplets))
                ChildWindowHelper.ShowMessageWindow("Tuplet Cannot Be Changed", "Please delete any clefs and key signatures in the tuplet and try again");

            // hack to get rid of stupid leak
            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
        }

        /// <summary>
        /// Selects the tuplet combo item that describes the selected notes, then refreshes which
        /// symbol and tuplet items are enabled.
        /// </summary>
        private void TupletFromMusObj()
        {
            if (!suppressAllTupletFromMusObjMethods)
            {
                string newTag;

                var tempbool = this.suppressTupletChoices_SelectionChanged;
                this.suppressTupletChoices_SelectionChanged = true;

                Tuple<BarVisualRep, TupletType>[] tups = GetTuplets(true);

                // If every tuplet equals its bar's automatic tuplet, None is shown; several
                // tuplets differing from the first in GroupsOf or GroupedIn show ManyTuplets.
                if (tups.All(a => a.Item2.Equals(a.Item1.b.TupletIsAuto(a.Item2))))
                    newTag = "None";
                else if (tups.Count() > 1 &&
                    tups.Any(a => a.Item2.GroupsOf != tups[0].Item2.GroupsOf || a.Item2.GroupedIn != tups[0].Item2.GroupedIn))
                    newTag = "ManyTuplets";
                else
                {
                    // Reaching this point means the tuplet is not automatic, so a type whose
                    // declared name is None is shown as CustomTuplet instead.
                    newTag = item2modify_Notes[0].Item2.GetTupType().ToTupletType().ToDeclaredName();
                    if (newTag.Equals("None")) newTag = "CustomTuplet";
                }

                var localCurrent = comboBox_Expandable_TupletChoices.SelectedItem as ComboBoxItem;
                // Items are matched on Tag, not Name; items without a Tag are skipped.
                if (localCurrent == null || !localCurrent.Tag.Equals(newTag))
                    comboBox_Expandable_TupletChoices.SelectedItem = ControlHelperMethods.Items_ComboBox(
                        comboBox_Expandable_TupletChoices).FirstOrDefault(a => a.Tag != null && a.Tag.Equals(newTag));

                suppressTupletChoices_SelectionChanged = tempbool;
                // These run after the flag is restored and only change IsEnabled, not the
                // selection.
                DisableIllegalSymbs();
                DisableNuisanceAndIllegalTupletTypes();
            }
        }

        /// <summary>
        /// Disables the whole tuplet combo box when there are no tuplets; otherwise it enables each
        /// named tuplet type that at least one (bar, tuplet) pair may switch to.
        /// </summary>
        private void DisableNuisanceAndIllegalTupletTypes()
        {
            var tups = GetTuplets(true);

            if (tups.Any())
            {
                comboBox_Expandable_TupletChoices.IsEnabled = true;

                foreach (ComboBoxItem item in comboBox_Expandable_TupletChoices.Items)
                {
                    string ts = item.Tag as string;
                    // Tags that are not TupletType.Type names (ManyTuplets, the empty tag and
                    // CustomTuplet) are left as they are, and so are items without a Tag.
                    if (ts != null && !ts.Equals("ManyTuplets") && !ts.Equals("") && !ts.Equals("CustomTuplet"))
                    {
                        TupletType.Type asTtype = (TupletType.Type)Enum.Parse(typeof(TupletType.Type), ts, false);
                        item.IsEnabled = tups.Select(a => a.Item1.CheckLegalToChangeTupType(a.Item2, asTtype)).Any(a => AllowClickTuplet(a));
                    }
                }
            }
            else
                comboBox_Expandable_TupletChoices.IsEnabled = false;
        }

        /// <summary>
        /// The clef error still counts as clickable, so the user can choose that type and the
        /// selection handler explains why it failed.
        /// </summary>
        public static bool AllowClickTuplet(TupletChangeLegality res)
        {
            return res == TupletChangeLegality.Success
                || res == TupletChangeLegality.error_containsClefsEtcAndCouldntRebaseTuplets;
        }
        #endregion
        /// <summary>
        /// Looks up the combo item for tt and passes it to the ComboBoxItem overload.
        /// </summary>
        private void TupletToMusObj_SafeIfIllegal(TupletType.Type tt)
        {
            ComboBoxItem cbi = GetTupletComboBoxItem(tt);
            TupletToMusObj_SafeIfIllegal(cbi);
        }
    }
}
