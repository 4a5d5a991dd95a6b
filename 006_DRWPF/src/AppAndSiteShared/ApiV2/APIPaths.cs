/*
 * Holds the endpoint addresses of the v2 app service as compile-time string constants, each
 * relative path under app-api/v2/ paired with an absolute URL formed by prefixing the service
 * host. Because they are const, the values are copied into every assembly that references them, so
 * a change here needs those assemblies rebuilt. The update-info entries build on each other: the
 * root and old paths are the same string, and the current path appends the sub-path "2". Only the
 * update-info URL also has a method form, which adds a varying query value.
 */
namespace AppAndSiteShared.ApiV2
{
	public static class APIPaths
	{
		public const string activateApp_relative = "app-api/v2/activate";
		public const string activateApp_absolute = "https://app-service.example/" + activateApp_relative;

		public const string getSessionToken_relative = "app-api/v2/"+"get-session-token";
		public const string getSessionToken_absolute = "https://app-service.example/" + getSessionToken_relative;

		public const string pingSession_relative = "app-api/v2/"+"ping-session";
		public const string pingSession_absolute = "https://app-service.example/" + pingSession_relative;

		public const string reportError_relative = "app-api/v2/" + "report-error";
		public const string reportError_absolute = "https://app-service.example/" + reportError_relative;

		public const string endSession_relative = "app-api/v2/" + "end-session";
		public const string endSession_absolute = "https://app-service.example/" + endSession_relative;

		public const string getMessages_relative = "app-api/v2/" + "get-messages";
		public const string getMessages_absolute = "https://app-service.example/" + getMessages_relative;
		/// <summary>
		/// The lite variant is the get-messages path with /lite appended, e.g.
		/// app-api/v2/get-messages/lite.
		/// </summary>
		public const string getMessages_relative_lite = getMessages_relative + "/lite";
		public const string getMessages_absolute_lite = "https://app-service.example/" + getMessages_relative_lite;

		public const string getUpdateInfo_relative_root = "app-api/v2/" + "get-update-info";
		public const string getUpdateInfo_absolute_root = "https://app-service.example/" + getUpdateInfo_relative_root;
		public const string getUpdateInfo_relative_old = "app-api/v2/"+"get-update-info";
		public const string getUpdateInfo_absolute_old = "https://app-service.example/" + getUpdateInfo_relative_old;
		public const string getUpdateInfo_relative_subPath = "2";
		/// <summary>
		/// Resolves to app-api/v2/get-update-info/2; changing the sub-path constant moves both this
		/// path and its absolute form.
		/// </summary>
		public const string getUpdateInfo_relative = getUpdateInfo_relative_old + "/" + getUpdateInfo_relative_subPath;
		public const string getUpdateInfo_absolute = "https://app-service.example/" + getUpdateInfo_relative;
		/// <summary>
		/// Appends dontcache with r.Next(), a non-negative int, so successive calls usually yield
		/// distinct URLs that a URL-keyed cache cannot match; r must not be null.
		/// </summary>
		public static string GetUpdateInfo_Absolute(System.Random r) => "https://app-service.example/" + getUpdateInfo_relative + "?dontcache=" + r.Next();


		public const string obtainAppID_relative = "app-api/v2/" + "obtain-app-id";
		public const string obtainAppID_absolute = "https://app-service.example/" + obtainAppID_relative;

		public const string redirect_relative = "app-api/v2/" + "redirect";
		public const string redirect_absolute = "https://app-service.example/" + redirect_relative;
	}
}
