using System;
using System.Diagnostics;

namespace DRWPF.SydeRio
{
    /// <summary>
    /// App-wide constants.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The version this build reports to the server and compares against licence changes. It
        /// is the program file's product version (the Version property in FenvaRo.csproj,
        /// "a.b.p.B" with p = 1 for pro), read the way ST.WCF.WebAddresses.ProductVersion reads it.
        /// </summary>
        public static readonly AppAndSiteShared.Version ProductVersion = AppAndSiteShared.Version.Parse(
            FileVersionInfo.GetVersionInfo(typeof(Constants).Assembly.Location).ProductVersion);

        /// <summary>
        /// File name of the error log, in the app's folder under the user's application data.
        /// </summary>
        public const string ErrorLogFileName = "ErrorLog.txt";

        /// <summary>
        /// How long after the last update check the next one at startup is due.
        /// </summary>
        public static readonly TimeSpan ContactServerFrequency = TimeSpan.FromDays(1);
    }
}
