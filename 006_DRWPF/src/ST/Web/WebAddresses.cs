using DRWPF.SydeRio;
using Version = AppAndSiteShared.Version;
using System;

namespace ST.Web;

public class WebAddresses
{
	public const string BaseURL = "https://app.example/";
	public const string APIBaseURL = BaseURL + "app-api/v2/";
	public const string RedirectURL_Base = APIBaseURL + "redirect";
	private readonly Random r = new();

	public string? AppID_Cached;

	private Version? _productVersion;
	/// <summary>
	/// Resolved once and kept; a null result is looked up again on every access.
	/// </summary>
	public Version? ProductVersion => _productVersion = _productVersion ?? GetAssemblyProductVersion();

	/// <summary>
	/// Built on each access, so a change to AppID_Cached shows up in later links.
	/// </summary>
	public string RedirectURL => RedirectURL_Base + "?myver=" + ProductVersion + "&appID=" + AppID_Cached;

	//Anything that can be used without our specific app ID. Useful for pages that couldn't possibly (and probably will not) lead to an automatic update or purchase.
	public static string RedirectURL_Anonymous => RedirectURL_Base + "?myver=" + GetAssemblyProductVersion();
	//NOTE: You must edit the redirect in web when modifying this
	public string Addr_UserHome => RedirectURL + "&home=a";
	public string Addr_DownloadPritezo => RedirectURL + "&downloadmusink=a";
	public string Addr_UpgradeToPro => RedirectURL + "&upgradetopro=a";
	public string Addr_ReportBug => RedirectURL + "&bug=a";
	/// <summary>
	/// Each help suffix below is appended straight after "helpredir=", so a key must not contain
	/// URL-special characters unescaped.
	/// </summary>
	static string Addr_Help_Redir => RedirectURL_Anonymous + "&helpredir=";
	public static string Addr_Help_Wiki_Home => Addr_Help_Redir + "home";
	public static string Addr_Help_MultimeasureRests => Addr_Help_Redir + "mmr";
	public static string Addr_Help_MusicDoesntFitOnTemplate => Addr_Help_Redir + "musdoesntfit";
	public static string Addr_Help_VoiceMismatchWhenGroupChanged => Addr_Help_Redir + "voicemismatch";
	/// <summary>
	/// The random query value makes every URL differ so cached responses are not reused; one Random
	/// instance is shared, and Random is not thread-safe.
	/// </summary>
	public string Addr_GetUpdatesInfo => BaseURL + "app-api/v2/get-update-info/2" +
	                                     // To get around web caching in the deployment server..this and src both need it.  Src also sends the version as a URL get parm.
	                                     string.Format("?ignorable={0}", r.Next());


	public WebAddresses(Guid appId)
	{
		AppID_Cached = appId.ToString();
	}

	[Obsolete("Use DRWPF.SydeRio.Constants.ProductVersion")]
	public static Version? GetAssemblyProductVersion() => Constants.ProductVersion;
}
