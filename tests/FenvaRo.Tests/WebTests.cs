/*
 * Runs the program's web client against a local ProductServer on a free loopback port, covering
 * server messages, update checks, error reports, activation, the registry application ID and POST
 * encoding. The constructor points the service-address environment variable at the server and
 * Dispose restores it, so every WebRequests call in a test reaches that server. PointAtNothing
 * redirects the variable mid-test to exercise failure paths. The nested fakes record what the code
 * under test shows, schedules or stores, and throw on any member a test does not expect to be
 * called.
 */
extern alias server;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using AppAndSiteShared.ApiV2;
using AppAndSiteShared.Messaging;
using DRWPF.SydeRio;
using DRWPF.Web;
using Microsoft.Win32;
using ST.ControlLibrary;
using ST.HighLevel;
using ST.Settings;
using ST.Web;
using Xunit;
using Server = server::ProductServer.Server;
using S = server::AppAndSiteShared.Messaging;
using Version = AppAndSiteShared.Version;

namespace FenvaRo.Tests
{
    /// <summary>
    /// The program's web client against the stand-in product server on a free loopback port; the
    /// service-address setting points WebRequests at it. In the registry collection, since the
    /// setting is process-wide and one test reads the AppID the install helper writes.
    /// </summary>
    [Collection("registry")]
    public class WebTests : IDisposable
    {
        /// <summary>
        /// The version the client reports as running; the update tests compare the server's offered
        /// version against it.
        /// </summary>
        static readonly Version Running = Version.Parse("1.3.0.3");
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own server, port and
        /// recorded state.
        /// </summary>
        readonly Server server = new Server(Server.FreePort());
        readonly APIProvider api = new APIProvider(Guid.NewGuid(), Running);

        /// <summary>
        /// Captured before the constructor overwrites it, so Dispose can put back the value the
        /// process started with. A null here makes Dispose remove the variable again.
        /// </summary>
        readonly string setting = Environment.GetEnvironmentVariable(WebRequests.ServiceAddressVariable);

        public WebTests() => Environment.SetEnvironmentVariable(WebRequests.ServiceAddressVariable, server.BaseAddress);

        public void Dispose()
        {
            // Restored before the server is disposed, so no later request in the process targets
            // the closed port.
            Environment.SetEnvironmentVariable(WebRequests.ServiceAddressVariable, setting);
            server.Dispose();
        }

        /// <summary>
        /// Takes a port from Server.FreePort but starts no Server on it, so requests fail to
        /// connect and the failure paths run.
        /// </summary>
        static void PointAtNothing() =>
            Environment.SetEnvironmentVariable(WebRequests.ServiceAddressVariable, "http://127.0.0.1:" + Server.FreePort() + "/");

        [Fact]
        public async Task ServerMessages_AreFetchedByTheMasterOnly_DecodedAndShownAsTheRecordAllows()
        {
            // Builds a message record with one OK button that closes it; times and days fill
            // showNoTimes and daysBetweenRepeatShows.
            S.ApplicationMessageInfo Message(string text, short times, short days) => new S.ApplicationMessageInfo
            {
                uid = Guid.NewGuid(), showNoTimes = times, daysBetweenRepeatShows = days,
                msg = new S.ApplicationMessage(text, new[] { new S.ApplicationMessageButtonInformation(S.ApplicationMessageButtonInformation.ButtonAction.CloseMessage, "OK") }),
            };
            // Allowed two showings with no gap, so it is expected on the first and third runs.
            server.Messages.Add(Message("# News\nTwice, any day", 2, 0));
            // Allowed five showings, but the expected list below never contains it.
            server.Messages.Add(Message("![](https://elsewhere.example/a.png)", 5, 0));
            // Allowed three showings at least seven days apart, so only one falls within the three
            // back-to-back runs.
            server.Messages.Add(Message("Once a week", 3, 7));

            var windows = new FakeWindows();
            var log = new FakeLogger();
            // A fresh folder under the temp path holds the show records, so no earlier run's
            // history changes the counts; it is deleted at the end.
            string records = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "/shown");
            using (var master = new MasterSlaveInstanceAllocator())
            using (var slave = new MasterSlaveInstanceAllocator())
            {
                // The first allocator created becomes master; the second, opened while the first
                // is alive, does not.
                Assert.True(master.IsMasterProcess);
                Assert.False(slave.IsMasterProcess);
                // A fetcher authorised through the non-master allocator returns no messages.
                Assert.Empty(await new MessagesFetcher(new AuthorisationManager_Lite(api, slave), log).FetchMessages());

                var show = new StartupShowMessagesFromServer(new MessagesFetcher(new AuthorisationManager_Lite(api, master), log), windows, log, records);
                // Three runs in a row let the record limit repeats: the expected sequence is
                // first, third, first.
                for (int run = 0; run < 3; run++)
                    await show.Run();
            }

