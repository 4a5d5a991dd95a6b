/*
 * Builds the main window's menu bar as a tree of MenuItem nodes. Each leaf wraps an Action that
 * calls into the page, MainControl, the session or a static helper, and several of these act on
 * the shared selection in NoteModifyingPanel.Item2modify. The larger jobs (publishing, template
 * import, looping MIDI export and slurring) are separate methods. They chain windows through Show
 * callbacks, so each step runs only after the previous window closes.
 */
using System;
using System.Linq;
using System.Windows;
using DRWPF.ControlLibrary;
using DRWPF.HighLevel;
using DRWPF.Sound;
using DRWPF.SydeRio;
using DRWPF.Templates;
using Microsoft.Win32;
using ST.Web;
using MenuItem = DRWPF.ControlLibrary.MenuItem;

namespace FenvaRo
{
	/// <summary>
	/// The main window's menu. Each item calls the entry point that does its job (ActionType lists
	/// what the menu offers); the Pro-only jobs are not offered in this edition.
	/// </summary>
	public class MainMenu : MenuBar
	{
		readonly MainPage page;
		/// <summary>
		/// Resolved through page on every use.
		/// </summary>
		MainControl MC => page.MC;

		public MainMenu(MainPage page)
		{
			this.page = page;
			// Items are built in display order. Menu also accepts the results of nested Menu
			// calls, which is how Insert gets its Clef, Barline, Marks and Text submenus.
			Children.Add(Menu("File",
				Item("New", page.NewProject),
				Item("Open...", page.OpenProject),
				Item("Save", () => Session.SessionCurrent.IO.SaveProject(false)),
				Item("Save As...", () => Session.SessionCurrent.IO.SaveProject(true)),
				Item("Publish...", Publish),
				Item("Import Template...", ImportTemplate),
				Item("Export MIDI...", () => MC.ExportMidi()),
				Item("Export MIDI Loop...", ExportMidiLoop),
				Item("Exit", () => Application.Current.MainWindow.Close())));
			// Undo and Redo check availability first, so an empty history leaves the item doing
			// nothing. Hide and Show pass the MusObj half of each selected pair.
			Children.Add(Menu("Edit",
				Item("Undo", () => { if (UndoHelper.UndoOperationsAvailable) UndoHelper.Undo(); }),
				Item("Redo", () => { if (UndoHelper.RedoOperationsAvailable) UndoHelper.Redo(); }),
				Item("Cut", page.Cut),
				Item("Copy", page.Copy),
				Item("Paste", () => MC.Paste()),
				Item("Delete", page.Delete),
				Item("Hide From Published Score", () => Automation.SetPublishVisibility_AssumesAllSiblingsSelected(true, NoteModifyingPanel.Item2modify.Select(a => a.Item2).ToArray())),
				Item("Show In Published Score", () => Automation.SetPublishVisibility_AssumesAllSiblingsSelected(false, NoteModifyingPanel.Item2modify.Select(a => a.Item2).ToArray())),
				Item("Clear Bars", () => MC.ClearBars()),
				Item("Remove Bars...", () => MC.RemoveBars(null)),
				Item("Delete Section", () => MC.DeleteSection_ASync())));
			Children.Add(Menu("Insert",
				Item("Bars...", () => MC.AddBars()),
				Item("Stave", () => MC.AddMusician()),
				Item("Section...", () => MC.AddSection()),
				Item("Blank Copy Of This Section", () => MC.CopyBlankSection_ASync(true, null, true)),
				Item("Drum Key", () => MC.AddDrumKey()),
				Item("Time Signature...", () => MC.ChangeTimeSignature(null)),
				Item("Key Signature...", () => MC.AddKS()),
				Menu("Clef",
					Item("Treble", () => MC.AddClef(MarkType.ClefTreble)),
					Item("Bass", () => MC.AddClef(MarkType.ClefBass)),
					Item("Alto", () => MC.AddClef(MarkType.ClefAlto)),
					Item("Percussion", () => MC.AddClef(MarkType.ClefNeutral1))),
				Menu("Barline",
					Item("Normal", () => MC.ChangeBarline(MarkType.Barline_Normal)),
					Item("Double", () => MC.ChangeBarline(MarkType.Barline_Double)),
					Item("Repeat Start", () => MC.ChangeBarline(MarkType.Barline_Repeat_Forward)),
					Item("Repeat End", () => MC.ChangeBarline(MarkType.Barline_Repeat_Back)),
					Item("Repeat End And Start", () => MC.ChangeBarline(MarkType.Barline_Repeat_BackAndForward)),
					Item("Final", () => MC.ChangeBarline(MarkType.Barline_Last))),
				Item("Volta", () => MC.AddVolta()),
				Menu("Marks",
					Item("Slur", SlurSelectedNotes),
					Item("Crescendo", () => MC.AddSlurBracketCresc(MarkType.Crescendo)),
					Item("Decrescendo", () => MC.AddSlurBracketCresc(MarkType.Decrescendo)),
					Item("Fermata", () => MC.AddFermata(new NullableOrDefault<int>(true))),
					Item("Breath Mark", () => MC.AddMark(MarkType.BreathMark, new NullableOrDefault<int>(true))),
					Item("Caesura", () => MC.AddMark(MarkType.Caesura, new NullableOrDefault<int>(true))),
					Item("Segno", () => MC.AddMark(MarkType.Segno, new NullableOrDefault<int>(true))),
					Item("Coda", () => MC.AddMark(MarkType.Coda, new NullableOrDefault<int>(true))),
					Item("Metronome Marking", () => MC.AddMark(MarkType.MetronomeMarking, new NullableOrDefault<int>(true))),
					Item("Pedal Down", () => MC.AddMark(MarkType.PedalDown, new NullableOrDefault<int>(true))),
					Item("Pedal Up", () => MC.AddMark(MarkType.PedalUp, new NullableOrDefault<int>(true))),
					Item("Do Not Drop Line", () => MC.AddMark(MarkType.DoNotDropLine, new NullableOrDefault<int>(true))),
					Item("Repeat Bar", () => MC.AddMark(MarkType.RepeatBar, new NullableOrDefault<int>(true)))),
				Menu("Text",
					Item("Text", () => MC.AddTextMark(TextMarkType.Free)),
					Item("Centred Text", () => MC.AddTextMark(TextMarkType.Free_Centred)),
					Item("Lyrics", () => MC.AddTextMark(TextMarkType.Lyrical)))));
			// Previous and Next move one step along the document's section list. Zoom items act
			// only when MainControl reports the step as legal.
			Children.Add(Menu("View",
				Item("Go To Bar...", () => MC.GoToBar()),
				Item("Previous Section", () => SwitchSection(-1)),
				Item("Next Section", () => SwitchSection(1)),
				Item("Zoom In", () => { if (MC.ZoomIn_IsLegal) MC.ZoomIn(); }),
				Item("Zoom Out", () => { if (MC.ZoomOut_IsLegal) MC.ZoomOut(); }),
				Item("Show Or Hide All Voice Editors", () => MC.ToggleMusoEditorExpandedState())));
			Children.Add(Menu("Tools",
				Item("Bar Numbering...", () => MainControl.ChangeBarNumbering()),
				Item("Play Click Tone", () => Session.SessionCurrent.MidiManager.PlayClickTone(true)),
				Item("Options...", () => MainControl.LaunchSettingsWindow())));
			Children.Add(Menu("Help",
				Item("Help", () => GeneralMethods.OpenWebAddress(WebAddresses.Addr_Help_Wiki_Home, true)),
				Item("Check For Updates", () => RegisteredManagers.instance.GetManager<IUpdateManager>().CheckForUpdatesAsync(true, true)),
				Item("About", () => ChildWindowHelper.Show(new AboutWindow(RegisteredManagers.instance.GetManager<WebAddresses>()), "About"))));
		}

