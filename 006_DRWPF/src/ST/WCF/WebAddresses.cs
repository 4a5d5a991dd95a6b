/*
 * Builds the program's redirect links, each one adding its own query flag to a shared redirect
 * address that carries the running executable's product version and the cached app ID. The version
 * is read from the file's version info on first use and kept in a static field. Every getter
 * rebuilds its string on each call, so a value assigned to AppID_Cached appears in all addresses
 * read after that point; before that, appID is empty.
 */
using System.Reflection;

namespace ST.WCF
{
    /// <summary>
    /// Defines web addresses with the proper querystrings added for versioning and then tracking how many
    /// users use each link (kind of like URL shorteners do)
    /// </summary>
    public static class WebAddresses
    {
        public const string BaseURL = @"http://app.example/";
        public const string RedirectURL_Base = BaseURL + @"appredir.ashx";
        public static string ProductVersion
        {
            get
            {
                // The file version lookup runs only while the stored value is null; after that,
                // reads return the stored string.
                if (_productVersion == null)
                    _productVersion = GetAssemblyProductVersion();
                return _productVersion;
            }
        }
        private static string _productVersion;

        public static string RedirectURL
        {
            get
            {
                return RedirectURL_Base + @"?myver=" + ProductVersion + @"&appID=" + AppID_Cached;
            }
        }
        public static string AppID_Cached = "";

        public static string Addr_UserHome { get { return RedirectURL + @"&home=a"; } }
        public static string Addr_DownloadPritezo { get { return RedirectURL + @"&downloadmusink=a"; } }
        public static string Addr_DownloadFonts { get { return RedirectURL + @"&downloadfonts=a"; } }
        public static string Addr_ReportBug { get { return RedirectURL + @"&bug=a"; } }
        public static string Addr_ReportBug_Auto { get { return RedirectURL + @"&bug_auto=a"; } }
        public static string Addr_DonateOrContribute { get { return RedirectURL + @"&donate=a"; } }
        public static string Addr_GetLatestVersion { get { return RedirectURL + @"&getver=a"; } }
        public static string Addr_GetProPingURL { get { return RedirectURL + @"&getpropingurl=a"; } }
        /// <summary>
        /// Unlike the other addresses, the ping passes the app ID a second time, as the value of
        /// its flag.
        /// </summary>
        public static string Addr_Ping { get { return RedirectURL + @"&ping=" + AppID_Cached; } }
        public static string Addr_GetUpdatesInfo { get { return RedirectURL + @"&update=a"; } }

        /// <summary>
        /// Kept private because it ends with an empty helpredir value; each public help address
        /// appends a topic key to it.
        /// </summary>
        private static string Addr_Help_Redir { get { return RedirectURL + @"&helpredir="; } }
        public static string Addr_Help_Wiki_Home { get { return Addr_Help_Redir + @"home"; } }
        public static string Addr_Help_MultimeasureRests { get { return Addr_Help_Redir + @"mmr"; } }
        public static string Addr_Help_MusicDoesntFitOnTemplate { get { return Addr_Help_Redir + @"musdoesntfit"; } }
        public static string Addr_Help_VoiceMismatchWhenGroupChanged { get { return Addr_Help_Redir + @"voicemismatch"; } }

        /// <summary>
        /// Get's the product version of the assembly for the program's current location on the filesystem.
        /// </summary>
        /// <returns></returns>
        public static string GetAssemblyProductVersion()
        {
            // Assembly.GetEntryAssembly() returns the EXE assembly for the current process
            return System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion;                        
        }
    }
}
