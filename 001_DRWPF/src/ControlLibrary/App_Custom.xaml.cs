/*
 * Dialog offering Yes, No and Cancel, configured from a MessageBoxDetail_YesNo that sets the
 * texts, which buttons and check boxes show, and whether Enter presses Yes. Yes and No record the
 * response, can save it through Messages so the question is skipped later, and close with
 * DialogResult true. Cancel closes with false.
 */
using DRWPF.SydeRio;
using ST.ControlLibrary;
using System;
using System.Windows;

namespace DRWPF.ControlLibrary;

public partial class YesNoWindow : ChildWindow
{
	public YesNoWindowResponse Response;

	public ushort? msgID;

	private bool respondsToEnterForOK;

	protected override System.Windows.Controls.Button RegistedOKButton
	{
		get
		{
			// With Enter handling off, no button is registered as the OK button.
			if (!respondsToEnterForOK)
			{
				return null;
			}
			return YesButton;
		}
	}

	protected override Action PressOKButtonAction => delegate
	{
		YesOrNoButtonClicked(YesButton);
	};

	public bool optionalExtraWasSelected => checkBox_extraOption.IsChecked.Value;

	public YesNoWindow(ushort messageID)
		: this(Messages.MessageDetails_YesNo[messageID])
	{
		// Only this constructor sets msgID, which saving a don't-ask-again answer reads.
		msgID = messageID;
	}

	public YesNoWindow(MessageBoxDetail_YesNo messageDetails)
	{
		InitializeComponent();
		ContentPres.Content = messageDetails.Content;
		base.Title = messageDetails.Title;
		if (messageDetails.Yes_Content != null)
		{
			YesButton.Content = messageDetails.Yes_Content;
		}
		YesButton.Visibility = (messageDetails.ShowYesButton ? Visibility.Visible : Visibility.Collapsed);
		if (messageDetails.No_Content != null)
		{
			NoButton.Content = messageDetails.No_Content;
		}
		NoButton.Visibility = (messageDetails.ShowNoButton ? Visibility.Visible : Visibility.Collapsed);
		if (messageDetails.Cancel_Content != null)
		{
			CancelButton.Content = messageDetails.Cancel_Content;
		}
		CancelButton.Visibility = (messageDetails.ShowCancelButton ? Visibility.Visible : Visibility.Collapsed);
		if (messageDetails.ShowOptionalExtra)
		{
			checkBox_extraOption.Content = messageDetails.OptionalExtraContent;
			checkBox_extraOption.IsChecked = messageDetails.OptionalExtraDefault;
		}
		else
		{
			checkBox_extraOption.Visibility = Visibility.Collapsed;
		}
		if (!messageDetails.ShowDoNotAskAgain)
		{
			checkBox_dontAskAgain.Visibility = Visibility.Collapsed;
		}
		respondsToEnterForOK = messageDetails.PaysAttentionToEnterButton;
	}

	private void YesOrNoButtonClicked(object sender, RoutedEventArgs e)
	{
		YesOrNoButtonClicked(sender);
	}

	protected virtual void YesOrNoButtonClicked(object sender)
	{
		// Any sender other than NoButton counts as Yes, including the Enter path.
		Response = ((sender == NoButton) ? YesNoWindowResponse.No : YesNoWindowResponse.Yes);
		bool extraOptionVisible = checkBox_extraOption.Visibility == Visibility.Visible;
		if (checkBox_dontAskAgain.IsChecked.Value)
		{
			// msgID.Value throws when the window was built from details alone, so don't-ask-again
			// needs the ID constructor.
			ushort value = msgID.Value;
			YesNoWindowResponse response = Response;
			// The extra option's state is saved only when that option was shown; otherwise null is
			// saved.
			bool? set_optional = (extraOptionVisible ? checkBox_extraOption.IsChecked : null);
			Messages.SetDoWithoutAsking_YesNo(value, response, set_optional);
		}
		DialogResult = true;
	}

	protected virtual void CancelButtonClicked()
	{
		Response = YesNoWindowResponse.Cancel;
		DialogResult = false;
	}

	private void CancelButton_Click(object sender, RoutedEventArgs e)
	{
		CancelButtonClicked();
	}
}