		void SwitchSection(int step)
		{
			// With 3 sections and the second one loaded, a step of -1 gives 0 and a step of 1
			// gives 2. From the last section, a step of 1 gives 3, which fails the bound check, so
			// nothing happens.
			int i = Session.SessionCurrent.Doc.Sections.IndexOf(Session.SessionCurrent.LoadedSection) + step;
			if (i >= 0 && i < Session.SessionCurrent.Doc.Sections.Count)
				MC.SetSection(i);
		}

		/// <summary>
		/// A slur joins notes (its curve docks on them, VR_Mark_Ranging_Tie): the selected notes of
		/// each voice are slurred as the marks tool strip's Slur does (AddSlurBracketCresc's beat
		/// picks would make one without notes).
		/// </summary>
		internal static void SlurSelectedNotes()
		{
			// A placeholder object holds a ToggleMarkOnNote safe action open around the whole
			// loop: it is registered before the first slur and deregistered after the last.
			var dud = new SafeActionObjectDud();
			Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(dud, UndoLevel.Unlimited, SafeActionType.ToggleMarkOnNote);
			// Only Notehead entries count, each one once. They are grouped by the voice of their
			// bar, and each voice's notes are sorted with LocComparer before slurring, so notes of
			// different voices are never joined.
			foreach (var voice in NoteModifyingPanel.Item2modify.Select(a => a.Item2).OfType<Notehead>().Distinct().GroupBy(a => a.ParentBar.parentVoice))
				Automation.SlurNotes(voice.OrderBy(a => a, Comparers.LocComparer).ToArray());
			Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(dud);
		}

		static MenuItem Item(string text, Action onClick)
		{
			MenuItem mi = new MenuItem { MenuText = text };
			// The click's sender and arguments are dropped; the action takes none.
			mi.Click += (s, e) => onClick();
			return mi;
		}

		/// <summary>
		/// params lets a menu take its items, nested menus included, as a plain argument list, and
		/// they are added in the order given.
		/// </summary>
		static MenuItem Menu(string text, params MenuItem[] items)
		{
			MenuItem mi = new MenuItem { MenuText = text };
			foreach (MenuItem item in items)
				mi.items.Add(item);
			return mi;
		}

