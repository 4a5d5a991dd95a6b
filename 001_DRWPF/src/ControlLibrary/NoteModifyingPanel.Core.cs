using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DRWPF.SydeRio;
using DRWPF.HighLevel;
using ST.ControlLibrary;

namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// The core of the panel: the one instance, the selection it edits (items or whole bars), the
    /// suppression flags its refresh methods share, its named controls and the toolbar handlers.
    /// </summary>
    public partial class NoteModifyingPanel
    {
        #region Instance and selection state

        /// <summary>
        /// The panel of the main page; set by the page that creates it.
        /// </summary>
        public static NoteModifyingPanel NMP;

        /// <summary>
        /// The selected noteheads and rests (grace notes included), refreshed from Item2modify.
        /// </summary>
        private List<Tuple<VR_Notehead, MusObj_NoteType>> item2modify_Notes = new List<Tuple<VR_Notehead, MusObj_NoteType>>();

        /// <summary>
        /// The selected bars, when whole bars are selected instead of items.
        /// </summary>
        private readonly List<Tuple<BarVisualRep, Bar>> item2Modify_Bars = new List<Tuple<BarVisualRep, Bar>>();

        public IEnumerable<Tuple<BarVisualRep, Bar>> Item2Modify_Bars => item2Modify_Bars;

        /// <summary>
        /// The stems of the selected notes, and any selected stems, for the roll box.
        /// </summary>
        private List<VR_Stem> activatedStems = new List<VR_Stem>();

        /// <summary>
        /// The mark toggles of the attached mark toolstrip, by the mark each adds or removes.
        /// </summary>
        private readonly Dictionary<MarkType, ToggleButton> markButtons = new Dictionary<MarkType, ToggleButton>();
        private readonly List<ToggleButton> attachedControls = new List<ToggleButton>();

        private readonly List<Commands.CommandWrapper> registeredCommands = new List<Commands.CommandWrapper>();

        private MainControl mc => MainControl.mc;

        private SafeActionList _heldInList;

        public SafeActionList HeldInList
        {
            get { return _heldInList; }
            set { _heldInList = value; }
        }

        /// <summary>
        /// Bars are being edited rather than items.
        /// </summary>
        private bool BarModifyingMode => ModeManager.Mode == ProgMode.SelectBars;

        #endregion

        #region Suppression flags

        private readonly SuppressionStateHolder suppressAllInternalEvents = new SuppressionStateHolder(false);
        private readonly SuppressionStateHolder suppressSetItem2modify = new SuppressionStateHolder(false);
        private bool suppressSymbolSelectionChangedEvent;
        private bool suppressStemFromMusObj;
        private bool suppressStem_CheckedChanged;
        private bool suppressTupletChoices_SelectionChanged;
        private bool suppressAllTupletFromMusObjMethods;
        private bool suppressforceSplit_CheckChanged;

        #endregion

        #region Moving up or down

        private bool MoveStarted;
        private int moveUpOrDown_linesIncremented;
        private readonly List<TupleMutable<VR_MusObj, int>> moveUpOrDown_NoLinesMoved = new List<TupleMutable<VR_MusObj, int>>();

        #endregion

        #region Named controls

        private ToolBarTray LayoutRoot;

        private ComboBox comboBox_Symbol;
        private readonly ComboBoxItem Many = new ComboBoxItem { Name = "Many", Content = "Many", IsEnabled = false };
        private readonly ComboBoxItem o = new ComboBoxItem { Name = "o", Content = "Round" };
        private readonly ComboBoxItem o_2 = new ComboBoxItem { Name = "o_2", Content = "Round (half)" };
        private readonly ComboBoxItem o_1 = new ComboBoxItem { Name = "o_1", Content = "Round (whole)" };
        private readonly ComboBoxItem x = new ComboBoxItem { Name = "x", Content = "X" };
        private readonly ComboBoxItem x_2 = new ComboBoxItem { Name = "x_2", Content = "X (half)" };
        private readonly ComboBoxItem x_1 = new ComboBoxItem { Name = "x_1", Content = "X (whole)" };
        private readonly ComboBoxItem triangle = new ComboBoxItem { Name = "triangle", Content = "Triangle" };
        private readonly ComboBoxItem triangle_2 = new ComboBoxItem { Name = "triangle_2", Content = "Triangle (half)" };
        private readonly ComboBoxItem triangle_1 = new ComboBoxItem { Name = "triangle_1", Content = "Triangle (whole)" };
        private readonly ComboBoxItem Rest32 = new ComboBoxItem { Name = "Rest32", Content = "Rest" };
        private readonly ComboBoxItem o_type = new ComboBoxItem { Name = "o_type", Content = "Round type" };
        private readonly ComboBoxItem x_type = new ComboBoxItem { Name = "x_type", Content = "X type" };
        private readonly ComboBoxItem triangle_type = new ComboBoxItem { Name = "triangle_type", Content = "Triangle type" };
        private readonly ComboBoxItem WholeType = new ComboBoxItem { Name = "WholeType", Content = "Whole note" };
        private readonly ComboBoxItem HalfType = new ComboBoxItem { Name = "HalfType", Content = "Half note" };
        private readonly ComboBoxItem ShortType = new ComboBoxItem { Name = "ShortType", Content = "Short note" };

        private ToggleButton checkBox_Stem;
        private ToggleButton checkBox_includeInScore;
        private ToggleButton toggle_StaveBracket;
        private ToggleButton toggle_StaveBrace;
        private Button button_AddGrace;
        private Button button_delete;
        private Button ButtonMoveUp;
        private Button ButtonMoveDown;
        private Button button_bisectTuplet;
        private ToggleButton checkBox_forceSplit;
        private ComboBox comboBox_Roll;

        private readonly ComboBox comboBox_Expandable_TupletChoices = new ComboBox();

        private readonly ComboBox comboBox_SplitTupletInto = new ComboBox();
        private readonly ComboBoxItem aMany = new ComboBoxItem { Name = "aMany", Content = "Many", IsEnabled = false };
        private readonly ComboBoxItem a_WholeDot = new ComboBoxItem { Name = "a_WholeDot", Content = "Dotted whole" };
        private readonly ComboBoxItem a_Whole = new ComboBoxItem { Name = "a_Whole", Content = "Whole" };
        private readonly ComboBoxItem b_MinimDot = new ComboBoxItem { Name = "b_MinimDot", Content = "Dotted half" };
        private readonly ComboBoxItem b_Minim = new ComboBoxItem { Name = "b_Minim", Content = "Half" };
        private readonly ComboBoxItem c_Quarter = new ComboBoxItem { Name = "c_Quarter", Content = "Quarter" };
        private readonly ComboBoxItem d_Eighth = new ComboBoxItem { Name = "d_Eighth", Content = "Eighth" };
        private readonly ComboBoxItem e_Sixteenth = new ComboBoxItem { Name = "e_Sixteenth", Content = "Sixteenth" };
        private readonly ComboBoxItem f_ThirtySecond = new ComboBoxItem { Name = "f_ThirtySecond", Content = "Thirty-second" };

        #endregion

        public NoteModifyingPanel()
        {
            InitializeComponent();

            foreach (var item in new[] { Many, o, o_2, o_1, x, x_2, x_1, triangle, triangle_2, triangle_1, Rest32, o_type, x_type, triangle_type, WholeType, HalfType, ShortType })
                comboBox_Symbol.Items.Add(item);

            // One item per tuplet type that can be made (None has no grouping), tagged with its
            // name, plus the mixed and custom states.
            comboBox_Expandable_TupletChoices.Items.Add(new ComboBoxItem { Tag = "ManyTuplets", Content = "Many", IsEnabled = false });
            comboBox_Expandable_TupletChoices.Items.Add(new ComboBoxItem { Tag = "CustomTuplet", Content = "Custom", IsEnabled = false });
            foreach (string name in Enum.GetValues(typeof(TupletType.Type)).Cast<TupletType.Type>().Except(new[] { TupletType.Type.None }).Select(a => a.ToDeclaredName()).Distinct())
                comboBox_Expandable_TupletChoices.Items.Add(new ComboBoxItem { Tag = name, Content = name });
            comboBox_Expandable_TupletChoices.SelectionChanged += comboBox_Expandable_TupletChoices_SelectionChanged;

            foreach (var item in new[] { aMany, a_WholeDot, a_Whole, b_MinimDot, b_Minim, c_Quarter, d_Eighth, e_Sixteenth, f_ThirtySecond })
                comboBox_SplitTupletInto.Items.Add(item);
            comboBox_SplitTupletInto.SelectionChanged += comboBox_SplitTupletInto_SelectionChanged;

            // Normal (no roll), each roll a stem's roll tail can show (RollFromMusObj gives its
            // target, or None when no stroke fits the note), and the mixed state.
            comboBox_Roll.Items.Add(new ComboBoxItem { Tag = "ManyRolls", Content = "Many", IsEnabled = false });
            comboBox_Roll.Items.Add(new ComboBoxItem { Tag = TailType.Normal, Content = "No roll" });
            foreach (TailType tt in new[] { TailType.T_roll_T_8th, TailType.T_roll_T_16th, TailType.T_roll_T_32nd })
                comboBox_Roll.Items.Add(new ComboBoxItem { Tag = tt, Content = tt.ToDeclaredName() });

            ToolBar tupletBar = new ToolBar();
            tupletBar.Items.Add(comboBox_Expandable_TupletChoices);
            tupletBar.Items.Add(comboBox_SplitTupletInto);
            LayoutRoot.ToolBars.Add(tupletBar);

            Session.SessionCurrent.SafeActionHelper_Global.RegisterForStaticNotification(this);
            Refresh();
        }

        #region Selection

        /// <summary>
        /// Replaces the selection with the items (and their siblings) or, in bar mode, the bars.
        /// Items that were just deleted are not defocussed (defocusPrevious false).
        /// </summary>
        public void SetItem2modify(IEnumerable<VR_MusObj> items, IEnumerable<BarVisualRep> bars = null, bool defocusPrevious = true)
        {
            if (suppressSetItem2modify.Suppress)
                return;

            if (defocusPrevious)
            {
                foreach (var a in Item2modify)
                    a.Item1.Focussed = false;
                foreach (var a in item2Modify_Bars)
                    SetBarSelected(a.Item1, false);
            }
            Item2modify.Clear();
            item2Modify_Bars.Clear();

            if (items != null)
                foreach (VR_MusObj vr in GetSiblings(items))
                    AddItem_Sub(vr);
            if (bars != null)
                foreach (BarVisualRep b in bars.Distinct())
                    AddBar_Sub(b);

            Refresh();
        }

        public void AddOrRemoveItem2modify(VR_MusObj c)
        {
            if (Item2modify.Any(a => a.Item1 == c))
            {
                foreach (VR_MusObj vr in GetSiblings(c))
                {
                    vr.Focussed = false;
                    foreach (var t in Item2modify.Where(a => a.Item1 == vr).ToArray())
                        Item2modify.Remove(t);
                }
                Refresh();
            }
            else
                AddFocussed(c);
        }

        public void AddOrRemoveItem2modify(BarVisualRep c)
        {
            var existing = item2Modify_Bars.FirstOrDefault(a => a.Item1 == c);
            if (existing != null)
            {
                SetBarSelected(c, false);
                item2Modify_Bars.Remove(existing);
                Refresh();
            }
            else
                AddFocussed(c);
        }

        public void AddFocussed(VR_MusObj c)
        {
            foreach (VR_MusObj vr in GetSiblings(c))
                AddItem_Sub(vr);
            Refresh();
        }

        public void AddFocussed(BarVisualRep c)
        {
            AddBar_Sub(c);
            Refresh();
        }

        private void AddItem_Sub(VR_MusObj vr)
        {
            if (Item2modify.Any(a => a.Item1 == vr))
                return;
            Item2modify.Add(new Tuple<VR_MusObj, MusObj>(vr, vr.MusicRepresentation as MusObj));
            vr.Focussed = true;
        }

        private void AddBar_Sub(BarVisualRep b)
        {
            if (item2Modify_Bars.Any(a => a.Item1 == b))
                return;
            item2Modify_Bars.Add(new Tuple<BarVisualRep, Bar>(b, b.b));
            SetBarSelected(b, true);
        }

        /// <summary>
        /// A bar without a control keeps the state in IsSelected; a shown bar is highlighted by its
        /// voice display.
        /// </summary>
        private static void SetBarSelected(BarVisualRep b, bool selected)
        {
            if (b.control == null)
                b.IsSelected = selected;
            else if (selected)
                b.b.parentVoice.VR_Display.Control.HighlightBar(b.b.BarNumber);
            else
                b.b.parentVoice.VR_Display.Control.RemoveBarHighlight(b.b.BarNumber);
        }

        public static IEnumerable<VR_MusObj> GetSiblings(VR_MusObj c)
        {
            return GetSiblings(new[] { c });
        }

        /// <summary>
        /// The items with the items that belong with them: a mark's mutual dependants (the same mark
        /// in the other voices of its stave), a lyric dash's pieces (its mutual group is its whole
        /// lyric line), a text mark's synced copies and a volta's bracket and number in every voice
        /// of the section (a volta is one mark of the section).
        /// </summary>
        public static IEnumerable<VR_MusObj> GetSiblings(IEnumerable<VR_MusObj> items)
        {
            return items.SelectMany(vr =>
            {
                if (vr.MusicRepresentation is TextMark tm)
                    return tm.syncBuddy != null ? tm.syncBuddy.Items.Select(a => a.VR) : new[] { vr };
                if (vr.MusicRepresentation is Mark_Ranging d && d.Marktype == MarkType.TextMarkDash)
                    return d.GetMutualAOIDependants_MarkType_All().OfType<Mark_Ranging>().Where(a => a.Bar_Left == d.Bar_Left && a.BeatFromInLeftBar == d.BeatFromInLeftBar).Select(a => a.VR);
                if (vr.MusicRepresentation is Mark_Ranging v && v.Marktype.MarkTypesAreRelated(MarkType.VoltaBrack))
                    return v.ParentBar.GetParentSection().GetAllBarsOfNumber(v.ParentBar.BarNumber).SelectMany(b => b.MyMarks.Marks.Where(a => a.Marktype.MarkTypesAreRelated(MarkType.VoltaBrack)))
                        .SelectMany(a => a.GetMutualAOIDependants_MarkType_All()).Select(a => a.VR);
                if (vr.MusicRepresentation is MusObj_MarkType m)
                    return m.GetMutualAOIDependants_MarkType_All().Select(a => a.VR);
                return new[] { vr };
            }).Where(a => a != null).Distinct().ToArray();
        }

        #endregion

        #region Refresh

        /// <summary>
        /// Brings every control of the panel in line with the selection. Internal events are
        /// suppressed meanwhile, so setting the controls changes no notes.
        /// </summary>
        public void Refresh()
        {
            // Items deleted since the last refresh leave the selection.
            foreach (var t in Item2modify.Where(a => a.Item2 == null || a.Item2.IsDisposed).ToArray())
                Item2modify.Remove(t);

            item2modify_Notes = Item2modify
                .Where(a => a.Item1 is VR_Notehead && a.Item2 is MusObj_NoteType)
                .Select(a => new Tuple<VR_Notehead, MusObj_NoteType>((VR_Notehead)a.Item1, (MusObj_NoteType)a.Item2))
                .ToList();
            activatedStems = item2modify_Notes.Select(a => a.Item2.GetAssociatedStem()).Where(a => a != null).Select(a => a.VR as VR_Stem)
                .Concat(Item2modify.Select(a => a.Item1).OfType<VR_Stem>())
                .Where(a => a != null).Distinct().ToList();

            suppressAllInternalEvents.Suppress = true;
            bool anyNotes = item2modify_Notes.Any();
            comboBox_Symbol.IsEnabled = anyNotes;
            if (anyNotes)
            {
                SymbolFromMusObj();
                StemFromMusObj();
                TupletFromMusObj();
                TupletForceSplitFromMusObj();
                TupletSplitFromMusObj();
                TupletBisectFromMusObj();
            }
            else
            {
                checkBox_Stem.IsEnabled = false;
                comboBox_Expandable_TupletChoices.IsEnabled = false;
                comboBox_SplitTupletInto.IsEnabled = false;
                checkBox_forceSplit.IsEnabled = false;
                button_bisectTuplet.IsEnabled = false;
            }
            GraceFromMusObj();
            RollFromMusObj();
            ButtonMoveUp.IsEnabled = false;
            ButtonMoveDown.IsEnabled = false;
            UpDownFromMusObj();
            DeleteFromMusObj();
            MarkFromMusObj();
            checkBox_includeInScore.IsChecked = Session.SessionCurrent.LoadedSection?.IncludeInPublication == true;
            // Checked when the selected staves lie in one bracket (brace) of the section.
            var staves = SelectedStaves;
            toggle_StaveBracket.IsChecked = staves.Any() && Session.SessionCurrent.LoadedSection?.GetStaveBracketRanges(true).Any(r => staves.All(a => r.WithinRange_Incl(a.MusicianNumber))) == true;
            toggle_StaveBrace.IsChecked = staves.Any() && Session.SessionCurrent.LoadedSection?.GetStaveBracketRanges(false).Any(r => staves.All(a => r.WithinRange_Incl(a.MusicianNumber))) == true;
            suppressAllInternalEvents.RollBack();

            foreach (var w in registeredCommands.ToArray())
                Commands.All.FromSAT(w.ActionType)?.RefreshLegality();
        }

        internal void RegisterCommand(Commands.CommandWrapper w)
        {
            if (!registeredCommands.Contains(w))
                registeredCommands.Add(w);
        }

        internal void DeregisterCommand(Commands.CommandWrapper w)
        {
            registeredCommands.Remove(w);
        }

        public void NotifyModeManagerModeChanged()
        {
            Refresh();
        }

        public void NotifyModeEnded(ProgMode oldmode)
        {
            Refresh();
        }

        public void NotifyGuideVisibilityChanged()
        {
            Refresh();
        }

        #endregion

        #region Marks, ties and slurs

        /// <summary>
        /// any: at least one selected notehead has the mark; all: every selected notehead has it.
        /// </summary>
        private void MarkMeetingCriteriaIsSelected(MarkType mt, out bool any, out bool all)
        {
            var notes = SelectedNoteheadsAndGraces().ToArray();
            any = notes.Any(a => HasMark(a, mt));
            all = any && notes.All(a => HasMark(a, mt));
        }

        /// <summary>
        /// Whether a selected notehead of this size on this beat has the mark.
        /// </summary>
        private bool MarkMeetingCriteriaIsSelected(float beat, bool isGraceNoteSize, MarkType mt)
        {
            return SelectedNoteheadsAndGraces().Any(a => a.beat.BeatEquals(beat) && a.IsGraceNoteSize == isGraceNoteSize && HasMark(a, mt));
        }

        private IEnumerable<MusObj_NoteType> SelectedNoteheadsAndGraces()
        {
            return item2modify_Notes.Select(a => a.Item2).Where(a => a is Notehead || a is Notehead_Grace);
        }

        /// <summary>
        /// An accidental counts when it is written on the note; a mark shared by a chord counts when
        /// any note of the chord carries it.
        /// </summary>
        private static bool HasMark(MusObj_NoteType nh, MarkType mt)
        {
            if (mt.IsAccidental())
                return nh.AOIDeps_Marks.Any(a => a.Marktype == mt);
            if (mt.IsSharedByAllNotesOnSameBeat())
                return nh.ParentBar.MyMarks.Marks.Any(a => a.Marktype == mt && a.parents.Any(p => p.beat.BeatEquals(nh.beat)));
            return nh.AOIDeps_Marks.Any(a => a.Marktype == mt);
        }

        private void Mark2MusObj_SubMethod_Remove(MarkType mt, MusObj_NoteType nh)
        {
            Bar b = nh.ParentBar;
            b.VR.StartSafeAction(UndoLevel.FollowSafeActions, SafeActionType.ToggleMarkOnNote);
            IEnumerable<Mark> marks = mt.IsSharedByAllNotesOnSameBeat()
                ? b.MyMarks.Marks.Where(a => a.Marktype == mt && a.parents.Any(p => p.beat.BeatEquals(nh.beat)))
                : nh.AOIDeps_Marks.Where(a => a.Marktype == mt);
            foreach (Mark m in marks.ToArray())
                b.RemoveMark(m);
            b.VR.EndSafeAction();
        }

        /// <summary>
        /// Accidentals may only be added where the voice is not married to another.
        /// </summary>
        private void AccidentalsFromMusObj()
        {
            bool legal = SelectedNoteheadsAndGraces().Any(a => Automation.Legal2AddAccidentalsToMusObj(a));
            foreach (var b in markButtons.Where(a => a.Key.IsAccidental()))
                b.Value.IsEnabled = legal;
        }

        /// <summary>
        /// The selected noteheads of each voice, in order.
        /// </summary>
        private IEnumerable<Notehead[]> SelectedNoteheads_ByVoice()
        {
            return item2modify_Notes.Select(a => a.Item2).OfType<Notehead>().Distinct()
                .GroupBy(a => a.ParentBar.parentVoice)
                .Select(a => a.OrderBy(n => n, Comparers.LocComparer).ToArray());
        }

        private void TieFromMusObj()
        {
            TieOrSlurFromMusObj(MarkType.Tie,
                (nh, voice) => Automation.Tie_GetNotesToTieTo(nh, voice, false, Strictness.NeedNotBeTechnicallyTie),
                (nh, nh2) => nh.IsTiedTo(nh2, Strictness.NeedNotBeTechnicallyTie));
        }

        private void SlurFromMusObj()
        {
            TieOrSlurFromMusObj(MarkType.Slur, Automation.Slur_GetNotesToSlurTo, (nh, nh2) => nh.IsSlurredTo(nh2));
        }

        /// <summary>
        /// The toggle is checked when every pair of selected notes that could be joined is joined,
        /// indeterminate when some are, and disabled when no pair can be joined.
        /// </summary>
        private void TieOrSlurFromMusObj(MarkType mt, Func<Notehead, Notehead[], Notehead[]> partners, Func<Notehead, Notehead, bool> joined)
        {
            if (!markButtons.TryGetValue(mt, out ToggleButton tog))
                return;
            var pairs = SelectedNoteheads_ByVoice()
                .SelectMany(voice => voice.SelectMany(nh => partners(nh, voice).Select(nh2 => new Tuple<Notehead, Notehead>(nh, nh2))))
                .ToArray();
            tog.IsEnabled = pairs.Any();
            int noJoined = pairs.Count(a => joined(a.Item1, a.Item2));
            if (noJoined > 0 && noJoined == pairs.Length)
                tog.IsChecked = true;
            else if (noJoined > 0)
                tog.IsChecked = null;
            else
                tog.IsChecked = false;
        }

        private void toggle_Tie_Click(object sender, RoutedEventArgs e)
        {
            ToggleTieOrSlur(MarkType.Tie, Automation.TieNotes, (nh, nh2) => nh.GetTieBetween(nh2, Strictness.NeedNotBeTechnicallyTie));
        }

        private void toggle_Slur_Click(object sender, RoutedEventArgs e)
        {
            ToggleTieOrSlur(MarkType.Slur, Automation.SlurNotes, (nh, nh2) => nh.GetSlurBetween(nh2));
        }

        /// <summary>
        /// A checked toggle joins the selected notes of each voice; an unchecked one removes the
        /// ties or slurs between them.
        /// </summary>
        private void ToggleTieOrSlur(MarkType mt, Action<Notehead[]> join, Func<Notehead, Notehead, Mark> between)
        {
            if (suppressAllInternalEvents.Suppress || !markButtons.TryGetValue(mt, out ToggleButton tog))
                return;
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, UndoLevel.Unlimited, SafeActionType.ToggleMarkOnNote);
            foreach (Notehead[] voice in SelectedNoteheads_ByVoice().ToArray())
            {
                if (tog.IsChecked == true)
                    join(voice);
                else
                    foreach (Mark m in voice.SelectMany(nh => voice.Select(nh2 => between(nh, nh2))).Where(a => a != null).Distinct().ToArray())
                    {
                        Bar b = m.ParentBar;
                        b.VR.StartSafeAction(UndoLevel.FollowSafeActions, SafeActionType.ToggleMarkOnNote);
                        b.RemoveMark(m);
                        b.VR.EndSafeAction();
                    }
            }
            Refresh();
            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
        }

        #endregion

        #region Toolbar handlers

        private static MusObj[] Selected()
        {
            return Item2modify.Select(a => a.Item2).ToArray();
        }

        private void Button_Toolstrip_Cut_Click(object sender, RoutedEventArgs e)
        {
            if (Session.SessionCurrent.CopyHelper_Global.LegalToCopy(Selected()))
                Automation.Cut(Selected());
        }

        private void Button_Toolstrip_Copy_Click(object sender, RoutedEventArgs e)
        {
            if (Session.SessionCurrent.CopyHelper_Global.LegalToCopy(Selected()))
                Session.SessionCurrent.CopyHelper_Global.Copy(Selected());
        }

        private void Button_Toolstrip_Paste_Click(object sender, RoutedEventArgs e)
        {
            mc.Paste();
        }

        private void Button_Toolstrip_ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            if (mc.ZoomOut_IsLegal)
                mc.ZoomOut();
        }

        private void Button_Toolstrip_ZoomIn_Click(object sender, RoutedEventArgs e)
        {
            if (mc.ZoomIn_IsLegal)
                mc.ZoomIn();
        }

        private void tog_Play_Click(object sender, RoutedEventArgs e)
        {
            mc.TogglePlayFromCursor(false);
        }

        /// <summary>
        /// While checked, the guides stay shown, as when the shift key is held.
        /// </summary>
        private void tog_ShowGuides_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as ToggleButton).IsChecked == true)
                BarVisualRep.GuidePicking_Push(true);
            else
                BarVisualRep.GuidePicking_Rollback();
        }

        /// <summary>
        /// Checked: the guides show on the bar under the cursor only; unchecked: on every bar.
        /// </summary>
        private void tog_GuidesFollowCursor_Click(object sender, RoutedEventArgs e)
        {
            var old = new DRWPF.WCF.ControlSettingsFile(ControlSettings.S);
            ControlSettings.S.ShowGuides = (sender as ToggleButton).IsChecked == true ? ShowGuidesType.Bar : ShowGuidesType.All;
            // With the old settings passed, every bar shows or hides its guides for the new value.
            ControlSettings.NotifySettingsChanged(old);
        }

        /// <summary>
        /// Whether the section being edited is included when the score is published.
        /// </summary>
        private void checkBox_includeInScore_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (suppressAllInternalEvents.Suppress)
                return;
            // Kept in the project file, so recorded as an undo step of the section (which also
            // counts as a change), as the section records its bar numbering.
            Section s = Session.SessionCurrent.LoadedSection;
            UndoHelper.StartUndoState_HigherLevel_Section(s, SafeActionType.IncludeInScoreChange);
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(s, null, SafeActionType.IncludeInScoreChange);
            s.IncludeInPublication = (sender as ToggleButton).IsChecked == true;
            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(s);
        }

        private void toggle_StaveBracket_Click(object sender, RoutedEventArgs e)
        {
            ToggleBracket(true, (sender as ToggleButton).IsChecked == true);
        }

        private void toggle_StaveBraceCurly_Click(object sender, RoutedEventArgs e)
        {
            ToggleBracket(false, (sender as ToggleButton).IsChecked == true);
        }

        /// <summary>
        /// The staves of the selected items and bars, top first.
        /// </summary>
        private Musician_Silverlight[] SelectedStaves => Item2modify.Select(a => a.Item2.ParentBar).Concat(item2Modify_Bars.Select(a => a.Item2))
            .Select(a => a.parentVoice.ParentMuso).Distinct().OrderBy(a => a.MusicianNumber).ToArray();

        /// <summary>
        /// Brackets (or braces) together the staves of the selected items and bars, or removes
        /// their bracket.
        /// </summary>
        private void ToggleBracket(bool sqTrueCurlyFalse, bool add)
        {
            var staves = SelectedStaves;
            if (!staves.Any())
                return;
            Section s = Session.SessionCurrent.LoadedSection;
            UndoHelper.StartUndoState_HigherLevel_Section(s, SafeActionType.BraceStave);
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(s, null, SafeActionType.BraceStave);
            if (add)
                s.AddBracket(sqTrueCurlyFalse, staves);
            else
                s.RemoveBracket(sqTrueCurlyFalse, staves, true);
            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(s);
        }

        #endregion

        #region Safe actions

        public bool NotifyPersistsAfterDocumentCleared => true;

        public void NotifySafeActionStarted(object objThatInducedSafeAction)
        {
        }

        /// <summary>
        /// Edits made anywhere may change what the selection allows, so the panel refreshes once
        /// they are all done.
        /// </summary>
        public void NotifySafeActionsAllCompleted(SafeActionHelper me)
        {
            if (!MoveStarted)
                Refresh();
        }

        public void EndSafeAction_ToDo()
        {
        }

        #endregion
    }
}