            // Line endings are normalised to "\n" so the comparison holds whatever
            // Environment.NewLine is.
            Assert.Equal(new[] { "# News\nTwice, any day", "Once a week", "# News\nTwice, any day" }, windows.Shown.ConvertAll(m => m.text.Replace(Environment.NewLine, "\n")));
            // Three short log entries naming that host are expected across the three runs.
            Assert.Equal(3, log.Short.FindAll(s => s.Contains("pritezo.example")).Count);
            Directory.Delete(Path.GetDirectoryName(records), true);
        }

        [Fact]
        public async Task UpdateInfo_OffersANewerVersionOnlyAsAManualDownload()
        {
            // With no offered version set, the server answers NoUpdateAvailable while the request
            // itself still counts as OK.
            var (ok, response) = await api.GetUpdateInfoAsync(false);
            Assert.True(ok);
            Assert.Equal(AppAndSiteShared.ApiV2.Updates.RequestResponseCode.NoUpdateAvailable, response.Value.RequestResponse);

            server.OfferedVersion = server::AppAndSiteShared.Version.Parse("1.4.1.0");
            (ok, response) = await api.GetUpdateInfoAsync(false);
            Assert.True(ok);
            Assert.Equal(AppAndSiteShared.ApiV2.Updates.RequestResponseCode.ManualDownload, response.Value.RequestResponse);
            // The download link is built from Server.DownloadAddressBase plus the installer file
            // name.
            Assert.Equal(Server.DownloadAddressBase + "Pritezo-Lite-1.4.0.0.exe", response.Value.ManualDownloadURL);

            PointAtNothing();
            // With no server listening, the call reports requestOK false rather than throwing.
            Assert.False((await api.GetUpdateInfoAsync(false)).requestOK);
        }

        [Fact]
        public async Task UpdateManager_RecordsEachAnsweredCheck_AndOffersANewerVersionWithItsLink()
        {
            var settings = new FakeSettings();
            var windows = new FakeWindows();
            var updates = new DRWPF.HighLevel.UpdateManager(api, settings, windows, new WebAddresses(Guid.NewGuid()));

            // An up-to-date answer stores the check time and shows the up-to-date window.
            await updates.CheckForUpdatesAsync(true, false);
            Assert.True(settings.LastChecked > DateTime.Now.AddMinutes(-1));
            Assert.Equal(new[] { DRWPF.ControlLibrary.Messages.CheckingForUpdates_UpToDate }, windows.Windows);

            server.OfferedVersion = server::AppAndSiteShared.Version.Parse("1.4.1.0");
            // A newer version increments the notification count and shows a window whose link
            // starts with the download address.
            await updates.CheckForUpdatesAsync(false, true);
            Assert.Equal(1, settings.Notifications);
            Assert.StartsWith(Server.DownloadAddressBase, windows.Links[0]);

            PointAtNothing();
            // Reset so the assertion below can tell whether a failed check wrote a time.
            settings.LastChecked = default(DateTime);
            await updates.CheckForUpdatesAsync(false, false);
            Assert.Equal(default(DateTime), settings.LastChecked);
            // The failed check stores no time and adds no window; both windows come from the two
            // earlier checks.
            Assert.Equal(2, windows.Windows.Count);
        }

