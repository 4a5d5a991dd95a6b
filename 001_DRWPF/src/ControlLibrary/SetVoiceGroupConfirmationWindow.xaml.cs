/*
 * Confirmation dialog shown when a voice and the group it is being moved into don't match. The
 * constructor fills placeholders in the caption and in both radio-button labels with the voice's
 * name and the group number. The radio-button handlers record the user's choice in
 * changeTupletsOfSingleVoice, which the caller can read once DialogResult is set.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
    public partial class SetVoiceGroupConfirmationWindow : ChildWindow
    {
        /// <summary>
        /// Stays false unless the ChangeVoice option is checked, and goes back to false when the
        /// ChangeGroup option is checked.
        /// </summary>
        public bool changeTupletsOfSingleVoice;
        private Voice voice2;

        protected override Button RegistedOKButton
        {
            get
            {
                return OKButton;
            }
        }

        /// <summary>
        /// Lets the base window trigger OK the same way a click would. The null args are harmless
        /// because OKButton_Click never reads them.
        /// </summary>
        protected override Action PressOKButtonAction
        {
            get
            {
                return new Action(() =>
                {
                    this.OKButton_Click(this.OKButton, null as RoutedEventArgs);
                });
            }
        }

        public SetVoiceGroupConfirmationWindow(Voice voice2, Voice[] voicesInNewGroup)
        {
            InitializeComponent();

            this.voice2 = voice2;

            // Controls are looked up by name under the root Grid, and First throws if a named
            // element is missing. voicesInNewGroup must hold at least one voice, since its first
            // entry supplies the group number.
            StackPanel stackPanel_Text = (this.Content as Grid).Children.OfType<StackPanel>().First(a => a.Name == "StackPanel_Text");
            TextBlock TextBlock_Caption = stackPanel_Text.Children.OfType<TextBlock>().First(a => a.Name == "TextBlock_Caption");
            RadioButton radioButton_ChangeGroup = stackPanel_Text.Children.OfType<RadioButton>().First(a => a.Name == "radioButton_ChangeGroup");
            // The label's XAML content must be a plain string for this cast to work. Any
            // *Voice2Change* or *NewGroupNumber* placeholders in it are replaced.
            radioButton_ChangeGroup.Content = ((string)radioButton_ChangeGroup.Content).Replace("*Voice2Change*", voice2.VR_NameOfVoice_LastRecorded).Replace("*NewGroupNumber*", voicesInNewGroup[0].VoiceGroup.ToString());
            RadioButton radioButton_ChangeVoice = stackPanel_Text.Children.OfType<RadioButton>().First(a => a.Name == "radioButton_ChangeVoice");
            radioButton_ChangeVoice.Content = ((string)radioButton_ChangeVoice.Content).Replace("*Voice2Change*", voice2.VR_NameOfVoice_LastRecorded).Replace("*NewGroupNumber*", voicesInNewGroup[0].VoiceGroup.ToString());
            TextBlock_Caption.Text = ("*Voice2Change* and Group *NewGroupNumber* mismatch with respect to tuplets, stem directions, gracenotes, and/or settings.\nGrouped voices must match so that they can be merged during publishing")
                .Replace("*Voice2Change*", voice2.VR_NameOfVoice_LastRecorded)
                .Replace("*NewGroupNumber*", voicesInNewGroup[0].VoiceGroup.ToString());

            stackPanel_Text.Children.OfType<HyperlinkButton>().First(a => a.Name == "hyperlinkButton").NavigateURL_String = ST.Web.WebAddresses.Addr_Help_VoiceMismatchWhenGroupChanged;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void radioButton_ChangeVoice_Checked(object sender, RoutedEventArgs e)
        {
            this.changeTupletsOfSingleVoice = true;
        }

        private void radioButton_ChangeGroup_Checked(object sender, RoutedEventArgs e)
        {
            this.changeTupletsOfSingleVoice = false;
        }
    }
}
