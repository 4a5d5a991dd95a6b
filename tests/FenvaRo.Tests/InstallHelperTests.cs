/*
 * Runs the InstallHelper1 program in-process by loading its assembly and invoking its entry point
 * with an argument array. It then checks the effects on SOFTWARE\Pritezo in the local machine and
 * current user hives, and on the Pritezo folder under application data. All tests use that one
 * key, so the registry collection stops them running at the same time as each other.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace FenvaRo.Tests
{
    /// <summary>
    /// Drives InstallHelper1's Main with real arguments and reads the registry, the log and the
    /// file system back. Under Mono the registry is emulated on disk.
    /// </summary>
    [Collection("registry")]
    public class InstallHelperTests
    {
        const string Key = "SOFTWARE\\Pritezo";
        static readonly string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pritezo");

        static void Run(params string[] args)
        {
            // Invoke wraps anything Main throws in TargetInvocationException. Rethrowing the inner
            // exception lets Assert.Throws see the ArgumentException itself.
            MethodInfo main = Assembly.Load("InstallHelper1").EntryPoint;
            try { main.Invoke(null, new object[] { args }); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        static string AppID()
        {
            // Gives null when the key or the value is missing, or when the value is not a string.
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Key))
                return k?.GetValue("AppID") as string;
        }

        [Fact]
        public void Install_CreatesAnAppID_AndKeepsAValidOne_ButReplacesABadOne()
        {
            // Deleting the whole key first makes the first run create a fresh AppID. The false
            // argument tolerates a key that is already absent.
            Registry.LocalMachine.DeleteSubKeyTree(Key, false);
            Run("install");
            string first = AppID();
            Assert.True(Guid.TryParse(first, out _));

            // The command must be accepted in upper case, and a parseable AppID must survive a
            // second install.
            Run("INSTALL");
            Assert.Equal(first, AppID());

            // A value that is not a GUID must be replaced by a new GUID.
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Key, true))
                k.SetValue("AppID", "not a guid");
            Run("install");
            Assert.True(Guid.TryParse(AppID(), out Guid replaced));
            Assert.NotEqual(first, replaced.ToString());
        }

        [Fact]
        public void Uninstall_DeletesTheDatabaseAndLicenceValues_KeepingTheAppID()
        {
            Run("install");
            string appID = AppID();
            Directory.CreateDirectory(dataFolder);
            string db = Path.Combine(dataFolder, "db");
            File.WriteAllText(db, "x");
            // Seeds every licence value in both hives, so the uninstall must clear each one while
            // the AppID written by install remains.
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
                using (RegistryKey k = hive.CreateSubKey(Key))
                    foreach (string v in new[] { "Lic", "Use", "P", "D", "Lock" }) k.SetValue(v, "1");

            Run("uninstall");

            Assert.False(File.Exists(db));
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
                using (RegistryKey k = hive.OpenSubKey(Key))
                    foreach (string v in new[] { "Lic", "Use", "P", "D", "Lock" }) Assert.Null(k.GetValue(v));
            Assert.Equal(appID, AppID());
        }

        [Fact]
        public void AMissingOrUnknownArgument_IsLoggedAndRethrown_AndTouchesNothing()
        {
            Directory.CreateDirectory(dataFolder);
            string db = Path.Combine(dataFolder, "db");
            File.WriteAllText(db, "x");
            string log = Path.Combine(dataFolder, "error.log");

            // With no arguments the helper must throw, and the log must afterwards hold both the
            // "No argument" message and the bad-argument one.
            Assert.Throws<ArgumentException>(() => Run());
            // Nine letters, like "uninstall": it must not wipe the user's database.
            var e = Assert.Throws<ArgumentException>(() => Run("uninstal1"));
            Assert.Contains("uninstal1", e.Message);

            // The database written above must survive the rejected argument; the test deletes it
            // itself at the end.
            Assert.True(File.Exists(db));
            string text = File.ReadAllText(log);
            Assert.Contains("No argument", text);
            Assert.Contains("BadArgument: uninstal1", text);
            File.Delete(db);
        }
    }
}
