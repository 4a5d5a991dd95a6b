/*
 * Codes and header names for the update check: how a reply offers an update, what to do during or
 * after one, and the keys of the request headers.
 */
using System;
using System.Windows.Threading;
using AppAndSiteShared.ApiV2.Updates;

namespace AppAndSiteShared.ApiV2.Updates
{
    /// <summary>
    /// Backed by UInt32, so a reply's number casts straight in; a number other than 0 to 3 casts
    /// without error but matches no member.
    /// </summary>
    public enum RequestResponseCode : UInt32
    {
        NoUpdateAvailable = 0,
        ManualDownload = 1,
        AutomaticDownload_Attached = 2,
        AutomaticDownload_NotAttached = 3
    }

    [Flags]
    public enum OnceExecuted : UInt64
    {
        DoNothing = 0
    }

    public enum OnceExecuting : UInt64
    {
        WaitForCompletion = 0,
        Shutdown = 1
    }

	public static class Constants
	{
		public const String UserMustManuallyUpdate = "DOWNLOAD";

		internal const String HeaderID_AppId = "appId";
		internal const String HeaderID_PritezoVersion = "pritezo-version";
		
		internal const String HeaderID_GetPritezoInfo_Old_PritezoVersion = "myver";

		/// <summary>
		/// Holds the same header name as the older constant above, so either name sends "myver".
		/// </summary>
		internal const String HeaderID_GetPritezoInfo_PritezoVersion = "myver";
		internal const String HeaderID_GetPritezoInfo_AppId = "appId";
		internal const String HeaderID_GetPritezoInfo_AppPassword = "appPassword";
		internal const String HeaderID_GetPritezoInfo_IncludeBinaryIfAvailable = "includeBinary";
	}
}
