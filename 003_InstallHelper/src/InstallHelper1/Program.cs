/*
 * Command-line helper whose first argument, compared case-insensitively, selects install or
 * uninstall; anything else is logged and rethrown. Install makes sure a registry key exists under
 * HKLM and stores a new GUID as the app id unless a parseable one is already there. Uninstall
 * deletes a db file from the roaming application data folder. It then removes a fixed set of
 * values from the same key path in HKLM, in the current user hive and in every loaded user hive.
 * The cleanup steps swallow their failures, so one missing item does not stop the rest.
 */
using Microsoft.Win32;
using System;
using InstallHelper;

namespace InstallHelper1
{
    class Program
    {
        /// <summary>
        /// The file name is appended with no separator, so the trailing slash is required.
        /// </summary>
        static string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/Pritezo/";
        /// <summary>
        /// Subkey path opened under each hive. The other constants are value names inside it.
        /// </summary>
        const string RegKey_Pritezo = "SOFTWARE\\Pritezo";
        const string RegKey_License = "Lic";
        const string RegKey_User = "Use";
        const string RegKey_App = "AppID";
        const string RegKey_Pword = "P";
        const string RegKey_DateStamp = "D";
        const string RegKey_Loc = "Lock";

        static void Main(string[] args)
        {
            try
            {
                // A missing argument throws just like a bad one, so the catch below logs it before
                // rethrowing.
                if (args == null || args.Length < 1)
                {
                    throw new ArgumentException("No argument");
                }
                if (args[0].Equals("install", StringComparison.OrdinalIgnoreCase))
                {
                    Install();
                }
                else if (args[0].Equals("uninstall", StringComparison.OrdinalIgnoreCase))
                {
                    Uninstall();
                }
                else
                {
                    throw new ArgumentException("BadArgument: " + args[0]);
                }
            }
            catch (Exception exc)
            {
                ErrorLogger.LogError(exc, "(none)");
                // Rethrowing ends the process with an unhandled exception rather than a normal
                // exit.
                throw exc;
            }
        }

        /// <summary>
        /// Generates an app id for this instance of the application if we haven't already.
        /// </summary>
        public static void Install()
        {
            RegistryKey key = null;

            try
            {
                // Logged with a null exception, so the entry shows "No Exception passed" followed
                // by this text.
                ErrorLogger.LogError(null, "NOT AN ERROR. Just logging that install called Install Helper with Install Params");

                // Opened writable. CreateSubKey runs only when the key is absent.
                key = Registry.LocalMachine.OpenSubKey(RegKey_Pritezo, true);
                if (key == null)
                {
                    key = Registry.LocalMachine.CreateSubKey(RegKey_Pritezo, RegistryKeyPermissionCheck.ReadWriteSubTree);
                }
                string appID = key.GetValue(RegKey_App, null) as string;

                Guid guid;
                // A value that is absent, not a string, or not a valid GUID is replaced. For
                // example, a stored "abc" gets a new GUID, while a valid GUID is kept as it is.
                if (appID == null || !Guid.TryParse(appID, out guid))
                {
                    //New app id needed.
                    guid = Guid.NewGuid();
                    // SetValue stores the Guid in its string form, so the next run reads it back
                    // as a string that TryParse accepts.
                    key.SetValue(RegKey_App, guid);
                }
            }
            catch (Exception exc)
            {
                ErrorLogger.LogError(exc, "(none)");
                throw exc;
            }
            finally
            {
                if (key != null)
                {
                    key.Dispose();
                }
            }
        }

        public static void Uninstall()
        {
            // DeleteDatabase catches and logs its own failure, so registry cleanup still runs when
            // the file cannot be deleted.
            DeleteDatabase();

            CleanRegistry();
        }

        private static void DeleteDatabase()
        {

            try
            {
                System.IO.File.Delete(appDataFolder + "db");
            }
            catch (Exception exc)
            {
                ErrorLogger.LogError(exc, "Removing db failed");
            }
        }

        private static void CleanRegistry()
        {
            CleanRegistry_Sub(Registry.LocalMachine);
            CleanRegistry_Sub(Registry.CurrentUser);

            try
            {
                // Each loaded user hive is visited. A hive that can't be opened for writing is
                // skipped by the inner catch.
                foreach (string s in Registry.Users.GetSubKeyNames())
                {
                    try
                    {
                        RegistryKey key = Registry.Users.OpenSubKey(s, true);
                        CleanRegistry_Sub(key);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        private static void CleanRegistry_Sub(RegistryKey baseKey)
        {
            try
            {
                // Only these five values are deleted; the key itself and the app id value remain.
                // The false argument means a missing value is not an error.
                using (RegistryKey key = baseKey.OpenSubKey(RegKey_Pritezo, true))
                {
                    if (key != null)
                    {
                        key.DeleteValue(RegKey_License, false);
                        key.DeleteValue(RegKey_DateStamp, false);
                        key.DeleteValue(RegKey_Pword, false);
                        key.DeleteValue(RegKey_User, false);
                        key.DeleteValue(RegKey_Loc, false);
                    }
                }
            }
            catch
            {
            }
        }
    }
}
