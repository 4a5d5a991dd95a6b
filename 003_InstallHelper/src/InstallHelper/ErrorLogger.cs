/*
 * Builds a plain-text error report and appends it, with a UTC timestamp, to an error.log file in a
 * subfolder of the roaming application data folder. LogError is the entry point and wraps
 * LogError_Inner, so no failure while reporting ever reaches the caller. The report lists OS and
 * runtime details, then the caller's extra text, then every exception in the InnerException chain.
 * Each section has its own try, so a failure in one still lets the others be written. A single
 * static lock makes threads of one process take turns creating and appending to the file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace InstallHelper
{
    class ErrorLogger
    {
        /// <summary>
        /// Taken by both LogError_Inner and GetErrorFileLocation. The nested acquisition during a
        /// write works because a C# lock is re-entrant on the same thread.
        /// </summary>
        private static object fileAccessLockObj = new object();

        /// <summary>
        /// Useful tool to log info about any errors that occur
        /// </summary>
        internal static void LogError(Exception badThing, string extraInfo)
        {
            try
            {
                    LogError_Inner(badThing, extraInfo);
            }
            catch
            {
                //If this fails, ignore, c'est la vie.
            }
        }
        private static void LogError_Inner(Exception badThing, string extraInfo)
        {
            StringBuilder message = new StringBuilder();
            try
            {
                message.AppendLine();

                message.AppendLine("OS:" + Environment.OSVersion.Platform.ToString());
                message.AppendLine("OS version " + Environment.OSVersion.VersionString);
                message.AppendLine("OS service pack: " + Environment.OSVersion.ServicePack);
                message.AppendLine("OS 64 Bit? " + Environment.Is64BitOperatingSystem);
                message.AppendLine("Process 64 Bit? " + Environment.Is64BitProcess);
                message.AppendLine("CLR version: " + Environment.Version);

            }
            catch (Exception exc)
            {
                // Only the exception's type name is kept here. The extra info and exception
                // sections below are still added.
                message.AppendLine("Failed to add details on op system (1). Ex: " + exc.GetType().ToString());
            }

            message.AppendLine("Extra Info Supplied: " + extraInfo);

            try
            {
                if (badThing != null)
                {

                    Exception toReport = badThing;
                    // Walks from the outer exception inward. For an exception wrapping one inner
                    // exception, two blocks are written with the Inner Exception marker between
                    // them.
                    do
                    {
                        message.AppendLine("Exception Message: " + NullToEmptyString(toReport.Message));
                        message.AppendLine("Method From Exception: " + NullToEmptyString(toReport.Source));
                        message.AppendLine("Target Site From Exception: " + (toReport.TargetSite == null ? "" : NullToEmptyString(toReport.TargetSite.ToString())));
                        message.AppendLine("Stacktrace From Exception:" + (toReport.StackTrace == null ? "" : NullToEmptyString(toReport.StackTrace)));

                        toReport = toReport.InnerException;
                        if (toReport != null)
                        {
                            message.AppendLine("***Inner Exception:***");
                        }
                    } while (toReport != null);
                }
                else
                {
                    message.AppendLine("No Exception passed to error logger");
                }
            }
            catch (Exception innerExc)
            {
                message.AppendLine("Crash trying to list exception detail: " + NullToEmptyString(innerExc));
            }

            try
            {
                lock (fileAccessLockObj)
                {
                    // Passing true creates the directory and file before AppendText runs.
                    // AppendText would create a missing file, but not a missing directory.
                    string errorLogFile = GetErrorFileLocation(true);
                    using (StreamWriter file = File.AppendText(errorLogFile))
                    {
                        file.WriteLine("");
                        file.WriteLine(DateTime.UtcNow.ToString());
                        file.Write(message.ToString());
                    }
                }
            }
            catch
            {
                //Silent fail, c'est la vie
            }
        }


        /// <summary>
        /// Always returns the same path. With false it does nothing on disk. Directory creation
        /// errors are swallowed here, but a File.Create failure propagates to the caller.
        /// </summary>
        internal static string GetErrorFileLocation(bool createIfDoesntExist)
        {
            string dirname = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Pritezo\\";
            string filename = dirname + "error.log";

            if (createIfDoesntExist)
            {
                lock (fileAccessLockObj)
                {
                    if (!Directory.Exists(dirname))
                    {
                        try
                        {
                            Directory.CreateDirectory(dirname);
                        }
                        catch
                        {
                        }
                    }
                    if (!File.Exists(filename))
                    {
                        // File.Create returns an open stream. Disposing it at once releases the
                        // handle so a later AppendText can open the file.
                        File.Create(filename).Dispose();
                    }
                }
            }

            return filename;
        }

        /// <summary>
        /// Turns null into an empty string and otherwise uses ToString, so each report line still
        /// gets its label.
        /// </summary>
        static string NullToEmptyString(object p)
        {
            return (p == null ? "" : p.ToString());
        }
    }
}
