using System;
using System.Windows;
using System.Windows.Controls;

namespace DRWPF.ControlLibrary
{
	/// <summary>
	/// Asks the user to confirm the action described by the Messages entry of its message ID.
	/// Where the user chose "don't ask again", ChildWindowHelper answers it without showing it.
	/// </summary>
	public partial class ConfirmationWindow : ChildWindow
	{
		public ushort msgID;

		/// <summary>
		/// False when the remembered answer is to go ahead without asking.
		/// </summary>
		public bool launchMe;

		private readonly bool pressEnterConfirms;

		protected override Button RegistedOKButton
		{
			get { return pressEnterConfirms ? OKButton : null; }
		}

		protected override Action PressOKButtonAction
		{
			get { return () => OKButton_Click(OKButton, null); }
		}

		public ConfirmationWindow(ushort msgID)
			: this(Messages.MessageDetails_Confirmation[msgID])
		{
			this.msgID = msgID;
		}

		/// <summary>
		/// Shows the given details (a changed copy of a Messages entry); the caller sets msgID.
		/// </summary>
		public ConfirmationWindow(MessageBoxDetail_Confirm details)
		{
			InitializeComponent();
			Title = details.Title ?? "";
			ContentPres.Content = details.Content;
			if (details.OK_Content != null)
				OKButton.Content = details.OK_Content;
			if (details.Cancel_Content != null)
				CancelButton.Content = details.Cancel_Content;
			CancelButton.Visibility = details.ShowCancel ? Visibility.Visible : Visibility.Collapsed;
			checkBox_dontAskAgain.Visibility = details.ShowDoNotAskAgain && !details.FullOnly ? Visibility.Visible : Visibility.Collapsed;
			pressEnterConfirms = details.PressEnterConfirmsDialog;
			launchMe = !details.DoWithoutAsking;
		}

		private void OKButton_Click(object sender, RoutedEventArgs e)
		{
			if (checkBox_dontAskAgain.IsChecked == true)
				Messages.SetDoWithoutAsking_Confirm(msgID, true);
			DialogResult = true;
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}
	}
}
