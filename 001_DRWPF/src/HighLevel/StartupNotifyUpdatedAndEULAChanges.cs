/*
 * Reacts at startup to a change of product version. When the stored last-known version differs
 * from the running one, it resets the update-notification count and asks the user to accept the
 * terms if they changed between the two versions. It then records the running version and shows an
 * update message. Declining closes the application without recording the version, so the question
 * returns on the next start.
 */
using System;
using System.Threading.Tasks;
using AppAndSiteShared;
using ST.ControlLibrary;
using ST.HighLevel;
using DRWPF.SydeRio;
using Constants = DRWPF.SydeRio.Constants;
using DRWPF.ControlLibrary;

namespace DRWPF.HighLevel
{
    public class StartupNotifyUpdatedAndEULAChanges
    {
        readonly IAppSettingsManager appSettingsManager;
        readonly IChildWindowManager childWindowManager;
        readonly ISafeActionAwareScheduler scheduler;
        public StartupNotifyUpdatedAndEULAChanges(IAppSettingsManager appSettingsManager, IChildWindowManager childWindowManager,ISafeActionAwareScheduler scheduler)
        {
            this.appSettingsManager = appSettingsManager;
            this.childWindowManager = childWindowManager;
            this.scheduler = scheduler;
        }
        public async Task Run()
        {
            if(await appSettingsManager.GetRecentlyUpdatedOrInstalled())
            {
                Task updateSettings = appSettingsManager.SetNumberOfUpdateNotifications_ASync(0);
                if (await EULAAgreedToIsOutOfDate())
                {
                    // ConfigureAwait(true) keeps the rest of Run on the calling context, where the
                    // later windows are shown.
                    YesNoWindowResponse ch = await childWindowManager.ShowYesNoWindowAsync(ChildWindowType.DRWPF_ConfirmAgreeTOS,"StartupNotifyUpdatedAndEULAChanges.Run").ConfigureAwait(true);

                   if(ch != YesNoWindowResponse.Yes)
                    {
                        GeneralMethods.ForceClose = true;
                        scheduler.ScheduleShutdown();
                        return;
                    }
                }
                Task setVer = appSettingsManager.UpdateLastKnownVersion_ASync();
                Task showMsg = childWindowManager.ShowMessageWindowAsync("Update Successful", Messages.UpdateOK_Content, "StartupNotifyUpdatedAndEULAChangesUpdate successful");
                // The count reset was started earlier and is awaited here together with the
                // version update and the message.
                await Task.WhenAll(updateSettings, setVer, showMsg).ConfigureAwait(false);
            }
        }

        private async Task<bool> EULAAgreedToIsOutOfDate()
        {
            var eulasChangedOnVersion = new AppAndSiteShared.Version[]
            {
                new AppAndSiteShared.Version(1, 0, false, 0), //1.0, but no list int here
                new AppAndSiteShared.Version(1, 1, false, 1)//1.1.0.1, skipping 1.0.1.0
            };

            int pos_actualVer = CheckEula_Sub(Constants.ProductVersion, eulasChangedOnVersion);
            AppAndSiteShared.Version lastKnownVer = await appSettingsManager.GetLastKnownVersion();
            int pos_lastKnownVer = CheckEula_Sub(lastKnownVer,eulasChangedOnVersion);

            // A larger index means the running version has passed a terms change that the
            // last-known version had not reached.
            return (pos_actualVer > pos_lastKnownVer);
        }
        /// <summary>
        /// Returns the index of the first entry newer than the version, or int.MaxValue when none
        /// is newer. A last-known version between the two entries gives 1, and a running version at
        /// or past the second entry gives int.MaxValue, so the terms count as out of date. Two
        /// versions both past the last entry both give int.MaxValue, which returns false.
        /// </summary>
        private static int CheckEula_Sub(AppAndSiteShared.Version actualVersion, AppAndSiteShared.Version[] eulasChangedOnVersion)
        {
            for (int i = 0; i < eulasChangedOnVersion.Length; i++)
            {
                if(eulasChangedOnVersion[i].CompareTo_IgnorePro(actualVersion) > 0)
                {
                    return i; 
                }
            }
            return int.MaxValue;
        }
    }
}
