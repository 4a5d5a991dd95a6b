/*
 * Keeps one MIDI output device open through Sanford.Multimedia.Midi and plays the loaded section
 * on it, recording device state as JavaLoadedStatus flags in deviceStat. Setup creates the timer,
 * reads the device count and, when devices exist, lists them and connects to the first. Play
 * builds one PlayWriter per voice, buffers bars into a time-sorted message queue and starts a
 * one-shot HighResTimer. Each tick moves to a thread-pool worker, which sends every message due at
 * the head time, reports the bar and beat to the UI, asks a background thread for more bars when a
 * bar is crossed, and rearms the timer for the gap to the next message. Almost every member locks
 * on the instance, so UI, timer and pool threads run one at a time; messageQueue and pw also have
 * their own locks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Sanford.Multimedia.Midi;
using System.ComponentModel;
using ST.HighLevel;
using ST.ControlLibrary;
using System.Windows;
using System.Windows.Threading;
using DRWPF.SydeRio;
using DRWPF.HighLevel;
using DRWPF.ControlLibrary;
using RegisteredManagers = DRWPF.HighLevel.RegisteredManagers;

namespace DRWPF.Sound
{
    /// <summary>
    /// Passes itself to HighResTimer and implements ISynchronizeInvoke; its BeginInvoke posts to
    /// the WPF dispatcher, while Invoke and EndInvoke return true without running anything.
    /// </summary>
    public class MidiOutManager : ISynchronizeInvoke
    {
        private const bool TimerCallsBackToUIThread = false;

        /// <summary>
        /// Fetched from the registered managers when the instance is constructed.
        /// </summary>
        private readonly IErrorLogger errorLogger = DRWPF.HighLevel.RegisteredManagers.GetErrorLogger();

        /// <summary>
        /// Reset to None by RefreshMIDIState, changed by connect, OnError and send failures, and
        /// read by NotifyUserIfJavascriptConnFailedOrBrowserDumb to decide whether MIDI calls may
        /// proceed.
        /// </summary>
        private JavaLoadedStatus deviceStat;
        /// <summary>
        /// One-shot timer, so each tick has to set Period and Start again; null after
        /// DisposeOldTimer until CreateNewTimer runs.
        /// </summary>
        private HighResTimer timer;
        /// <summary>
        /// Read by timer and pool threads; set true in Play and false only in Stop.
        /// </summary>
        private volatile bool _isPlaying;
        protected OutputDevice outDevice;

        private List<string> devices = new List<string>();
        /// <summary>
        /// Holds one (bar number, remaining beats) pair per tick that sent notes; read by
        /// GetMostRecentPlaybackOver and emptied by Stop.
        /// </summary>
        private Stack<Tuple<int, float>> barAndBeatsPlayed = new Stack<Tuple<int, float>>();
        /// <summary>
        /// Pending playback messages in time order; Play replaces it, BufferPlayBack merges new
        /// bars into it and each tick dequeues from its head.
        /// </summary>
        private Queue<MessagePlus<ChannelMessage>> messageQueue = new Queue<MessagePlus<ChannelMessage>>();
        /// <summary>
        /// One PlayWriter per voice; the writer at index 0 decides when rewinding happens and which
        /// bar boundaries count.
        /// </summary>
        private readonly List<PlayWriter> pw = new List<PlayWriter>();

        /// <summary>
        /// Remaining repeats; any nonzero value lets exhausted writers rewind. With 1, the first
        /// writer's exhaustion causes one rewind and drops it to 0, after which no more rewinds
        /// happen.
        /// </summary>
        private volatile int repeatNoTimes = 1;

        /// <summary>
        /// A read-only view of the live list, so later refreshes show through an earlier returned
        /// view.
        /// </summary>
        public ReadOnlyCollection<string> Devices { get { return devices.AsReadOnly(); } }
        /// <summary>
        /// Set to -1 after a failed connect or an explicit disconnect.
        /// </summary>
        public int ConnectedDeviceIndex { get; private set; }
        public event EventHandler ConnectedDeviceChanged;
        public event EventHandler AvailableDevicesChanged;

        internal bool IsConnected => deviceStat.HasFlag(JavaLoadedStatus.ConnectionGood);

        public bool IsPlaying => _isPlaying;
        public event EventHandler PlayingChanged;

        //Construct
        public void Setup()
        {
            // Errors during setup are logged rather than thrown, so a machine with no usable MIDI
            // still starts.
            lock (this)
            {
                try
                {
                    CreateNewTimer();

                    // Must run before the flag check below, because it is what sets or clears
                    // NoMidiDevices.
                    RefreshMIDIState();

                    if (!deviceStat.HasFlag(JavaLoadedStatus.NoMidiDevices))
                    {
                        // Listing devices also connects to the first one found, with no message to
                        // the user on failure.
                        RefreshDevices(false);
                    }
                }
                catch (Exception ex)
                {
                    errorLogger.LogError_NonFatal(ex, false);
                }
            }
        }
        /// <summary>
        /// Creates a timer only if none exists. SynchronizingObject is null, so Tick is raised on
        /// the timer's own thread, and Timer_Completed moves the work onto the pool.
        /// </summary>
        public void CreateNewTimer()
        {
            lock (this)
            {
                if (timer == null)
                {
                    //high res
                    timer = new HighResTimer(this);
                    timer.Resolution = 10; // resolution in milliseconds
                    timer.Mode = TimerMode.OneShot;
                    timer.SynchronizingObject = null;
                    timer.Tick += Timer_Completed;
                }
            }
        }
        /// <summary>
        /// Unhooks Tick before disposing so no further ticks reach this instance; the null lets
        /// CreateNewTimer build a fresh timer.
        /// </summary>
        public void DisposeOldTimer()
        {
            try
            {
                lock (this)
                {
                    if (timer != null)
                    {
                        timer.Tick -= Timer_Completed;
                        timer.Dispose();
                        timer = null;
                    }
                }
            }
            catch (Exception ex)
            {
                errorLogger.LogError_NonFatal(ex, false);
            }
        }
        /// <summary>
        /// Connects to the output device at index, or only disconnects when index is -1.
        /// FlawedDevice is cleared first so that the check below does not reject a retry after an
        /// earlier bad device; it still fails when no devices exist or the connection has failed.
        /// </summary>
        public bool ConnectToMidiDevice(int index, bool notifyUserOnFail)
        {
            lock (this)
            {
                deviceStat &= ~JavaLoadedStatus.FlawedDevice;
                if (!NotifyUserIfJavascriptConnFailedOrBrowserDumb(false, notifyUserOnFail, false))
                {
                    return false;
                }

                // The old index and connection flag are kept so the change event fires only on a
                // real change.
                var oldIndex = ConnectedDeviceIndex;
                var oldConnected = deviceStat.HasFlag(JavaLoadedStatus.ConnectionGood);

                ConnectedDeviceIndex = index;
                var result = ConnectToMidiDevice_Sub(index, notifyUserOnFail);

                if (!result)
                {
                    ConnectedDeviceIndex = -1;
                }

                if (ConnectedDeviceChanged != null)
                {
                    // For example, reconnecting successfully to index 2 while already connected to
                    // index 2 raises no event.
                    if (oldIndex != ConnectedDeviceIndex || oldConnected != deviceStat.HasFlag(JavaLoadedStatus.ConnectionGood))
                    {
                        ConnectedDeviceChanged(this, null);
                    }
                }

                return result;
            }
        }
        /// <summary>
        /// Disposes the current device, clears ConnectionGood and, for index above -1, opens
        /// OutputDevice(index). An open failure is sent through OnError with FlawedDevice and makes
        /// the result false; a disconnect with -1 returns true. The timer is always disposed at the
        /// end, and Play creates a new one.
        /// </summary>
        private bool ConnectToMidiDevice_Sub(int index, bool notifyOnError)
        {
            var aTestStopMeDebugging = false;
            //disconnect
            lock (this)
            {
                // A failed Dispose is tried once more before the reference is dropped.
                if (!SetOutputDevice_DisposeDevice())
                {
                    SetOutputDevice_DisposeDevice();
                }

                outDevice = null;
                deviceStat &= ~JavaLoadedStatus.ConnectionGood;

                //connect
                if (index > -1)
                {
                    try
                    {
                        outDevice = new OutputDevice(index);
                        deviceStat |= JavaLoadedStatus.ConnectionGood;

                    }
                    catch (Exception ex)
                    {
                        string msg;
                        if (ex is OutputDeviceException)
                        {
                            string exStr = string.IsNullOrWhiteSpace(ex.Message) ? "" : " " + ex.Message;
                            msg = "Could not connect to MIDI device." + exStr;
                        }
                        else
                        {
                            msg = "Could not connect to MIDI device.\nPlease select another device to enable playback";
                        }
                        OnError(notifyOnError, ex, msg, JavaLoadedStatus.FlawedDevice, true);
                        aTestStopMeDebugging = true;
                    }
                }
            }

            DisposeOldTimer();

            return !aTestStopMeDebugging;
        }
        /// <summary>
        /// Adds addToStatus to deviceStat, logs asynchronously, stops any playback and, when asked
        /// and a document is open, shows msg. The message is shown directly when the call is
        /// already on the UI thread and is posted through BeginInvoke otherwise. Every exception
        /// inside is swallowed.
        /// </summary>
        private void OnError(bool notifyOnError, Exception ex, string msg, JavaLoadedStatus addToStatus, bool sendError)
        {
            lock (this)
            {
                try
                {
                    //alter device listing
                    deviceStat |= addToStatus;

                    errorLogger.LogError_NonFatal_Async(ex, sendError, msgOverrideOrNull: msg);

                    if (IsPlaying)
                    {
                        //stop
                        Stop(true);
                    }

                    //notify user
                    if (notifyOnError && Session.SessionCurrent != null && Session.SessionCurrent.Doc != null)
                    {//display msg
                        if (MainControl.mc == null || !MainControl.mc.CheckAccess())
                        {
                            Action a = new Action(() => ChildWindowHelper.ShowMessageWindow("MIDI", msg));
                            BeginInvoke(a);
                        }
                        else
                        {
                            ChildWindowHelper.ShowMessageWindow("MIDI", msg);
                        }
                    }
                }
                catch
                { }
            }
        }
        /// <summary>
        /// Returns false only when Dispose threw; it leaves outDevice set, and the caller nulls it.
        /// </summary>
        private bool SetOutputDevice_DisposeDevice()
        {
            lock (this)
            {
                //dispose Output Device
                if (outDevice != null)
                {
                    try
                    {
                        outDevice.Dispose();
                    }
                    catch (Exception ex)
                    {
                        errorLogger.LogError_NonFatal(ex, false, false);
                        return false;
                    }
                }
            }
            return true;
        }

        //Manipulate State
        public void RefreshMIDIState()
        {
            // Replaces every flag, so ConnectionGood, FlawedDevice and ConnectionFailed are all
            // dropped even while outDevice stays open; RefreshDevices reconnects afterwards.
            lock (this)
            {
                deviceStat = JavaLoadedStatus.None;

                if (OutputDevice.DeviceCount == 0)
                {
                    deviceStat |= JavaLoadedStatus.NoMidiDevices;
                }
                else
                {
                    deviceStat &= ~JavaLoadedStatus.NoMidiDevices;
                }
                //
                deviceStat |= JavaLoadedStatus.Initialized;
            }
        }

        //Notify
        public void RefreshDevices(bool notifyuserOfResult)
        {
            // Re-reads state, disconnects, rebuilds the name list, raises AvailableDevicesChanged
            // and connects to device 0 when any exist. With notifyuserOfResult set, the user sees
            // a success or failure message.
            lock (this)
            {
                RefreshMIDIState();

                //return if MIDI not connected 
                if (notifyuserOfResult)
                {
                    if (!NotifyUserIfJavascriptConnFailedOrBrowserDumb(false, true, false))
                    {
                        return;
                    }
                }

                string resultMsg;

                try
                {
                    // Index -1 disposes the open device and leaves ConnectedDeviceIndex at -1
                    // before the list is rebuilt.
                    ConnectToMidiDevice(-1, false);
                    devices.Clear();

                    // Set first and cleared as soon as one name is added, so a count of 0 leaves
                    // the flag set.
                    deviceStat |= JavaLoadedStatus.NoMidiDevices;

                    // The device count is read once into i before the loop starts.
                    for (int i = OutputDevice.DeviceCount, j = 0; j < i; j++)
                    {
                        devices.Add(OutputDevice.GetDeviceCapabilities(j).name);
                        deviceStat &= ~JavaLoadedStatus.NoMidiDevices;
                    }

                    if (AvailableDevicesChanged != null) AvailableDevicesChanged(this, null);
                    if (devices.Any())
                    {
                        ConnectToMidiDevice(0, notifyuserOfResult);
                    }

                    resultMsg = "MIDI devices were refreshed";
                }
                catch (Exception ex)
                {
                    // Only a DeviceException adds its error code to the logged text.
                    string exStr = ex is Sanford.Multimedia.DeviceException ? "Error code:" + (ex as Sanford.Multimedia.DeviceException).ErrorCode.ToString() : "";
                    resultMsg = "Could not refresh MIDI devices";

                    //handle specific exceptions
                    if (ex is OutputDeviceException)
                    {
                        resultMsg += "\n" + GenMethods.NullToEmptyString(ex.Message);
                    }

                    // The log records what the user was told, or that no message was shown.
                    exStr += "\nUser told: " + (notifyuserOfResult ? resultMsg : "Nothing! Notification was off (probably loading)");
                    errorLogger.LogError_NonFatal_Async(ex, true, exStr);
                }

                //notify user
                if (notifyuserOfResult)
                {
                    var aTestStopMeDebugging = new MessageWindow("MIDI", resultMsg);
                    ChildWindowHelper.Show(aTestStopMeDebugging, "RefreshDevices");
                }
            }
        }

        //Setup2
        public void SetUp2()
        {
            // initialSetup true hides every message except the no-devices one.
            NotifyUserIfJavascriptConnFailedOrBrowserDumb(true, true, false);
        }
        /// <summary>
        /// Returns true when deviceStat allows MIDI use. Cases are tried in order: no devices,
        /// flawed device, not connected (only when checkIsConnected), connection failed, then any
        /// other unexpected flag mix. The first match decides the result. Messages appear only when
        /// notifyUser is set; initialSetup hides all except no-devices.
        /// </summary>
        private bool NotifyUserIfJavascriptConnFailedOrBrowserDumb(bool initialSetup, bool notifyUser, bool checkIsConnected)
        {
            lock (this)
            {
                MessageWindow msg = null;
                bool testStopHereDebugging = true;

                // Initializes lazily, so the first call works even if Setup never ran.
                if (!deviceStat.HasFlag(JavaLoadedStatus.Initialized))
                {
                    RefreshMIDIState();
                }

                if (deviceStat.HasFlag(JavaLoadedStatus.NoMidiDevices))
                {
                    msg = new MessageWindow("MIDI not available", "No MIDI devices were found on, or attached to, your computer");
                    testStopHereDebugging = false;
                }
                else if (deviceStat.HasFlag(JavaLoadedStatus.FlawedDevice))
                {
                    testStopHereDebugging = false;
                    if (!initialSetup)
                    {
                        msg = new MessageWindow("MIDI", "Could not connect to MIDI device.\nPlease select another device to enable playback");
                    }
                }
                else if (checkIsConnected && !deviceStat.HasFlag(JavaLoadedStatus.ConnectionGood))
                {
                    testStopHereDebugging = false;
                    if (!initialSetup)
                    {
                        msg = new MessageWindow("No MIDI device output connection", "No MIDI device is selected for playback. Connect to a MIDI device to enable playback");
                    }
                }
                else if (deviceStat.HasFlag(JavaLoadedStatus.ConnectionFailed))
                {
                    testStopHereDebugging = false;
                    if (!initialSetup)
                    {
                        msg = new MessageWindow("MIDI", "MIDI device is disconnected or malfunctioning.\nRefresh devices and try again");
                    }
                }
                else 
                {
                    // With checkIsConnected the flags must be exactly Initialized and
                    // ConnectionGood. Without it, ConnectionGood is OR-ed in before comparing, so
                    // being disconnected is not held against the state. During initial setup this
                    // case still returns true.
                    if (
                        (checkIsConnected && deviceStat != (JavaLoadedStatus.Initialized | JavaLoadedStatus.ConnectionGood)) ||
                        (!checkIsConnected && ((int)deviceStat | (int)JavaLoadedStatus.ConnectionGood) != ((int)JavaLoadedStatus.Initialized + (int)JavaLoadedStatus.ConnectionGood))
                       )
                    {
                        if (!initialSetup)
                        {
                            testStopHereDebugging = false;
                            msg = new MessageWindow("MIDI not available", "MIDI playback is not available");
                        }
                    }
                }

                //display
                if (msg != null & notifyUser)
                {
                    ChildWindowHelper.Show(msg, "NotifyUserIfJavascriptConnFailedOrBrowserDumb");
                }
                return testStopHereDebugging;
            }
        }

        //Toggle
        public void TogglePlay(Location_Doc_Short playFromHere, int repeatNoTimes, int endBarNoExclusive, bool playingForRecordingPurposes)
        {
            // Recording is rejected with an exception before any lock or state change.
            if (playingForRecordingPurposes)
            {//lite version has no recording
                throw new ArgumentException("No recording in lite version");
            }

            // Stops when playing, otherwise starts from playFromHere. Both happen under the
            // instance lock, so a tick cannot run in between.
            lock (this)
            {
                //Toggle
                if (_isPlaying)
                {
                    Stop(true);
                }
                else
                {
                    Play(playFromHere, repeatNoTimes, endBarNoExclusive, playingForRecordingPurposes);
                }
            }
        }
        /// <summary>
        /// Stops any playback while keeping the timer, makes sure a timer exists, checks for a live
        /// connection and resets the queue. It then builds one PlayWriter per voice, buffers up to
        /// two bars, marks playing and sends the first messages through Timer_Completed.
        /// </summary>
        private void Play(Location_Doc_Short startFrom, int noRepeats, int endBarNoExclusive, bool playingForRecordingPurposes)
        {
            if (playingForRecordingPurposes)
            {//Lite version has no recording
                throw new ArgumentException("No recording in lite version");
            }

            lock (this)
            {
                // Any nonzero repeat count, negative ones included, makes the writers loop.
                bool playbackWillLoop = noRepeats != 0; ;

                try
                {
                    //start by stopping player
                    Stop(false);

                    // Connecting disposes the timer, so one may have to be created here.
                    CreateNewTimer();

                    //notify if failed
                    if (!NotifyUserIfJavascriptConnFailedOrBrowserDumb(false, true, true))
                    {
                        return;
                    }

                    //reset message queue
                    lock (messageQueue)
                    {
                        // A new queue instance replaces the old one instead of clearing it.
                        messageQueue = new Queue<MessagePlus<ChannelMessage>>();
                    }

                    //add event
                    timer.Tick -= Timer_Completed;
                    // Removing before adding keeps exactly one handler attached, since
                    // CreateNewTimer may have added one already.
                    timer.Tick += Timer_Completed;

                    repeatNoTimes = noRepeats;

                    //maps - main thread...........................................
                    //setup play writer
                    Play_GetMaps(startFrom, endBarNoExclusive, !playingForRecordingPurposes, playbackWillLoop, out Voice[] v, out List<int> repeatsMap, out SortedDictionary<float, int> tempoMap);
                    //read sets
                    lock (pw)
                    {
                        // Writers from an earlier run are dropped before new ones are built.
                        pw.Clear();

                        for (int i = 0; i < v.Length; i++)
                        {
                            // Every writer shares the same tempo and repeats maps and starts from
                            // the same beat.
                            var temp = new PlayWriter(v[i], tempoMap, repeatsMap, startFrom.ActualBeat, playbackWillLoop);

                            temp.PrepareForWriting();

                            pw.Add(temp);
                        }

                        //>>>>>Did read
                        for (int i = 0; playback_barsBuffered < 2 && i < 2; i++)
                        {
                            // Runs at most twice and stops early once two bars are counted; each
                            // BufferPlayBack may recurse to write more bars.
                            BufferPlayBack(pw);
                        }
                    }
                    //.............................................

                    //set UI status and play
                    _isPlaying = true;

                    ModeManager.SetMode(ProgMode.Playing);

                    FirePlayingChangedEvent_Async();

                    // Timer_Completed only queues the tick to the pool, so that work waits on this
                    // lock until Play returns.
                    lock (this) Timer_Completed(this, null);
                }
                catch (Exception ex)
                {
                    // Any failure while starting stops playback, disposes the timer and is logged.
                    Stop(true);
                    errorLogger.LogError_NonFatal(ex, false);
                }
            }
        }
        /// <summary>
        /// Uses only the first tempo in the map, and truncates the milliseconds to int.
        /// </summary>
        private TimeSpan MetronomePrep_BeatToTimespan(float time, SortedDictionary<float, int> tempoMap)
        {
            var aTestStopMeDebugging = new TimeSpan(0, 0, 0, 0, (int)TrackWriter_Base.BeatsToMilliseconds(time, tempoMap.First().Value));
            return aTestStopMeDebugging;
        }
        /// <summary>
        /// Reads the current session's loaded section. The repeats map comes from the first voice
        /// between the start bar and endBarNoExclusive. The tempo map is offset by the negative
        /// start beat, so starting at beat 8 passes -8.
        /// </summary>
        internal static void Play_GetMaps(Location_Doc_Short startFrom, int endBarNoExclusive, bool repeatsAllowed, bool playbackWillLoop, out Voice[] v, out List<int> repeatsMap, out SortedDictionary<float, int> tempoMap)
        {
            var section = Session.SessionCurrent.LoadedSection;

            v = section.GetAllVoices();

            repeatsMap = TrackWriter_Base.GenerateMap_Repeats(v[0], startFrom.barNum, endBarNoExclusive, repeatsAllowed);
            tempoMap = TrackWriter_Base.GenerateMap_Tempo(repeatsMap, section, true, -startFrom.ActualBeat, playbackWillLoop);
        }
        /// <summary>
        /// Raises PlayingChanged on the dispatcher under the instance lock; the async result is
        /// discarded.
        /// </summary>
        private void FirePlayingChangedEvent_Async()
        {
            Action a = new Action(() =>
            {
                lock (this)
                {
                    if (PlayingChanged != null)
                    {
                        PlayingChanged(this, null);
                    }
                }
            });

            var t = BeginInvoke(a);
        }

        //MIDI Playback........................................
        private bool playback_bufferThreadBusy;
        /// <summary>
        /// The busy flag is set under the lock before queuing, so the next tick waits in
        /// Timer_Completed_Sub_WaitForBufferToComplete until the refill has run.
        /// </summary>
        private void BufferPlayBack_BGThread_CueToExecute()
        {
            lock (this)
            {
                playback_bufferThreadBusy = true;
                System.Threading.ThreadPool.QueueUserWorkItem(o => BufferPlayBack_BGThread());
            }
        }
        /// <summary>
        /// Runs on a pool thread. The busy flag is cleared in finally, even after an error or an
        /// early return.
        /// </summary>
        private void BufferPlayBack_BGThread()
        {
            lock (this)
            {
                try
                {
                    // Stop clears both the busy flag and _isPlaying, so a refill queued just
                    // before a stop does nothing.
                    if (!playback_bufferThreadBusy && !_isPlaying)
                    {
                        return;
                    }

                    lock (pw)
                    {
                        BufferPlayBack(pw);
                    }
                }
                catch (Exception ex)
                {
                    Stop(true);
                    errorLogger.LogError_NonFatal(ex, false);
                }
                finally
                {
                    playback_bufferThreadBusy = false;
                }
            }
        }
        /// <summary>
        /// Bars buffered ahead of playback. Play fills it to two, ticks lower it at bar crossings
        /// and ask for a refill below two, and Stop resets it to 0.
        /// </summary>
        private int playback_barsBuffered = 0;
        /// <summary>
        /// Writes the next bar from every writer, merges the results with the pending queue, sorts
        /// by Compare and rebuilds the queue. It recurses while the queue's end time did not
        /// advance and some writer still has bars.
        /// </summary>
        private void BufferPlayBack(List<PlayWriter> pws)
        {
            var allMessages = new List<MessagePlus<ChannelMessage>>();
            bool wasBarWritten = false;
            // Worked out before the writers run: the first writer is exhausted and repeats remain,
            // so this pass rewinds and one repeat is used up.
            bool rewinding = repeatNoTimes != 0 && pws.Any() && !pws[0].BarsLeftToWrite();

            for (int i = 0; i < pws.Count; i++)
            {
                PlayWriter temp = pws[i];

                List<MessagePlus<ChannelMessage>> messages, metronomeMessagesOnly;

                // wasBarWritten is overwritten on each pass, so it keeps the last writer's result.
                BufferPlayBack_Sub(temp, i == 0, out wasBarWritten, out messages, out metronomeMessagesOnly);

                allMessages.AddRange(messages);
            }

            if (rewinding)
            {
                repeatNoTimes--;
            }

            if (wasBarWritten)
            {
                lock (this)
                {
                    playback_barsBuffered++;
                }
            }

            bool addMessagesToMasterQueue = false;

            if (allMessages.Any())
            {
                lock (messageQueue)
                {
                    // The old last message is captured before clearing, to tell afterwards whether
                    // the queue grew later in time.
                    var masterLast = messageQueue.Any() ? messageQueue.Last() : null;

                    // Pending messages are put in front, then everything is sorted again, so new
                    // bars interleave correctly with what was already queued.
                    allMessages.InsertRange(0, messageQueue);
                    messageQueue.Clear();

                    allMessages.Sort((a, b) => Compare(a, b));

                    foreach (var kvp in allMessages)
                    {
                        QueueMessage_NotLocked(kvp);
                    }

                    addMessagesToMasterQueue = (masterLast == null && messageQueue.Any()) || messageQueue.Last().Time > masterLast.Time;
                }
            }

            // A bar that produced no later messages, for example a bar of rests, leads straight to
            // writing the next bar.
            if (!addMessagesToMasterQueue && pws.Any(a => a.BarsLeftToWrite()))
            {
                BufferPlayBack(pws);
            }
        }
        /// <summary>
        /// Rewinds an exhausted writer while repeats remain, then writes one bar. anyBarsBuffered
        /// is false when the writer had nothing left.
        /// </summary>
        private void BufferPlayBack_Sub(PlayWriter pws, bool thisIsFirstPlayWriter, out bool anyBarsBuffered, out List<MessagePlus<ChannelMessage>> messages, out List<MessagePlus<ChannelMessage>> metronomeMessagesOnly)
        {
            //rewind 
            if (!pws.BarsLeftToWrite() && repeatNoTimes != 0)
            {
                pws.Rewind();
            }

            messages = new List<MessagePlus<ChannelMessage>>();
            metronomeMessagesOnly = new List<MessagePlus<ChannelMessage>>();

            //Bar preparation
            if (pws.BarsLeftToWrite())
            {//messages: out = array of sorted cm_pairs, containing all messages 
                //metroMessagesOnly: out - a subset of messages
                pws.WriteNextBar(thisIsFirstPlayWriter, out messages, out metronomeMessagesOnly);
                anyBarsBuffered = true;
            }
            else
            {
                anyBarsBuffered = false;
            }
        }

        //Stop
        internal int Compare<T, U>(MessagePlus<T> t1, MessagePlus<U> t2) where T : MidiMessage_Base where U : MidiMessage_Base
        {
            // Orders by Time and breaks ties by the message's SubSortOrder. At the same time, an
            // entry with a message comes before one with a null Msg, which returns -1, and two
            // null Msgs count as equal.
            int sortOrderAsBytes = t1.Time.CompareTo(t2.Time);

            if (sortOrderAsBytes == 0)
            {
                if (t1.Msg == null && t2.Msg == null)
                {
                    sortOrderAsBytes = 0;
                }

                else if (t1.Msg != null && t2.Msg != null)
                {
                    sortOrderAsBytes = t1.Msg.SubSortOrder.CompareTo(t2.Msg.SubSortOrder);
                }

                //which is null?

                else if (t1.Msg != null && t2.Msg == null)
                {
                    sortOrderAsBytes = -1;
                }

                else
                {
                    sortOrderAsBytes = 1;
                }
            }

            return sortOrderAsBytes;
        }
        /// <summary>
        /// Does nothing when not playing; otherwise stops and disposes the timer.
        /// </summary>
        public void StopIfPlaying()
        {
            lock (this)
            {
                if (_isPlaying)
                {
                    Stop(true);
                }
            }
        }
        /// <summary>
        /// Halts the timer, sends note-offs still waiting in the queue and a pedal-off per writer,
        /// resets the buffering counters and the played stack, and raises PlayingChanged.
        /// destroyTimer false, as used by Play, keeps the timer. The finally block always sets
        /// ViewingClosed, directly on the UI thread or posted from other threads.
        /// </summary>
        private void Stop(bool destroyTimer)
        {
            lock (this)
            {
                try
                {
                    //stop timer
                    try
                    {
                        if (timer != null)
                        {
                            timer.Stop();
                        }
                    }
                    catch
                    {
                    }

                    //write "Off" either by flushing messageQueue and sending MessagePlus.M.MIDI_Message messages that have M_Off, 
                    //play this bar: write "Off" command for Pedal
                    if (!deviceStat.HasFlag(JavaLoadedStatus.ConnectionFailed))
                    {
                        try
                        {
                            lock (messageQueue)
                            {
                                // Only note-off entries are sent; the rest stay in the queue until
                                // the next Play replaces it.
                                messageQueue.Where(a => a.Msg != null && a.Msg?.CommandIsNoteOff == true).ForEach(a => SendMidiMessage(a.Msg));
                            }
                        }
                        catch
                        {
                        }

                        try
                        {
                            if (pw.Any())
                            {
                                foreach (var v in pw)
                                {
                                    SendMidiMessage(v.CreatePedalOffMessage());
                                }
                            }
                        }
                        catch
                        {

                        }
                    }

                    // Clearing the busy flag lets a queued background refill return early.
                    playback_bufferThreadBusy = false;
                    playback_barsBuffered = 0;

                    barAndBeatsPlayed.Clear();

                    //fin
                    _isPlaying = false;

                    if (destroyTimer) DisposeOldTimer();

                    FirePlayingChangedEvent_Async();
                }
                catch (Exception ex)
                {
                    errorLogger.LogError_NonFatal(ex, false);
                }
                finally
                {
                    if (MainControl.mc == null || !MainControl.mc.CheckAccess())
                    {
                        Action a = new Action(() => ModeManager.SetMode(ProgMode.ViewingClosed));
                        BeginInvoke(a);
                    }
                    else
                    {
                        ModeManager.SetMode(ProgMode.ViewingClosed);
                    }
                }
            }
        }
        /// <summary>
        /// Records when the tick fired and hands the work to a pool thread, so sending and locking
        /// do not run on the timer's thread.
        /// </summary>
        private void Timer_Completed(object sender, EventArgs e)
        {
            DateTime dt = DateTime.Now;
            System.Threading.ThreadPool.QueueUserWorkItem(o => Timer_Completed_Sub(dt));
        }
        /// <summary>
        /// Waits for any pending refill, dequeues every message sharing the head's time, sends
        /// them, reports position to the UI, handles bar crossing and rearms the timer for the next
        /// message, or stops when the queue is empty.
        /// </summary>
        private void Timer_Completed_Sub(DateTime dt)
        {
            // Runs before taking the lock for the tick.
            Timer_Completed_Sub_WaitForBufferToComplete();

            lock (this)
            {
                try
                {
                    if (!_isPlaying)
                    {
                        return;
                    }

                    //iterate through timer queue until there are no messages in queue, 
                    //or the message at the top is found to be at a different time than
                    //  the first queued message dequeued at the start
                    var got = new List<MessagePlus<ChannelMessage>>();

                    MessagePlus<ChannelMessage> nextToPlay;
                    bool anyNext=false;
                    bool nextTimeMatchesFirst = false;
                    lock (messageQueue)
                    {
                        if (messageQueue.Any())
                        {
                            TimeSpan t;
                            // For queued times 0, 0 and 250 ms, two messages are dequeued and
                            // nextToPlay is the 250 ms one.
                            do
                            {
                                got.Add(messageQueue.Dequeue());
                                anyNext = messageQueue.Any();
                                nextToPlay = anyNext ? messageQueue.Peek() : null;
                                if (!anyNext) break;
                                t = nextToPlay.Time;
                            }
                            while (t.Equals(got[0].Time));

                            if (anyNext)
                            {
                                //test similarity of next time to time to play
                                lock (pw)
                                {
                                    // Bar starts from the first writer are used to tell whether
                                    // playback is moving into a new bar.
                                    var bars = pw[0].BeatsOfNextBars;

                                    // Counts as a bar crossing when the next message sits at a
                                    // listed bar start, falls after a different bar start than the
                                    // first sent message, or lies before it, as after a repeat
                                    // jumps back.
                                    nextTimeMatchesFirst = (bars.Contains(nextToPlay.pos) || bars.IndexOf_Last(a => a.BeatSmallerThanOrEqual(got[0].pos)) != bars.IndexOf_Last(a => a.BeatSmallerThanOrEqual(nextToPlay.pos)) || nextToPlay.pos.BeatSmallerThan(got[0].pos));
                                }
                            }
                        }
                        else
                        {
                            anyNext = false;
                            nextToPlay = null;
                        }
                    }


                    //write messages - Midi Out
                    foreach (MessagePlus<ChannelMessage> i in got)
                    {
                        if (i.Msg != null)
                        {
                            // The rest of the group is dropped at the first failed send.
                            if (!SendMidiMessage(i.Msg)) break;
                        }
                    }

                    // A failed send can stop playback through OnError, so this is checked again
                    // before going on.
                    if (!IsPlaying)
                    {//done
                        return;
                    }

                    //Notify MainControl of playback changed over.................
                    Time_Complete_NotifyMC(got.ToArray(), dt);
                    //...................

                    if (anyNext)
                    {
                        if (nextTimeMatchesFirst)
                        {
                            // A bar was used up, so another one is asked for when fewer than two
                            // remain.
                            playback_barsBuffered--;

                            if (playback_barsBuffered < 2)
                            {
                                BufferPlayBack_BGThread_CueToExecute();
                            }
                        }

                        // The period is the gap to the next group; with the example above, 250 - 0
                        // gives 250 ms.
                        var aTestStopMeDebugging = nextToPlay.Time - got[0].Time;
                        timer.Period = (int)aTestStopMeDebugging.TotalMilliseconds;
                        timer.Start();
                    }
                    else
                    {//none left
                        // Nothing is left to play, so playback ends here.
                        Stop(true);
                    }
                }
                catch (Exception ex)
                {
                    Stop(true);
                    errorLogger.LogError_NonFatal(ex, false);
                }
            }
        }
        /// <summary>
        /// Checks the busy flag up to 101 times, sleeping 50 ms between checks (about five
        /// seconds), then stops playback and logs if the refill is still busy.
        /// </summary>
        private void Timer_Completed_Sub_WaitForBufferToComplete()
        {
            for (int i = 0; ; i++)
            {
                lock (this)
                {
                    if (i > 100)
                    {//too frustrated, too tired 
                        Stop(true);
                        errorLogger.LogError_NonFatal(null, false, false, msgOverrideOrNull: "waiting on Bg thread exceeded max duration to wait");
                        break;
                    }

                    if (playback_bufferThreadBusy)
                    {
                        //wait while writing: slow because it's on a timer
                        System.Threading.Thread.Sleep(50);
                        continue;
                    }
                }
                break;
            }
        }
        /// <summary>
        /// From the sent group, keeps entries whose M is set and is not a Notehead_Grace and whose
        /// Msg is null or a note on or off. It takes the last one, works out its bar number and
        /// remaining beats, pushes them to barAndBeatsPlayed and posts the bar and beat callbacks
        /// to the dispatcher.
        /// </summary>
        private void Time_Complete_NotifyMC(MessagePlus<ChannelMessage>[] got, DateTime dt)
        {
            //only do for notes, and the last one
            var barOffsetsForFirstMessage = got.Where(a => a.M != null && !(a.M is Notehead_Grace) && (a.Msg == null || (a.Msg.Command == ChannelCommand.NoteOn || a.Msg.Command == ChannelCommand.NoteOff))).ToArray();

            if (barOffsetsForFirstMessage.Any())
            {
                var last = barOffsetsForFirstMessage.Last();
                var voice = last.M.ParentBar;
                var startPos = new Location_Doc_Short(last.M).ActualBeat;

                Bar temp;
                float remainder;
                voice.IncrementNumberOfBeats(startPos, last.pos_Since_M, false, out temp, out remainder);
                var barN = temp.BarNumber;

                barAndBeatsPlayed.Push(new Tuple<int, float>(barN, remainder));

                Action<float, DateTime> a = new Action<float, DateTime>((timingSinceStartOfPiece, timeOfCall) =>
                {
                    lock (this)
                    {
                        MainControl.mc.PlaybackMode_SetCurrOver_BarCallback();
                        MainControl.mc.PlaybackMode_SetCurrOver_BeatCallback();
                    }
                });

                // The position and tick time are passed as arguments, but the posted lambda does
                // not use them.
                BeginInvoke(a, new object[] { last.pos, dt });
            }
        }
        /// <summary>
        /// Callers must already hold the messageQueue lock.
        /// </summary>
        internal void QueueMessage_NotLocked(MessagePlus<ChannelMessage> cm)
        {
            messageQueue.Enqueue(cm);
        }
        /// <summary>
        /// Returns null when nothing is recorded or playback has stopped. Peek returns the latest
        /// pair; otherwise the latest is popped and all older pairs are dropped.
        /// </summary>
        internal Tuple<int, float> GetMostRecentPlaybackOver(bool peekTruePopAndClearFalse)
        {
            lock (this)
            {
                if (barAndBeatsPlayed.Any())
                {
                    if (!_isPlaying) return null;

                    if (peekTruePopAndClearFalse)
                    {
                        return barAndBeatsPlayed.Peek();
                    }
                    else
                    {
                        var temp = barAndBeatsPlayed.Pop();
                        barAndBeatsPlayed.Clear();

                        return temp;
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// Checks the connection on every send without notifying the user. A failure is logged and
        /// returns false but does not change deviceStat.
        /// </summary>
        internal bool SendMidiMessage(ShortMessage sm)
        {
            try
            {
                lock (this)
                {
                    if (NotifyUserIfJavascriptConnFailedOrBrowserDumb(false, false, true))
                    {
                        outDevice.Send(sm.Message, true);
                        return true;
                    }

                    return false;
                }
            }
            catch (Exception ex)
            {
                errorLogger.LogError_NonFatal(ex, false, false);
                return false;
            }
        }
        /// <summary>
        /// On a send exception, OnError marks ConnectionFailed, stops playback and shows a message
        /// only while playing. The flag is then removed at once, so it lasts only through that
        /// handling, including the Stop inside it, which skips the note-off flush.
        /// </summary>
        private bool SendMidiMessage(ChannelMessage cm)
        {
            lock (this)
            {
                try
                {
                    if (NotifyUserIfJavascriptConnFailedOrBrowserDumb(false, false, true))
                    {
                        outDevice.Send(cm);
                        return true;
                    }
                    return false;
                }
                catch (Exception ex)
                {
                    string msg;
                    if (ex is OutputDeviceException)
                    {
                        string exStr = string.IsNullOrWhiteSpace(ex.Message) ? "" : " " + ex.Message;
                        msg = "Sending MIDI data failed." + exStr;
                    }
                    else
                    {
                        msg = "Sending MIDI data failed.";
                    }

                    OnError(IsPlaying, ex, msg, JavaLoadedStatus.ConnectionFailed, false);
                    deviceStat &= ~JavaLoadedStatus.ConnectionFailed;
                }
            }
            return false;
        }
        /// <summary>
        /// Sends one note-on through the channel-message path after the connection check, notifying
        /// the user only when asked.
        /// </summary>
        public bool PlayClickTone(bool notifyUserOnFail)
        {
            lock (this)
            {
                if (NotifyUserIfJavascriptConnFailedOrBrowserDumb(false, notifyUserOnFail, true))
                {
                    ChannelMessage cm = new ChannelMessage(ChannelCommand.NoteOn, 9, 77, 100, true);
                    var result = SendMidiMessage(cm);
                    return result;
                }
                return false;
            }
        }
        //........................................................................

        //Destructor
        public void Dispose()
        {
            // Stops playback, then disconnects with -1; the disconnect is skipped when the state
            // check fails, for example when no devices exist.
            StopIfPlaying();
            ConnectToMidiDevice(-1, false);
        }

        //Assist....................
        //invoker
        private IAsyncResult BeginInvoke(Action act)
        {
            // Null args means the delegate is invoked with no arguments.
            return BeginInvoke(act, null);
        }
        //ISynchronizeInvoke
        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            // Posts to the WPF application dispatcher without waiting. The returned
            // MidiOutAsyncResult is not tied to that operation; only a throwing post changes its
            // flags.
            var aTestStopMeDebugging = new MidiOutAsyncResult();
            try
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(method, args);
            }
            catch
            {
                aTestStopMeDebugging.CompletedSynchronously = false;
                aTestStopMeDebugging.IsCompleted = false;
            }
            return aTestStopMeDebugging;
        }
        /// <summary>
        /// Returns true at once without waiting for any posted work.
        /// </summary>
        object ISynchronizeInvoke.EndInvoke(IAsyncResult result)
        {
            return true;
        }
        /// <summary>
        /// Returns true without calling the delegate.
        /// </summary>
        object ISynchronizeInvoke.Invoke(Delegate method, object[] args)
        {
            return true;
        }
        /// <summary>
        /// Always false, so callers using this interface call straight through rather than
        /// marshalling.
        /// </summary>
        bool ISynchronizeInvoke.InvokeRequired
        {
            get { return false; }
        }
    }
}
