namespace DRWPF.SydeRio
{
    public static class Config
    {
        public const string
        ThemesDir = "Themes/",
        DefaultThemeDir = "Themes/Black White/",
        IndexFilename = "themeIndex.xml";

        private static string _p1;
        public static string ConfigAndLogPath { get { return _p1; }
            set {    // this is to allow the config and log location to be set appropriately when being run from different version directories / web
                // Only the first non-null value sticks; later sets are silently ignored, so the
                // path cannot be moved once logging has started.
                if(_p1 != null)  { return; } // can only be set once
                 
                _p1 = value;
            }
        }

        public const string configFilename = "config.xml";
        public static string ConfigPathName { get { 
                
                // Plain concatenation, so ConfigAndLogPath must end with a separator; while it is
                // still null this yields just "config.xml".
                return ConfigAndLogPath + configFilename;
            } }




    }
}
