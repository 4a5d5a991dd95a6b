/*
 * Keeps one settings object in memory, loaded lazily from a file and written back in full after
 * every change. Every public getter and setter goes through GetThreadsafe or SetThreadsafe. These
 * take a single static semaphore and load the object on first use via EnsureCurrent and
 * GetFromFile, then read or change it; setters then rewrite the file. The semaphore and the loaded
 * object are static, so every instance shares them, but each instance saves to its own fileLoc.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AppAndSiteShared;
using ST.ControlLibrary;
using ST.HighLevel;
using DRWPF.ControlLibrary;
using DRWPF.SydeRio;

namespace DRWPF.HighLevel
{
    public class AppSettingsManager : IAppSettingsManager
    {
        /// <summary>
        /// Single-slot lock shared by all instances. SemaphoreSlim is not reentrant, so code that
        /// already holds it must not call anything that waits on it again.
        /// </summary>
        static readonly SemaphoreSlim semaphore = new(1);

        /// <summary>
        /// Null until the first get or set loads it. After that it is never reloaded, so changes
        /// made to the file while the program runs are not seen.
        /// </summary>
        static AppSettingsFile Current;
        readonly IErrorLogger errorLogger;
        readonly string fileLoc;
        readonly AppAndSiteShared.Version productVersion;


        public AppSettingsManager(IErrorLogger errorLogger_, string saveFileLocation, AppAndSiteShared.Version productVersion)
        {
            errorLogger = errorLogger_;
            fileLoc= saveFileLocation;
            this.productVersion = productVersion;
        }



        public Task<AppAndSiteShared.Version> GetLastKnownVersion() => GetThreadsafe(asf => asf.LastKnownVer);
        /// <summary>
        /// True whenever the stored last-known version differs from the running product version, as
        /// on the first start after an update.
        /// </summary>
        public Task<bool> GetRecentlyUpdatedOrInstalled() => GetThreadsafe(asf=> asf.LastKnownVer != productVersion);
        public Task<int> GetNumberOfUpdateNotifications() => GetThreadsafe(asf=>asf.Update_CountNotifications);
        public Task<DateTime> GetUpdateLastChecked() => GetThreadsafe(asf=>asf.UpdateLastChecked);
        public Task SetUpdateLastChecked(DateTime dateTime) => SetThreadsafe(asf => asf.UpdateLastChecked = dateTime);
        public Task IncrementNumberOfUpdateNotifications_ASync() => SetThreadsafe(asf => asf.Update_CountNotifications++);
        public Task SetNumberOfUpdateNotifications_ASync(int n) => SetThreadsafe(asf => asf.Update_CountNotifications = n);
        public Task UpdateLastKnownVersion_ASync() => SetThreadsafe(asf => asf.LastKnownVersion = productVersion.ToString());
        /// <summary>
        /// Loads Current only once. The returned flag is true when no readable file was found and
        /// fresh defaults were written instead.
        /// </summary>
        bool EnsureCurrent()
        {
            bool updateWasUnHandled = false;
            if (Current == null)
            {
                (Current, updateWasUnHandled) = GetFromFile();
            }
            return updateWasUnHandled;
        }
        (AppSettingsFile file, bool updateWasUnhandled) GetFromFile()
        {
            // File layout is a 4-byte format number followed by the serialised settings. A number
            // of 2 or below is deserialised from the stream position just after it. A missing
            // file, a higher number or any read error falls through to fresh defaults.
            if (File.Exists(fileLoc))
            {
                try
                {

                    var ser = new Serialisation(null);
                    using (var fs = new FileStream(fileLoc, FileMode.Open, FileAccess.Read))
                    {
                        using (var reader = new BinaryReader(fs))
                        {
                            int v = reader.ReadInt32();
                            if (v <= 2)
                            {
                                AppSettingsFile afx = ser.Deserialise_NoPostSerProcedure<AppSettingsFile>(fs);
                                return (afx, false);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An unreadable file is logged but not rethrown, so the caller carries on with
                    // defaults.
                    errorLogger.LogError_NonFatal_Async(ex, false);
                }
            }
            // Defaults store the running version string in Ser_LastKnownVersion and are written at
            // once. This runs while the caller holds the semaphore, hence the non-locking save.
            AppSettingsFile afx2 = new() { Ser_LastKnownVersion = productVersion.ToString() };
            TrySaveToFile_NotThreadsafe(afx2);
            return (afx2, true);
        }
        private async Task SaveToFile(AppSettingsFile file)
        {
            // Locking wrapper for callers that do not hold the semaphore yet. Calling it from
            // inside GetThreadsafe or SetThreadsafe would wait forever.
            await semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                TrySaveToFile_NotThreadsafe(file);
            }
            finally { semaphore.Release(); }
        }
        void TrySaveToFile_NotThreadsafe(AppSettingsFile file)
        {
            try
            {
                Serialisation ser = new(null);
                // FileMode.Create replaces any existing content. Every exception is swallowed, so
                // a failed save is silent and Current still keeps the new values.
                using (var fs = new FileStream(fileLoc, FileMode.Create))
                {
                    // Writes format number 2 ahead of the data, which matches the v <= 2 check in
                    // GetFromFile.
                    byte[] bytes = BitConverter.GetBytes(2);
                    fs.Write(bytes, 0, bytes.Length);
                    using (var ms = ser.SModel.Serialise(file))
                    {
                        // Rewinds the serialised stream so CopyTo starts from its first byte.
                        ms.Position = 0;
                        ms.CopyTo(fs);
                    }
                }
            }
            catch { }
        }
        private async Task<T> GetThreadsafe<T>(Func<AppSettingsFile, T> func)
        {
            // ConfigureAwait(false) lets func run on a thread-pool thread.
            await semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                EnsureCurrent();
                return func(Current);
            }
            finally { semaphore.Release(); }

        }
        private async Task SetThreadsafe( Action<AppSettingsFile> func)
        {
            await semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                EnsureCurrent();
                func(Current);
                // The whole file is rewritten while the lock is still held, so concurrent setters
                // cannot interleave their writes.
                TrySaveToFile_NotThreadsafe(Current);
            }
            finally { semaphore.Release(); }
        }

    }
}
