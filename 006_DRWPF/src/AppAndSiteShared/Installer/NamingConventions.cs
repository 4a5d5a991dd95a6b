/*
 * Builds installer file names from the edition prefix, a version or major version, and .exe.
 */
namespace AppAndSiteShared.Installer
{
	public static class NamingConventions
	{
		//Version, not Major version here.
		public static string GetInstallationFileName(Version v) => (v.isPro ? "Pritezo-Pro-" : "Pritezo-Lite-") + v.ToString() + ".exe";
		public static string GetInstallationFileName_Latest(uint majorVersion, bool pro) => (pro ? "Pritezo-Pro-" : "Pritezo-Lite-") + majorVersion.ToString() + ".exe";
	}
}
