/*
 * Lets message fetching go ahead only while this process is the master instance. A call returns an
 * empty list unless the allocator reports IsMasterProcess, and otherwise forwards to the API
 * provider. A one-slot SemaphoreSlim serialises calls, so only one fetch runs at a time.
 */
using AppAndSiteShared;
using AppAndSiteShared.ApiV2;
using AppAndSiteShared.Messaging;
using ST.HighLevel;
using ST.Web;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ST.Web
{
    public class AuthorisationManager_Lite : IAuthorisationManager
    {
        private readonly IMasterSlaveInstanceAllocator masterSlaveInstanceAllocator;
        private readonly IAPIProvider apiProvider;

        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1);

        public bool IsActive => masterSlaveInstanceAllocator.IsMasterProcess;

        public AuthorisationManager_Lite(IAPIProvider apiProvider_,
            IMasterSlaveInstanceAllocator masterSlaveInstanceAllocator_)
        {
            // Both dependencies are required, and a null for either throws ArgumentNullException.
            masterSlaveInstanceAllocator = masterSlaveInstanceAllocator_ 
                ?? throw new ArgumentNullException(nameof(masterSlaveInstanceAllocator_));
            apiProvider = apiProvider_
                ?? throw new ArgumentNullException(nameof(apiProvider_));
        }

        public async Task<List<ApplicationMessageInfo>> TryGetAppMessagesAsync()
        {
            try
            {
                // WaitAsync is called inside try, so if it throws, finally still releases a semaphore
                // this call never acquired.
                await semaphore.WaitAsync();

                // IsActive is read after the semaphore is taken, so each call sees the master
                // state as it is when that call runs.
                if (!IsActive)
                    return new List<ApplicationMessageInfo>();

                return await apiProvider.TryGetAppMessagesAsync();
            }
            finally
            {
                semaphore.Release();
            }
        }
    }
}
