/*
 * Declares remote API calls for app messages, error reports and update info; GetUpdateInfoAsync
 * returns a tuple pairing a requestOK flag with a nullable response.
 */
using AppAndSiteShared.ApiV2.Updates;
using AppAndSiteShared.Messaging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ST.Web
{
    public interface IAPIProvider
    {
        Task<List<ApplicationMessageInfo>> TryGetAppMessagesAsync();
        Task<bool> ReportError(string errorDetails);
        Task<(Boolean requestOK, UpdateRequestResponse? response)> GetUpdateInfoAsync(bool includeBinaryIfAvailable);
    }
}
