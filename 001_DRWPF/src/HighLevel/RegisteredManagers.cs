/*
 * Builds the application's shared registry of managers and services once and exposes it through
 * the static instance. Initialise reads an application ID through a registry-backed settings
 * manager, then creates the API provider, error logger, settings managers, web addresses, instance
 * allocator, authorisation manager, child window manager, message fetcher, update manager and
 * authorised API provider, registering each under an interface or type key. Some later steps read
 * earlier registrations back out of the registry, so the order of registration matters.
 * GetErrorLogger resolves a logger that only Initialise registers.
 */
using System;

namespace DRWPF.HighLevel
{
    public static class RegisteredManagers
    {
        /// <summary>
        /// Read and set only while holding the lock on instance, so concurrent callers run the
        /// setup at most once.
        /// </summary>
        private static bool initialised = false;

        public static readonly ST.HighLevel.RegisteredManagers instance = new ST.HighLevel.RegisteredManagers();

        public static void Initialise()
        {
            lock (instance)
            {
                if (!initialised)
                {
                    // Set before any of the setup runs, so a second call returns at once even if a
                    // step below threw part way through.
                    initialised = true;

                    // The API provider below needs this ID, so this first settings manager is
                    // given a logger built without a provider.
                    Guid applicationID = new ST.Settings.WindowsRegistrySettingsManager(new ErrorLogger(null)).GetApplicationID(true);

                    ST.Web.APIProvider apiProvider = new ST.Web.APIProvider(applicationID, DRWPF.SydeRio.Constants.ProductVersion);
                    ST.HighLevel.IErrorLogger errorLogger = new ErrorLogger(apiProvider);
                    ST.Settings.IIDSettingsManager regMan = new ST.Settings.WindowsRegistrySettingsManager(errorLogger);

                    instance.Register<ST.HighLevel.IErrorLogger>(errorLogger);
                    instance.Register<ST.Settings.IIDSettingsManager>(regMan);

                    ST.Web.WebAddresses webAddresses = new ST.Web.WebAddresses(applicationID);
                    instance.Register<ST.Web.WebAddresses>(webAddresses);

                    // Static resources
                    instance.Register<ST.HighLevel.IAppSettingsManager>(new AppSettingsManager(errorLogger, IOManager.GetAppSettingsFileLocation(), DRWPF.SydeRio.Constants.ProductVersion));

                    ST.HighLevel.MasterSlaveInstanceAllocator masterSlaveAllocator = new ST.HighLevel.MasterSlaveInstanceAllocator();
                    instance.Register<ST.HighLevel.MasterSlaveInstanceAllocator>(masterSlaveAllocator);

                    ST.Web.AuthorisationManager_Lite authManager = new ST.Web.AuthorisationManager_Lite(apiProvider, masterSlaveAllocator);
                    instance.Register<ST.Web.IAuthorisationManager>(authManager);

                    instance.Register<ST.ControlLibrary.IChildWindowManager>(new ControlLibrary.ChildWindowManager());

                    instance.Register<ST.Web.IMessagesFetcher>(new ST.Web.MessagesFetcher(authManager, errorLogger));
                    // Reads back the app settings and child window managers registered just above;
                    // those registrations must stay ahead of this line.
                    instance.Register<ST.Web.IUpdateManager>(new UpdateManager(apiProvider,
                        instance.GetManager<ST.HighLevel.IAppSettingsManager>(),
                        instance.GetManager<ST.ControlLibrary.IChildWindowManager>(),
                        webAddresses));

                    instance.Register<ST.Web.IAuthorisedAPIProvider>(new ST.Web.AuthorisedAPIProvider(
                        applicationID,
                        DRWPF.SydeRio.Constants.ProductVersion,
                        authManager));
                }
            }
        }

        public static ST.HighLevel.IErrorLogger GetErrorLogger()
        {
            return instance.GetManager<ST.HighLevel.IErrorLogger>();
        }
    }
}
