using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using DRWPF.ControlLibrary;
using DRWPF.HighLevel;
using DRWPF.SydeRio;

namespace FenvaRo
{
	/// <summary>
	/// The program's window: holds the main page, feeds the keyboard to KeyPressedManager, and on
	/// closing asks before unsaved changes are lost, then releases MIDI, undo and the managers.
	/// </summary>
	public class MainWindow : Window
	{
		public MainPage Page { get; private set; }
		bool closeConfirmed;

		public MainWindow()
		{
			Title = "Pritezo";
			Width = 1100;
			Height = 760;
			WindowStartupLocation = WindowStartupLocation.CenterScreen;
		}

		/// <summary>
		/// Made after the window is the application's main window, which the tool strips need.
		/// </summary>
		public void CreatePage()
		{
			Page = new MainPage();
			Content = Page;
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			base.OnPreviewKeyDown(e);
			if (!(Keyboard.FocusedElement is System.Windows.Controls.TextBox))
				KeyPressedManager.OnKeyDown(e);
		}

		protected override void OnPreviewKeyUp(KeyEventArgs e)
		{
			base.OnPreviewKeyUp(e);
			if (!(Keyboard.FocusedElement is System.Windows.Controls.TextBox))
				KeyPressedManager.OnKeyUp(e);
		}

		protected override void OnPreviewTextInput(TextCompositionEventArgs e)
		{
			base.OnPreviewTextInput(e);
			if (!(Keyboard.FocusedElement is System.Windows.Controls.TextBox))
				KeyPressedManager.OnTextInput(e);
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			base.OnClosing(e);
			if (GeneralMethods.ForceClose || closeConfirmed || Session.SessionCurrent?.Serialiser.ChangesMadeSinceLastSave != true)
				return;
			e.Cancel = true;
			ConfirmationWindow conf = new ConfirmationWindow(Messages.MsgKey_LoseUnsavedChanges_Exit);
			conf.Show(() =>
			{
				if (conf.DialogResult == true)
				{
					closeConfirmed = true;
					Dispatcher.BeginInvoke(new Action(Close));
				}
			});
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			Session.SessionCurrent?.MidiManager.Dispose();
			UndoHelper.Dispose();
			ModeManager.Dispose();
			RegisteredManagers.instance.Dispose();
		}
	}
}
