/*
 * Fetches app messages through the authorisation manager and never lets an exception escape: a
 * failure is logged as non-fatal, and an empty array is returned.
 */
using AppAndSiteShared.Messaging;
using ST.HighLevel;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ST.Web
{
    public class MessagesFetcher : IMessagesFetcher
    {
        private readonly IAuthorisationManager authManager;
        private readonly IErrorLogger errorLogger;

        public MessagesFetcher(IAuthorisationManager auth_, IErrorLogger errorLogger_)
        {
            this.authManager = auth_;
            this.errorLogger = errorLogger_;
        }

        public async Task<IReadOnlyList<ApplicationMessageInfo>> FetchMessages()
        {
            try
            {
                // ConfigureAwait(false) lets the rest of the method continue without returning to
                // the caller's synchronisation context.
                return
                    await authManager.TryGetAppMessagesAsync()
                    .ConfigureAwait(false);
            }
            catch (Exception e)
            {
                errorLogger.LogError_NonFatal_Async(e, true, null, null);

                return new ApplicationMessageInfo[0];   //return something safe when we fail
            }

        }
    }
}
