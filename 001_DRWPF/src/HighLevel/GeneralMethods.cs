/*
 * Static helpers for the WPF app: reading and splitting the product version, zero-padding file
 * numbers, launching files, web addresses or a new copy of the app, and forcing a layout pass.
 * ForceLayoutPass and BeginInvoke_SafeIfLayoutPassInProgress share a flag and a queue, so
 * BeginInvoke requests made during a pass are held and posted once it returns.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using DRWPF.ControlLibrary;
using ST.HighLevel;

namespace DRWPF.HighLevel
{
    public static class GeneralMethods
    {
        /// <summary>
        /// Raised by RestartApplication before the shutdown is scheduled.
        /// </summary>
        public static bool ForceClose = false;

        // Methods //
        public static short[] GetAssemblyProductVersion_Ints()
        {
            return StringToInts(GetAssemblyProductVersion());
        }

        /// <summary>
        /// Parses each dot-separated part as an invariant-culture short, and any part that fails,
        /// such as "x" or a value above 32767, becomes 0, so "2.1.x" yields {2, 1, 0}.
        /// </summary>
        public static short[] StringToInts(string str)
        {

            string[] strs = str.Split(new Char[] { '.' });
            short[] ints = new short[strs.Length];
            for (int i = 0; i < strs.Length; i++)
            {
                short x;
                if (!Int16.TryParse(strs[i], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out x))
                    x = 0;
                ints[i] = x;
            }
            return ints;
        }

        public static string GetAssemblyProductVersion()
        {
            try
            {
                // The catch only rethrows, so any failure reaches the caller.
                var proc = Assembly.GetEntryAssembly().Location;
                FileVersionInfo info = System.Diagnostics.FileVersionInfo.GetVersionInfo(proc);
                return info.ProductVersion;
            }catch
            {
                throw;
            }
        }

        public static Style GetStyle(string key)
        {            
            // Yields null when the key is missing or the resource is not a Style.
            return Application.Current.Resources[key] as Style;
        }
        
        /// <summary>
        /// Left-pads num with zeros to the digit count of totalFiles, e.g. num 7 of 120 gives
        /// length 2, offset 0, two zeros, "007"; a num below 1 or above totalFiles comes back
        /// unpadded.
        /// </summary>
        public static string FileNumberToString(int num, int totalFiles)
        {
            if (totalFiles < num)
                return num.ToString();
            if (num < 1)
                return num.ToString();
            int length = (int)Math.Log10(totalFiles);
            int offset = (int)Math.Log10(num);

            StringBuilder sb = new StringBuilder(length + 1);
            for (int i = length - offset; i > 0; i--)
            {
                sb.Append('0');
            }
            sb.Append(num);

            return sb.ToString();
        }

        /// <summary>
        /// Starts a new instance of the app's own executable before asking the scheduler to shut
        /// this one down; a failed launch is not reported because notifyOnFail is false.
        /// </summary>
        public static void RestartApplication(ISafeActionAwareScheduler scheduler)
        {
            ForceClose = true;
            
            LaunchProgramToOpenFile(System.Windows.Application.ResourceAssembly.Location, false);
            scheduler.ScheduleShutdown();
        }

        public static void LaunchProgramToOpenFile(string fileLoc, bool notifyOnFail)
        {
            try
            {
                // Any failure from Process.Start is caught and shown to the user only when
                // notifyOnFail is set.
                ProcessStartInfo startInfo = new ProcessStartInfo(fileLoc);
                System.Diagnostics.Process.Start(startInfo);
            }
            catch
            {
                if (notifyOnFail)
                    ChildWindowHelper.ShowMessageWindow("", "File could not be opened\nThe file may be manually located at " + fileLoc);
            }
        }        

        public static void OpenFileOrWebAddress(string fileLoc, bool notifyOnFail)
        {
            try
            {
                // The Uri constructor throws for null or relative paths, so those land in the
                // catch and are logged instead of launched.
                Uri uri = new Uri(fileLoc);

                if (uri.IsFile)
                    LaunchProgramToOpenFile(fileLoc, notifyOnFail);
                else
                    OpenWebAddress(fileLoc, notifyOnFail);
            }
            catch (Exception e)
            {
                var log = RegisteredManagers.instance.TryGetManager<IErrorLogger>();
                if (log != null)
                    log.LogError_NonFatal(e, false, true, $"File Or address: {(fileLoc == null ? "is null" : fileLoc)}", null, null, null, null, null);
                if (notifyOnFail)
                    ChildWindowHelper.ShowMessageWindow("", $"Location could not be launched.\nAddress: {fileLoc}");
            }
        }

        public static void OpenWebAddress(string webAddress, bool notifyOnFail)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(webAddress);
                System.Diagnostics.Process.Start(startInfo);
            }
            catch
            {
                if (notifyOnFail)
                    ChildWindowHelper.ShowMessageWindow("", $"Your default web browser could not be launched.\nWeb Address: {webAddress}");
            }
        }

        static bool layoutPassInProgress = false;

        /// <summary>
        /// Runs an empty delegate synchronously at ApplicationIdle priority, so the call returns
        /// only after higher-priority queued work, such as layout, has run.
        /// </summary>
        public static void ForceLayoutPass(bool SAFETY_crashIfSafeActionInProgress)
        {
            layoutPassInProgress = true;
            System.Action emptyDelegate = delegate() { };
            // Falls back to the calling thread's dispatcher when the application or main window is
            // unavailable, logging that case first.
            if (Application.Current == null || Application.Current.MainWindow == null || Application.Current.MainWindow.Dispatcher == null) {
                RegisteredManagers.instance.GetManager<IErrorLogger>()?.LogError_NonFatal_Async_Short($"KNOWN BUG #177720 caught by patch. App Null: {Application.Current == null} Main Win OR App Null: {Application.Current == null || Application.Current.MainWindow == null}", null, false);
                Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.ApplicationIdle, emptyDelegate);
            } else { Application.Current.MainWindow.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, emptyDelegate); }
            layoutPassInProgress = false;
            // Snapshots and clears the queue before posting so the list starts empty for the next
            // pass.
            var beginInvokes = beginInvokeAfterLayoutPass.ToArray();
            beginInvokeAfterLayoutPass.Clear();
            foreach(var bi in beginInvokes)
            {
                Dispatcher.CurrentDispatcher.BeginInvoke(bi.Item1, bi.Item2);
            }
            
        }

        static readonly System.Collections.Generic.List<Tuple<System.Action, DispatcherPriority>> beginInvokeAfterLayoutPass = 
            new System.Collections.Generic.List<Tuple<System.Action, DispatcherPriority>>();

        /// <summary>
        /// Posts the action to the current thread's dispatcher, or queues it while ForceLayoutPass
        /// is mid-pass, e.g. when called from work running during that pass's idle Invoke.
        /// </summary>
        public static void BeginInvoke_SafeIfLayoutPassInProgress(System.Action act, DispatcherPriority dp)
        {
            if (layoutPassInProgress)
            {
                // queue until after the layout pass is complete to prevent a crash.
                beginInvokeAfterLayoutPass.Add(
                    new Tuple<System.Action, DispatcherPriority>(act, dp)
                );
                return;
            }

            Dispatcher.CurrentDispatcher.BeginInvoke(act, dp);
        }
    }
}