		/// <summary>
		/// PublishWindow's settings, then the document published on its template through the
		/// bridge, then the result offered for saving as PDF, XPS or PNG.
		/// </summary>
		void Publish()
		{
			PublishWindow pw = new PublishWindow();
			pw.Show(() =>
			{
				// Any close other than OK ends here, and nothing is published.
				if (pw.DialogResult != true)
					return;
				long templateID = Session.SessionCurrent.Doc.S.PublishSettings.TemplateID;
				byte[] project;
				// The project is written to memory in the project file format and sent to the
				// bridge as bytes, along with the template ID from the document's publish
				// settings.
				using (var ms = new System.IO.MemoryStream())
				{
					Serialisation.WriteProjectFile(Session.SessionCurrent.Serialiser.SModel, Session.SessionCurrent.Doc, ms);
					project = ms.ToArray();
				}
				byte[] xps = null;
				TupleMutable<PublishResult, string>[] result = null;
				// The bridge call fills xps, and fills result through its out parameter.
				page.Busy.DoWork(() => xps = new PubBridge().Publish(project, templateID, null, out result), "Publishing...", false, null, true);
				// A non-null xps means success. Otherwise the failure messages are joined one per
				// line, and a null result gives an empty message.
				if (xps != null)
					ChildWindowHelper.Show(new DownloadPublishedFileWindow(Session.SessionCurrent.Doc.LastKnownFileName, xps), "DownloadPublishedFile");
				else
					ChildWindowHelper.ShowMessageWindow("Publish Failed", string.Join("\n", result?.Select(PublishResultMessage) ?? new string[0]));
			});
		}

		/// <summary>
		/// The message of one publish result; a bar too big for the template is named in its message.
		/// </summary>
		static string PublishResultMessage(TupleMutable<PublishResult, string> r) => r.Item1 switch
		{
			PublishResult.SizeTooSmallToPrintSingleElement => string.Format(Constants_WCFMessages.Msg_Publish_MusicDoesntFit, r.Item2),
			PublishResult.NotEnoughPageTemplatesForContent => Constants_WCFMessages.Msg_Publish_TemplateTooSmall,
			PublishResult.COMMERCIAL_USAGE_DENIED => Constants_WCFMessages.Msg_Publish_TemplateNotFound,
			_ => r.Item2 ?? Constants_WCFMessages.Msg_UnexpectedProblem
		};

		void ImportTemplate()
		{
			// The filter accepts any file; cancelling the dialog ends the import.
			OpenFileDialog ofd = new OpenFileDialog { Filter = "Template (*.*)|*.*" };
			if (ofd.ShowDialog() != true)
				return;
			ExportedTemplate read;
			TemplateSubmitMessage result = new PubBridge().ImportTemplate(ofd.FileName, false, false, true, a => { }, out read);
			// Each listed outcome gets its own message, and any other outcome gets the general
			// failure message.
			ChildWindowHelper.ShowMessageWindow("Import Template", result switch
			{
				TemplateSubmitMessage.SubmittedOK => Constants_WCFMessages.Msg_TemplateSubmitOK,
				TemplateSubmitMessage.NameAlreadyExistsAndOverWriteOff => Constants_WCFMessages.Msg_TemplateNameAlreadExists,
				TemplateSubmitMessage.XMLIllegal => Constants_WCFMessages.Msg_TemplateSubmitXMLIllegal,
				_ => Constants_WCFMessages.Msg_TemplateSubmitFailed
			});
		}

		/// <summary>
		/// The bars to loop are picked on the score, then the number of times to play them.
		/// </summary>
		void ExportMidiLoop()
		{
			// The bars offered for picking are those listed under Music[0].Music[0] of the loaded
			// section.
			int[] barNos = Session.SessionCurrent.LoadedSection.Music[0].Music[0].Bars.Select(a => a.BarNumber).ToArray();
			MC.StartBarPickerMode_Range(barNos, null, "Click the first bar of the loop\nEsc to cancel", "Click the last bar of the loop\nEsc to cancel", bars =>
			{
				// The two picks may come in either order, and Min and Max settle it. Picking bar 8
				// and then bar 5 gives first 5 and endExclusive 9.
				int first = bars.Min(a => a.b.BarNumber);
				int endExclusive = bars.Max(a => a.b.BarNumber) + 1;
				// Picker mode is cancelled before the repeat window opens.
				MC.CancelBarPickerMode();
				Window_ExportMidiRepeat w = new Window_ExportMidiRepeat();
				w.Show(() =>
				{
					// A cancelled window or a repeat count of zero exports nothing.
					if (w.DialogResult == true && w.NoRepeats > 0)
						new MidiGenerator().GenerateMidi(first, endExclusive, w.NoRepeats);
				});
			}, UndoLevel.NoUndo, SafeActionType.Unspecified);
		}
	}
}
