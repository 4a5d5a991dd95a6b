/*
 * Shows a message sent by the server as a yes/no dialog. The static ConvertMessage builds the
 * dialog details before the base constructor runs. It takes the message text plus the text of the
 * first button for each of three actions: WebLink, CloseMessage and ConnectServer. The message is
 * stored so that a later click can look up its WebLink button and open that address before the
 * base click handling runs.
 */
using DRWPF.SydeRio;
using AppAndSiteShared.Messaging;
using System.Linq;
using DRWPF.ControlLibrary;
using ST.Web;
using ST.HighLevel;
using DRWPF.HighLevel;

namespace DRWPF.ControlLibrary
{
    internal class Window_MessageFromServer : YesNoWindow
    {
        private readonly AppAndSiteShared.Messaging.ApplicationMessage am;
        private readonly ISafeActionAwareScheduler scheduler;

        public Window_MessageFromServer(ApplicationMessage am_,ISafeActionAwareScheduler scheduler_) : base(ConvertMessage(am_))
        {
            this.am = am_;
            this.scheduler = scheduler_;
        }

       /// <summary>
       /// Static because it runs in the base constructor argument, before the instance exists.
       /// Example: buttons WebLink "More" and ConnectServer "Join" give link text "More", no close
       /// text and yes text "Join".
       /// </summary>
       static MessageBoxDetail_YesNo ConvertMessage(ApplicationMessage am)
        {
            // A null buttons list yields null for each text rather than throwing; the message
            // itself must not be null.
            string linkText = GetLinkButton(am)?.text;
            string theOneThatClosesTheMessAndDoesNOTConnect = am.buttons?.FirstOrDefault((a) =>
            {
                return a.OnClick == AppAndSiteShared.Messaging.ApplicationMessageButtonInformation.ButtonAction.CloseMessage;
            })?.text;
            string YesText = am.buttons?.FirstOrDefault((a) =>
            {
                return a.OnClick == AppAndSiteShared.Messaging.ApplicationMessageButtonInformation.ButtonAction.ConnectServer;

            })?.text;
            // Several flags here come from whether each text was found, so a missing button type
            // gives false rather than an empty label.
            return new MessageBoxDetail_YesNo("", am.text, linkText, theOneThatClosesTheMessAndDoesNOTConnect, YesText != null,
                null, false, null, null, null, false,
                linkText != null, theOneThatClosesTheMessAndDoesNOTConnect != null, YesText)
            {
                ShowDoNotAskAgain = false
            };
        }

        private static ApplicationMessageButtonInformation GetLinkButton(ApplicationMessage am)
        {
            if (am.buttons == null) return null;
            return am.buttons.FirstOrDefault((a) =>
            {
                return a.OnClick == AppAndSiteShared.Messaging.ApplicationMessageButtonInformation.ButtonAction.WebLink;
            });
        }

        protected override void YesOrNoButtonClicked(object sender)
        {
            // The No button (close message) only closes the message. Any other sender opens the
            // first WebLink button's address.
            if (sender != NoButton)
            {
                var linkButton = GetLinkButton(am);
                if (linkButton != null)
                {
                    GeneralMethods.OpenWebAddress(linkButton.Link.ToString(), true);
                }
            }
            // Base handling runs for every sender, after any link has been opened.
            base.YesOrNoButtonClicked(sender);
        }
    }

}
