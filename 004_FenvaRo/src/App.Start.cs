/*
 * Starts the application in a fixed order. First come the splash, the manager registry and logging
 * of unhandled exceptions. Next the control settings are read from a protobuf file and a session
 * is started with them. Then the scheduler and bridge that need that session are registered. Last
 * come the main window, its page and the first document. Control settings are written back on
 * exit. Only the master process then runs, at idle priority, the notices, the update check and the
 * server messages, one after another.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using DRWPF.ControlLibrary;
using DRWPF.HighLevel;
using DRWPF.SydeRio;
using DRWPF.WCF;
using DRWPF.Web;
using ST.ControlLibrary;
using ST.HighLevel;
using ST.Web;
using RegisteredManagers = DRWPF.HighLevel.RegisteredManagers;


namespace FenvaRo
{
    /// <summary>
    /// The program's start: the splash, the registered managers and the error hooks, the control
    /// settings, the session, the main window with its first document, and then, on the master
    /// process, the EULA and update notices, the update check and the server's messages.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The record of shown messages lives under roaming application data, while the control
        /// settings file lives under local application data.
        /// </summary>
        static readonly string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pritezo");
        static readonly string controlSettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pritezo", "ControlSettings");

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            SplashScreen2 splash = new SplashScreen2("Resources/splash.png");
            splash.Show(TimeSpan.FromSeconds(1.5));

            RegisteredManagers.Initialise();
            IErrorLogger errorLogger = RegisteredManagers.instance.GetManager<IErrorLogger>();
            // Both hooks are attached as soon as the registry exists, so failures in every later
            // step are logged, tagged "Dispatcher" or "AppDomain".
            DispatcherUnhandledException += (s, a) => { errorLogger.LogError_Syncronous(true, a.Exception, true, "Dispatcher"); };
            AppDomain.CurrentDomain.UnhandledException += (s, a) => errorLogger.LogError_Syncronous(true, a.ExceptionObject as Exception, true, "AppDomain");

            // The session must exist before the scheduler is registered, since the scheduler wraps
            // the session's global safe-action helper.
            StartSession(LoadControlSettings());
            RegisteredManagers.instance.Register<ISafeActionAwareScheduler>(new SafeActionAwareScheduler(Dispatcher, Session.SessionCurrent.SafeActionHelper_Global));
            RegisteredManagers.instance.Register<IPublisherBridge>(new PubBridge());
            Session.SessionCurrent.MidiManager.ToString();
            WebServiceHelper.Setup();

            MainWindow window = new MainWindow();
            MainWindow = window;
            window.CreatePage();
            // UndoHelper's shared MainControl comes from the page, which exists only after
            // CreatePage.
            UndoHelper.mc = window.Page.MC;
            window.Show();
            // On exit, the settings saved are ControlSettings.S, the instance set up in
            // StartSession.
            Exit += (s, a) => SaveControlSettings();

            FirstDocument(window.Page, e.Args);
            // ApplicationIdle priority lets the window and the first document's work go ahead of
            // the notices.
            if (RegisteredManagers.instance.GetManager<MasterSlaveInstanceAllocator>().IsMasterProcess)
                Dispatcher.BeginInvoke(new Action(AfterStart), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// The session first (the control settings are set inside its safe actions), then the
        /// settings, and the maker of each new bar's visual representation (guides split into eighths).
        /// </summary>
        public static void StartSession(ControlSettingsFile settings)
        {
            Session.SessionCurrent = new Session(true);
            ControlSettings.Setup(settings);
            GR.GRSetUp((section, bar) => new BarVisualRep(bar, DurationLengthType.Eighth));
        }

        /// <summary>
        /// A project named on the command line, else the welcome page's choice (new or open), else
        /// the default document.
        /// </summary>
        static void FirstDocument(MainPage page, string[] args)
        {
            // Only the first argument counts, and only when it names an existing file; otherwise
            // the welcome page decides.
            if (args.Length > 0 && File.Exists(args[0]))
            {
                page.LoadFileCallback(File.ReadAllBytes(args[0]), Path.GetFileNameWithoutExtension(args[0]), args[0]);
                return;
            }
            WelcomePageWindow welcome = new WelcomePageWindow();
            welcome.Show(() =>
            {
                // Cancelling the welcome page, or any other choice, leads to the default document.
                if (welcome.DialogResult == true && welcome.StartActionChosen == StartAction.NewProject)
                    page.MC.NewDocFromNDW(welcome.ndw);
                else if (welcome.DialogResult == true && welcome.StartActionChosen == StartAction.OpenProject)
                    page.LoadFileCallback(File.ReadAllBytes(welcome.OpenedProjectLocation), Path.GetFileNameWithoutExtension(welcome.OpenedProjectLocation), welcome.OpenedProjectLocation);
                else
                    page.MC.SetDocument_Safe_Step2();
            });
        }

        /// <summary>
        /// Declared async void so it can be posted as an Action; each step awaits the one before
        /// it.
        /// </summary>
        static async void AfterStart()
        {
            var managers = RegisteredManagers.instance;
            var scheduler = managers.GetManager<ISafeActionAwareScheduler>();
            await new StartupNotifyUpdatedAndEULAChanges(managers.GetManager<IAppSettingsManager>(), managers.GetManager<IChildWindowManager>(), scheduler).Run();
            // If the first step set ForceClose, the update check and the server messages are
            // skipped.
            if (GeneralMethods.ForceClose)
                return;
            await new StartupUpdateCheck_Lite(managers.GetManager<IUpdateManager>(), managers.GetManager<IAppSettingsManager>(), scheduler).Run();
            await new StartupShowMessagesFromServer(managers.GetManager<IMessagesFetcher>(), managers.GetManager<IChildWindowManager>(),
                managers.GetManager<IErrorLogger>(), Path.Combine(dataFolder, "MessagesShown")).Run();
        }

        static ControlSettingsFile LoadControlSettings()
        {
            try
            {
                // A missing file and an unreadable file both end in defaults; only the unreadable
                // case is logged, as non-fatal.
                if (File.Exists(controlSettingsFile))
                    using (FileStream fs = File.OpenRead(controlSettingsFile))
                        return ProtoBuf.Serializer.Deserialize<ControlSettingsFile>(fs);
            }
            catch (Exception ex)
            {
                RegisteredManagers.instance.GetManager<IErrorLogger>().LogError_NonFatal_Async(ex, false, "Control settings could not be read; the defaults are used");
            }
            return new ControlSettingsFile(null);
        }

        static void SaveControlSettings()
        {
            // The folder is created first because File.Create cannot make it; File.Create then
            // overwrites any earlier file.
            Directory.CreateDirectory(Path.GetDirectoryName(controlSettingsFile));
            using (FileStream fs = File.Create(controlSettingsFile))
                ProtoBuf.Serializer.Serialize(fs, ControlSettings.S);
        }
    }
}
