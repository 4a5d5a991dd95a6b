using System;
using System.Windows;
using AppAndSiteShared;
using ProtoBuf;

namespace DRWPF.HighLevel
{
    /// <summary>
    /// Serialized with protobuf-net; member tags 2, 3 and 4 identify stored fields, so renumbering
    /// them breaks reading existing settings files.
    /// </summary>
    [ProtoContract]
    public class AppSettingsFile
    {
        /// <summary>
        /// Has no ProtoMember tag, so it is never persisted and starts null after every load.
        /// </summary>
        public Guid? ApplicationID_Cached = null;

        [ProtoMember(3)]
        public string Ser_LastKnownVersion
        {
            get { return _lastKnownVersion; }
            set { _lastKnownVersion = value; }
        }
        [ProtoMember(2)]
        public DateTime UpdateLastChecked;
        [ProtoMember(4)]
        public int Update_CountNotifications;
        private string _lastKnownVersion;
        private string _lastVersionUserNotifiedAbout;

        public string LastKnownVersion
        {
            get 
            {
                if (_lastKnownVersion == null)
                {
                    _lastKnownVersion = "1.0.0.0";
                }

                return _lastKnownVersion;
            }
            set { _lastKnownVersion = value; }
        }

        public AppAndSiteShared.Version LastKnownVer
        {
            get
            {
                return AppAndSiteShared.Version.Parse(LastKnownVersion);
            }
        }
    }
}
