/*
 * Hosts the score editor for the session's loaded section: a WPF panel holding two scroll bars, a
 * toolbar, and generated child controls for musicians, voices, brackets and curly braces.
 * Documents are swapped in two steps. SetDocument_Safe_Step1 disposes the current document and
 * clears the session. SetDocument_Safe_Step2 recycles every generated control, installs the new
 * document's first section and re-subscribes to it. Zoom and scrolling are stored in the scroll
 * bars, so offsets, measuring and the voices' displays all follow them. Measuring waits for
 * permission from SafeActionHelper, and any layout failure is handled by recycling every generated
 * control and resetting both scroll bars to zero.
 */
namespace DRWPF.ControlLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;
    using DRWPF.SydeRio;
    using DRWPF.HighLevel;
    using Microsoft.VisualBasic;
    using ST.ControlLibrary;
    using ST.HighLevel;
    using DRWPF.Sound;
    using ControlLibrary;
    using RoutedEventArgsCustom = RoutedEventArgsCustom<IBubbleGetParent, ActionRequest>;
    using RegisteredManagers = DRWPF.HighLevel.RegisteredManagers;
    public partial class MainControl : Panel, ICustomRoutedEventBubbler<RoutedEventArgsCustom<IBubbleGetParent, ActionRequest>>, IBubbleGetParent, IDocumentComponentSurrogate, ISafeActionObject
    {
        /// <summary>
        /// In the code shown this is used only as the toolbar's height.
        /// </summary>
        private const double scrollBarThickness = 20;

        /// <summary>
        /// True only while MeasureOverride is running. NotifyCrashDuringLayout rethrows when this
        /// is set, so a crash inside measuring is recovered by MeasureOverride's own catch rather
        /// than by a reset started in the middle of layout.
        /// </summary>
        private bool measuringATM;
        private Size musicViewPort;
        /// <summary>
        /// Each generator's last callback removes the recycled control from Children. RecycleAll on
        /// all four therefore takes every generated control out of the panel.
        /// </summary>
        private readonly ItemControlGenerator<BracketViewer, Pair_Range_int> generator_Brackets;
        private readonly ItemControlGenerator<BracketViewer, Pair_Range_int> generator_Braces_Curly;
        private readonly ItemControlGenerator<MusicianEditor, Musician_Silverlight> generator_editors;
        private readonly ItemControlGenerator<VirtualisedPanel_Voice, VR_Voice> generator_viewers;
        /// <summary>
        /// Escape compares BeatPickerModeCurrent and BarPickerModeCurrent with their DoNothing
        /// values to decide which picker mode to cancel.
        /// </summary>
        private BeatPickerMode _beatPickerModeCurrent;
        private Func<BarVisualRep, bool> BeatOrBarPickerMode_barIsLegal;
        private UndoLevel? beatPickerModeToDo_onbeatPicked_UndoLevel;
        private SafeActionType beatPickerModeToDo_onbeatPicked_SAT;
        private Action<Tuple<BarVisualRep, float>> beatPickerModeToDo_onbeatPicked;
        private UndoLevel? beatPickerModeToDo_onModeEnded_UndoLevel;
        private SafeActionType beatPickerModeToDo_onModeEnded_SAT;
        private Action<BarVisualRep> beatPickerModeToDo_onModeEnded;
        private UndoLevel? beatPickerModeToDo_onBeatChanged_UndoLevel;
        private SafeActionType beatPickerModeToDo_onBeatChanged_SAT;
        private Action<EventArgs_Generic<float>> beatPickerModeToDo_onBeatChanged;
        private Func<BarVisualRep, BarVisualRep, IEnumerable<float>> beatPickerMode_GetBeatsToRestrictTo;
        private BarVisualRep beatorBarPickerMode_currOver;
        private FrameworkElement beatPicker_ItemClosestToCursor;
        private BarPickerMode _barPickerMode;
        private UndoLevel? barPickerModeToDo_onBarPicked_UndoLevel;
        private SafeActionType barPickerModeToDo_onBarPicked_SAT;
        private Action<List<BarVisualRep>> barPickerModeToDo_onBarPicked;
        private UndoLevel? barPickerModeToDo_onModeEnded_UndoLevel;
        private SafeActionType barPickerModeToDo_onModeEnded_SAT;
        private Action<List<BarVisualRep>> barPickerModeToDo_onModeEnded;
        private List<BarVisualRep> barPickerMode_SelectFrom;
        private Action<List<BarVisualRep>> barPickerModeToDo_additionalSelectionLogic;
        private LocationDoc_Doc beatPicker_PickedForRecordingPlayback;
        private bool beatOrBarPicker_MultiplePicksAllowed;
        private bool beatOrBarPicker_hasFiredSinceStart;
        /// <summary>
        /// sb_Horiz_ValueChanged clears this after every horizontal value change, so it marks only
        /// the one change that follows it.
        /// </summary>
        private bool scrolledForPlayback;
        /// <summary>
        /// Set when the horizontal value changes during a playback mode and scrolledForPlayback was
        /// not set for that change.
        /// </summary>
        private bool userScrolledManuallyDuringPlayback;
        private bool stuffDisabledForSpecialMode;
        private bool suppress_CancelBeatOrBarPickerMode;
        private readonly IErrorLogger errorLogger;
        private SafeActionList _heldInList;

        /// <summary>
        /// Horizontal offset expressed at zoom 1. For example, with Zoom 2 and a scroll value of
        /// 300 the getter returns -150, and setting -150 writes back -(-150) * 2 = 300.
        /// </summary>
        public double MusicOffsetRight_Zoom1
        {
            get
            {
                return -sb_Horiz.Value / Zoom;
            }
            set
            {
                sb_Horiz.Value = -value * Zoom;
            }
        }
        /// <summary>
        /// The same offset at the current zoom, without dividing by Zoom.
        /// </summary>
        public double MusicOffsetRight
        {
            get
            {
                return -sb_Horiz.Value;
            }
        }
        int musicOffsetDown;
        public int MusicOffsetDown
        {
            get
            {
                return musicOffsetDown;
            }
            set
            {
                // The comparison keeps repeated writes of the same value from triggering another
                // measure pass.
                if (musicOffsetDown != value)
                {
                    musicOffsetDown = value;
                    InvalidateMeasure();
                }
            }
        }

        /// <summary>
        /// Static, so every MainControl reads the same zoom.
        /// </summary>
        public static double Zoom { get { return zoom; } }

        public Size MusicViewPort
        {
            get
            {
                return musicViewPort;
            }
            set
            {
                // SmallChange and LargeChange come from the Maximum at the moment the viewport
                // changes. With Maximum 5000 they become 50 and 500.
                if (value != musicViewPort)
                {
                    musicViewPort = value;
                    sb_Horiz.ViewportSize = value.Width;
                    sb_Horiz.SmallChange = sb_Horiz.Maximum / 100;
                    sb_Horiz.LargeChange = sb_Horiz.Maximum / 10;
                }
            }
        }

        public BeatPickerMode BeatPickerModeCurrent
        {
            get
            {
                return _beatPickerModeCurrent;
            }
        }

        public event EventHandler SpecialMode_PositionPickedOrCancelled;

        public BarPickerMode BarPickerModeCurrent
        {
            get
            {
                return _barPickerMode;
            }
        }

        IDocumentComponent IDocumentComponentSurrogate.MusicRepresentation
        {
            get
            {
                // Returns the session's current document, not an object held by this control.
                return Session.SessionCurrent.Doc;
            }
        }

        public SafeActionList HeldInList
        {
            get
            {
                return _heldInList;
            }
            set
            {
                _heldInList = value;
            }
        }

        /// <summary>
        /// Cleared together with the generators' RecycleAll in UnsubscribeFromSection and
        /// VirtualiseAndReset.
        /// </summary>
        private readonly List<VirtualisedPanel_Voice> VoiceControls = new List<VirtualisedPanel_Voice>();
        private readonly List<MusicianEditor> MusicianControls = new List<MusicianEditor>();

        ScrollBar sb_Horiz = new ScrollBar();
        ScrollBar sb_Vert = new ScrollBar();

        /// <summary>
        /// Only ZoomIn and ZoomOut update these flags. A direct SetZoom call leaves them unchanged.
        /// </summary>
        public bool ZoomIn_IsLegal = true;
        public bool ZoomOut_IsLegal = true;

        private MainControl_ToolBar toolBar = new MainControl_ToolBar();

        private int firstIndexShown = -1;
        private float beatPicker_lastBeatDrawnTo = float.NaN;
        private bool SpecialMode_PositionPicked_FiredForLastSpecialMode = true;
        private bool barPickerModeToDo_onBarPicked_StartSafeAction = true;
        private readonly List<BarVisualRep> barPickerMode_currOver = new List<BarVisualRep>();
        private readonly List<BarVisualRep> playbackCursorOnIn = new List<BarVisualRep>();

        /// <summary>
        /// ThreadStatic, so each thread sees the MainControl last constructed on that thread. Other
        /// threads see null.
        /// </summary>
        [ThreadStatic]
        public static MainControl mc;

        public MainControl()
        {
            mc = this;
            errorLogger = RegisteredManagers.instance.TryGetManager<IErrorLogger>();

            Background = new SolidColorBrush(PAC.MusicBackgroundColour_DoesNotAffectXMLOutput);

            sb_Horiz.Orientation = Orientation.Horizontal;
            Children.Add(sb_Horiz);

            sb_Vert.Orientation = Orientation.Vertical;
            sb_Vert.Padding = new Thickness(0, 0, 0, 0);
            // Maximum 0 with steps of 1 keeps vertical scrolling in whole units, which
            // sb_Vert_ValueChanged relies on when it rounds.
            sb_Vert.Maximum = 0;
            sb_Vert.SmallChange = 1;
            sb_Vert.LargeChange = 1;

            ContextMenuManager.CMM.CreateContextMenu(sb_Horiz, true);
            ContextMenuManager.CMM.HookUpCommand(sb_Horiz, ScrollBar.ScrollHereCommand);
            ContextMenuManager.CMM.HookUpCommand(sb_Horiz, ScrollBar.ScrollToLeftEndCommand);
            ContextMenuManager.CMM.HookUpCommand(sb_Horiz, ScrollBar.ScrollToRightEndCommand);

            ContextMenuManager.CMM.CreateContextMenu(sb_Vert, true);
            ContextMenuManager.CMM.HookUpCommand(sb_Vert, ScrollBar.ScrollHereCommand);
            ContextMenuManager.CMM.HookUpCommand(sb_Vert, ScrollBar.ScrollToTopCommand);
            ContextMenuManager.CMM.HookUpCommand(sb_Vert, ScrollBar.ScrollToBottomCommand);

            Children.Add(sb_Vert);

            // Both handlers feed layout: a horizontal change invalidates measure, and a vertical
            // change goes through MusicOffsetDown.
            sb_Horiz.ValueChanged += new RoutedPropertyChangedEventHandler<double>(sb_Horiz_ValueChanged);
            sb_Vert.ValueChanged += new RoutedPropertyChangedEventHandler<double>(sb_Vert_ValueChanged);

            toolBar.Height = scrollBarThickness;

            // Toolbar buttons are found by Tag. Each item checked needs a non-null Tag, and First
            // throws if no button carries the expected tag.
            var buttons = toolBar.toolbar.Items
                .OfType<ContentControl>().Where(a => a.Content is Button)
                .Select(a => a.Content as Button).ToArray();

            buttons.First(a => a.Tag.Equals("button_showAllVoiceEditors")).Click +=
                button_showAllVoiceEditors_Click;
            buttons.First(a => a.Tag.Equals("button_addMusician")).Click +=
                button_addMusician_Click;
            Children.Add(toolBar);

            // Besides leaving the panel, a recycled editor is removed from
            // syncHelper_ExpandedState so it no longer follows the shared expanded state. That
            // field initializer runs before this constructor body even though it is declared
            // later.
            generator_editors = new ItemControlGenerator<MusicianEditor, Musician_Silverlight>
                (u =>
                {
                    Children.Remove(u.Value);
                    syncHelper_ExpandedState.Remove(u.Value);
                });
            generator_viewers = new ItemControlGenerator<VirtualisedPanel_Voice, VR_Voice>
                (u =>
                {
                    Children.Remove(u.Value);
                });
            // The first callback gives each bracket a design-unit converter. Because the lambda
            // reads Zoom on every call, conversions done after a zoom change use the new zoom.
            generator_Brackets = new ItemControlGenerator<BracketViewer, Pair_Range_int>
                (u =>
                {
                    u.SetFromDesignUnits(val => Session.SessionCurrent.P.FromDesignUnits(val) * Zoom);
                },
                a => Children.Remove(a.Value));
            generator_Braces_Curly = new ItemControlGenerator<BracketViewer, Pair_Range_int>
                (u =>
                {
                    u.SetFromDesignUnits(val => Session.SessionCurrent.P.FromDesignUnits(val) * Zoom);
                },
                a => Children.Remove(a.Value));


            MinHeight = 181;
            MinWidth = 206;

            // Escape on key-up cancels any active picker mode. A space typed with no modifiers
            // toggles playback from the cursor.
            KeyPressedManager.Register_KeyUp(Key.Escape, ModifierKeys.None, EscapePressed_CancelBeatPickerMode);
            KeyPressedManager.Register_TextInput(' ', ModifierKeys.None, () => TogglePlayFromCursor(false));
            ModeManager.ModeChanged += ModeManager_ModeChanged;
        }

        /// <summary>
        /// Static, and a no-op when no document is loaded. The disposal runs while a placeholder
        /// safe action is registered at section level. Afterwards Doc and LoadedSection are null,
        /// so Step2 must run before anything that reads LoadedSection, such as SetZoom or
        /// AddStaveRequiresLongRunningTask.
        /// </summary>
        public static void SetDocument_Safe_Step1()
        {
            if (Session.SessionCurrent.Doc == null) return;

            var dud = new SafeActionObjectDud();
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(
                dud, UndoLevel.EverythingSectionLevel, SafeActionType.FrontEnd_UnloadSectionInPreparation);
            Session.SessionCurrent.Doc.DeepDispose();         
            Session.SessionCurrent.Doc = null;
            Session.SessionCurrent.LoadedSection = null;
            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(dud);
            Session.SessionCurrent.SafeActionHelper_Global.NotifyDocUnloaded();

            UndoHelper.NotifyDocUnloaded();
        }

        /// <summary>
        /// The default document is built under a DoNotAddToUndo safe action so its creation is not
        /// recorded for undo. It is then installed through the overload below.
        /// </summary>
        public void SetDocument_Safe_Step2()
        {
            var nah = new SafeActionObjectDud();
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(nah, UndoLevel.DoNotAddToUndo, SafeActionType.NewDocumentDoNotAddToUndo);
            var defaults = Document_Silverlight.FromDefaults();
            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(nah);
            SetDocument_Safe_Step2(defaults);
        }

        /// <summary>
        /// Mostly for setting a document from file, or debug document from cs
        /// </summary>
        public void SetDocument_Safe_Step2(Document_Silverlight ms)
        {
            // This control stays registered as a safe action while the old section is detached and
            // the new one attached. The new document must have at least one section, because only
            // Sections[0] is loaded. Any exception restarts the application through the scheduler,
            // and in that case the deregistration below is not reached.
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this,
                UndoLevel.EverythingSectionLevel, SafeActionType.FrontEnd_UnloadSectionInPreparation);
            try
            {
                UnsubscribeFromSection();

                Session.SessionCurrent.Doc = ms;
                Session.SessionCurrent.LoadedSection = ms.Sections[0];

                SubscribeToSection();

                Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);

                UndoHelper.NotifyDocLoaded();
            }
            catch
            {
                GeneralMethods.RestartApplication(RegisteredManagers.instance.GetManager<ISafeActionAwareScheduler>());
            }
        }
        /// <summary>
        /// Pushes the current Zoom into every voice's display so a newly loaded section renders at
        /// the zoom already in use.
        /// </summary>
        void SubscribeToSection()
        {
            Session.SessionCurrent.LoadedSection.StaveBracketsChanged += LoadedSection_StaveBracketsChanged;

            foreach (var a in Session.SessionCurrent.LoadedSection.GetAllVoices())
            {
                a.VR_Display.Zoom = Zoom;
            }
        }
        void UnsubscribeFromSection()
        {
            generator_editors.RecycleAll();
            generator_viewers.RecycleAll();
            generator_Brackets.RecycleAll();
            generator_Braces_Curly.RecycleAll();
            VoiceControls.Clear();
            MusicianControls.Clear();
            sb_Horiz.Value = 0;
            sb_Vert.Value = 0;
            // LoadedSection can be null here after Step1, so there may be no handler to detach.
            if (Session.SessionCurrent.LoadedSection != null)
            {
                Session.SessionCurrent.LoadedSection.StaveBracketsChanged -= LoadedSection_StaveBracketsChanged;
            }
            InvalidateMeasure();
        }

        /// <summary>
        /// Swallows every exception, including any raised while cancelling or logging.
        /// </summary>
        internal void EmergencyBeatOrBarPickerCancel()
        {
            try
            {
                EscapePressed_CancelBeatPickerMode();
                EmergencyNotifyOfLayoutIssue();
            }
            catch
            {
            }
        }
        internal void EmergencyNotifyOfLayoutIssue()
        {
            try
            {
                // Passing true makes the reset queue a fresh measure pass.
                VirtualiseAndReset(true);
            }
            catch (Exception ex)
            { errorLogger.LogError_NonFatal_Async(ex); }
        }

        /// <summary>
        /// The two modes are checked independently, so one Escape press can cancel both.
        /// </summary>
        private void EscapePressed_CancelBeatPickerMode()
        {
            if (BeatPickerModeCurrent != BeatPickerMode.BeatPicker_DoNothing)
            {
                CancelBeatPickerMode();
            }
            if (BarPickerModeCurrent != BarPickerMode.BarPickerMode_DoNothing)
            {
                CancelBarPickerMode();
            }
        }

        /// <summary>
        /// Finds the exact current Zoom in zoomLevels and steps down one level, clearing
        /// ZoomOut_IsLegal once index 0 is reached. Callers are expected to check ZoomOut_IsLegal
        /// first, since at the lowest level ind would be -1.
        /// </summary>
        public void ZoomOut()
        {
            int ind = zoomLevels.IndexOf(a => a == Zoom) - 1;
            SetZoom(zoomLevels[ind]);
            ZoomOut_IsLegal = ind > 0;
            ZoomIn_IsLegal = true;
        }
        /// <summary>
        /// Mirror of ZoomOut: steps up one level and clears ZoomIn_IsLegal once the last level is
        /// reached.
        /// </summary>
        public void ZoomIn()
        {
            int ind = zoomLevels.IndexOf(a => a == Zoom) + 1;
            SetZoom(zoomLevels[ind]);
            ZoomIn_IsLegal = ind < zoomLevels.Length - 1;
            ZoomOut_IsLegal = true;
        }

        public void SetZoom(double val)
        {
            if (Zoom != val)
            {
                Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this,
                    UndoLevel.EverythingSectionLevel, SafeActionType.FrontEnd_ZoomChanged);

                // The offset is captured at zoom 1 and written back after the zoom changes, so the
                // same music position stays at the left edge. For example, Zoom 1 with a scroll
                // value of 400 becomes a scroll value of 800 at Zoom 2.
                var oldMusicOffsetRight_Zoom1 = MusicOffsetRight_Zoom1;
                zoom = val;//must be set after the scroll value, or it doesn't work because of a binding, which I don't like very much
                MusicOffsetRight_Zoom1 = oldMusicOffsetRight_Zoom1;

                foreach (var a in Session.SessionCurrent.LoadedSection.GetAllVoices().Select(a => a.VR_Display))
                {
                    a.Zoom = Zoom;
                }

                Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
            }
        }

        void sb_Vert_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Snaps the vertical value to a whole number. Writing it back raises ValueChanged once
            // more with the rounded value, which leaves MusicOffsetDown unchanged.
            int newValue = (int)Math.Round(e.NewValue);
            sb_Vert.Value = newValue;
            MusicOffsetDown = newValue;
        }


        void sb_Horiz_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            InvalidateMeasure();

            if (ModeManager.Mode.IsAPlaybackMode() && scrolledForPlayback == false)
            {
                userScrolledManuallyDuringPlayback = true;
            }
            scrolledForPlayback = false;
        }

        #region GeneratingVoicesAndMusicians

        /// <summary>
        /// Every voice added through here is a pitched stave.
        /// </summary>
        void AddVoice(Musician_Silverlight parent, int noBars, TimeSignature.TSType tsTypeIfFirstEver, MarkType? overrideClef_OnlyIfFirstVoice,
            GeneralMidiInstrument? inst_Override)
        {
            parent.GenerateVoice(noBars, tsTypeIfFirstEver, overrideClef_OnlyIfFirstVoice, inst_Override, StaveType.Pitched);
            InvalidateMeasure();
        }

        void button_addMusician_Click(object sender, RoutedEventArgs e)
        {
            AddMusician();
        }
        /// <summary>
        /// Large sections add the stave asynchronously behind a "Adding Stave..." message. Smaller
        /// sections add it directly on the calling path.
        /// </summary>
        public void AddMusician()
        {
            if(AddStaveRequiresLongRunningTask())
            {
                PerformLongRunningTask_ASync("Adding Stave...", null, AddMusician_Sub);
            }
            else
            {
                AddMusician_Sub();
            }
        }
        /// <summary>
        /// The threshold is 30 bars in the first voice of the first musician. The loaded section
        /// therefore needs at least one musician with one voice.
        /// </summary>
        public static bool AddStaveRequiresLongRunningTask()
        {
            return Session.SessionCurrent.LoadedSection.Music[0].Music[0].Bars.Count >= 30;
        }
        void AddMusician_Sub()
        {
            // A document-level undo state is opened before the safe action is registered. The
            // single new musician gets one voice, 0 bars and the default time signature type.
            UndoHelper.StartUndoState_HigherLevel(UndoLevel.EverythingDocLevel, new[] { Session.SessionCurrent.LoadedSection.GetLocationDoc_Doc() }, SafeActionType.AddMusician);
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, null, SafeActionType.AddMusician);

            AddMusicians_US(1, 1, 0, default(TimeSignature.TSType), null);

            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
        }

        /// <summary>
        /// Musicians are created with empty names. When overrideClef_OnlyIfFirstEver is non-null it
        /// is indexed per musician, so it needs at least noMusicians entries. The byte count caps a
        /// call at 255 musicians.
        /// </summary>
        public Musician_Silverlight[] AddMusicians_US(byte noMusicians, int noVoices, int noBarsIfFirstEver, 
            TimeSignature.TSType tsTypeIfFirstEver, MarkType?[] overrideClef_OnlyIfFirstEver)
        {
            var ret = new Musician_Silverlight[noMusicians];
            for (byte i = 0; i < noMusicians; i++)
            {
                var cur = Session.SessionCurrent.LoadedSection.AddNewMusician("");
                ret[i] = cur;
                var cl = overrideClef_OnlyIfFirstEver == null ? null : overrideClef_OnlyIfFirstEver[i];
                for (int j = 0; j < noVoices; j++)
                {
                    AddVoice(cur, noBarsIfFirstEver, tsTypeIfFirstEver, cl, null);
                }
            }
            return ret;
        }

        public void Ser_InsertMusician_US(Musician_Silverlight ms, int insertLocation)
        {
            Session.SessionCurrent.LoadedSection.InsertMusician(insertLocation, ms);
            InvalidateMeasure();
        }

        /// <summary>
        /// Every registered MusicianEditor shares one string value, toggled between "Squashed" and
        /// "Expanded".
        /// </summary>
        private readonly SyncHelper<MusicianEditor, string> syncHelper_ExpandedState = new SyncHelper<MusicianEditor, string>(false);

        void button_showAllVoiceEditors_Click(object sender, RoutedEventArgs e)
        {
            ToggleMusoEditorExpandedState();
        }

        public void ToggleMusoEditorExpandedState()
        {
            // Any value other than "Squashed" becomes "Squashed", so the first toggle from an
            // initial value that is neither string squashes the editors.
            if (syncHelper_ExpandedState.SynchronisedValue.Equals("Squashed"))
            {
                syncHelper_ExpandedState.SynchronisedValue = "Expanded";
            }
            else
            {
                syncHelper_ExpandedState.SynchronisedValue = "Squashed";
            }
        }

        #endregion

        //
        //Crash Recovery
        //
        internal void NotifyCrashDuringLayout(Exception ex)
        {
            // During measuring the exception is rethrown to MeasureOverride's catch. Outside
            // measuring the panel resets itself and queues a new measure pass.
            if (measuringATM) throw ex;
            VirtualiseAndReset(true);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            try
            {
                // When permission is denied, the previous DesiredSize is returned and this pass
                // does no layout.
                if(!SafeActionHelper.RequestMeasurePermission_Static(this, true))
                {
                    return DesiredSize;
                }

                measuringATM = true;

                return MeasureOverride_Sub(availableSize);
            }
            catch (Exception ex)
            {
                // Recovery logs the error, resets without invalidating because a measure is
                // already in progress, and measures exactly once more. measuringATM stays true
                // during that retry, and a second exception propagates.
                errorLogger?.LogError_NonFatal_Async(ex, true);
                VirtualiseAndReset(false);
                return MeasureOverride_Sub(availableSize);
            }
            finally
            {
                measuringATM = false;
            }
        }

        /// <summary>
        /// Removes every generated control, raises OnVirtualisationCompleted and scrolls both bars
        /// back to zero. The next measure pass regenerates whatever is visible. MeasureOverride
        /// passes false so it does not invalidate measure while it is itself measuring.
        /// </summary>
        private void VirtualiseAndReset(bool invalidateMeasure)
        {
            generator_Braces_Curly.RecycleAll();
            generator_Brackets.RecycleAll();
            generator_editors.RecycleAll();
            generator_viewers.RecycleAll();
            VoiceControls.Clear();
            MusicianControls.Clear();
            OnVirtualisationCompleted();
            sb_Horiz.Value = 0;
            sb_Vert.Value = 0;
            if (invalidateMeasure) InvalidateMeasure();
        }

    }
}