        [Fact]
        public async Task StartupUpdateCheck_AsksOnlyWhenTheLastCheckIsADayOld()
        {
            var settings = new FakeSettings();
            var updates = new FakeUpdates();
            // FakeScheduler runs work inline, so each Run has finished its check before it
            // returns.
            var check = new StartupUpdateCheck_Lite(updates, settings, new FakeScheduler());
            await check.Run();
            settings.LastChecked = DateTime.Now.AddHours(-23);
            await check.Run();
            settings.LastChecked = DateTime.Now.AddHours(-25);
            await check.Run();
            // The default time and the 25-hour-old time trigger a check; the 23-hour-old time does
            // not, giving two entries.
            Assert.Equal(new[] { "False False", "False False" }, updates.Checks);
        }

        [Fact]
        public async Task ErrorReport_ReachesTheServer_AndThrowsWhenItIsDown()
        {
            Assert.True(await api.ReportError("report 1"));
            Assert.Equal(new[] { "report 1" }, server.ErrorReports);

            // ErrorLogger appends the report to its log file on this exception.
            PointAtNothing();
            // ReportError surfaces the connection failure as HttpRequestException instead of
            // returning false.
            await Assert.ThrowsAsync<System.Net.Http.HttpRequestException>(() => api.ReportError("report 2"));
        }

        [Fact]
        public void ErrorReports_ThatCantBeSent_AreSavedOnceEach_AndRideOnceWithTheNextThatIsSent()
        {
            // The program's logger (RegisteredManagers makes it with the APIProvider), from an empty log.
            string log = (string)Score.Internal(typeof(DRWPF.HighLevel.ErrorLogger), "GetErrorFileLocation", false);
            File.Delete(log);
            var logger = new DRWPF.HighLevel.ErrorLogger(api);
            // Counts occurrences of the exception-message line for probe n in a text.
            int Times(string text, int n) => text.Split(new[] { "Exception Message: probe " + n + Environment.NewLine }, StringSplitOptions.None).Length - 1;

            PointAtNothing();
            Assert.False(logger.LogError_Syncronous(false, new Exception("probe 1"), true, "probe"));
            Assert.False(logger.LogError_Syncronous(false, new Exception("probe 2"), true, "probe"));
            // Both unsendable reports are saved to the log file, one copy of each.
            Assert.Equal(new[] { 1, 1 }, new[] { 1, 2 }.Select(n => Times(File.ReadAllText(log), n)));

            Environment.SetEnvironmentVariable(WebRequests.ServiceAddressVariable, server.BaseAddress);
            Assert.True(logger.LogError_Syncronous(false, new Exception("probe 3"), true, "probe"));
            // The single report the server receives carries the two saved reports plus probe 3,
            // one copy of each.
            Assert.Equal(new[] { 1, 1, 1 }, new[] { 1, 2, 3 }.Select(n => Times(server.ErrorReports.Single(), n)));
            // After a successful send the saved log is removed, so the saved reports are not sent
            // a second time.
            Assert.False(File.Exists(log));
        }

        [Fact]
        public async Task Activation_IsRefused()
        {
            // The server refuses activation with ServiceUnavailable and issues no token, and
            // starting a session also fails.
            var (response, token) = await api.TryActivateAsync("user@example.com", "password", Guid.NewGuid().ToString());
            Assert.Equal(ActivationResponse.ServiceUnavailable, response);
            Assert.Null(token);
            Assert.NotEqual(AuthenticationResult.AuthenticationResultCode.Success, (await api.TryStartSessionAsync("password")).ResultCode);
        }

        [Fact]
        public void ApplicationID_IsTheOneTheInstallHelperWrote()
        {
            // Runs the install helper's entry point with the install argument, which writes the
            // AppID value this test then reads from the registry.
            Assembly.Load("InstallHelper1").EntryPoint.Invoke(null, new object[] { new[] { "install" } });
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Pritezo"))
                Assert.Equal(new Guid((string)k.GetValue("AppID")), new WindowsRegistrySettingsManager(new FakeLogger()).GetApplicationID(false));
        }

        [Fact]
        public void PostBody_KeepsAnAmpersandOrEqualsInsideItsValue()
        {
            var values = new Dictionary<string, string> { { "title", "Rock & roll = 100% fun+" }, { "n", "2" } };
            // Reaches the internal WebClient2 type by name, because PreparePostString is not
            // public.
            var body = (string)Score.Internal(typeof(WebRequests).Assembly.GetType("DRWPF.HighLevel.WebClient2"), "PreparePostString", values);
            // Splitting on '&' and '=' only round-trips if the encoder escaped those characters in
            // the value, and '%' and '+' as well.
            Assert.Equal(values, body.Split('&').Select(f => f.Split('=')).ToDictionary(f => System.Net.WebUtility.UrlDecode(f[0]), f => System.Net.WebUtility.UrlDecode(f[1])));
        }

