namespace DRWPF.ControlLibrary
{
	/// <summary>
	/// Describes a confirm dialog (OK, and Cancel where offered) and its "don't ask again" option,
	/// as ConfirmationWindow shows it and the options window lists it. A struct, like
	/// MessageBoxDetail_YesNo, so copies taken from the dictionary are independent.
	/// </summary>
	public struct MessageBoxDetail_Confirm
	{
		public string Title;
		public object Content;
		public object OK_Content;
		public object Cancel_Content;
		public bool ShowCancel;
		public bool ShowDoNotAskAgain;
		/// <summary>
		/// The remembered answer: true means the action goes ahead without the dialog being shown.
		/// </summary>
		public bool DoWithoutAsking;
		public bool PressEnterConfirmsDialog;
		public string DescriptionForOptionsWindow;
		/// <summary>
		/// Only offered in the full edition: not listed in this edition's options window.
		/// </summary>
		public bool FullOnly;

		/// <summary>
		/// Dialogs built with this constructor ask before acting, so they always offer Cancel.
		/// </summary>
		public MessageBoxDetail_Confirm(string title, object content, object ok_Content, object cancel_Content, bool doWithoutAsking,
			string descriptionForOptionsWindow, bool showDoNotAskAgain, bool fullOnly, bool pressEnterConfirmsDialog)
		{
			this.Title = title;
			this.Content = content;
			this.OK_Content = ok_Content;
			this.Cancel_Content = cancel_Content;
			this.ShowCancel = true;
			this.DoWithoutAsking = doWithoutAsking;
			this.DescriptionForOptionsWindow = descriptionForOptionsWindow;
			this.ShowDoNotAskAgain = showDoNotAskAgain;
			this.FullOnly = fullOnly;
			this.PressEnterConfirmsDialog = pressEnterConfirmsDialog;
		}
	}
}
