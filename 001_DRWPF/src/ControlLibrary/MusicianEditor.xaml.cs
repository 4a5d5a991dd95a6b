/*
 * Provides the editor row for one musician: a name box, a header grid and one bordered voice
 * editor per voice, kept in stackPanel1 after the grid. Attach_Override binds a musician, builds
 * its voice controls through a recycling generator and adopts the shared static state, and
 * Detach_Override undoes that binding so the control can be reused. Three visual states (Expanded,
 * Squashed, Squashed_MouseOver) are driven by clicks, hovering and sync data through
 * SetExpandedState and RefreshState, with storyboard completion handlers settling the flags
 * afterwards. A parent layout calls MeasureMe and ArrangeMe to size rows and to place or clip the
 * editor in a scrolling viewport. Adding voices, renaming and deleting the musician are wrapped in
 * undo states and safe-action registration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DRWPF.SydeRio;
using DRWPF.Sound;
using DRWPF.HighLevel;
using ST.ControlLibrary;
using ST;


namespace DRWPF.ControlLibrary
{
	public partial class MusicianEditor : UserControl,
		IRecyclable<Musician_Silverlight>,
		ISafeActionPerformer,
		ISafeActionObject,
		ISyncable<string>,
		ICustomRoutedEventBubbler<RoutedEventArgsCustom<IBubbleGetParent, ActionRequest>>,
		IBubbleGetParent,
		IDocumentComponentSurrogate
	{
		private SafeActionList _heldInList;

		public SafeActionList HeldInList
		{
			get { return _heldInList; }
			set { _heldInList = value; }
		}

		/// <summary>
		/// These strings are passed straight to VisualStateManager.GoToState as visual state names,
		/// and they are also the values exchanged as sync data.
		/// </summary>
		public const string StateExpanded = "Expanded";
		public const string StateSquashed = "Squashed";
		public const string StateMOSquashed = "Squashed_MouseOver";

		/// <summary>
		/// While Suppress is true, RefreshState does nothing; Attach_Override uses this so the
		/// state change made during attach does not refresh until binding is finished.
		/// </summary>
		private readonly SuppressionStateHolder suppressRefreshState = new SuppressionStateHolder(false);
		private string expandedState = StateExpanded;
		public string ExpandedState
		{ get { return expandedState; } } 

		public static TimeSpan mouseOverBeforeExpandToSquashed_MO = TimeSpan.FromSeconds(0.25);
		/// <summary>
		/// Shared by all editors: set to the current time on entering the mouse-over state and
		/// reset to DateTime.MaxValue when the mouse leaves.
		/// </summary>
		public static DateTime Last_StateGoesToMOSquashed = default(DateTime);

		private Musician_Silverlight _M;
		public Musician_Silverlight M { get { return _M; } }

		/// <summary>
		/// Becomes true only once a squash has settled (storyboard completed, or at once without
		/// transitions) and is cleared on entering Expanded or Squashed_MouseOver, so only a
		/// settled squashed editor reacts to hovering.
		/// </summary>
		private bool mouseOverStateAllowed;


		/// <summary>
		/// Set when GoToState runs with transitions and cleared by the completion handler for the
		/// matching state; while set, a double-click does not squash and an external
		/// Squashed-from-mouse-over change skips transitions.
		/// </summary>
		private bool stateAnimationsInProgress;

		#region Static parts

		/// <summary>
		/// Holds the last state any editor entered, so a freshly attached editor adopts it; the
		/// setter also keeps Expanded_Static true only for StateExpanded, so the mouse-over state
		/// counts as not expanded.
		/// </summary>
		public static string ExpandedState_Static
		{
			get
			{
				return _expandedState_Static;
			}
			private set
			{
				_expandedState_Static = value;
				Expanded_Static = _expandedState_Static.Equals(StateExpanded);
			}
		}
		private static string _expandedState_Static = StateExpanded;
		private static bool _expanded_Static = true;
		public static bool Expanded_Static
		{ 
			get { return _expanded_Static; }
			set
			{
				_expanded_Static = value;
			} 
		}

		private static bool _HeaderVisible_Static = true;
		public static bool HeaderVisible_Static
		{ 
			get { return _HeaderVisible_Static; }
			set {
				_HeaderVisible_Static = value;
			}
		}

		internal const double Height_Header_Visible = 39;
		internal const double Height_Bottom_Expanded = 5;
		internal const double HeightMin_OfEachRow_Expanded_NoPadding = 120;
		internal const double HeightMin_OfEachRow_Expanded_IncPadding = 122;
		/// <summary>
		/// Expanded values apply only when editors are expanded and the header is visible; expanded
		/// with a hidden header returns the squashed 60.
		/// </summary>
		public static double HeightMin_OfEachRow_NoPadding
		{ get {
			if (Expanded_Static && HeaderVisible_Static)
			{ return HeightMin_OfEachRow_Expanded_NoPadding; }
			else
			{ return HeightMin_OfEachRow_Squashed_NoPadding; }
		} }
		public static double HeightMin_OfEachRow_IncPadding
		{ get {
			if (Expanded_Static && HeaderVisible_Static)
			{ return HeightMin_OfEachRow_Expanded_IncPadding; }
			else
			{ return HeightMin_OfEachRow_Squashed_IncPadding; }
		} }


		internal const double Height_Header_Collapsed = 5;
		
		internal const double Height_Bottom_Squashed = 5;
		/// <summary>
		/// Each IncPadding value is 2 above its NoPadding value, matching rowPad_Top plus
		/// rowPad_Bottom (1 + 1).
		/// </summary>
		internal const double HeightMin_OfEachRow_Squashed_NoPadding = 60;
		internal const double HeightMin_OfEachRow_Squashed_IncPadding = 62;

		internal const double Width_Expanded = 185;
		internal const double Width_Squashed = 44;

		public const int MaxStaveNameLength = 20;

		#endregion

		#region DependencyProperty RowPaddingProperty Attachment

		/// <summary>
		/// The padding set here is given to every voice-row Border: existing ones through
		/// OnRowPaddingChanged and new ones through AddVoiceEditor.
		/// </summary>
		public static readonly System.Windows.DependencyProperty RowPaddingProperty =
			DependencyProperty.RegisterAttached("RowPadding",
			typeof(Thickness),
			typeof(MusicianEditor),
			new PropertyMetadata(OnRowPaddingChanged));

		public static void SetRowPadding(UIElement element, Thickness value)
		{ element.SetValue(MusicianEditor.RowPaddingProperty, value); }

		public static Thickness GetRowPadding(UIElement element)
		{ return (Thickness)element.GetValue(MusicianEditor.RowPaddingProperty); } 

		/// <summary>
		/// Acts only when the property is set on a MusicianEditor whose stackPanel1 already exists;
		/// otherwise the value is just stored and read later by GetRowPadding.
		/// </summary>
		private static void OnRowPaddingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			MusicianEditor me = d as MusicianEditor;
			if (me != null && me.stackPanel1 != null)
			{
				//The 1 is to skip the grid
				for (int i = 1; i < me.stackPanel1.Children.Count; i++)
				{
					(me.stackPanel1.Children[i] as Border).Padding = (Thickness)e.NewValue;
				} 
			} 
		}

		#endregion DependencyProperty RowPaddingProperty Attachment



		#region Svc Surrogate Implementations

		/// <summary>
		/// Raised by SetExpandedState with the old and new state, and only when the state actually
		/// changes.
		/// </summary>
		public event EventHandler<EventArgs_ChangedGeneric<string>> SyncDataChanged;

		public string GetSyncData()
		{
			return ExpandedState;
		}

		/// <summary>
		/// Going through SetExpandedState means an incoming state equal to the current one does
		/// nothing and is not raised back to SyncDataChanged.
		/// </summary>
		public void ChangeSyncData(string newVal)
		{
				SetExpandedState(newVal);

		}

		void ISyncable<string>.NotifySyncBuddyDisposed()
		{
			// Drops every subscriber at once, so no further state changes are reported.
			SyncDataChanged = null;
		}

		public void EndSafeAction_ToDo() { }


		IDocumentComponent IDocumentComponentSurrogate.MusicRepresentation
		{ get { return _M; } }

		#endregion Svc Surrogate Implementations


		/// <summary>
		/// The TextBox length limit, grid visibility tracking and storyboard hooks are set once
		/// here; bindings to a musician happen later in Attach_Override.
		/// </summary>
		public MusicianEditor ()
		{
			this.InitializeComponent();
			TextBox_MusicianName.MaxLength = MaxStaveNameLength;

			GenMethods_Silverlight.RegisterForNotification(
				UIElement.VisibilityProperty,
				this.grid,
				(d, e) => GridVisibilityChanged());

			// Both squash storyboards share one completion handler, and both expand storyboards
			// share another, because the handlers only check which state the editor ended up in.
			this.RectangleSquash.Storyboard.Completed += anime_ToSquashed_Completed;
			this.SquashFromMO.Storyboard.Completed += anime_ToSquashed_Completed;
			this.RectangleExpand_FromMO.Storyboard.Completed += anime_ToExpanded_Completed;
			this.RectangleExpand_FromSquashed.Storyboard.Completed += anime_ToExpanded_Completed;
			this.MOFromSquashed.Storyboard.Completed += anime_ToMouseOver_Completed;
			// The recycle callback unhooks the row click, removes the wrapping Border from
			// stackPanel1 and empties it, so the voice control has no parent and can be wrapped in
			// a new Border later.
			this.voiceControlGenerator = new ItemControlGenerator<VoiceEditorControl2, Voice>((cur) =>
				{
					Border cur_Parent = cur.Value.Parent as Border;
					cur.Value.MouseLeftButtonDown -= Click2Collapse_MouseLeftButtonDown;
					this.stackPanel1.Children.Remove(cur_Parent);
					cur_Parent.Child = null;

				}); 
		}

		private void GridVisibilityChanged()
		{
			// The shared flag follows whichever editor's grid visibility changed last, and it
			// affects row minimum heights and GetHeaderHeight for every editor.
			MusicianEditor.HeaderVisible_Static = this.grid.Visibility == Visibility.Visible;
		}

		#region Add/Delete Voices / re/generate controls for voices

		/// <summary>
		/// For long music the addition runs through a SetBusyIndicator request bubbled to parent
		/// handlers, carrying the message and AddVoice_Sub as the work; otherwise it runs at once.
		/// </summary>
		private void button_addVoice_Click(object sender, RoutedEventArgs e)
		{
			if (this.AddVoiceWillUseBusyMessage())
			{
				RoutedEventArgsCustom<FrameworkElement, ActionRequest> e_but = new RoutedEventArgsCustom<FrameworkElement, ActionRequest>
					(this, new ActionRequest(ActionRequestType.SetBusyIndicator, new Tuple<string, Action, bool, ChildWindow>
						("Adding Voice...", this.AddVoice_Sub, false, null)));
				CustomRoutedEventBubblerHelper.BubbleEvent(this, e_but);
			}
			else
			{ AddVoice_Sub(); }
		}

		public bool AddVoiceWillUseBusyMessage()
		{
			// Only the first voice's bar count is checked, so Music is expected to hold at least
			// one voice.
			return this._M.Music[0].Bars.Count >= 30 ;
		}

		/// <summary>
		/// The undo state is opened before the voice is generated so the change can be undone, and
		/// the editor stays registered as a safe action until the voice controls are rebuilt.
		/// </summary>
		private void AddVoice_Sub()
		{
			UndoHelper.StartUndoState_HigherLevel_Muso(this._M, SafeActionType.MusicianEditor_AddVoice);
			Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, null, SafeActionType.MusicianEditor_AddVoice);
			this._M.GenerateVoice(-1, TimeSignature.TSType.C, null, null, StaveType.Single);
			this.NotifyVoicesChanged();
			Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);

		}

		/// <summary>
		/// Each voice control is wrapped in its own Border carrying the current row padding, which
		/// lets MeasureMe set row heights on the Border; clicks on the row are routed to the
		/// editor's collapse logic and the row takes the editor's state.
		/// </summary>
		private void AddVoiceEditor(VoiceEditorControl2 vec)
		{
			Border b = new Border();
			b.Padding = GetRowPadding(this);
			b.Child = vec;
			this.stackPanel1.Children.Add(b);
			vec.MouseLeftButtonDown += this.Click2Collapse_MouseLeftButtonDown;
			vec.State_ExpandedState = ExpandedState;

		}
		internal IEnumerable<VoiceEditorControl2> GetVoiceControls()
		{
			// Yields controls in Music order, matching the order in which VoiceControls_Generate
			// appended the rows.
			return this._M.Music.Select(a => a.VR_Editor);
		}

		internal void NotifyVoicesChanged()
		{
			// Rebuilds only when the musician still has voices or an undo or redo is running; all
			// rows are recycled first because VoiceControls_Generate appends rather than replaces.
			if (this._M.Music.Any() 
				|| UndoHelper.UndoOrRedoInProgress)
		{

			this.voiceControlGenerator.RecycleAll();
			this.VoiceControls_Generate();
                var a = GenMethods_Silverlight.GetFirstParentOfType<MainControl>(this);
				a.InvalidateMeasure(); // should force both controls to re-measure
			}
		}

		#endregion Add/Delete Voices



		#region Voice Controls Generation and Attach/Detach/Dispose handling

		/// <summary>
		/// Does nothing when the state is unchanged; otherwise it records the new state, mirrors it
		/// into the shared static, sets the tooltip, refreshes visuals and then raises
		/// SyncDataChanged. The tooltip defaults to "Click to expand" and is replaced only for
		/// Expanded.
		/// </summary>
		private void SetExpandedState(string value)
		{
			if (expandedState != value)
			{
				bool useTransitions = true;
				string oldState = string.Copy(expandedState);
				this.expandedState = value;
				MusicianEditor.ExpandedState_Static = string.Copy(value);						// Set the shared value to match new expandedState
				ToolTipService.SetToolTip(this, "Click to expand");

				if (value.Equals(MusicianEditor.StateExpanded))
				{ 
					ToolTipService.SetToolTip(this, "Double-click to collapse");
					this.mouseOverStateAllowed = false;
				}
				else if (value.Equals(MusicianEditor.StateMOSquashed))
				{
					MusicianEditor.Last_StateGoesToMOSquashed = DateTime.Now;
					this.mouseOverStateAllowed = false;
				}
				else if (value.Equals(MusicianEditor.StateSquashed)
					&& oldState.Equals(MusicianEditor.StateMOSquashed))
				//To prevent animation getting stuck in the middle when squashed externally while animating a MOSquash anim
				{
					useTransitions = !this.stateAnimationsInProgress;
				}

				this.RefreshState(useTransitions);

				// - - -
				if (this.SyncDataChanged != null)
				{ this.SyncDataChanged(this, new EventArgs_ChangedGeneric<string>(oldState, value)); }
			} 
		} 


		/// <summary>
		/// Hovering switches to the mouse-over state only after a squash has settled, because
		/// mouseOverStateAllowed is set only by the squash completion handler.
		/// </summary>
		protected override void OnMouseEnter(MouseEventArgs e)
		{
			if (mouseOverStateAllowed)
			{
				this.SetExpandedState(StateMOSquashed);
				Last_StateGoesToMOSquashed = DateTime.Now;
			}
			base.OnMouseEnter(e);
		}

		/// <summary>
		/// Only the mouse-over state falls back to Squashed; an expanded editor is left as it is.
		/// </summary>
		protected override void OnMouseLeave(MouseEventArgs e)
		{
			if (this.ExpandedState.Equals(StateMOSquashed))
			{
				this.SetExpandedState(StateSquashed);
			}
			Last_StateGoesToMOSquashed = DateTime.MaxValue;
		}

		/// <summary>
		/// A completion arriving after the state has already moved away from Squashed is ignored,
		/// so a late squash animation cannot re-enable mouse-over on an expanded editor.
		/// </summary>
		private void anime_ToSquashed_Completed(object sender, EventArgs e)
		{
			if (this.expandedState.Equals(MusicianEditor.StateSquashed))
			{
				this.mouseOverStateAllowed = true;
				this.stateAnimationsInProgress = false;
			}
		}

		/// <summary>
		/// Voice editors are switched to expanded only after the expand animation finishes, whereas
		/// RefreshState squashes them immediately.
		/// </summary>
		private void anime_ToExpanded_Completed(object sender, EventArgs e)
		{
			if (this.expandedState.Equals(MusicianEditor.StateExpanded))
			{ 
				this.stateAnimationsInProgress = false;
				if (this._M != null)
				{
					foreach (Voice v in this._M.Music)
					{
						if (v.VR_Editor != null) { v.VR_Editor.GotoExpandedState(); }
					}
				}
			} 
		}
		private void anime_ToMouseOver_Completed(object sender, EventArgs e)
		{
			if (this.expandedState.Equals(MusicianEditor.StateMOSquashed))
			{
				this.stateAnimationsInProgress = false;
			}
		}

		private void RefreshState(bool useTransitions)
		{
			// Transitions run only when both the caller and the global performance setting allow
			// them.
			useTransitions = useTransitions && ControlSettings.S.performance_useTransitions;
			if (!this.suppressRefreshState.Suppress)
			{ 

				VisualStateManager.GoToState(this, this.expandedState, useTransitions);

				// Without transitions no storyboard completes, so the matching completion handler
				// is called directly to settle the flags at once.
				if (useTransitions)
				{
					this.stateAnimationsInProgress = true;
				}
				else
				{
					if (expandedState.Equals(MusicianEditor.StateSquashed))
					{ anime_ToSquashed_Completed(null, null); }
					else if (expandedState.Equals(MusicianEditor.StateExpanded))
					{ anime_ToExpanded_Completed(null, null); }
					else
					{ this.stateAnimationsInProgress = false; }
				}

				// Both squashed variants squash the voice editors; expanding them is left to
				// anime_ToExpanded_Completed.
				bool squashedState = expandedState == StateSquashed || expandedState == StateMOSquashed;

				foreach (Voice v in this._M.Music)
				{
					if (v.VR_Editor != null)
					{
						if (squashedState)
						{ v.VR_Editor.GotoSquashedState(); }
					}
				}
				if (this._M != null)
				{
					// The group number -1 gives the default second brush; only the first brush,
					// the musician colour, is used here.
					Tuple<Brush, Brush> colour = GetColour(_M.MusicianNumber, -1);

					this.rectangle.Fill = colour.Item1;
				}
			} 
		}

		/// <summary>
		/// Refresh is suppressed during binding and then forced without transitions at the end,
		/// since SetExpandedState skips refreshing when a reused control already has the shared
		/// state. The name text is set before text-change suppression is rolled back so it is not
		/// written back to the musician.
		/// </summary>
		public void Attach_Override(Musician_Silverlight newV)
		{
			this.suppressRefreshState.Suppress = true;
			this._M = newV;
			this.VoiceControls_Generate();
			this._M.NameChanged += this.M_NameChanged;
				this.TextBox_MusicianName.Text = this._M.Name;
				suppress_textBox_MusicianName_TextChanged.RollBack_Safe(false);
			this.SetExpandedState(string.Copy(MusicianEditor.ExpandedState_Static));
			this._M.ParentSection.MusicianAddedOrRemoved += this.Music_MusicianAddedOrRemoved;
			this.Music_MusicianAddedOrRemoved(null, null); 
			this.suppressRefreshState.RollBack();
			this.RefreshState(false); 
		}
		/// <summary>
		/// Deleting the musician needs more than one musician in the loaded section; voice deletion
		/// is disabled only when this is the sole musician with a single voice. Example: one
		/// musician with two voices enables voice delete and disables musician delete.
		/// </summary>
		private void Music_MusicianAddedOrRemoved(object sender, EventArgs e)
		{
			bool deleteVoiceButtons_Enabled = true;
			bool deleteMusicianButton_Enabled = Session.SessionCurrent.LoadedSection.Music.Count > 1;
			if (!deleteMusicianButton_Enabled && _M.Music.Count == 1)
			{
				deleteVoiceButtons_Enabled = false;
			}

			foreach (var cnt in this.GetVoiceControls())
			{
				cnt.button_delete.IsEnabled = deleteVoiceButtons_Enabled;
			}
			this.button_deleteMusician.IsEnabled = deleteMusicianButton_Enabled;
		}

		private readonly ItemControlGenerator<VoiceEditorControl2, Voice> voiceControlGenerator;
		/// <summary>
		/// Gets a recycled or new control for each voice, appends a Border row for it, closes the
		/// generation pass and then refreshes delete-button enabling for the new rows.
		/// </summary>
		private void VoiceControls_Generate()
		{
			foreach (Voice v in this._M.Music)
			{
				bool containerCreated;
				VoiceEditorControl2 cnt = this.voiceControlGenerator.GetOrGenerateNext(v, out containerCreated);
				this.AddVoiceEditor(cnt);
			}
			this.voiceControlGenerator.FinishGeneration();
			this.Music_MusicianAddedOrRemoved(null, null);
		}

		/// <summary>
		/// Reverses Attach_Override: handlers are removed while _M is still set, rows are recycled,
		/// and text-change suppression stays on until the next attach.
		/// </summary>
		public void Detach_Override()
		{
			this._M.ParentSection.MusicianAddedOrRemoved -= this.Music_MusicianAddedOrRemoved;
			this._M.NameChanged -= this.M_NameChanged;
			this.voiceControlGenerator.RecycleAll();
			this._M = null;	
			this.suppress_textBox_MusicianName_TextChanged.Suppress = true;
			this.TextBox_MusicianName.Text = string.Empty;
		}

		#endregion Voice Controls Generation and Attach/Detach/Dispose handling

		#region Colour Stuff

		public static Tuple<Brush, Brush> GetColour(int musicianNo, sbyte groupNo)
		{
			// Musician numbers cycle through the ten colour pairs: musician 12 gives 12 % 10 = 2,
			// the third pair.
			int mnoShifted = musicianNo == 0 ? 0 : musicianNo % MusicianEditor.MusicianColours.Length;
			Tuple<Color, Color> aligned = MusicianEditor.MusicianColours[mnoShifted];
			// The second brush is black when the group number is even or -1 (treated as 0) and
			// white when odd, e.g. group 3 gives white.
			SolidColorBrush opposite = (groupNo != -1 ? groupNo : 0) % 2 == 0 ? new SolidColorBrush(Colors.Black) : new SolidColorBrush(Colors.White);
			return new Tuple<Brush, Brush>(
				new LinearGradientBrush()
				{ GradientStops = new GradientStopCollection(
					new GradientStop[]
					{
						new GradientStop() { Color = aligned.Item1, Offset = 0.0 },
						new GradientStop() { Color = aligned.Item2, Offset = 0.0 },
						
					}) },
				opposite);
		}
		private static Tuple<Color, Color>[] MusicianColours = new Tuple<Color, Color>[]
		{
			new Tuple<Color, Color>(ColourConverter.FromString("#FF1551ac"), ColourConverter.FromString("#FF1b6ae0")),		//Blue
			new Tuple<Color, Color>(ColourConverter.FromString("#FF15acaa"), ColourConverter.FromString("#FF1be0de")),		//Sea
			new Tuple<Color, Color>(ColourConverter.FromString("#FFac1515"), ColourConverter.FromString("#FFe01b1b")),		//Red
			new Tuple<Color, Color>(ColourConverter.FromString("#FF15ac51"), ColourConverter.FromString("#FF1be06a")),		//Green
			new Tuple<Color, Color>(ColourConverter.FromString("#FF8e15ac"), ColourConverter.FromString("#FFb91be0")),		//	Purple
			new Tuple<Color, Color>(ColourConverter.FromString("#FFac6e15"), ColourConverter.FromString("#FFe08f1b")),		//Brown
			new Tuple<Color, Color>(ColourConverter.FromString("#FF3115ac"), ColourConverter.FromString("#FF401be0")),		//darker blue
			new Tuple<Color, Color>(ColourConverter.FromString("#FF35ac15"), ColourConverter.FromString("#FF45e01b")),		//	darker green
			new Tuple<Color, Color>(ColourConverter.FromString("#FF8eac15"), ColourConverter.FromString("#FFb9e01b")),		//	OK
			new Tuple<Color, Color>(ColourConverter.FromString("#FFac1571"), ColourConverter.FromString("#FFe01b94")),		//Closer to magenta!

		};

		#endregion Colour Stuff






		#region Musician Name-related

		/// <summary>
		/// When no undo is already recording, a safety-net bump action is set in two steps around
		/// opening an undo state for the musician, so the whole name edit becomes one undo step
		/// closed by StaveNameTextBox_NotifyEditEnd.
		/// </summary>
		internal void StaveNameTextBox_NotifyEditStart()
		{
			if (!UndoHelper.Undo_RecordingATM)
			{
				Session.SessionCurrent.SafeActionHelper_SafetyNet.SetBumpAction_Step1(
					this.StaveName_SafetyBump,
					SafeActionType.StaveNameTextBoxUndoWrapper);
				UndoHelper.StartUndoState_HigherLevel_Muso(
					this._M,
					SafeActionType.StaveNameTextBoxUndoWrapper);
				Session.SessionCurrent.SafeActionHelper_SafetyNet.SetBumpAction_Step2();
			}
		}


		internal void StaveNameTextBox_NotifyEditEnd()
		{
			// The safety net is cleared and any undo state still recording is completed, whether
			// or not it was opened by StaveNameTextBox_NotifyEditStart.
			Session.SessionCurrent.SafeActionHelper_SafetyNet.Clear();

			if (UndoHelper.Undo_RecordingATM)
			{
				UndoHelper.CompleteUndoState();
			}
		}


		/// <summary>
		/// Runs when the safety net fires: the event is logged, then the program mode is reset.
		/// </summary>
		private void StaveName_SafetyBump()
		{
			ErrorLogger.LogError_NonFatal_Async_OBSELETE(null, false, "StaveName_SafetyBump was called", null);
			this.StaveName_ForceDefocus();
		}

		private void StaveName_ForceDefocus()
		{
			ModeManager.SetMode(ProgMode.DefaultMode);
		}



		/// <summary>
		/// Set whenever the name box is changed from code, so TextChanged does not copy that text
		/// back into the musician's name.
		/// </summary>
		private readonly SuppressionStateHolder suppress_textBox_MusicianName_TextChanged = new SuppressionStateHolder(false);

		private void TextBox_MusicianName_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Enter ends editing unless Shift alone is held; Shift+Enter goes through and can
			// insert a return while AcceptsReturn allows it.
			if (e.Key == Key.Return && Keyboard.Modifiers != ModifierKeys.Shift)
			{ 
				this.StaveName_ForceDefocus();
				e.Handled = true;
			}
		}

		/// <summary>
		/// Copies the model's name into the box under suppression, then restores the previous
		/// suppression state.
		/// </summary>
		private void M_NameChanged(object sender, EventArgs_ChangedGeneric<string> e)
		{
			this.suppress_textBox_MusicianName_TextChanged.Suppress = true;
			this.TextBox_MusicianName.Text = this._M.Name;
			this.suppress_textBox_MusicianName_TextChanged.RollBack();

		}
		private void TextBox_MusicianName_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (this._M == null)
			{ return; }
			int num_returns = this.TextBox_MusicianName.Text.Count(a => a.Equals('\r'));
			// AcceptsReturn stays true only while the text has no return, so typing can add at
			// most one.
			this.TextBox_MusicianName.AcceptsReturn =  num_returns < 1;

			// Extra returns, for example from pasting, are removed from the end; "a\rb\rc" becomes
			// "a\rbc". Each assignment raises TextChanged again, and that nested call handles the
			// name update.
			if (num_returns > 1)
			{
				while (this.TextBox_MusicianName.Text.Count(a => a.Equals('\r')) > 1)
				{
					this.TextBox_MusicianName.Text = this.TextBox_MusicianName.Text.Remove(
						this.TextBox_MusicianName.Text.LastIndexOf('\r'), 1);
				}
			}
			else
			{
				// The ordinal comparison avoids setting the same name again, which would otherwise
				// raise NameChanged back into this control.
				if (!this.suppress_textBox_MusicianName_TextChanged.Suppress
					&& !this._M.Name.Equals(this.TextBox_MusicianName.Text, StringComparison.Ordinal))
				{
					this._M.Name = this.TextBox_MusicianName.Text;
				}
			}

		}

		#endregion Musician Name-related


		#region Mouse Handling Stuff

		/// <summary>
		/// A click on a voice row runs the editor's own click logic and is marked handled so it
		/// goes no further.
		/// </summary>
		private void Click2Collapse_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			this.OnMouseLeftButtonDown(e);
			e.Handled = true;
		}

		/// <summary>
		/// Starts far in the past so the first click can never count as a double-click.
		/// </summary>
		DateTime lastClickTime = new DateTime(1900, 1, 1);

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonDown(e);

			// A click counts as a double-click when it comes within
			// ControlConstants.doubleclick_MaxTimeBetweenClicks of the previous one.
			TimeSpan sinceLastClick = DateTime.Now - lastClickTime;
			lastClickTime = DateTime.Now;
			bool isDoubleClick = sinceLastClick <= ControlConstants.doubleclick_MaxTimeBetweenClicks;

			// Resetting to MinValue after a double-click means a third quick click starts a new
			// pair instead of pairing with the second.
			if (isDoubleClick)
			{ lastClickTime = DateTime.MinValue; }

			// A single click expands a squashed editor; an expanded editor squashes only on a
			// double-click while no state animation is running.
			if (this.ExpandedState.Equals(StateMOSquashed)
				|| this.ExpandedState.Equals(StateSquashed))
			{
				this.SetExpandedState(StateExpanded);
				lastClickTime = DateTime.MinValue;
			}
			else
			{
				this.Focus(); //ensures that "LostFocus"-requiring-FrameworkElements are given it
				if (isDoubleClick & !this.stateAnimationsInProgress)
				{ this.SetExpandedState(StateSquashed); }
			}

			e.Handled = true;
		}


		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			// Marked handled before the base call, matching the press handler, so the release is
			// not handled further up.
			e.Handled = true;
			base.OnMouseLeftButtonUp(e);
		}



		#endregion Mouse Handling Stuff

		#region Delete Musician Stuff
		private void button_deleteMusician_Click(object sender, RoutedEventArgs e)
		{
			this.DeleteMusician_ASync(true, null);
		}

		/// <summary>
		/// Only an accepted confirmation proceeds, and the still-open window is handed to the busy
		/// indicator.
		/// </summary>
		private void ConfirmDelete_WindowClosed(ConfirmationWindow conf)
		{
			if (conf.DialogResult == true)
			{ this.DeleteMusician_ASync(false, conf); }
		}

		public void DeleteMusician_ASync(bool confirmWithUser, ConfirmationWindow cwAlreadyShowing)
		{
                this.DeleteMusician_ASync(confirmWithUser, 2, cwAlreadyShowing);
		}

		/// <summary>
		/// With confirmation, a ConfirmationWindow is shown and its close callback re-enters with
		/// confirmWithUser false. Without it, a missing or disposed musician, or a failure getting
		/// its location document, notifies MainControl, logs an error and returns without deleting;
		/// otherwise deletion runs through the busy indicator.
		/// </summary>
		public void DeleteMusician_ASync(bool confirmWithUser, ushort messageKey, ConfirmationWindow cwAlreadyShowing)
		{
			if (confirmWithUser)
			{
				ConfirmationWindow conf = new ConfirmationWindow(messageKey);
					ChildWindowHelper.Show(conf, () => this.ConfirmDelete_WindowClosed(conf));
			}
			else
			{
				if (this._M == null || this._M.IsDisposed)
				{
					string extra = "Known issue #8748 ";
					try { MainControl.mc.EmergencyNotifyOfLayoutIssue(); }
					catch { extra += "\r\nCrash notifying MC of emergency layout issue\r\n"; }

					if (this._M == null) { extra +="_M is null"; }
					else if (this._M.IsDisposed) { extra += "_M is disposed"; }
					ErrorLogger.LogError_NonFatal_Async_OBSELETE(null, true, extra, null);

					return;
				}

				LocationDoc_Doc m_LocDoc;
				try { m_LocDoc = this._M.GetLocationDoc_Doc(); }
				catch (Exception ex)
				{
					string extra = "Known issue #8748: _M.GetLocationDoc_Doc crashed";
					try { MainControl.mc.EmergencyNotifyOfLayoutIssue(); }
					catch { extra += "\r\nCrash notifying MC of emergency layout issue\r\n"; }

					ErrorLogger.LogError_NonFatal_Async_OBSELETE(ex, true, extra, null);
					return;
				}




				
					Session.SessionCurrent.IO.BusyIndicator1.DoWork(() =>
				{
					this.DeleteStave_Sub(m_LocDoc);
				}, null, false, cwAlreadyShowing, false);
			}
		}


		private void DeleteStave_Sub(LocationDoc_Doc m_LocDoc)
		{
			// A whole-document undo state keyed to the musician's location is opened before
			// removal, and the editor stays a registered safe action until deletion returns.
			UndoHelper.StartUndoState_HigherLevel(UndoLevel.TopLevel_WholeDocument, new LocationDoc_Doc[] { m_LocDoc }, SafeActionType.MusicianEditor_Delete);
			Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, null, SafeActionType.MusicianEditor_Delete);
			this.DeleteMusician_Unsafe();
			Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
		}

		public void DeleteMusician_Unsafe()
		{
            // The MainControl ancestor is looked up here and passed on, so the static overload
            // works without this editor.
            MainControl mc = GenMethods_Silverlight.GetFirstParentOfType<MainControl>(this);
			MusicianEditor.DeleteMusician_Unsafe(mc, this._M);
		}

		public static void DeleteMusician_Unsafe(MainControl mc, Musician_Silverlight m)
		{
			
				// The musician is removed from its section first, then MainControl is told to
				// re-measure its layout.
				m.ParentSection.RemoveMusician_Unsafe(m, true);
			
			mc.InvalidateMeasure();
		}
		#endregion Delete Musician Stuff

		#region Sizing Stuff

		internal double GetHeaderHeight()
		{
			// The panel's top margin always counts; the grid height and its margins are added only
			// while headers are visible. Example: margin 2, grid 30 and margins 3 and 4 give 39.
			double r = this.stackPanel1.Margin.Top;
            if (HeaderVisible_Static)
            {
                r += this.grid.Height +
                                this.grid.Margin.Top + this.grid.Margin.Bottom;
            }
			return r;
		}
		internal double GetBottomHeight()
		{
			return this.stackPanel1.Margin.Bottom;
		}
		internal double GetRowHeightIncludingPadding(VoiceEditorControl2 v)
		{
			// The Border height comes from MeasureMe; before it is set it is NaN, and Math.Max
			// then returns NaN.
			return Math.Max((v.Parent as Border).Height, v.LayoutRoot.MinHeight);
		}
		internal double GetMinRowHeight(VoiceEditorControl2 v)
		{
			// Uses the attached RowPadding, not the constant rowPad values used by MeasureMe.
			return 
				v.LayoutRoot.MinHeight +
				GetRowPadding(this).Top +
				GetRowPadding(this).Bottom;
		}

		/// <summary>
		/// Header plus each voice's minimum row plus bottom margin; two voices of MinHeight 120
		/// with 1/1 padding contribute 244.
		/// </summary>
		internal double GetMinHeight()
		{
			double sumMusicHeights = 0;
			foreach (VoiceEditorControl2 v in this._M.Music.Select(a => a.VR_Editor))
			{
				sumMusicHeights += this.GetMinRowHeight(v); 
			}
			return this.GetHeaderHeight() + sumMusicHeights + this.GetBottomHeight();
		}

		/// <summary>
		/// Heights are matched by index to Border rows only, so the array needs an entry for each
		/// voice row; NaN leaves that row's height unchanged. Example: 118 plus the 1 + 1 constant
		/// padding gives a Border height of 120.
		/// </summary>
		internal void MeasureMe(Size availableSize, double[] heightsOfEachRowOfMusicNotIncludingPadding)
		{
			Border[] children = this.stackPanel1.Children.OfType<Border>().ToArray();
			for (int i = 0; i < children.Length; i++)
			{
				if (!double.IsNaN(heightsOfEachRowOfMusicNotIncludingPadding[i]))
					children[i].Height = heightsOfEachRowOfMusicNotIncludingPadding[i] + rowPad_Top + rowPad_Bottom;
			}

			// Measuring with unbounded height lets the editor report its full natural height for
			// ArrangeMe to clip.
			this.Measure(new Size(availableSize.Width, double.PositiveInfinity));
		}
		internal const double rowPad_Top = 1;
		internal const double rowPad_Bottom = 1;
		private const double rowPad_Left = 1;
		private const double rowPad_Right = 1;

		internal void ArrangeMe(
			double top, double bottomOfViewport, int firstVoiceVisible,
			out double bottom,
			out List<Pair_Y_Double> yPositionsOfVisibleMusicRowsInclPadding)
		{
			// When the first visible voice is 0 the editor sits at top and music starts under the
			// header. Otherwise the editor is shifted up by the header and the hidden rows'
			// minimum heights, e.g. header 39 plus one hidden row of 120 with 1/1 padding gives
			// -161.
			double topAdjust, musicTopAdjust;
			if (firstVoiceVisible == 0)
			{
				topAdjust = top; // where the header goes
				musicTopAdjust = top + this.GetHeaderHeight() + GetRowPadding(this).Top; // header goes first
			}
			else
			{
				topAdjust = this.GetHeaderHeight() +
				(
					from a in this.GetVoiceControls().Take(firstVoiceVisible)
					select a.LayoutRoot.MinHeight +
						GetRowPadding(this).Top + GetRowPadding(this).Bottom
				).Sum();
				topAdjust = -topAdjust;
				musicTopAdjust = top + GetRowPadding(this).Top;
			}
			// The arranged height is cut to the viewport and never goes below 0.
			Rect musicianRect = new Rect(0, topAdjust, this.DesiredSize.Width,
				Math.Min(this.DesiredSize.Height,
					Math.Max(bottomOfViewport - topAdjust, 0)));
			this.Arrange(musicianRect);
			bottom = topAdjust + this.ActualHeight;
			
			if (topAdjust >= 0)		//	if the header is currently at least partially visible
			{
				this.Clip = null;
			}
			else
			{
				// When shifted upward, the clip starts at -topAdjust so the part above the
				// viewport is not drawn.
				this.Clip = new System.Windows.Media.RectangleGeometry()
				{ Rect = new Rect(0, -topAdjust, this.DesiredSize.Width, this.ActualHeight + topAdjust) };
			}
			// Only voices from firstVoiceVisible onward are listed, as consecutive top and bottom
			// pairs each one row height tall.
			yPositionsOfVisibleMusicRowsInclPadding = new List<Pair_Y_Double>();
			int i = 0;
			double y = musicTopAdjust;
			foreach (VoiceEditorControl2 v in this.GetVoiceControls())
			{
				if (i >= firstVoiceVisible)
				{
					yPositionsOfVisibleMusicRowsInclPadding.Add(new Pair_Y_Double(y, y + this.GetRowHeightIncludingPadding(v)));
					y += this.GetRowHeightIncludingPadding(v);
				}
				i++;
			}
		}
		#endregion Sizing Stuff


		public bool IsAttachedTo(Musician_Silverlight ms)
		{
			// Compares references, so an equal but different musician object does not count.
			return object.ReferenceEquals(this._M, ms);
		}



		#region ICustomRoutedEventBubbler<RoutedEventArgsCustom<IBubbleGetParent, ActionRequest>> Members

		void ICustomRoutedEventBubbler<RoutedEventArgsCustom<IBubbleGetParent, ActionRequest>>.HandleBubbledEvent(object sender, RoutedEventArgsCustom<IBubbleGetParent, ActionRequest> args)
		{
		}
		/// <summary>
		/// The attached musician is given as the next bubble parent; it is null while the editor is
		/// detached.
		/// </summary>
		IBubbleGetParent IBubbleGetParent.GetBubbleParent()
		{ return this.M; }


		#endregion
	}
}
