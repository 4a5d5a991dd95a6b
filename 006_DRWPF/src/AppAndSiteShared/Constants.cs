/*
 * Holds shared host constants; the https form is composed from the bare host at compile time.
 */
namespace AppAndSiteShared
{
    public static class Constants
    {
        public const string Addr_URLBase_NoHttps = "notationapp.example";

        public const string Addr_URLBase = "https://" + Addr_URLBase_NoHttps;
    }
}
