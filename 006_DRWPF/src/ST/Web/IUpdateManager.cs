using System;
using System.Linq;
using System.Threading.Tasks;

namespace ST.Web
{
    /// <summary>
    /// Checks the update service and may notify the user.
    /// </summary>
    public interface IUpdateManager
    {
        /// <summary>
        /// Performs a checking check for updates from updates service
        /// </summary>
        /// <param name="notifyIfNoneToDownloadOrFailed"></param>
        /// <param name="forceNotifyOfDownload">Notify even if dismissed don't notify me again</param>
        /// <returns></returns>
        Task CheckForUpdatesAsync(Boolean notifyIfNoneToDownloadOrFailed, Boolean forceNotifyOfDownload);
    }
}
