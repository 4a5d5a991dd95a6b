/*
 * Builds the note modifying panel's controls in code: a tray of five tool bars (editing, view,
 * note, marks and stave) whose buttons, toggles and combo boxes are wired to this class's
 * handlers. Some of these controls are also kept in fields for later use. Small factory helpers
 * pick the control kind by how it should react: plain buttons, repeat buttons, toggles that answer
 * clicks, or toggles that answer every change of check state. The static Item2modify list holds
 * the current selection, which the menu and page read.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DRWPF.SydeRio;


namespace DRWPF.ControlLibrary
{
    public partial class NoteModifyingPanel : UserControl, ISafeActionNotifee_Static, ISafeActionNotifiee, ISafeActionObject, ISafeActionPerformer
    {

        /// <summary>
        /// Static, so every panel instance shares this one selection list; each entry pairs a
        /// VR_MusObj with its MusObj.
        /// </summary>
        public static readonly ObservableCollection2<System.Tuple<VR_MusObj, MusObj>> Item2modify
                       = new ObservableCollection2<System.Tuple<VR_MusObj, MusObj>>();

        #region Layout

        /// <summary>
        /// Fields such as button_delete, checkBox_forceSplit and comboBox_Symbol are assigned only
        /// here, so this must run before they are read. Content becomes the tray only once every
        /// bar is filled.
        /// </summary>
        public void InitializeComponent()
        {
            LayoutRoot = new ToolBarTray();

            ToolBar editBar = new ToolBar();
            editBar.Items.Add(MakeButton("Cut", Button_Toolstrip_Cut_Click));
            editBar.Items.Add(MakeButton("Copy", Button_Toolstrip_Copy_Click));
            editBar.Items.Add(MakeButton("Paste", Button_Toolstrip_Paste_Click));
            editBar.Items.Add(button_delete = MakeButton("Delete", button_delete_Click));
            LayoutRoot.ToolBars.Add(editBar);

            ToolBar viewBar = new ToolBar();
            viewBar.Items.Add(MakeRepeatButton("Zoom Out", Button_Toolstrip_ZoomOut_Click));
            viewBar.Items.Add(MakeRepeatButton("Zoom In", Button_Toolstrip_ZoomIn_Click));
            viewBar.Items.Add(MakeClickToggle("Play", tog_Play_Click));
            viewBar.Items.Add(MakeClickToggle("Show Guides", tog_ShowGuides_Click));
            ToggleButton guidesFollowCursor = MakeClickToggle("Guides Follow Cursor", tog_GuidesFollowCursor_Click);
            // Starts as the settings are: guides follow the cursor unless every guide is shown.
            guidesFollowCursor.IsChecked = ControlSettings.S.ShowGuides != ShowGuidesType.All;
            viewBar.Items.Add(guidesFollowCursor);
            LayoutRoot.ToolBars.Add(viewBar);

            ToolBar noteBar = new ToolBar();
            noteBar.Items.Add(checkBox_forceSplit = MakeCheckToggle("Force Split", checkBox_forceSplit_CheckChanged));
            noteBar.Items.Add(MakeCheckToggle("Force Beam", checkBox_forceBeam_CheckChanged));
            noteBar.Items.Add(button_bisectTuplet = MakeButton("Bisect Tuplet", BisectTuplet2MusObj));
            noteBar.Items.Add(checkBox_Stem = MakeCheckToggle("Stem", checkBox_Stem_CheckedChanged));
            noteBar.Items.Add(ButtonMoveUp = MakeButton("Move Up", ButtonMoveUp_Click));
            noteBar.Items.Add(ButtonMoveDown = MakeButton("Move Down", ButtonMoveDown_Click));
            LayoutRoot.ToolBars.Add(noteBar);

            ToolBar markBar = new ToolBar();
            ComboBox comboBox1 = new ComboBox();
            comboBox_Symbol = comboBox1;
            comboBox1.SelectionChanged += new SelectionChangedEventHandler(comboBox1_SelectionChanged);
            markBar.Items.Add(comboBox1);
            ComboBox comboBox_Roll = new ComboBox();
            this.comboBox_Roll = comboBox_Roll;
            comboBox_Roll.SelectionChanged += new SelectionChangedEventHandler(comboBox_Roll_SelectionChanged);
            markBar.Items.Add(comboBox_Roll);
            markBar.Items.Add(button_AddGrace = MakeButton("Add Grace", button_AddGrace_Click));
            LayoutRoot.ToolBars.Add(markBar);

            ToolBar staveBar = new ToolBar();
            staveBar.Items.Add(checkBox_includeInScore = MakeCheckToggle("Include In Score", checkBox_includeInScore_CheckedChanged));
            staveBar.Items.Add(toggle_StaveBracket = MakeClickToggle("Stave Bracket", toggle_StaveBracket_Click));
            staveBar.Items.Add(toggle_StaveBrace = MakeClickToggle("Stave Brace", toggle_StaveBraceCurly_Click));
            LayoutRoot.ToolBars.Add(staveBar);

            Content = LayoutRoot;
        }

        private static Button MakeButton(string content, RoutedEventHandler onClick)
        {
            Button button = new Button();
            button.Content = content;
            button.Click += onClick;
            return button;
        }

        /// <summary>
        /// RepeatButton keeps raising Click while held, so zoom steps repeat.
        /// </summary>
        private static RepeatButton MakeRepeatButton(string content, RoutedEventHandler onClick)
        {
            RepeatButton button = new RepeatButton();
            button.Content = content;
            button.Click += onClick;
            return button;
        }

        private static ToggleButton MakeClickToggle(string content, RoutedEventHandler onClick)
        {
            ToggleButton toggle = new ToggleButton();
            toggle.Content = content;
            toggle.Click += onClick;
            return toggle;
        }

        /// <summary>
        /// Subscribes one handler to both Checked and Unchecked, so it runs on every state change;
        /// the handler must read IsChecked to tell which way it went. A Click toggle, by contrast,
        /// also fires when the user clicks but not when IsChecked is set from code.
        /// </summary>
        private static ToggleButton MakeCheckToggle(string content, RoutedEventHandler onChanged)
        {
            ToggleButton toggle = new ToggleButton();
            toggle.Content = content;
            toggle.Checked += onChanged;
            toggle.Unchecked += onChanged;
            return toggle;
        }

        #endregion
    }
}
