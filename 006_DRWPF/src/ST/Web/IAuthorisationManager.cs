/*
 * Exposes an IsActive flag and fetching of app messages, the same message call IAPIProvider
 * declares.
 */
using AppAndSiteShared.Messaging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ST.Web
{
    public interface IAuthorisationManager
    {
        Boolean IsActive { get; }



        //Raw http comm methods

        Task<List<ApplicationMessageInfo>> TryGetAppMessagesAsync();
    }
}
