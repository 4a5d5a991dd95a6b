using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DRWPF.ControlLibrary
{
	/// <summary>
	/// A Silverlight-style child window for WPF: shown without blocking the caller, but modal to the
	/// main page (which takes no input while any child window is open), closed by setting
	/// DialogResult (false when closed without one), and pressing Enter presses the button a
	/// subclass registers as OK.
	/// </summary>
	public class ChildWindow : Window
	{
		private bool? dialogResult;

		/// <summary>
		/// True from Show until the window has closed.
		/// </summary>
		public bool IsOpen { get; private set; }

		/// <summary>
		/// Setting it closes the window, as in Silverlight; it may also be set on a window that was
		/// never shown (an auto-answered dialog), which then only records the result.
		/// </summary>
		public new bool? DialogResult
		{
			get { return dialogResult; }
			set
			{
				dialogResult = value;
				if (IsOpen)
				{
					closingByDialogResult = true;
					Close();
					closingByDialogResult = false;
				}
			}
		}

		/// <summary>
		/// The button Enter presses; null when Enter should do nothing.
		/// </summary>
		protected virtual Button RegistedOKButton
		{
			get { return null; }
		}

		/// <summary>
		/// What pressing the registered OK button does.
		/// </summary>
		protected virtual Action PressOKButtonAction
		{
			get { return null; }
		}

		/// <summary>
		/// Stands for the window's close box: while it is disabled, neither the close box nor Escape
		/// closes the window; only setting DialogResult does.
		/// </summary>
		protected Button CloseButton { get; } = new Button();

		private bool closingByDialogResult;

		// Child windows now open; the main page is disabled while there is any.
		private static int openCount;

		public ChildWindow()
		{
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			SizeToContent = SizeToContent.WidthAndHeight;
			ResizeMode = ResizeMode.NoResize;
			ShowInTaskbar = false;
			SetResourceReference(StyleProperty, "style_childWindow");
		}

		public new void Show()
		{
			if (Owner == null && Application.Current != null && Application.Current.MainWindow != this && Application.Current.MainWindow.IsVisible)
				Owner = Application.Current.MainWindow;
			IsOpen = true;
			if (openCount++ == 0 && ChildWindowHelper.mainPage != null)
				ChildWindowHelper.mainPage.IsEnabled = false;
			base.Show();
		}

		/// <summary>
		/// Shows this window through ChildWindowHelper, which calls onClose once it has closed (or at
		/// once, for a dialog answered without being shown).
		/// </summary>
		public void Show(Action onClose)
		{
			ChildWindowHelper.Show(this, onClose);
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			base.OnPreviewKeyDown(e);
			if (e.Key == Key.Enter && !e.Handled)
			{
				Button ok = RegistedOKButton;
				if (ok != null && ok.IsEnabled && ok.IsVisible && PressOKButtonAction != null)
				{
					e.Handled = true;
					PressOKButtonAction();
				}
			}
			else if (e.Key == Key.Escape && !e.Handled && CloseButton.IsEnabled)
			{
				e.Handled = true;
				DialogResult = false;
			}
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			base.OnClosing(e);
			if (!closingByDialogResult && !CloseButton.IsEnabled)
				e.Cancel = true;
			if (!e.Cancel)
				IsOpen = false;
		}

		protected override void OnClosed(EventArgs e)
		{
			IsOpen = false;
			if (dialogResult == null)
				dialogResult = false;
			// Enabled again before the Closed handlers run, which may focus the main page.
			if (--openCount == 0 && ChildWindowHelper.mainPage != null)
				ChildWindowHelper.mainPage.IsEnabled = true;
			base.OnClosed(e);
			Owner?.Activate();
		}
	}
}
