using System;
using System.Threading.Tasks;
using AppAndSiteShared.ApiV2.Updates;
using ST.ControlLibrary;
using ST.HighLevel;
using ST.Web;
using DRWPF.ControlLibrary;

namespace DRWPF.HighLevel
{
    /// <summary>
    /// Asks the update service whether a newer version is out, records when it last did so (read
    /// by StartupUpdateCheck), and offers the download to the user.
    /// </summary>
    public class UpdateManager : IUpdateManager
    {
        const string CallerID = "UpdateManager.CheckForUpdatesAsync";

        readonly IAPIProvider apiProvider;
        readonly IAppSettingsManager appSettingsManager;
        readonly IChildWindowManager childWindowManager;
        readonly WebAddresses webAddresses;

        public UpdateManager(IAPIProvider apiProvider, IAppSettingsManager appSettingsManager, IChildWindowManager childWindowManager, WebAddresses webAddresses)
        {
            this.apiProvider = apiProvider;
            this.appSettingsManager = appSettingsManager;
            this.childWindowManager = childWindowManager;
            this.webAddresses = webAddresses;
        }

        public async Task CheckForUpdatesAsync(bool notifyIfNoneToDownloadOrFailed, bool forceNotifyOfDownload)
        {
            (GetUpdateResult result, string downloadAddress) = await GetUpdateAsync().ConfigureAwait(true);
            switch (result)
            {
                case GetUpdateResult.OK_UpdateAvailable_Manual:
                    await appSettingsManager.IncrementNumberOfUpdateNotifications_ASync().ConfigureAwait(true);
                    // The update question can be answered once for good ("don't ask again"); when
                    // forced, the download is announced with its link whatever that answer was.
                    if (forceNotifyOfDownload)
                        await childWindowManager.ShowMessageWindowAsync("", Messages.CheckingForUpdates_MoreRecentVersionAvailable,
                            downloadAddress, Messages.CheckingForUpdates_MoreRecentVersionAvailable_LinkText, CallerID).ConfigureAwait(true);
                    else if (await childWindowManager.ShowYesNoWindowAsync(Messages.MsgKey_UpdatePritezo, CallerID).ConfigureAwait(true) == YesNoWindowResponse.Yes)
                        GeneralMethods.OpenWebAddress(downloadAddress, true);
                    break;
                case GetUpdateResult.OK_NoUpdate:
                    if (notifyIfNoneToDownloadOrFailed)
                        await childWindowManager.ShowMessageWindowAsync("", Messages.CheckingForUpdates_UpToDate, CallerID).ConfigureAwait(true);
                    break;
                default:
                    if (notifyIfNoneToDownloadOrFailed)
                        await childWindowManager.ShowMessageWindowAsync("", Messages.CheckingForUpdatesFailed, CallerID).ConfigureAwait(true);
                    break;
            }
        }

        /// <summary>
        /// The time of the check is recorded only when the service answered. An update without a
        /// manual download address is offered through the program's download page.
        /// </summary>
        async Task<(GetUpdateResult result, string downloadAddress)> GetUpdateAsync()
        {
            (bool requestOK, UpdateRequestResponse? response) = await apiProvider.GetUpdateInfoAsync(false).ConfigureAwait(false);
            if (!requestOK || response == null)
                return (GetUpdateResult.Failed, null);

            await appSettingsManager.SetUpdateLastChecked(DateTime.Now).ConfigureAwait(false);

            if (response.Value.RequestResponse == RequestResponseCode.NoUpdateAvailable)
                return (GetUpdateResult.OK_NoUpdate, null);
            return (GetUpdateResult.OK_UpdateAvailable_Manual, response.Value.ManualDownloadURL ?? webAddresses.Addr_DownloadPritezo);
        }
    }
}
