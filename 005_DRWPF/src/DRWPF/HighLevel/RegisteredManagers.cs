using System;
using ST.Settings;
using ST.HighLevel;
using DRWPF.SydeRio;
using ST.Web;

namespace DRWPF.HighLevel
{
    /// <summary>
    /// A static class for registering all of the managers used throughout the solution.
    /// Even if multiple user controls are created, the managers will stay consistent, for 
    /// example an IErrorLogger will always point to the same instance during runtime.
    /// </summary>
    public static class RegisteredManagers
    {
        /// <summary>
        /// Any of the singleton managers registered should be accessible from this instance directly.
        /// You can retrieve early on via a call to Initialise() followed by instance.GetManager().
        /// </summary>
        public static readonly ST.HighLevel.RegisteredManagers instance = new ST.HighLevel.RegisteredManagers();

        /// <summary>
        /// Whether this class has been initialised or not with "RegisteredManagers.Initialise()"
        /// </summary>
        private static bool initialised = false;

        /// <summary>
        /// Initialise all the registered managers, registering them with the shared instance.
        /// </summary>
        public static void Initialise()
        {
            // The lock and the flag make this safe to call from any thread, any number of times;
            // only the first call does the work.
            lock (instance)
            {
                if (!initialised)
                {
                    // The flag is set before the work, so if anything below throws, later calls
                    // still do nothing.
                    initialised = true;

                    // This first settings manager only reads the application ID, which the API
                    // provider needs before the real logger can exist.
                    ST.Settings.IIDSettingsManager settings = new ST.Settings.WindowsRegistrySettingsManager(new ErrorLogger(null));
                    Guid appId = settings.GetApplicationID(true);

                    APIProvider api = new ST.Web.APIProvider(appId, Constants.ProductVersion);
                    ErrorLogger errorLogger = new ErrorLogger(api);

                    // A second settings manager is made so that the registered one reports errors
                    // through the API-backed logger.
                    WindowsRegistrySettingsManager registrySettings = new WindowsRegistrySettingsManager(errorLogger);

                    instance.Register<IErrorLogger>(errorLogger);
                    instance.Register<IIDSettingsManager>(registrySettings);

                    // WEB ADDRESSES
                    WebAddresses addr = new WebAddresses(appId);
                    instance.Register <WebAddresses>(addr);
                }
            }
        }

        /// <summary>
        /// Initialise() must have run for a logger to be registered.
        /// </summary>
        public static IErrorLogger GetErrorLogger()
        {
            return instance.GetManager<IErrorLogger>();
        }
    } //class
} //namespace
