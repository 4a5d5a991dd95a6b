/*
 * Assembles the main page in code and is the top of the bubbling chain for action requests. The
 * constructor creates the score control, the note modifying panel and the floating strip. It
 * stacks the menu, tool strip and panel above a score area layered with an input blocker and a
 * mouse tip, wraps everything in the busy indicator, and hands the page and the indicator to
 * static helpers and the session IO. Selection commands read NoteModifyingPanel.Item2modify;
 * commands that would discard work go through AfterUnsavedChangesConfirmed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DRWPF.ControlLibrary;
using DRWPF.HighLevel;
using DRWPF.SydeRio;

namespace FenvaRo
{
	/// <summary>
	/// The main window's content: the menu and tool strip, the note modifying panel, the score
	/// (MainControl) with the floating tool strips over it, and the busy indicator around it all.
	/// It is the root that the controls' action requests bubble up to.
	/// </summary>
	public partial class MainPage : UserControl, ILoadFileCallback,
		ICustomRoutedEventBubbler<RoutedEventArgsCustom<FrameworkElement, ActionRequest>>,
		ICustomRoutedEventBubbler<RoutedEventArgsCustom<VR_MusObj, ActionRequest>>,
		ICustomRoutedEventBubbler<RoutedEventArgsCustom<IBubbleGetParent, ActionRequest>>
	{
		public readonly MainControl MC;
		public readonly NoteModifyingPanel NMP;
		public readonly Toolstrip_Floatable Floatable;
		public readonly BusyIndicator2 Busy = new BusyIndicator2();
		readonly AutoDefocusBlocker blocker = new AutoDefocusBlocker { Visibility = Visibility.Collapsed };
		readonly MouseToolTipContainer mouseTip = new MouseToolTipContainer { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
		readonly ToolStripManager_StandardOperations standardOperations = new ToolStripManager_StandardOperations();

		public MainPage()
		{
			MC = new MainControl();
			NMP = new NoteModifyingPanel();
			// The static NMP is set to this instance, so code that reaches the panel through the
			// class finds the one on this page.
			NoteModifyingPanel.NMP = NMP;
			Floatable = new Toolstrip_Floatable();
			NMP.Attach_MarksForNoteheads(Floatable.Tm);

			ToolStrip toolStrip = new ToolStrip();
			// Seven plain buttons, each with its operation name as both Content and Tag, are
			// placed before Attach receives the strip.
			foreach (string op in new[] { "Open", "Save", "Undo", "Redo", "Cut", "Copy", "Paste" })
				toolStrip.Children.Add(new Button { Content = op, Tag = op });
			standardOperations.Attach(toolStrip);
			standardOperations.button_Open.Click += (s, e) => OpenProject();
			standardOperations.button_Save.Click += (s, e) => Session.SessionCurrent.IO.SaveProject(false);
			standardOperations.button_Undo.Click += (s, e) => { if (UndoHelper.UndoOperationsAvailable) UndoHelper.Undo(); };
			standardOperations.button_Redo.Click += (s, e) => { if (UndoHelper.RedoOperationsAvailable) UndoHelper.Redo(); };
			standardOperations.button_Cut.Click += (s, e) => Cut();
			standardOperations.button_Copy.Click += (s, e) => Copy();
			standardOperations.button_Paste.Click += (s, e) => MC.Paste();

			Grid scoreArea = new Grid();
			// In a Grid, children added later draw on top: the floating strip sits over the score,
			// then the blocker, then the mouse tip. The tip ignores hits, so clicks pass through
			// it to what lies beneath.
			scoreArea.Children.Add(MC);
			scoreArea.Children.Add(Floatable);
			scoreArea.Children.Add(blocker);
			scoreArea.Children.Add(mouseTip);
			// Mouse moves are forwarded only while the tip is shown.
			scoreArea.MouseMove += (s, e) => { if (mouseTip.Visibility == Visibility.Visible) mouseTip.NotifyMouseMove(e); };

			DockPanel dock = new DockPanel();
			StackPanel top = new StackPanel();
			top.Children.Add(new MainMenu(this));
			top.Children.Add(toolStrip);
			top.Children.Add(NMP);
			// The top stack is docked first, so the score area, added last, fills the rest of the
			// space.
			DockPanel.SetDock(top, Dock.Top);
			dock.Children.Add(top);
			dock.Children.Add(scoreArea);

			Busy.Content = dock;
			Content = Busy;

			// These static and session references point at this page, so the last page built is
			// the one they use.
			ChildWindowHelper.mainPage = this;
			Session.SessionCurrent.IO.MainPage_Bubbler = this;
			Session.SessionCurrent.IO.BusyIndicator1 = Busy;
		}

		static MusObj[] Selected()
		{
			return NoteModifyingPanel.Item2modify.Select(a => a.Item2).ToArray();
		}

		public void Cut()
		{
			// Only a selection that CopyHelper_Global accepts is cut or copied; otherwise nothing
			// happens.
			if (Session.SessionCurrent.CopyHelper_Global.LegalToCopy(Selected()))
				Automation.Cut(Selected());
		}

		public void Copy()
		{
			if (Session.SessionCurrent.CopyHelper_Global.LegalToCopy(Selected()))
				Session.SessionCurrent.CopyHelper_Global.Copy(Selected());
		}

		public void Delete()
		{
			MainControl.DeleteItems(Selected(), true);
		}

		/// <summary>
		/// Runs whenUnsavedChangesMayGo at once when nothing is unsaved, else once the user confirms
		/// losing the changes.
		/// </summary>
		public static void AfterUnsavedChangesConfirmed(Action whenUnsavedChangesMayGo)
		{
			if (!Session.SessionCurrent.Serialiser.ChangesMadeSinceLastSave)
			{
				whenUnsavedChangesMayGo();
				return;
			}
			ConfirmationWindow conf = new ConfirmationWindow(Messages.MsgKey_LoseUnsavedChanges);
			// The action runs only when the window closes with a true result; otherwise it is
			// dropped.
			conf.Show(() => { if (conf.DialogResult == true) whenUnsavedChangesMayGo(); });
		}

		public void OpenProject()
		{
			AfterUnsavedChangesConfirmed(() => Session.SessionCurrent.IO.OpenProject(this));
		}

		public void NewProject()
		{
			AfterUnsavedChangesConfirmed(() => MC.NewDocument(true));
		}

		#region ILoadFileCallback
		public BusyIndicator2 BusyIndic { get { return Busy; } }

		public void BusyIndicatorAboutToShow_Load()
		{
		}

		public void LoadFileCallback(byte[] projBinary, string fileName, string filePath)
		{
			// Inside the busy work, Step1 runs before the file is read, and Step2 always follows.
			// On success Step2 gets the loaded document; on failure it runs without one, and the
			// reason is then shown.
			Busy.DoWork(() =>
			{
				string failed;
				MainControl.SetDocument_Safe_Step1();
				Document_Silverlight doc = IOManager.OpenProject_FromFile(Session.SessionCurrent, projBinary, filePath, null, out failed);
				if (doc == null)
				{
					MC.SetDocument_Safe_Step2();
					ChildWindowHelper.ShowMessageWindow(Messages.FileOpenError_Title, failed);
				}
				else
					MC.SetDocument_Safe_Step2(doc);
			}, null, false, null);
		}
		#endregion

		#region Bubbled action requests
		/// <summary>
		/// Returning null makes this page the end of the bubble chain.
		/// </summary>
		public IBubbleGetParent GetBubbleParent()
		{
			return null;
		}

		public void HandleBubbledEvent(object sender, RoutedEventArgsCustom<FrameworkElement, ActionRequest> args)
		{
			// All three bubbler forms share Handle, and its result becomes args.Handled.
			args.Handled = Handle(args.OriginalSender, args.SuppliedInfo);
		}

		public void HandleBubbledEvent(object sender, RoutedEventArgsCustom<VR_MusObj, ActionRequest> args)
		{
			args.Handled = Handle(args.OriginalSender, args.SuppliedInfo);
		}

		public void HandleBubbledEvent(object sender, RoutedEventArgsCustom<IBubbleGetParent, ActionRequest> args)
		{
			args.Handled = Handle(args.OriginalSender, args.SuppliedInfo);
		}

		bool Handle(object originalSender, ActionRequest ar)
		{
			switch (ar.ActionType)
			{
				case ActionRequestType.SelectMe:
				case ActionRequestType.SelectMeOnly:
					// SelectMe and SelectMeOnly both make the sender the whole selection. A sender
					// of any other type changes nothing, yet the request still counts as handled.
					if (originalSender is VR_MusObj vr)
						ModeManager.SetSelected(new[] { vr });
					else if (originalSender is BarVisualRep bvr)
						ModeManager.SetSelected_Bar(new[] { bvr });
					return true;
				case ActionRequestType.SelectMeAdd:
					if (originalSender is VR_MusObj vrAdd)
						ModeManager.AddOrRemoveSelected(vrAdd);
					else if (originalSender is BarVisualRep bvrAdd)
						ModeManager.AddOrRemoveSelected(bvrAdd);
					return true;
				case ActionRequestType.DeselectAll:
					ModeManager.DeselectAll();
					return true;
				case ActionRequestType.SetBusyIndicator:
					// The data must be exactly this tuple type or the cast throws. Its items are
					// passed to DoWork in the order Action, string, bool, ChildWindow.
					var work = (Tuple<string, Action, bool, ChildWindow>)ar.AssociatedData;
					Busy.DoWork(work.Item2, work.Item1, work.Item3, work.Item4);
					return true;
				case ActionRequestType.AutoDefocus_ShowBlocker:
					blocker.Attach(ar.AssociatedData as Control, ar.AssociatedData as IEnsureDefocusAction);
					blocker.Visibility = Visibility.Visible;
					return true;
				case ActionRequestType.AutoDefocus_CollapseBlocker:
					blocker.Visibility = Visibility.Collapsed;
					return true;
				case ActionRequestType.SetMouseToolHint:
					// Null, or data of another shape, hides the tip; otherwise the tip is filled
					// and shown.
					var hint = ar.AssociatedData as Tuple<object, string, FrameworkElement, Point?>;
					if (hint == null)
						mouseTip.Visibility = Visibility.Collapsed;
					else
					{
						mouseTip.SetContent(hint.Item1, hint.Item2, hint.Item3, hint.Item4);
						mouseTip.Visibility = Visibility.Visible;
					}
					return true;
				case ActionRequestType.SetMouseToolHint_DrawTo:
					var drawTo = ar.AssociatedData as Tuple<FrameworkElement, Point?>;
					// DrawTo only updates the content when the data fits; it never shows or hides
					// the tip.
					if (drawTo != null)
						mouseTip.SetContent(drawTo.Item1, drawTo.Item2);
					return true;
				default:
					// EditMIDIData is a Pro command; this edition offers none.
					return false;
			}
		}
		#endregion
	}
}