        /// <summary>
        /// Records shown server messages, window contents and link URLs; members no test expects
        /// throw.
        /// </summary>
        class FakeWindows : IChildWindowManager
        {
            public readonly List<ApplicationMessage> Shown = new List<ApplicationMessage>();

            public Task ShowMessageFromServerAsync(ApplicationMessage msg, string id) { Shown.Add(msg); return Task.CompletedTask; }
            public Task<YesNoWindowResponse> ShowYesNoWindowAsync(ushort messageID, string id) => throw new NotSupportedException();
            public readonly List<string> Windows = new List<string>(), Links = new List<string>();
            public Task ShowMessageWindowAsync(string title, string content, string id) { Windows.Add(content); return Task.CompletedTask; }
            public Task ShowMessageWindowAsync(string title, string content, string url, string linkText, string id) { Windows.Add(content); Links.Add(url); return Task.CompletedTask; }
            public void ShowMessageWindow(string title, string content) => throw new NotSupportedException();
            public void ShowMessageWindow(string title, string content, Action onClose) => throw new NotSupportedException();
        }

        class FakeUpdates : IUpdateManager
        {
            public readonly List<string> Checks = new List<string>();
            public Task CheckForUpdatesAsync(bool notify, bool force) { Checks.Add(notify + " " + force); return Task.CompletedTask; }
        }

        /// <summary>
        /// Runs every scheduled action immediately on the calling thread; a shutdown request
        /// throws.
        /// </summary>
        class FakeScheduler : ISafeActionAwareScheduler
        {
            public Task ScheduleForIdle_UIThread(Func<Task> t) => t();
            public Task<T> ScheduleForIdle_UIThread<T>(Func<Task<T>> t) => t();
            public void ScheduleForIdle_UIThread(Action t, bool startsSafeAction) => t();
            public void ScheduleShutdown() => throw new InvalidOperationException();
        }

        /// <summary>
        /// Keeps the last-check time and the notification count in public fields that tests set and
        /// read directly.
        /// </summary>
        class FakeSettings : IAppSettingsManager
        {
            public DateTime LastChecked;
            public int Notifications;
            public Task<DateTime> GetUpdateLastChecked() => Task.FromResult(LastChecked);
            public Task SetUpdateLastChecked(DateTime d) { LastChecked = d; return Task.CompletedTask; }
            public Task<int> GetNumberOfUpdateNotifications() => throw new NotSupportedException();
            public Task SetNumberOfUpdateNotifications_ASync(int n) => throw new NotSupportedException();
            public Task IncrementNumberOfUpdateNotifications_ASync() { Notifications++; return Task.CompletedTask; }
            public Task<bool> GetRecentlyUpdatedOrInstalled() => throw new NotSupportedException();
            public Task<Version> GetLastKnownVersion() => throw new NotSupportedException();
            public Task UpdateLastKnownVersion_ASync() => throw new NotSupportedException();
        }

        class FakeLogger : IErrorLogger
        {
            public readonly List<string> Short = new List<string>();
            /// <summary>
            /// The lock guards the list, since async logging may add entries from other threads.
            /// </summary>
            public void LogError_NonFatal_Async_Short(string shortMessage, Exception ex, bool send) { lock (Short) Short.Add(shortMessage); }
            /// <summary>
            /// Rethrows instead of logging, so any full error log reached during a test fails that
            /// test.
            /// </summary>
            public void LogError_NonFatal_Async(Exception e, bool send = true, string extraInfo = null, string msgOverrideOrNull = null) => throw e;
            public void LogError_NonFatal(Exception e, bool notifyUser, bool send = true, string extraInfo = null, string msgOverrideOrNull = null, ProgMode? modeOnCrash = null, SafeActionType[] actionLog = null, string docOutlineIfAsync = null, ActionType[] actionLog_TemplateIfAsync = null) => throw e;
            public bool LogError_Syncronous(bool fatal, Exception e, bool send, string extraInfo) => throw e;
        }
    }
}
