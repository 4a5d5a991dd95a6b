using AppAndSiteShared;
using System;
using System.Threading.Tasks;

namespace ST.HighLevel
{



    /// <summary>
    /// A component that can read or write settings such as the last known version, & the last time an update was run.
    /// </summary>
    public interface IAppSettingsManager
    {
        
        /// <summary>
        /// Counts update notifications shown, set or incremented via the async members below.
        /// </summary>
        Task<Int32> GetNumberOfUpdateNotifications();
        Task SetNumberOfUpdateNotifications_ASync(Int32 n);
        Task IncrementNumberOfUpdateNotifications_ASync();
        

        Task<DateTime> GetUpdateLastChecked();
        Task SetUpdateLastChecked(DateTime dateTime);

        /// <summary>
        /// True when the app was recently updated or installed.
        /// </summary>
        Task<Boolean> GetRecentlyUpdatedOrInstalled();
        
        Task<AppAndSiteShared.Version> GetLastKnownVersion();
        /// <summary>
        /// Takes no argument, so the implementation decides which version to record.
        /// </summary>
        Task UpdateLastKnownVersion_ASync();
    }
}
