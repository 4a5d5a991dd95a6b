using AppAndSiteShared.Messaging;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ST.Web
{
    /// <summary>
    /// Fetches messages list from remote
    /// </summary>
    public interface IMessagesFetcher
    {
        /// <summary>
        /// Returns a read-only list, so callers must not modify it.
        /// </summary>
        Task<IReadOnlyList<ApplicationMessageInfo>> FetchMessages();
    }
}
