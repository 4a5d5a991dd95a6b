/*
 * Keeps the tuplet and roll controls of the note panel in step with the selected notes and stems,
 * and writes user changes back to them. The "FromMusObj" methods read the selection through
 * GetTuplets or GetStems. They set checkbox, combo box and button state while suppression flags
 * are raised, so the controls' own change handlers do not write that state straight back. The
 * handlers wrap each edit between RegisterSafeAction and DeRegisterSafeAction on the session's
 * global helper. State is shared through item2modify_Notes, activatedStems and the suppression
 * fields.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Linq;
using System;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
    public partial class NoteModifyingPanel: UserControl
    { 
        /// <summary>
        /// Matches items whose Tag equals the enum member's name; First throws when no item carries
        /// that tag.
        /// </summary>
        ComboBoxItem GetTupletComboBoxItem(TupletType.Type tt)
        {
            var tag = tt.ToString();
            return ControlHelperMethods.Items_ComboBox((ComboBox)comboBox_Expandable_TupletChoices).First(a => tag.Equals(a.Tag));
        }

        /// <summary>
        /// Changes the selection only when both the combo box and the item are enabled; otherwise
        /// the current selection is left as it is.
        /// </summary>
        void TupletToMusObj_SafeIfIllegal(ComboBoxItem cbi)
        {
            if (comboBox_Expandable_TupletChoices.IsEnabled && cbi.IsEnabled)
            {
                comboBox_Expandable_TupletChoices.SelectedItem = cbi;
            }
        }

        /// <summary>
        /// Acts only when at least one distinct tuplet may be force split and its current flag
        /// differs from the checkbox. An indeterminate (null) checkbox also counts as differing.
        /// The suppressforceSplit_CheckChanged flag is raised by TupletForceSplitFromMusObj, so its
        /// programmatic updates do not land here.
        /// </summary>
        private void checkBox_forceSplit_CheckChanged(object sender, RoutedEventArgs e)
        {
            if (!suppressforceSplit_CheckChanged && GetTuplets(true)
                .Where(a => a.Item2.Legal2ForceSplit(a.Item1.b.TimeSig, ForceSplitOption.ForceSplit) == ForceSplitOption.ForceSplit)
                .Select(a => a.Item2)
                .Distinct()
                .ToArray()
                .Any(a => (a.forceSplit == ForceSplitOption.ForceSplit) != checkBox_forceSplit.IsChecked))
            {
                Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, UndoLevel.NoteAttsEdited, SafeActionType.TupForceSplitChanged);

                // Each suppression flag is saved and then restored below rather than cleared, so
                // an outer caller that had already raised one keeps it raised.
                var suppressForce = suppressAllTupletFromMusObjMethods;
                suppressAllTupletFromMusObjMethods = true;

                var temp = suppressSymbolSelectionChangedEvent;
                suppressSymbolSelectionChangedEvent = true;

                var temp2 = suppressStemFromMusObj;
                // Stem syncing is suppressed only when the document forces whole-note stems up.
                if (Session.SessionCurrent.Doc.S.forceWholeNoteStemsUp)
                {
                    suppressStemFromMusObj = true;
                }

                // Walks every selected note rather than the deduplicated tuplets. The
                // differs-and-legal test is made again for each note's own tuplet type and bar
                // time signature.
                foreach (var a in item2modify_Notes)
                {
                    var tt = a.Item2.GetTupType();
                    if ((tt.forceSplit == ForceSplitOption.ForceSplit) != checkBox_forceSplit.IsChecked
                        && tt.Legal2ForceSplit_Force(a.Item2.ParentBar.TimeSig))
                    {
                        a.Item1.ParentContainer.ChangeTupletForceSplit(tt, checkBox_forceSplit.IsChecked.Value);
                    }
                }

                suppressAllTupletFromMusObjMethods = suppressForce;
                suppressSymbolSelectionChangedEvent = temp;
                suppressStemFromMusObj = temp2;

                Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
            }
        }

        /// <summary>
        /// Mirrors the selected tuplets' force-split flags. If all are equal, the checkbox gets
        /// that value; mixed flags give null (indeterminate); no tuplets disables it. For example,
        /// one forced tuplet and one normal one give {true, false}, length 2, so the checkbox shows
        /// null. Re-enabling is done in HideIllegalAndNuisanceSplitAndForceSplitOptions, not here.
        /// </summary>
        void TupletForceSplitFromMusObj()
        {
            if (!suppressAllTupletFromMusObjMethods)
            {
                var temp = suppressforceSplit_CheckChanged;
                suppressforceSplit_CheckChanged = true;

                var values = GetTuplets(true)
                    .Select(a => a.Item2.forceSplit == ForceSplitOption.ForceSplit)
                    .Distinct()
                    .ToArray();

                if (values.Length > 1)
                {
                    checkBox_forceSplit.IsChecked = null;
                }
                else if (values.Any())
                {
                    checkBox_forceSplit.IsChecked = values[0];
                }
                else
                {
                    checkBox_forceSplit.IsEnabled = false;
                }
                
                suppressforceSplit_CheckChanged = temp;
            }
        }

        private void comboBox_SplitTupletInto_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!suppressAllInternalEvents.Suppress)
            {
                // Item Names double as duration tags. "aMany" is the placeholder for a mixed
                // selection and does nothing.
                var tag = (e.AddedItems[0] as ComboBoxItem).Name;

                if (!tag.Equals("aMany"))
                {
                    Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, UndoLevel.NoteAttsEdited, SafeActionType.TupSplitChanged);

                    // Enum.Parse requires each item's Name to match a DurationLengthType member
                    // exactly, or it throws.
                    var dur = (DurationLengthType)Enum.Parse(typeof(DurationLengthType), tag);

                    // Applies once per distinct tuplet (grace notes excluded), not once per note.
                    foreach (var a in GetTuplets(true))
                    {
                        a.Item1.ChangeSplitInto(a.Item2, dur);
                    }

                    Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
                }
            }
        }

        /// <summary>
        /// Picks the split tag: several distinct splits give "aMany", one gives its declared name,
        /// and none falls back to Eighth. It then enables or hides the options for the current
        /// selection.
        /// </summary>
        void TupletSplitFromMusObj()
        {
            if (!suppressAllTupletFromMusObjMethods)
            {
                var durChoices = TupletSplitFromMusObj_Sub();

                string tag;
                if (durChoices.Count() > 1)
                {
                    tag = "aMany";
                }
                else if (durChoices.Any())
                {
                    tag = durChoices[0].ToDeclaredName();
                }
                else
                {
                    tag = DurationLengthType.Eighth.ToDeclaredName();
                }

                // If no item has that name, the selection becomes the lookup's default.
                comboBox_SplitTupletInto.SelectedItem = ControlHelperMethods.Items_ComboBox_FirstByNameOrDefault(comboBox_SplitTupletInto, tag);

                HideIllegalAndNuisanceSplitAndForceSplitOptions(GetTuplets(true));
            }
        }

        private DurationLengthType[] TupletSplitFromMusObj_Sub()
        {
            // Reads the split of each distinct tuplet at its start timing, then removes
            // duplicates.
            return GetTuplets(true).Select(a => a.Item1.GetTupletSplit(a.Item2.timingStartOn)).Distinct().ToArray();
        }

        /// <summary>
        /// Steps the hovered tuplet's split one duration at a time, shorter or longer, and applies
        /// the first step that LegalSplitOption_Sub accepts. The loop stops once a _Safe step
        /// returns the same value, which it treats as the end of the duration range. For example,
        /// from Eighth with splitMore, Sixteenth is tried first, then ThirtySecond if Sixteenth is
        /// rejected.
        /// </summary>
        public void SplitTuplet_Hovered(bool splitMore)
        {
            // With nothing hovered, nothing changes.
            if (BarVisualRep.HasMouseOver != null)
            {
                var tuple = BarVisualRep.HasMouseOver.Item1;
                var tupType = tuple.GetTupletType(BarVisualRep.HasMouseOver.Item2);
                var originalLength = tuple.GetTupletSplit(BarVisualRep.HasMouseOver.Item2);
                DurationLengthType originalLength_old;
                do
                {
                    originalLength_old = originalLength;
                    
                    if (splitMore)
                    {
                        originalLength = originalLength.ToNextShortestDuration_Safe();
                    }
                    else
                    {
                        originalLength = originalLength.ToNextLongestDuration_Safe();
                    }

                    if (LegalSplitOption_Sub(tupType, originalLength, tuple.b.TimeSig))
                    {
                        tuple.ChangeSplitInto(tupType, originalLength);
                        break;
                    }

                } while (originalLength != originalLength_old);
            }
        }

        public void DivideMore_Hovered()
        {
            SplitTuplet_Hovered(true);
        }
 
        public void DivideLess_Hovered()
        {
            SplitTuplet_Hovered(false);
        }

        /// <summary>
        /// Each split option is enabled only if it is legal for every selected tuplet. The two
        /// dotted options are also collapsed when illegal, while the others stay visible but
        /// disabled.
        /// </summary>
        private void HideIllegalAndNuisanceSplitAndForceSplitOptions(Tuple<BarVisualRep, TupletType>[] selected)
        {
            if (selected.Any())
            {
                a_WholeDot.IsEnabled = selected.All(a => LegalSplitOption_Sub(a.Item2, DurationLengthType.WholeDot, a.Item1.b.TimeSig));
                a_WholeDot.Visibility = a_WholeDot.IsEnabled ? Visibility.Visible : Visibility.Collapsed;

                a_Whole.IsEnabled = selected.All(a => LegalSplitOption_Sub(a.Item2, DurationLengthType.Whole, a.Item1.b.TimeSig));

                b_MinimDot.IsEnabled = selected.All(a => LegalSplitOption_Sub(a.Item2, DurationLengthType.MinimDot, a.Item1.b.TimeSig));
                b_MinimDot.Visibility = b_MinimDot.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
                b_Minim.IsEnabled = selected.All(a => LegalSplitOption_Sub(a.Item2, DurationLengthType.Minim, a.Item1.b.TimeSig));

                c_Quarter.IsEnabled = selected.All(a => LegalSplitOption_Sub(a.Item2, DurationLengthType.Quarter, a.Item1.b.TimeSig));

                d_Eighth.IsEnabled = selected.All(a => LegalSplitOption_Sub(a.Item2, DurationLengthType.Eighth, a.Item1.b.TimeSig));
                e_Sixteenth.IsEnabled = selected.All(a => LegalSplitOption_Sub(a.Item2, DurationLengthType.Sixteenth, a.Item1.b.TimeSig));
                f_ThirtySecond.IsEnabled = selected.All(a => LegalSplitOption_Sub(a.Item2, DurationLengthType.ThirtySecond, a.Item1.b.TimeSig));

                // If exactly one item is enabled and a dotted option is among the enabled ones,
                // that dotted option is the only choice, so the combo box is locked.
                if (comboBox_SplitTupletInto.Items.OfType<ComboBoxItem>().Where(a => a.IsEnabled).ToArray().Length == 1
                    && (a_WholeDot.IsEnabled || b_MinimDot.IsEnabled))
                {
                    comboBox_SplitTupletInto.IsEnabled = false;
                }
                else
                {
                    comboBox_SplitTupletInto.IsEnabled = true;
                }
            }
            else
            {
                // An empty selection leaves no split to choose.
                comboBox_SplitTupletInto.IsEnabled = false;
            }

            // The checkbox is enabled when any selected tuplet may be force split; an empty
            // selection yields false.
            checkBox_forceSplit.IsEnabled = selected.Any(a => a.Item2.Legal2ForceSplit_Force(a.Item1.b.TimeSig));
        }

        /// <summary>
        /// A split is legal when the tuplet's length divides evenly by the split duration and the
        /// nuisance rules pass. For a force-split tuplet, the length is the first segment between
        /// timing breaks 0 and 1. Otherwise it is the whole real length converted to tuplet
        /// duration. For example, a length of 3 in units of 1 leaves 0 and passes; in units of 2 it
        /// leaves 1 and fails.
        /// </summary>
        private static bool LegalSplitOption_Sub(TupletType tupType, DurationLengthType durTypeForComboBoxItem, TimeSignature ts)
        {
            float originalLength;
            bool returnMe;
            if (tupType.forceSplit == ForceSplitOption.ForceSplit)
            {
                var breaks = tupType.GetTimingBreaks_Tup(true);
                originalLength = breaks[1] - breaks[0];
            }
            else
            {
                originalLength = TupletType.RealDuration2TupletDuration(tupType.TotalLengthReal, tupType);
            }

            // BeatEquals compares the float remainder with 0, rather than using exact equality.
            returnMe = (originalLength % GenMethods.DurationType2DurationTup(durTypeForComboBoxItem)).BeatEquals(0);

            if (returnMe)
            {
                returnMe = CheckLegalToSplit_NuisanceOnly(tupType, ts, durTypeForComboBoxItem);
            }

            return returnMe;
        }

        public static bool CheckLegalToSplit_NuisanceOnly(TupletType currTupletType, TimeSignature ts, DurationLengthType splitInto)
        {
            //groupsOf 3 can't be divided into 
            if (currTupletType.IsATuplet && (byte)splitInto < currTupletType.GroupsOf)
            {
                // Rejects a tuplet whose GroupsOf exceeds the split enum's underlying byte value,
                // so this check depends on the declared numeric order of DurationLengthType.
                return false;
            }

            var tt = currTupletType.ToTupletType();
            // True only for splits longer than an eighth; the first three non-tuplet rules below
            // apply only to those.
            var b = splitInto.DurationIsLongerThan(DurationLengthType.Eighth);

            // Each of these non-tuplet types keeps just its matching long split (dotted whole,
            // whole, dotted minim); other splits longer than an eighth are refused. Half1 refuses
            // only quarters.
            if ((tt == TupletType.Type.Half3_nonTup && splitInto != DurationLengthType.WholeDot && b)
                || (tt == TupletType.Type.Whole1_nonTup && splitInto != DurationLengthType.Whole && b)
                || (tt == TupletType.Type.Quarter3_nonTup && splitInto != DurationLengthType.MinimDot && b)
                || (tt == TupletType.Type.Half1_nonTup && splitInto == DurationLengthType.Quarter))
                //no point
            {
                return false;
            }

            // Dotted-whole splits are reserved for Half3 and dotted-minim splits for Quarter3.
            if ((splitInto == DurationLengthType.WholeDot && tt != TupletType.Type.Half3_nonTup)
                || (splitInto == DurationLengthType.MinimDot && tt != TupletType.Type.Quarter3_nonTup))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Pairs each selected note's parent bar with its tuplet type, optionally dropping grace
        /// notes. Pairs count as duplicates when they share the same bar instance and a start
        /// timing that is equal by BeatEquals. Several notes of one tuplet therefore yield a single
        /// entry.
        /// </summary>
        private Tuple<BarVisualRep, TupletType>[] GetTuplets(bool ignoreGraceNotes)
        {
            List<Tuple<VR_Notehead, MusObj_NoteType>> collection;
            if (!ignoreGraceNotes)
            {
                collection = item2modify_Notes;
            }
            else
            {
                collection = item2modify_Notes.Where(a => !(a.Item2 is Notehead_Grace)).ToList();
            }

            var comp = new DRWPF.SydeRio.LambdaComparer<Tuple<BarVisualRep, TupletType>>
                ((a,b) => a.Item1 == b.Item1 && a.Item2.timingStartOn.BeatEquals(b.Item2.timingStartOn));

            return collection.Select(a => new Tuple<BarVisualRep, TupletType>(a.Item1.ParentContainer, a.Item2.GetTupType())).Distinct(comp).ToArray();
        }

        private void TupletBisectFromMusObj()
        {
            if (!suppressAllTupletFromMusObjMethods)
            {
                // Enabled when any selected note qualifies for bisection.
                button_bisectTuplet.IsEnabled = item2modify_Notes.Any(a => BarVisualRep.Legal2BisectTuplet(a.Item2));
            }
        }

        private void BisectTuplet2MusObj(object sender, RoutedEventArgs e)
        {
            if (!suppressAllInternalEvents.Suppress)
            {
                // Raising suppressAllInternalEvents keeps other handlers from reacting while bars
                // change; RollBack restores the previous state afterwards.
                suppressAllInternalEvents.Suppress = true;
                Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, UndoLevel.NoteAttsEdited, SafeActionType.TupLevelBisect);
                
                for (int a = 0; a < item2modify_Notes.Count; a++)
                {
                    var note = item2modify_Notes[a].Item2;

                    if (BarVisualRep.Legal2BisectTuplet(note))
                    {
                        // Each qualifying note bisects the tuplet at its own beat in its parent
                        // bar.
                        item2modify_Notes[a].Item1.ParentContainer.BisectTuplet(note.beat);
                    }
                }

                suppressAllInternalEvents.RollBack();
                Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
            }
        }

        private void checkBox_forceBeam_CheckChanged(object sender, RoutedEventArgs e)
        {
            // Checked beams each selected span over its rests; unchecked the beams break at rests.
            BeamingRule rule = (sender as System.Windows.Controls.Primitives.ToggleButton).IsChecked == true ? BeamingRule.BeamOverRests : BeamingRule.Default;
            // Unlike the other handlers, this one does not check suppressAllInternalEvents, so a
            // programmatic change to the checkbox also applies the rule.
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, UndoLevel.NoteAttsEdited, SafeActionType.Tuplet_ForceBeam);
            foreach (var a in GetTuplets(true))
            {
                a.Item1.ChangeTupletBeamingRule(a.Item2, rule);
            }
            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
        }

        #region Tails

        /// <summary>
        /// Syncs the roll combo box once the stem control has loaded.
        /// </summary>
        private void Stem_LoadCompleted(object sender, EventArgs e)
        {
            RollFromMusObj();
        }

        #region Rolls

        private void comboBox_Roll_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!suppressAllInternalEvents.Suppress)
            {
                Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, UndoLevel.NoteAttsEdited, SafeActionType.RollStemChanged);

                Roll2MusObj(e);

                Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
            }
        }

        private void Roll2MusObj(SelectionChangedEventArgs e)
        {
            // Tags are either the placeholder string "ManyRolls" or a boxed TailType; Equals
            // therefore compares against a TailType value below.
            var temp0 = (e.AddedItems[0] as ComboBoxItem).Tag;

            if (temp0.Equals("ManyRolls"))
            {
                return;
            }
            
            Action<Stem> act;
            // Choosing Normal removes the roll tail; any other tag is cast to TailType and added
            // or changed. The cast throws if the tag is neither.
            if (temp0.Equals(TailType.Normal))
            {
                act = delegate (Stem a)
                {
                    Automation.RemoveTail_Unsafe(a);
                };
            }
            else
            {
                var tailType = (TailType)temp0;
                act = delegate(Stem a)
                {
                    Automation.AddOrChangeRoll(tailType, a, false);
                };
            }

            // The action runs on non-grace stems, with each stem's bar visual passed to
            // PerformASafeAction.
            BarVisualRep.PerformASafeAction(GetStems(false), 
                a => a.ParentBar.VR, act, UndoLevel.NoteAttsEdited, 
                SafeActionType.RollStemChanged);
        }

        private void RollFromMusObj()
        {
            var stems = GetStems(false);
            RollFromMusObj(stems);
        }

        private List<Stem> GetStems(bool includeGnotes)
        {
            // Grace-size stems are removed unless includeGnotes is set.
            var returnMe = activatedStems.Select(a => a.MRGeneric as Stem).ToList();

            if (!includeGnotes)
            {
                returnMe.RemoveAll(a => a.IsGraceNoteSize);
            }
            return returnMe;
        }

        /// <summary>
        /// Collects roll tails from the stems. No roll gives Normal; differing targets, or fewer
        /// roll tails than stems, give "ManyRolls"; otherwise the shared target is used. For
        /// example, three stems where two carry the same roll target give 2 &lt; 3, so "ManyRolls"
        /// is shown.
        /// </summary>
        private void RollFromMusObj(List<Stem> stems)
        {
            var tails = stems.SelectMany(a => a.GetAllTails<Tail>().Where(b => Tail.TailTypeIsRoll(b.TType))).ToArray();

            comboBox_Roll.IsEnabled = stems.Any();

            if (comboBox_Roll.IsEnabled)
            {
                // A tail of type None maps to None; any other roll maps to its RollTarget.
                var choices = tails.Select(a => a.TType == TailType.None ? a.TType : a.RollTarget).ToArray();
                var diff = choices.Distinct().ToArray();

                object newTag;
                if (!diff.Any())
                {
                    newTag = TailType.Normal;
                }
                else if (diff.Count() > 1 || choices.Length < stems.Count)
                {
                    newTag = "ManyRolls";
                }
                else // (diff.Length == 1)
                {
                    newTag = diff[0];
                }

                var temp = comboBox_Roll.SelectedItem as ComboBoxItem;
                // The selection is reassigned only when the tag differs, so an unchanged state
                // does not raise SelectionChanged again.
                if (temp == null || !newTag.Equals(temp.Tag))
                {
                    // If no item carries the tag, FirstOrDefault leaves the selection null.
                    comboBox_Roll.SelectedItem = ControlHelperMethods.Items_ComboBox(comboBox_Roll).FirstOrDefault(a => a.Tag != null && a.Tag.Equals(newTag));
                }
            }
        }

        private void ButtonMoveUp_Click(object sender, RoutedEventArgs e)
        {
            PressUp();
        }

        private void ButtonMoveDown_Click(object sender, RoutedEventArgs e)
        {
            PressDown();
        }

        public void PressUp()
        {
            // Moves only when the button is enabled and no move is already in progress. Start and
            // end bracket a single step of -1.
            if(ButtonMoveUp.IsEnabled && !MoveStarted)
            {
                StartMoveUpOrDown();
                MoveUpOrDown(-1);
                EndMoveUpOrDown();
            }
        }

        #endregion

        #endregion
    }
}
