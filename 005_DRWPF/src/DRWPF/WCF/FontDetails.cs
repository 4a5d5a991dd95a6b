using System.Linq;
using System.Windows.Media;
using DRWPF.SydeRio;
using ProtoBuf;

namespace DRWPF.WCF
{
    /// <summary>
    /// Uploaded to the server to provide the correct font downloads
    /// </summary>
    [ProtoContractAttribute]

    public class FontDetails
    {
        [ProtoMember(1)] public string Name;
        /// <summary>
        /// Can be the empty string, in which case WPF will request it by name directly from the operating system.
        /// </summary>
        [ProtoMember(2)] public string DownloadFrom;
        /// <summary>
        /// NULL if the font comes with Pritezo. Otherwise this is the name of the font pack the user needs to download.
        /// </summary>
        [ProtoMember(3)] public string FontPack;

        /// <summary>
        /// Access rights, as written in the central database table for fonts.
        /// </summary>
        [ProtoMember(4)] public bool UserHasAccessRights_TE;
        public static FontDetails[] BuiltIn()
        {
            // Built-in fonts leave DownloadFrom and FontPack null, so IsInstalled and IsFree are
            // both true.
            return Font_SL.FontList.Select(a => new FontDetails()
                {
                    DownloadFrom = null,
                    Name = a.Source,
                    UserHasAccessRights_TE = true
                })
                .ToArray();
        }
        /// <summary>
        /// Null and the empty string both mean installed.
        /// </summary>
        public bool IsInstalled => string.IsNullOrEmpty(DownloadFrom);

        public FontFamily Family
        {
            get
            {
                if (IsInstalled)     //If it's null or the empty string, it's installed 
                    return new FontFamily(Name);

                // This uses WPF's "location#family" form. DownloadFrom "fonts/" and Name "Foo"
                // give "fonts/#Foo".
                return new FontFamily(DownloadFrom + "#" + Name);
            }
        }
        public bool IsFree => FontPack == null;
    }
}
