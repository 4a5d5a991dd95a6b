using DRWPF.ControlLibrary;
using DRWPF.SydeRio;
using DRWPF.WCF;
using ST.ControlLibrary;
using Xunit;

namespace FenvaRo.Tests
{
    /// <summary>
    /// The control settings that the yes/no and confirm dialogs and the options window index by
    /// message key.
    /// </summary>
    public class SettingsTests
    {
        [Fact]
        public void ControlSettings_AnswerEveryMessageKey_FreshAndFromAnOlderFile()
        {
            // An older file holds one remembered answer and none of the other keys.
            var older = new ControlSettingsFile(null);
            older.DoWithoutAsking_YesNo.Clear();
            older.DoWithoutAsking_Confirm.Clear();
            older.DoWithoutAsking_YesNo.Add(Messages.MsgKey_OpenBackup, YesNoWindowResponse.Yes);
            older.PreparePostDeser();

            Session.SessionCurrent = new Session(true);
            ControlSettings.Setup(new ControlSettingsFile(null));
            foreach (var s in new[] { ControlSettings.S, older })
            {
                foreach (ushort key in Messages.MessageDetails_YesNo.Keys)
                    Assert.Equal(s == older && key == Messages.MsgKey_OpenBackup ? YesNoWindowResponse.Yes : YesNoWindowResponse.Ask, s.DoWithoutAsking_YesNo[key]);
                foreach (ushort key in Messages.MessageDetails_Confirmation.Keys)
                    Assert.False(s.DoWithoutAsking_Confirm[key]);
            }
        }
    }
}
