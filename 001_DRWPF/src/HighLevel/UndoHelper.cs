/*
 * Keeps undo and redo history for the loaded document as static state. A cache tree,
 * undo_CachedStates, mirrors the document as document, section, musician, voice and bar nodes, and
 * only the bar leaves hold serialised bytes. It is refreshed after each completed recording and
 * each replay. A recording starts with StartUndoState or StartUndoState_HigherLevel and gathers
 * the cached pre-edit nodes of touched locations through AddToUndoState; CompleteUndoState then
 * refreshes the cache and queues those pre-edit streams as an UndoStep. Undo and Redo take a step,
 * save the current content of the same locations to the opposite buffer, then deserialise the
 * stored streams back into the document. Any exception goes to Reset, which wipes history and
 * makes public methods return early until NotifyAllSafeActionsCompleted rebuilds the cache.
 */
using DRWPF.ControlLibrary;
using DRWPF.SydeRio;
using DRWPF.WCF;
using ST.ControlLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ST.HighLevel;

namespace DRWPF.HighLevel
{
    public static class UndoHelper
    {
        #region Constructors
        /// <summary>
        /// Shuts the helper down: drops history and cache, raises start suppression so later starts
        /// are ignored, and sets isDisposed, which makes IgnorePublicMethods true from then on.
        /// isDisposed is set even when the cleanup throws, so a failed dispose still stops further
        /// work.
        /// </summary>
        public static void Dispose()
        {
            try
            {
                DisposeItems();
                AddSuppressListen();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError_NonFatal_Async_OBSELETE(ex, false, null);
            }

            isDisposed = true;
        }

        #endregion

        #region Undo Availability Properties
        /// <summary>
        /// Availability is judged by buffer length alone; PeekNextUndo and PeekNextRedo below call
        /// Peek with no length check of their own.
        /// </summary>
        public static bool UndoOperationsAvailable { get { return UndoRollbacks.Length > 0; } }
        public static bool RedoOperationsAvailable { get { return RedoRollbacks.Length > 0; } }
        /// <summary>
        /// Reports the MaxLevel of the UndoStep that Peek returns from each buffer.
        /// </summary>
        public static UndoLevel PeekNextUndo { get { return UndoRollbacks.Peek().MaxLevel; } }
        public static UndoLevel PeekNextRedo { get { return RedoRollbacks.Peek().MaxLevel; } }
        #endregion

        #region Properties
        /// <summary>
        /// A level set here wins over the level chosen by StartUndoState until CompleteUndoState or
        /// Reset clears it; CompleteUndoState first copies it into undoRecording_Level, so the step
        /// is queued at the override level.
        /// </summary>
        public static UndoLevel? UndoRecording_Override { get { return _undoRecording_Level_Override; } set { _undoRecording_Level_Override = value; } }
        private static UndoLevel UndoRecording_Level { get { return _undoRecording_Level_Override.HasValue ? _undoRecording_Level_Override.Value : undoRecording_Level; } }
        /// <summary>
        /// Recording counts as in progress whenever the effective level is not notUndoable; at
        /// notUndoable it falls back to undoRecording_suppressListen. Example:
        /// StartUndoState(notUndoable) leaves the level at notUndoable but sets that flag, so this
        /// reads true and StartUndoState_IfLegal starts nothing new for the rest of the action.
        /// </summary>
        public static bool Undo_RecordingATM { get { return UndoRecording_Level == UndoLevel.notUndoable ? undoRecording_suppressListen : true; } }
        #endregion

        #region Events
        /// <summary>
        /// Raised with null sender and null args by NotifyUndoListChanged whenever either buffer or
        /// the whole history changes.
        /// </summary>
        public static event EventHandler UndoOrRedoListChanged;
        #endregion

        #region Working Properties
        /// <summary>
        /// Resolved through the current session on every read rather than held, so it follows
        /// whichever serialiser the session now has.
        /// </summary>
        private static Deserialiser SModel { get { return Session.SessionCurrent.Serialiser.SModel; } }
        /// <summary>
        /// True only while UndoInner or Redo is applying a step; Undo and Redo return early while
        /// it is set, and NotifyDocUnloaded keeps the history while it is set.
        /// </summary>
        public static bool UndoOrRedoInProgress { get; private set; }


        #region Safety Stuff
        /// <summary>
        /// Set by Reset and cleared only by NotifyAllSafeActionsCompleted, which then rebuilds the
        /// cache.
        /// </summary>
        internal static bool ErrorOccurred { get; private set; }
        /// <summary>
        /// Entry points that test this return at once while disposed or after an error, so the
        /// cache wiped by Reset is not read until it is rebuilt.
        /// </summary>
        private static bool IgnorePublicMethods { get { return isDisposed || ErrorOccurred; } }
        #endregion
        #endregion

        #region Externally Invokable Inner Code
        /// <summary>
        /// Re-snapshots one location in the cache so it matches the document's current content. At
        /// vDocument the whole tree is rebuilt and the old root disposed; below that, the node is
        /// replaced in its parent's Children slot instead of being changed, so an UndoState already
        /// held in undoRecording_States keeps its pre-edit stream. Skipped while
        /// suppressUpdateUndoStates is set, and any failure goes to Reset.
        /// </summary>
        public static void UpdateUndoStates(UndoLevel level, LocationDoc_Doc loc)
        {
            if (IgnorePublicMethods || suppressUpdateUndoStates)
                return;

            try
            {
                if (level == UndoLevel.vDocument)
                {
                    if (undo_CachedStates != null)
                    {
                        undo_CachedStates.Dispose();
                    }
                    undo_CachedStates = GenerateUndoState(level, loc);
                }
                else
                {
                    // The parent is fetched at level + 1, the next value up in the enum. If
                    // currState is not among the parent's children, IndexOf gives -1, the
                    // assignment throws and the catch sends it to Reset.
                    UndoState currState = GetCachedState(loc, level);
                    UndoState parentState = GetCachedState(loc, level + 1);
                    int indexInParent = parentState.Children.IndexOf(currState);

                    parentState.Children[indexInParent] = GenerateUndoState(level, loc);
                }
            }
            catch (Exception ex)
            {
                Reset(ex);
            }
        }

        /// <summary>
        /// Builds a fresh cache subtree for one location by recursion: vDocument makes one child
        /// per section, vSection one per musician, vMuso2 one per voice, vMuso one per bar, and
        /// only vVoice leaves carry bytes, the serialised Bar. Example: 2 sections, each with 3
        /// musicians of 1 voice and 4 bars, give 1 root, 2 section nodes, 6 musician nodes, 6 voice
        /// nodes and 24 leaves with streams.
        /// </summary>
        private static UndoState GenerateUndoState(UndoLevel level, LocationDoc_Doc loc)
        {
            UndoState state;
            // Only the objects the level needs are looked up; each comparison leaves the deeper
            // references null, so a vSection call never indexes a musician, voice or bar.
            Section sCurr = level > UndoLevel.vSection ? null : Session.SessionCurrent.Doc.Sections[loc.SectionIndex];
            Musician_Silverlight mCurr = level > UndoLevel.vMuso2 ? null : sCurr.Music[loc.MusicianNumber];
            Voice V = level > UndoLevel.vMuso ? null : mCurr.Music[loc.VoiceIndex];
            Bar c = level == UndoLevel.vVoice ? V.Bars[loc.BarNumber] : null;

            switch (level)
            {
                case UndoLevel.vVoice: state = new UndoState { ms = SModel.Serialise(c) };
                    break;
                case UndoLevel.vMuso:
                    state = new UndoState();

                    for (int b = 0; b < V.Bars.Count; b++)
                    {
                        LocationDoc_Doc locBar = new LocationDoc_Doc { SectionIndex = loc.SectionIndex, MusicianNumber = loc.MusicianNumber, VoiceIndex = loc.VoiceIndex, BarNumber = b };
                        state.Children.Add(GenerateUndoState(UndoLevel.vVoice, locBar));
                    }
                    break;
                case UndoLevel.vMuso2:
                    state = new UndoState();

                    for (int b = 0; b < mCurr.Music.Count; b++)
                    {
                        LocationDoc_Doc locVoice = new LocationDoc_Doc { SectionIndex = loc.SectionIndex, MusicianNumber = loc.MusicianNumber, VoiceIndex = b };
                        state.Children.Add(GenerateUndoState(UndoLevel.vMuso, locVoice));
                    }
                    break;
                case UndoLevel.vSection:
                    state = new UndoState();

                    for (int b = 0; b < sCurr.Music.Count; b++)
                    {
                        LocationDoc_Doc locMuso = new LocationDoc_Doc
                        { SectionIndex = loc.SectionIndex, MusicianNumber = b };
                        state.Children.Add(GenerateUndoState(UndoLevel.vMuso2, locMuso));
                    }
                    break;
                case UndoLevel.vDocument:
                    //Debug code. 
                    try
                    {
                        if (Session.SessionCurrent.LoadedSection.GetLocationDoc_Doc().SectionIndex != loc.SectionIndex
                            && !Trace.Params.Ignore_3)
                            LogUndoErrorForUndoBugHunt("Expected that his would be passed the current loaded section BEFORE the section added or deleted", loc);
                    }
                    catch { };//ignore

                    // SectionLoaded keeps loc's section index, which can differ from the loaded
                    // section when StartUndoState_HigherLevel_Document passed an override.
                    state = new UndoState { SectionLoaded = loc.SectionIndex };

                    for (int b = 0; b < Session.SessionCurrent.Doc.Sections.Count; b++)
                    {
                        LocationDoc_Doc locSection = new LocationDoc_Doc { SectionIndex = b };
                        state.Children.Add(GenerateUndoState(UndoLevel.vSection, locSection));
                    }
                    break;
                case UndoLevel.vUserPrefSwitch:
                    //Debug code. 
                    try
                    {
                        if (Session.SessionCurrent.LoadedSection.GetLocationDoc_Doc().SectionIndex != loc.SectionIndex)
                            LogUndoErrorForUndoBugHunt("Expected that his would be passed the current loaded section BEFORE the loaded-section change", loc);
                    }
                    catch { };//ignore

                    // A section switch carries no bytes, only the section index it records.
                    state = new UndoState { SectionLoaded = loc.SectionIndex };
                    break;
                case UndoLevel.vDocSettings:
                    // Settings levels snapshot through SerialiseState, which serialises the live
                    // settings object and attaches the stream to a clone of the matching cached
                    // node.
                    state = SerialiseState(level, loc);
                    break;
                case UndoLevel.vControlSettings:
                    state = SerialiseState(level, loc);
                    break;
                default:
                    // An unknown level is logged and then built as a full document tree, so the
                    // caller still gets a state back.
                    LogUndoErrorForUndoBugHunt("Generate undo state: Type not supported in this version. ", level);
                    goto case UndoLevel.vDocument;
            }
            return state;
        }
        #endregion

        #region Undo Command Setup; Start
        /// <summary>
        /// Starts a manual whole-document recording at the loaded section;
        /// overrideLoadedSectionIndex swaps in another section index, so the recorded root and any
        /// later replay select that section instead of the one now loaded.
        /// </summary>
        public static void StartUndoState_HigherLevel_Document(SafeActionType sat_SpecifyToForceLog, int? overrideLoadedSectionIndex = null)
        {
            LocationDoc_Doc locDoc = Session.SessionCurrent.LoadedSection.GetLocationDoc_Doc();
            if (overrideLoadedSectionIndex.HasValue)
            {
                locDoc.SectionIndex = overrideLoadedSectionIndex.Value;
            }
            StartUndoState_HigherLevel(UndoLevel.vDocument, new LocationDoc_Doc[] { locDoc }, sat_SpecifyToForceLog);
        }

        public static void StartUndoState_HigherLevel_DocSettings(SafeActionType sat_SpecifyToForceLog)
        {
            StartUndoState_HigherLevel(UndoLevel.vDocSettings, new LocationDoc_Doc[] { Session.SessionCurrent.LoadedSection.GetLocationDoc_Doc() }, sat_SpecifyToForceLog);
        }

        public static void StartUndoState_HigherLevel_ControlSettings()
        {
            // Control-settings recordings always pass DuringUI_FiringEvent_Undoable as the type to
            // force-log.
            StartUndoState_HigherLevel(UndoLevel.vControlSettings,
                new LocationDoc_Doc[] { Session.SessionCurrent.LoadedSection.GetLocationDoc_Doc() }, SafeActionType.DuringUI_FiringEvent_Undoable);
        }


        public static void StartUndoState_HigherLevel_Section(Section sect, SafeActionType sat_SpecifyToForceLog)
        {
            StartUndoState_HigherLevel(UndoLevel.vSection, new LocationDoc_Doc[] { sect.GetLocationDoc_Doc() }, sat_SpecifyToForceLog);
        }

        public static void StartUndoState_HigherLevel_Muso(Musician_Silverlight muso, SafeActionType sat_SpecifyToForceLog)
        {
            StartUndoState_HigherLevel(UndoLevel.vMuso2, new LocationDoc_Doc[] { muso.GetLocationDoc_Doc() }, sat_SpecifyToForceLog);
        }

        public static void StartUndoState_HigherLevel_Voice(Voice V, SafeActionType sat_SpecifyToForceLog)
        {
            StartUndoState_HigherLevel(UndoLevel.vMuso, new LocationDoc_Doc[] { V.GetLocationDoc_Doc() }, sat_SpecifyToForceLog);
        }

        public static void StartUndoState_HigherLevel_AllVoices(SafeActionType sat_SpecifyToForceLog)
        {
            // Records every voice of every musician in the loaded section at vMuso level, one
            // location per voice, so undoing restores them all together.
            StartUndoState_HigherLevel(UndoLevel.vMuso, Session.SessionCurrent.LoadedSection.Music.SelectMany(a => a.Music).Select(a => a.GetLocationDoc_Doc()), sat_SpecifyToForceLog);
        }


        /// <summary>
        /// Opens a manual recording whose locations are all given up front. It starts or joins a
        /// recording through StartUndoState_IfLegal with no items, serialises each given location
        /// now at level ul, then turns listening off so AddToUndoState adds nothing more. With
        /// listening off, StartUndoState calls made by later edits keep ul as the recording level.
        /// </summary>
        public static void StartUndoState_HigherLevel(UndoLevel ul, IEnumerable<LocationDoc_Doc> Items2AddToUndo,
            SafeActionType sat_SpecifyToForceLog)
        {
            if (IgnorePublicMethods)
            {
                return;
            }

            try
            {
                // OfferExecuteBump runs before the suppression check, so it is offered even when
                // this start is ignored.
                Session.SessionCurrent.SafeActionHelper_SafetyNet.OfferExecuteBump(sat_SpecifyToForceLog);
                if (!undoStart_suppressListen.Suppress)
                {
                    //Begin user specified action
                    #region Debug Code
                    try
                    {
                        if (ul == UndoLevel.vVoice || ul == UndoLevel.notUndoable)
                            LogUndoErrorForUndoBugHunt("Expected: voice, musician or document level. USe the standard method", ul);
                        if (Items2AddToUndo == null || !Items2AddToUndo.Any())
                            LogUndoErrorForUndoBugHunt("No items specified. ALL affected items must be specified", Items2AddToUndo);
                    }
                    catch { };  //Ignore
                    #endregion

                    // resultOK is true only when no recording was running and this call started
                    // one; false means it joins a recording already in progress.
                    bool resultOK = StartUndoState_IfLegal(ul, new LocationDoc_Doc[] { },
                        false, sat_SpecifyToForceLog);
                    // A join is expected only when a vDocument start lands on a vControlSettings
                    // recording holding one state; that pair becomes the two-op control-settings
                    // step built in CompleteUndoState.
                    if (!resultOK && (ul != UndoLevel.vDocument
                        || undoRecording_States.Count != 1
                        || UndoRecording_Level != UndoLevel.vControlSettings))
                        LogUndoErrorForUndoBugHunt("Not started OK!", ul);
                    // A bar-level recording in progress is raised to the requested level; its bar
                    // entries give way to the higher-level snapshots taken below.
                    if (!resultOK && UndoRecording_Level == UndoLevel.vVoice && ul != UndoLevel.vVoice)
                    {
                        // Each recorded bar is refreshed in the cache before its entry is dropped;
                        // the cleared entries never reach CompleteUndoState's refresh, so without
                        // this their cache leaves would keep bytes from before the edits already
                        // made.
                        undoRecording_States.ForEach(a => UpdateUndoStates(UndoLevel.vVoice, a.Item2));
                        undoRecording_States.Clear();
                        undoRecording_Level = ul;
                    }

                    foreach (LocationDoc_Doc l in Items2AddToUndo)
                    {
                        #region Debug Code
                        try
                        {
                            if (l.SectionIndex != Session.SessionCurrent.LoadedSection.GetLocationDoc_Doc().SectionIndex)
                                LogUndoErrorForUndoBugHunt("Specified location to save undo is not in the loaded section", l);
                        }
                        catch { }; // Ignore
                        #endregion


                        // Each snapshot is the object's current serialised bytes, taken before the
                        // edit runs, paired with its location.
                        UndoState t = SerialiseState(ul, l);
                        undoRecording_States.Add(
                            new Tuple<UndoState, LocationDoc_Doc>(t, l)
                            );
                    }

                    //Now need to allow the update undo to know that I have added all the items
                    undoRecording_suppressListen = true;
                    // Together with undoRecording_suppressListen set just above, this makes
                    // AddToUndoState ignore listened changes and log any location missing from the
                    // manual list.
                    TRACE_ManualOnlyAdding = true;
                }
            }
            catch (Exception ex)
            {
                Reset(ex);
            }
        }

        /// <summary>
        /// Serialises the live object at location l for level ul and attaches the stream to the
        /// ShallowClone of the cached node at the same place. vUserPrefSwitch gets no stream;
        /// vVoice and notUndoable reach the final else and throw NotSupportedException.
        /// </summary>
        private static UndoState SerialiseState(UndoLevel ul, LocationDoc_Doc l)
        {
            MemoryStream ms;

            if (ul == UndoLevel.vDocument)
                ms = Serialisation.GetSaveFile(SModel);
            else if (ul == UndoLevel.vSection)
                ms = SModel.Serialise(Session.SessionCurrent.Doc.GetSection(l));
            else if (ul == UndoLevel.vMuso2)
                ms = SModel.Serialise(Session.SessionCurrent.Doc.GetMusician(l));
            else if (ul == UndoLevel.vMuso)
                ms = SModel.Serialise(Session.SessionCurrent.Doc.GetVoice(l));
            else if (ul == UndoLevel.vUserPrefSwitch)
                ms = null;
            else if (ul == UndoLevel.vDocSettings)
                ms = Session.SessionCurrent.Serialiser.SModel.Serialise(Session.SessionCurrent.Doc.S);
            else if (ul == UndoLevel.vControlSettings)
                ms = SModel.Serialise(ControlSettings.S);
            else throw new NotSupportedException();

            UndoState t = GetCachedState(l, ul).ShallowClone(ms);
            #region Debug Code
            try
            {
                if (ms != null && !ms.CanRead)
                    LogUndoErrorForUndoBugHunt("Something wrong with memory stream", ms);
            }
            catch { }; // Ignore
            #endregion

            return t;
        }

        /// <summary>
        /// Starts a recording only if none is running, then adds each location through
        /// AddToUndoState. Returns true only when this call started the recording, which
        /// StartUndoState_HigherLevel uses to tell a fresh start from a join; locations are added
        /// in both cases, so a caller inside a running recording still contributes them.
        /// </summary>
        public static bool StartUndoState_IfLegal(UndoLevel ul, IEnumerable<LocationDoc_Doc> Items2AddToUndo,
            bool automaticallyAddRelevantBars = false, SafeActionType? sat_SpecifyToForceLog = null)
        {
            if (IgnorePublicMethods)
            {
                return false;
            }

            try
            {
                Session.SessionCurrent.SafeActionHelper_SafetyNet.OfferExecuteBump(sat_SpecifyToForceLog ?? SafeActionType.OtherUIEvent_Undoable);

                bool wasGood = false;

                if (!undoStart_suppressListen.Suppress)
                {
                    //Begin user specified action
                    if (!Undo_RecordingATM)
                    {
                        wasGood = StartUndoState(ul, sat_SpecifyToForceLog);
                    }

                    Items2AddToUndo.ForEach(a => AddToUndoState(a, automaticallyAddRelevantBars));
                }
                return wasGood;
            }
            catch (Exception ex)
            {
                Reset(ex);
                return false;
            }
        }

        /// <summary>
        /// Begins a recording at level ul. At notUndoable, listening is switched off, so
        /// AddToUndoState ignores the rest of the action; any undoable level clears the redo
        /// buffer, since a new edit leaves nothing to redo. A recording opened by
        /// StartUndoState_HigherLevel keeps its own level.
        /// </summary>
        public static bool StartUndoState(UndoLevel ul, SafeActionType? sat_SpecifyToForceLog = null)
        {
            if (IgnorePublicMethods)
            {
                return false;
            }

            try
            {
                Session.SessionCurrent.SafeActionHelper_SafetyNet.OfferExecuteBump(sat_SpecifyToForceLog ?? SafeActionType.OtherUIEvent_Undoable);
                if (!undoStart_suppressListen.Suppress)
                {
                    #region Debug Code
                    try
                    {
                        if (Undo_RecordingATM)
                            LogUndoErrorForUndoBugHunt("Start Undo State: Undo state already recording", null);
                    }
                    catch { };//ignore
                    #endregion

                    // A recording opened with its items at a higher level (StartUndoState_HigherLevel:
                    // a voice, all voices, a section) keeps that level when the safe actions that
                    // follow start at their own, so each stream is read back at the level it was
                    // serialised at.
                    if (!undoRecording_suppressListen || undoRecording_Level == UndoLevel.notUndoable)
                        undoRecording_Level = ul;
                    if (UndoRecording_Level == UndoLevel.notUndoable)
                    {
                        undoRecording_suppressListen = true;
                    }
                    else
                    {
                        ClearRedos();
                    }

                    if (sat_SpecifyToForceLog.HasValue) //This is a specially added command
                    {
                        Session.SessionCurrent.SafeActionHelper_Global.ForceLogAction(sat_SpecifyToForceLog.Value);
                    }
                }
                // Returns true even when the start was suppressed; only an exception gives false.
                return true;
            }
            catch (Exception ex)
            {
                Reset(ex);
                return false;
            }


        }

        /// <summary>
        /// Empties the redo buffer and tells listeners; called by every undoable start and after
        /// UndoEmergency's rollback.
        /// </summary>
        internal static void ClearRedos()
        {
            RedoRollbacks.Clear();
            NotifyUndoListChanged();
        }

        public static void AddToUndoState(LocationDoc_Doc loc)
        {
            // The one-argument form always pulls in related bars at vVoice.
            AddToUndoState(loc, true);
        }
        /// <summary>
        /// Records the pre-edit cached node for loc at the current recording level, unless
        /// listening or starts are suppressed. Entries are compared by node reference, so several
        /// locations inside one recorded node give one entry: at vMuso, edits to bars 2 and 5 of
        /// one voice both resolve to that voice's node and add it once. At vVoice with
        /// automaticallyAddRelevantBars, related bars are added with the flag off, since
        /// GetRelatedBars already follows ties transitively.
        /// </summary>
        public static void AddToUndoState(LocationDoc_Doc loc, bool automaticallyAddRelevantBars)
        {
            if (IgnorePublicMethods)
            {
                return;
            }

            try
            {
                #region Debug Code
                try
                {
                    if (TRACE_ManualOnlyAdding
                        && !undoRecording_States.Any(a => a.Item2.Equals(loc, UndoRecording_Level))
                        )
                        LogUndoErrorForUndoBugHunt("Something has changed that wasn't specified at the start of the undo action; Manual only allowed to ensure items are not changed (this is a voice, muso or document procedure)", loc);
                }
                catch { };//ignore
                #endregion

                if (!undoRecording_suppressListen
                    && !undoStart_suppressListen.Suppress)
                {
                    #region Debug Code
                    try
                    {
                        if (UndoRecording_Level == UndoLevel.notUndoable)
                            LogUndoErrorForUndoBugHunt("NotUndoable specified but no undostate recording in progress", loc);
                    }
                    catch { };//ignore
                    #endregion
                    UndoState retrievedState = GetCachedState(loc, UndoRecording_Level);
                    if (!undoRecording_States.Any(a => a.Item1 == retrievedState))
                    {
                        #region Debug Code
                        try
                        {
                           if (TRACE_ManualOnlyAdding)
                                LogUndoErrorForUndoBugHunt("Manual only allowed to ensure items are not changed (this is a voice, muso or document procedure)", loc);
                           if (!retrievedState.ms.CanRead)
                                LogUndoErrorForUndoBugHunt("Something wrong with memory stream - disposed?", retrievedState.ms);
                        }
                        catch { };//ignore
                        #endregion

                        undoRecording_States.Add(
                            new Tuple<UndoState, LocationDoc_Doc>(retrievedState, loc)
                        );
                    }

                    if (automaticallyAddRelevantBars && UndoRecording_Level == UndoLevel.vVoice)
                    {
                        GetRelatedBars(new LocationDoc_Doc[] { loc }, UndoLevel.vVoice)
                            .ForEach(a => AddToUndoState(a.Item2, false));
                    }
                }
            }
            catch (Exception ex)
            {
                Reset(ex);
            }
        }

        public static void CompleteUndoState()
        {
            // Closes the current recording with logging allowed.
            CompleteUndoState(true);
        }

        /// <summary>
        /// Closes a recording. With entries it builds one UndoOperation per entry, refreshes the
        /// cache for each location, drops unchanged bars, adds related bars and queues an UndoStep;
        /// with none it queues nothing. Either way the recording state is reset, unless
        /// undo_suppressEnd is active, which returns before anything changes so a frozen recording
        /// stays open.
        /// </summary>
        private static void CompleteUndoState(bool allowLogUndo)
        {
            if (IgnorePublicMethods)
            {
                return;
            }

            try
            {
                if (undo_suppressEnd.Suppress)
                    return;

                // allowLogUndo false discards the recording without a step, and so does a
                // recording that gathered no entries, such as a notUndoable action with listening
                // off.
                bool wasGood = allowLogUndo //No point checking the irrelevant data because we don't care if it makes no changes
                                && undoRecording_States.Any();


                if (wasGood)
                {
                    // Fixes the effective level, override included, into undoRecording_Level
                    // before the override is cleared, so UndoRecording_Level reads the same for
                    // the rest of this method.
                    undoRecording_Level = UndoRecording_Level;
                    _undoRecording_Level_Override = null; //Does not persist... see doco
                    #region Debug Code
                    try
                    {
                        if (UndoRecording_Level == UndoLevel.notUndoable)
                            LogUndoErrorForUndoBugHunt("Recording level was 'not undoable' but we have recordings?", UndoRecording_Level);
                        if (UndoRecording_Level == UndoLevel.vUserPrefSwitch
                            || UndoRecording_Level == UndoLevel.vDocument
                            || UndoRecording_Level == UndoLevel.vDocSettings
                            )
                        {
                            if (undoRecording_States.Count != 1)
                                LogUndoErrorForUndoBugHunt("should have exactly only undo state", undoRecording_States);
                        }
                        else if (undoRecording_States.Any(a => a.Item1.ms == null))
                            LogUndoErrorForUndoBugHunt("Not all undo states recorded have an accompanying memory watsit", undoRecording_States);
                        else if (UndoRecording_Level == UndoLevel.vControlSettings && undoRecording_States.Count > 2)
                            LogUndoErrorForUndoBugHunt("Should be one item or 2 items where the second item is a document", undoRecording_States);



                        if (!UndoRecording_Level.IsNonDocumentUndoable())
                        {
                            int distinctCt = undoRecording_States.Select(a => a.Item2).Distinct().Count();
                            int expctCt = undoRecording_States.Count;
                            if (distinctCt < expctCt)
                                LogUndoErrorForUndoBugHunt("Duplicate items listed", UndoRecording_Level);
                        }
                    }
                    catch { };// ignore
                    #endregion
                    UndoOperation[] ops;

                    // The one mixed case: a control-settings recording joined by a document
                    // snapshot gives a vControlSettings op followed by a vDocument op, the order
                    // UndoRedo_Inner reads when it reloads the document from uos[1].
                    if (UndoRecording_Level == UndoLevel.vControlSettings && undoRecording_States.Count == 2)
                    {
                        ops = new UndoOperation[] { 
                            new UndoOperation(UndoLevel.vControlSettings, undoRecording_States[0]),
                            new UndoOperation(UndoLevel.vDocument, undoRecording_States[1])
                        };
                    }
                    else
                    {
                        ops = undoRecording_States.Select(a => new UndoOperation(UndoRecording_Level, a)).ToArray();
                    }

                    #region Debug Code

                    try
                    {
                        if (ops.Any(a => a.level > UndoRecording_Level) & UndoRecording_Level != UndoLevel.vDocument)
                            LogUndoErrorForUndoBugHunt("Complete undo state: one or more undos are at a higher level than the entire undorecording level", ops);
                        if (ops.Select(a => a.ms == null).Distinct().Count() > 1 || ops.Any(a => a == null))
                            LogUndoErrorForUndoBugHunt("POSSIBLE KNOWN ISSUE #8751. Complete undo state: Some undos have mem streams attached but others don't??", ops);
                        if (ops.Any(a => a.level == UndoLevel.notUndoable))
                            LogUndoErrorForUndoBugHunt("Possible cause of undo bugs found. An notundoable here used to be able to call updateundostates, which would put a bad entry into the undo cache... causing null exceptions, out of range exceptions etc etc", ops);
                    }
                    catch { };//ignore
                    #endregion

                    // Refreshing replaces the recorded nodes in the cache tree, so each op keeps
                    // its pre-edit stream while the cache now holds post-edit bytes. Levels above
                    // vDocument in the enum are not refreshed. If a refresh fails, Reset has
                    // already cleared everything and the method stops.
                    foreach (UndoOperation op in ops.Where(a => a.level <= UndoLevel.vDocument))
                    {
                        UpdateUndoStates(op.level, op.loc);
                        if (ErrorOccurred)
                            return;
                    }
                    if (UndoRecording_Level == UndoLevel.vVoice)
                    {
                        // Bars whose pre-edit bytes equal the freshly cached bytes were not
                        // changed and are dropped. Example: three bars recorded, one edited; two
                        // streams compare equal and one op remains, and if none remain no step is
                        // queued.
                        ops = ops.Where(a => !EntriesMatch(a.ms, GetCachedState(a.loc, UndoLevel.vVoice).ms)).ToArray();
                    }


                    if (ops.Any())
                    {
                        if (UndoRecording_Level == UndoLevel.vVoice)
                        {
                            // Related bars are found from the surviving bars only; their ops take
                            // the bytes still in the cache before the refresh on the following
                            // lines brings those leaves up to date.
                            List<Tuple<UndoState, LocationDoc_Doc>> relatedBars = GetRelatedBars(ops.Select(a => a.loc).ToArray(), UndoRecording_Level);
                            //Now add these to the ops
                            ops = ops.Concat(relatedBars.Select(a => new UndoOperation { level = UndoRecording_Level, loc = a.Item2, ms = a.Item1.ms })).ToArray();
                            // The ops keep the related bars' pre-edit bytes; their cache is brought up to date as the recorded bars' is.
                            relatedBars.ForEach(a => UpdateUndoStates(UndoRecording_Level, a.Item2));
                        }

                        // The step holds DeepClone copies of the ops and the action current in the
                        // global helper; SaveUndoRedo carries that action onto the matching redo
                        // or undo step.
                        UndoStep step = new UndoStep
                        {
                            ops = ops.Select(a => a.DeepClone()).ToArray(),
                            actPerformed = Session.SessionCurrent.SafeActionHelper_Global.CurrAction
                        };

                        UndoRollbacks.Enqueue(step);

                        Session.SessionCurrent.Serialiser.ChangesMadeSinceLastSave = true;
                    }
                }

                // Recording state is cleared whether or not a step was queued, so the next start
                // begins from notUndoable with listening on.
                undoRecording_Level = UndoLevel.notUndoable;
                _undoRecording_Level_Override = null; 
                undoRecording_suppressListen = false;
                undoRecording_States.Clear();
                TRACE_ManualOnlyAdding = false;

                if (wasGood)
                    NotifyUndoListChanged();
            }
            catch (Exception ex)
            {
                Reset(ex);
            }
        }

        /// <summary>
        /// Sends a non-fatal report through the registered error logger if there is one; any
        /// failure while logging is swallowed so it cannot raise into the undo code that called it.
        /// </summary>
        private static void LogUndoErrorForUndoBugHunt(string msg, [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes")] object extraInfo)
        {
            try
            {
                IErrorLogger e = RegisteredManagers.GetErrorLogger();
                e?.LogError_NonFatal_Async(null, false, msg + " Extra info given: " + GenMethods.NullToWordNull(extraInfo));
            }
            catch { } //If the death of error logger has caused us to get in to this method, don't recurse.
        }

        /// <summary>
        /// Finds bars tied to the given bars, transitively: processedAlready is a worklist that
        /// grows as bars are found, so each new bar is searched in turn. Ties are the parent bars
        /// of the parents of the bar's marks and the parent bars of the marks' mutual dependants,
        /// never the bar itself. Example: start with A; A ties to B, B to C; the loop visits A, B,
        /// C and returns B and C. Input bars are never returned, and levels other than vVoice give
        /// an empty list.
        /// </summary>
        private static List<Tuple<UndoState, LocationDoc_Doc>> GetRelatedBars(IEnumerable<LocationDoc_Doc> recItems, UndoLevel level)
        {
            List<Tuple<UndoState, LocationDoc_Doc>> barsToAddExtra = new List<Tuple<UndoState, LocationDoc_Doc>>();
            if (level == UndoLevel.vVoice)
            {
                List<LocationDoc_Doc> recItemsBack = new List<LocationDoc_Doc>();
                List<LocationDoc_Doc> processedAlready = recItems.ToList();
                for (int i = 0; i < processedAlready.Count; i++)
                {
                    Bar bar = Session.SessionCurrent.Doc.GetBar(processedAlready[i]);
                    IEnumerable<LocationDoc_Doc> spacersDone = bar.MyMarks.Marks.SelectMany(a => a.parents).Select(a => a.ParentBar)
                        .Where(a => a != bar).Select(a => a.GetLocationDoc_Doc());
                    IEnumerable<LocationDoc_Doc> lagnamesDone = bar.MyMarks.SelectMany(a => a.GetMutualAOIDependants_MarkType()).Where(a => a.ParentBar != null).Select(a => a.ParentBar).Where(a => a != bar).Select(a => a.GetLocationDoc_Doc());
                    IEnumerable<LocationDoc_Doc> distinct = spacersDone.Concat(lagnamesDone).Distinct().Where(a => !processedAlready.Any(c => c.Equals(a, UndoLevel.vVoice))); //Get rid of overlaps of completed and already occupied. Also remeber these are LOCATIONDOCS here, not bars.
                    recItemsBack.AddRange(distinct);
                    processedAlready.AddRange(distinct);
                }

                // Each found bar is paired with its cached vVoice node, which still holds the
                // bytes cached before any refresh that follows.
                IEnumerable<Tuple<UndoState, LocationDoc_Doc>> temp = recItemsBack.Distinct().Select(a => new Tuple<UndoState, LocationDoc_Doc>(GetCachedState(a, UndoLevel.vVoice), a));
                barsToAddExtra.AddRange(temp);
            }

            return barsToAddExtra;
        }

        /// <summary>
        /// Captures the current content of a step's locations into the opposite buffer before the
        /// step is applied: false puts the capture on the redo buffer, as Undo does, true on the
        /// undo buffer, as Redo does. The capture keeps the step's action type.
        /// </summary>
        private static void SaveUndoRedo(UndoStep us, bool trueSavesUndoState)
        {
            SaveUndoRedo(us.ops, trueSavesUndoState, us.actPerformed);
        }

        private static void SaveUndoRedo(UndoOperation[] uos, bool trueSavesUndoState, SafeActionType sat)
        {
            LocationDoc_Doc[] locs = uos.Select(a => a.loc).ToArray();
            UndoStep result = SaveUndoRedo_Sub(uos.Select(a => a.level).ToArray(), locs, trueSavesUndoState, sat);
            if (trueSavesUndoState) UndoRollbacks.Enqueue(result);
            else RedoRollbacks.Enqueue(result);
        }

        /// <summary>
        /// Builds the capture op by op, keeping each op's level. vDocument and vUserPrefSwitch use
        /// the loaded section's location, so undoing a section switch records the section being
        /// left. Bars are read from the cache because SerialiseState does not handle vVoice; other
        /// levels are serialised fresh, and each op is DeepClone'd.
        /// </summary>
        private static UndoStep SaveUndoRedo_Sub(UndoLevel[] uls, LocationDoc_Doc[] Items2AddToUndo
            , bool trueSavesUndoState, SafeActionType sat)
        {
            #region Debug Code
            try
            {
                if (uls[0] == UndoLevel.notUndoable)
                    LogUndoErrorForUndoBugHunt("Unexpected undolevel. Not supported yet by this method", uls[0]);
                if (Items2AddToUndo == null || !Items2AddToUndo.Any())
                    LogUndoErrorForUndoBugHunt("No items specified. ALL affected items must be specified", Items2AddToUndo);
                if (uls.Length != Items2AddToUndo.Length)
                    LogUndoErrorForUndoBugHunt("One undolevel per loc", uls.Length);
            }
            catch { };  //Ignore
            #endregion

            UndoOperation[] result = new UndoOperation[Items2AddToUndo.Length];
            for (int x = 0; x < Items2AddToUndo.Length; x++)
            {
                LocationDoc_Doc l = Items2AddToUndo[x];
                UndoLevel ul = uls[x];

                if (ul == UndoLevel.vUserPrefSwitch || ul == UndoLevel.vDocument)
                {
                    l = Session.SessionCurrent.LoadedSection.GetLocationDoc_Doc();
                }

                UndoState newContent;
                if (ul == UndoLevel.vVoice)
                    newContent = GetCachedState(l, ul);
                else if (ul == UndoLevel.vUserPrefSwitch)
                    newContent = new UndoState ();
                else
                    newContent = SerialiseState(ul, l);
                result[x] = new UndoOperation(ul, newContent, l).DeepClone();
            }

            return new UndoStep { ops = result, actPerformed = sat };
        }

        /// <summary>
        /// Walks the cache tree down by index, one Children step per level below the document:
        /// section, musician, voice, bar. vDocument and vDocSettings return the root;
        /// vUserPrefSwitch and vControlSettings return a new node holding only the loaded section's
        /// index. An index out of range throws to the caller's catch, which calls Reset.
        /// </summary>
        private static UndoState GetCachedState(LocationDoc_Doc loc, UndoLevel ul)
        {
            #region Debug Code
            try
            {
                if (loc.SectionIndex == -1 || loc.MusicianNumber == -1 || loc.VoiceIndex == -1 || loc.BarNumber == -1)
                    LogUndoErrorForUndoBugHunt("Getting cahced state for something badly formed or disposed", loc);
            }
            catch { };  //Ignore             
            #endregion
            UndoState state;
            switch (ul)
            {
                case UndoLevel.vVoice:
                    state = undo_CachedStates.Children[
                        loc.SectionIndex].Children[loc.MusicianNumber].Children[loc.VoiceIndex].Children[loc.BarNumber];
                    break;
                case UndoLevel.vMuso:
                    state = undo_CachedStates.Children[
                        loc.SectionIndex].Children[loc.MusicianNumber].Children[loc.VoiceIndex];
                    break;
                case UndoLevel.vMuso2:
                    state = undo_CachedStates.Children[
                        loc.SectionIndex].Children[loc.MusicianNumber];
                    break;
                case UndoLevel.vSection:
                    state = undo_CachedStates.Children[
                        loc.SectionIndex];
                    break;
                case UndoLevel.vDocument:
                    state = undo_CachedStates;
                    break;
                case UndoLevel.vUserPrefSwitch:
                    state = new UndoState { SectionLoaded = Session.SessionCurrent.LoadedSection.GetLocationDoc_Doc().SectionIndex };
                    break;
                case UndoLevel.vDocSettings:
                    state = undo_CachedStates;
                    break;
                case UndoLevel.vControlSettings:
                    state = new UndoState { SectionLoaded = Session.SessionCurrent.LoadedSection.GetLocationDoc_Doc().SectionIndex };
                    break;
                default:
                    LogUndoErrorForUndoBugHunt("GetCahcedState requested illegal undolevel... UL requested: ", ul);
                    goto case UndoLevel.vDocument;
            }

            return state;
        }
        #endregion

        #region Misc Public  Methods
        /// <summary>
        /// Raises start suppression; while it is active the start methods and AddToUndoState record
        /// nothing. Ignored once disposed or after an error.
        /// </summary>
        public static void AddSuppressListen()
        {
            if (!IgnorePublicMethods)
            {
                undoStart_suppressListen.Suppress = true;
            }
        }

        /// <summary>
        /// Rolls back start suppression through RollBack_Safe; unlike most entry points it checks
        /// only isDisposed, so it still runs after an error.
        /// </summary>
        public static void RollBackSuppressListen()
        {
            #region Debug Code
            try
            {
                if (!ErrorOccurred && !undoStart_suppressListen.Any())
                    LogUndoErrorForUndoBugHunt("Undo suppress has no items in it, but not because an error occurred", null);
            }
            catch { };//ignore
            #endregion

            if (isDisposed)
            {
                return;
            }
               undoStart_suppressListen.RollBack_Safe();
        }

        #region Freezes
        /// <summary>
        /// Holds an open recording across steps: end suppression makes CompleteUndoState return
        /// early, and with listening off and start suppression raised, no further starts or
        /// additions are recorded until Release.
        /// </summary>
        public static void Freeze()
        {
            #region Debug Code
            try
            {
                if (!Undo_RecordingATM)
                    LogUndoErrorForUndoBugHunt("Must have undo started before freezing, because it completes undo when released", null);
            }
            catch { };//ignore
            #endregion

            if (IgnorePublicMethods)
            {
                return;
            }

            undo_suppressEnd.Suppress = true;
            undoRecording_suppressListen = true;
            undoStart_suppressListen.Suppress = true;
        }

        public static void Release()
        {
            Release(true);
        }

        /// <summary>
        /// Lowers both suppressions, turns listening back on and, when SafeActionInProgress is
        /// false, completes the recording at once; otherwise NotifyAllSafeActionsCompleted
        /// completes it later.
        /// </summary>
        private static void Release(bool alloLogUndo)
        {
            if (IgnorePublicMethods)
            {
                return;
            }

            undo_suppressEnd.RollBack_Safe();
            undoRecording_suppressListen = false;
            undoStart_suppressListen.RollBack_Safe();
            if (!Session.SessionCurrent.SafeActionInProgress)
            {
                CompleteUndoState(alloLogUndo);
            }
        }
        #endregion
        #endregion

        #region Actual Undo/Redo
        /// <summary>
        /// Applies the step Pop returns from the undo buffer; a call while a step is already being
        /// applied is ignored.
        /// </summary>
        public static void Undo()
        {
            if (IgnorePublicMethods)
            {
                return;
            }

            if (UndoOrRedoInProgress)
            {
                return;
            }

            try
            {
                UndoInner(UndoRollbacks.Pop());
            }
            catch (Exception ex)
            {
                Reset(ex);
            }
        }

        /// <summary>
        /// Rolls back noSteps steps in one go: cache refreshes are off for the run, any frozen
        /// recording is released, and each Undo runs in turn. The redo steps these undos queued are
        /// then cleared, refreshing is turned back on and NotifyDocLoaded rebuilds the cache once.
        /// An error stops the loop early; Reset has already cleared suppressUpdateUndoStates.
        /// </summary>
        public static void UndoEmergency(int noSteps)
        {
            if (IgnorePublicMethods)
            {
                return;
            }

            suppressUpdateUndoStates = true;
            Release();
            for (int a = 0; a < noSteps; a++)
            {
                Undo();
                if (ErrorOccurred)
                {
                    return;
                }
            }

            ClearRedos();

            suppressUpdateUndoStates = false;
            NotifyDocLoaded();
        }

        /// <summary>
        /// The redo capture runs first, while the document still holds the content being undone.
        /// UndoOrRedoInProgress is cleared only after a successful replay; on failure Reset clears
        /// it.
        /// </summary>
        private static void UndoInner(UndoStep uos)
        {
            try
            {

                UndoOrRedoInProgress = true;
                SaveUndoRedo(uos, false);
                UndoRedo(uos, SafeActionType.Undo);
                UndoOrRedoInProgress = false;
                NotifyUndoListChanged();
            }
            catch (Exception ex)
            {
                Reset(ex);
            }
        }

        public static void Redo()
        {
            if (IgnorePublicMethods)
            {
                return;
            }

            if (UndoOrRedoInProgress)
            {
                return;
            }

            try
            {
                // Mirrors UndoInner: the current content goes to the undo buffer before the redo
                // step is replayed, so the redo can itself be undone.
                UndoOrRedoInProgress = true;
                UndoStep op = RedoRollbacks.Pop();
                SaveUndoRedo(op, true);
                UndoRedo(op, SafeActionType.Redo);
                UndoOrRedoInProgress = false;
                NotifyUndoListChanged();
            }
            catch (Exception ex)
            {
                Reset(ex);
            }
        }

        /// <summary>
        /// Wraps any replay failure in a new exception whose message holds the step's details from
        /// GetDetails, with the original as inner exception; the caller's catch then calls Reset.
        /// </summary>
        private static void UndoRedo(UndoStep uos, SafeActionType sat)
        {
            try
            {
                UndoRedo_Inner(uos);
            }
            catch (Exception ex)
            {
                StringBuilder b = new StringBuilder();
                b.AppendLine("Crash in undo/redo");
                b.AppendLine("Uos:");
                if (uos == null)
                    b.Append("uos is null");
                else
                    uos.GetDetails(b);

                throw new Exception(b.ToString(), ex);
            }

        }

        private static void UndoRedo_Inner(UndoStep us)
        {
            UndoRedo_Inner(us.ops, us.actPerformed);
        }
        /// <summary>
        /// Dispatches on the first op's level: vDocument reloads the whole document,
        /// vUserPrefSwitch switches the loaded section, the two settings levels deserialise
        /// settings, and every other level replaces document objects in place. Each op is disposed
        /// at the end, once the popped step has been replayed.
        /// </summary>
        private static void UndoRedo_Inner(UndoOperation[] uos, SafeActionType sat)
        {
            if (uos.First().level == UndoLevel.vDocument)
            {
                #region Debug Code
                try
                {
                    if (uos.Length > 1)
                        LogUndoErrorForUndoBugHunt("more than one document specified??", uos.Length.ToString() + " | " + sat.ToString());
                }
                catch { };  // Ignore
                #endregion

                UndoOperation item = uos[0];
                UndoRedo_Inner_Doc(sat, item);
            }
            else if (uos.First().level == UndoLevel.vUserPrefSwitch)
            {
                #region Debug Code
                try
                {
                    if (uos.Length > 1)
                        LogUndoErrorForUndoBugHunt("more than one switch specified??", uos.Length);
                }
                catch { };  // Ignore
                #endregion

                // Each branch runs its changes between registering a SafeActionObjectDud at
                // notUndoable and deregistering it, so they happen under a not-undoable action.
                SafeActionObjectDud sad = new SafeActionObjectDud();
                Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(sad, UndoLevel.notUndoable, sat);

                mc.SetSection_Unsafe(Session.SessionCurrent.Doc.Sections[uos[0].loc.SectionIndex]);

                Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(sad);
            }
            else if (uos.First().level == UndoLevel.vDocSettings)
            {
                SafeActionObjectDud sad = new SafeActionObjectDud();
                Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(sad, UndoLevel.notUndoable, sat);
                // Each stream is rewound first, since deserialising reads from the current
                // Position.
                uos[0].ms.Seek(0, SeekOrigin.Begin);
                SettingsFile settings = Session.SessionCurrent.Serialiser.Deserialise_NoPostSerProcedure<SettingsFile>(uos[0].ms);

                Session.SessionCurrent.Doc.SetSettings(settings,false);

                Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(sad);
            }
            else if (uos.First().level == UndoLevel.vControlSettings)
            {
                // A two-op control-settings step reloads the document from its second op before
                // the settings from the first are applied.
                if (uos.Length == 2)
                {
                    UndoRedo_Inner_Doc(sat, uos[1]);
                }
                SafeActionObjectDud sad = new SafeActionObjectDud();
                Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(sad, UndoLevel.notUndoable, sat);
                uos[0].ms.Seek(0, SeekOrigin.Begin);
                ControlSettings.SetSettings(Session.SessionCurrent.Serialiser.Deserialise_NoPostSerProcedure<ControlSettingsFile>(uos[0].ms), false);

                Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(sad);
            }
            else
            {
                List<IProtoSerialisable_HeirachialPostMod> allNewItems = new List<IProtoSerialisable_HeirachialPostMod>();

                SafeActionObjectDud sad = new SafeActionObjectDud();
                Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(sad, UndoLevel.notUndoable, sat);

                UndoLevel ul = uos.First().level;
                // One slot per bar op, indexed by op position; each slot records a bar list and
                // the suppression state it had before that op suppressed it.
                KeyValuePair<ObservableCollection2<Bar>, bool>[] suppressingKeyValues = new KeyValuePair<ObservableCollection2<Bar>, bool>[uos.Count(a => a.level == UndoLevel.vVoice)];

                //-Dispose all old bars or recreate the containing collection
                foreach (UndoOperation op in uos)
                {
                    // Every bar in the step is prepared for disposal in this first pass before any
                    // is disposed or replaced in the second.
                    if (op.level == UndoLevel.vVoice)
                    {
                        //It's not actually voices. Not sure why I called them this. It's actually bars
                        Bar b = Session.SessionCurrent.Doc.GetBar(op.loc);
                        b.Dispose_Prep(false);
                    }
                }

                for (int x = 0; x < uos.Length; x++)
                {
                    UndoOperation op = uos[x];
                    op.ms.Position = 0;
                    #region Debug Code
                    try
                    {
                        if (op.level != ul)
                            LogUndoErrorForUndoBugHunt("Expected all levels to be the same", op.level);
                    }
                    catch { };  //Ignore             
                    #endregion

                    switch (ul)
                    {
                        case UndoLevel.vVoice:
                            Bar oldBar = Session.SessionCurrent.Doc.GetBar(op.loc);
                            Voice containingV = oldBar.parentVoice;
                            oldBar.Dispose();
                            // The new bar is deserialised without post-serialisation steps; those
                            // run once for all restored items after the loop.
                            Bar newBar = SModel.Deserialise_NoPostSerProcedure<Bar>(op.ms, Session.SessionCurrent.Serialiser);
                            bool oldBarSuppression = containingV.Bars.EventSuppressed;

                            // Events on the voice's bar list are held off while bars are swapped;
                            // the prior state is kept so it can be put back after
                            // post-serialisation.
                            containingV.Bars.SuppressEvents(true);
                            suppressingKeyValues[x] = new KeyValuePair<ObservableCollection2<Bar>, bool>(containingV.Bars, oldBarSuppression);

                            // The new bar takes the old bar's BarNumber slot in the same voice.
                            containingV.Bars[oldBar.BarNumber] = newBar;

                            allNewItems.Add(newBar);

                            break;
                        case UndoLevel.vMuso:
                            Voice cv = Session.SessionCurrent.Doc.GetVoice(op.loc);
                            Musician_Silverlight cm = cv.ParentMuso;
                            // The voice is deleted and its replacement inserted at the recorded
                            // VoiceIndex; the musician's editor from mc, if any, is told the
                            // voices changed.
                            VoiceEditorControl2.DeleteVoiceManually_Unsafe(cv, null, mc);

                            Voice newV = SModel.Deserialise_NoPostSerProcedure<Voice>(op.ms, Session.SessionCurrent.Serialiser);
                            cm.Music.Insert(op.loc.VoiceIndex, newV);
                            MusicianEditor mEd = mc.GetMusoEditor(cm);
                            if (mEd != null)
                            {
                                mEd.NotifyVoicesChanged();
                            }

                            allNewItems.Add(newV);
                            break;
                        case UndoLevel.vMuso2:
                            Musician_Silverlight m = Session.SessionCurrent.Doc.GetMusician(op.loc);
                            // The musician is deleted and its replacement inserted at the recorded
                            // MusicianNumber through mc.
                            MusicianEditor.DeleteMusician_Unsafe(mc, m);
                            Musician_Silverlight newM = SModel.Deserialise_NoPostSerProcedure<Musician_Silverlight>(op.ms, Session.SessionCurrent.Serialiser);
                            mc.Ser_InsertMusician_US(newM, op.loc.MusicianNumber);
                            allNewItems.Add(newM);
                            break;
                        case UndoLevel.vSection:
                            Document_Silverlight doc = Session.SessionCurrent.Doc;
                            Section oldS = doc.GetSection(op.loc);
                            // The section is removed, its replacement inserted at the recorded
                            // index and then set as the loaded section through mc.
                            doc.RemoveSection(oldS, true);
                            Section newS = SModel.Deserialise_NoPostSerProcedure<Section>(op.ms, Session.SessionCurrent.Serialiser);
                            doc.Sections.Insert(op.loc.SectionIndex, newS);
                            mc.SetSection_Unsafe(newS);
                            allNewItems.Add(newS);
                            break;
                        default:
                            LogUndoErrorForUndoBugHunt("UndoRedo_Inner type not supported", ul);
                            break;
                    }
                }

                // Post-serialisation runs once, after every object is in place, over all locations
                // in the step at level ul.
                Session.SessionCurrent.Serialiser.ExecutePostSerialisationMethods(Session.SessionCurrent.Doc
                    , uos.Select(a => a.loc).ToArray(), ul, null);

                // Restored in reverse so a list entered twice ends at its first saved value.
                // Example: bars 1 and 3 of one voice, events on at first: slot 0 saves false, slot
                // 1 saves true because slot 0 already suppressed; reverse order sets true then
                // false, leaving events on as before.
                for (int b = suppressingKeyValues.Length - 1; b >= 0; b--)
                {
                    KeyValuePair<ObservableCollection2<Bar>, bool> kv = suppressingKeyValues[b];
                    kv.Key.SuppressEvents(kv.Value);
                }

                for (int x = 0; x < uos.Length; x++)
                {
                    UndoOperation op = uos[x];
                    // The cache is refreshed from the restored objects, so later recordings and
                    // captures compare against what the document now holds.
                    UpdateUndoStates(op.level, op.loc);
                }

                Session.SessionCurrent.Serialiser.ChangesMadeSinceLastSave = true;

                Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(sad);
            }

            foreach (UndoOperation s in uos)
                s.Dispose();
        }

        /// <summary>
        /// Replaces the whole document from a saved project stream: unload, reread the stream,
        /// reload and select the recorded section. The file path is taken before the unload and
        /// written back after, so the reloaded document keeps the path the unloaded one had.
        /// </summary>
        private static void UndoRedo_Inner_Doc(SafeActionType sat, UndoOperation item)
        {
            string currFilePath = Session.SessionCurrent.Doc.LastKnownFilePath;
            // The document is unloaded inside this not-undoable safe action, so the unload starts
            // no undo state of its own, which would clear the redo history.
            SafeActionObjectDud sad = new SafeActionObjectDud();
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(sad, UndoLevel.notUndoable, sat);
            MainControl.SetDocument_Safe_Step1();
            MemoryStream ms = item.ms;

            ms.Position = 0;
            // The unload dropped the open safe action, so it is registered again for the reload.
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(sad, UndoLevel.notUndoable, sat);
            string fn;
            bool isRedirected;
            Document_Silverlight doc = Session.SessionCurrent.Serialiser.ReadProjectFile(ms, null, out fn, out isRedirected);
            // A redirected read or a missing document ends the replay with an exception after the
            // dud is deregistered; UndoRedo wraps it and Reset follows.
            if (isRedirected || doc == null)
            {
                LogUndoErrorForUndoBugHunt("UndoRedo_Inner_doc Unexpected: file couldn't be opened", sat);
                Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(sad);
                throw new InvalidOperationException("UndoRedo_Inner_doc: file couldn't be opened");
            }

            //Do a full load. This means we play nice with the SessionCurrent.Serialiser
            mc.SetDocument_Safe_Step2(doc);
            mc.SetSection_Unsafe(Session.SessionCurrent.Doc.Sections[item.loc.SectionIndex]);
            Session.SessionCurrent.Doc.LastKnownFilePath = currFilePath;

            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(sad);
        }
        #endregion

        #region Working Methods

        #region UI Notification
        private static void NotifyUndoListChanged()
        {
            if (UndoOrRedoListChanged != null)
                UndoOrRedoListChanged(null, null);
        }

        /// <summary>
        /// Drops all history and the cache when a document is unloaded outside a replay, and marks
        /// the session as having no unsaved changes.
        /// </summary>
        internal static void NotifyDocUnloaded()
        {
            if (UndoOrRedoInProgress == false)
            {
                DisposeItems();
                Session.SessionCurrent.Serialiser.ChangesMadeSinceLastSave = false;
                NotifyUndoListChanged();
            }
        }

        /// <summary>
        /// Rebuilds the whole cache from the loaded document; with no loaded section nothing is
        /// rebuilt, but listeners are still told.
        /// </summary>
        internal static void NotifyDocLoaded()
        {
            if (Session.SessionCurrent.LoadedSection != null)
                UpdateUndoStates(UndoLevel.vDocument, Session.SessionCurrent.LoadedSection.GetLocationDoc_Doc());
            NotifyUndoListChanged();
        }
        #endregion

        /// <summary>
        /// After an error this is the recovery point: ErrorOccurred is cleared, listening turned
        /// back on and the cache rebuilt, so public methods work again. Otherwise it closes any
        /// open recording.
        /// </summary>
        public static void NotifyAllSafeActionsCompleted()
        {
            if (isDisposed)
            {
                return;
            }

            if (ErrorOccurred)
            {
                ErrorOccurred = false;
                undoRecording_suppressListen = false;
                NotifyDocLoaded();
            }
            else
            {
                CompleteUndoState();
            }
        }

        /// <summary>
        /// Compares two streams byte for byte: unequal lengths give false at once, otherwise the
        /// full contents from ToArray decide. Both positions are left at 0.
        /// </summary>
        public static bool EntriesMatch(MemoryStream ms1, MemoryStream ms2)
        {
            ms1.Position = 0;
            ms2.Position = 0;

            bool result = ms1.Length == ms2.Length;
            #region Debug Code
            try
            {
                if (ms1.Position != 0 || ms2.Position != 0)
                    LogUndoErrorForUndoBugHunt("Entries Match: Rewind required", ms1.Position.ToString() + " | " + ms2.Position.ToString());
            }
            catch { };  //Ignore             
            #endregion
            result = result && ms1.ToArray().ArrayContentsMatch(ms2.ToArray());
            return result;
        }

        #region Housekeeping
        /// <summary>
        /// Empties both buffers and disposes the cache root; the root reference stays in place
        /// until a vDocument UpdateUndoStates, as in NotifyDocLoaded, replaces it.
        /// </summary>
        private static void DisposeItems()
        {
            #region Disposes Memory Streams
            UndoRollbacks.Clear();
            RedoRollbacks.Clear();
            //If we're reloading with a broken doc that is too broken for us to process, or if we are reloading the same doc with
            //no changes and have therefore not executed a save command, we need to dispose of our nicely aggregated undo state framework
            //and rebuild it. otherwise if it needs to be recuested by a procedure it will return without doing anything because the load
            //procedure thinks 'this is the same doc aand nothing else has happened since the load, therefore don't take the trouble to 
            //update the undo states, because they are already updated) 
            if (undo_CachedStates != null)
                undo_CachedStates.Dispose();
            #endregion
        }

        /// <summary>
        /// Puts the helper into its error state: logs the exception with the recording levels,
        /// drops history and cache, clears both suppression holders and all recording state,
        /// disposes recorded entries one by one while swallowing their errors, and marks the
        /// document changed. Public methods then return early until NotifyAllSafeActionsCompleted
        /// clears ErrorOccurred.
        /// </summary>
        private static void Reset(Exception e)
        {
            ErrorOccurred = true;

            string extraInfo = "Undo rec level before crash (non override): " + undoRecording_Level.ToString() + ", Override: " + (_undoRecording_Level_Override.HasValue ? _undoRecording_Level_Override.Value.ToString() : "(null)");

            RegisteredManagers.GetErrorLogger()?.LogError_NonFatal(e, true, true, extraInfo);
            DisposeItems();
            suppressUpdateUndoStates = false;
            undoStart_suppressListen.Clear();
            undo_suppressEnd.Clear();
            UndoHelper.undoRecording_Level = UndoLevel.notUndoable;
            _undoRecording_Level_Override = null; 
            TRACE_ManualOnlyAdding = false;

            try
            {
                undoRecording_States.ForEach(a =>
                {
                    try
                    {
                        a.Item1.Dispose();
                    }
                    catch { };
                });
            }
            catch { };
            undoRecording_States.Clear();

            UndoOrRedoInProgress = false;
            Session.SessionCurrent.Serialiser.ChangesMadeSinceLastSave = true;

            NotifyUndoListChanged();
        }

        #endregion
        #endregion

        #region Constant Members
        /// <summary>
        /// Undo and redo histories, each created with 20 and a callback that calls Dispose on an
        /// UndoStep.
        /// </summary>
        private static readonly CircularBuffer<UndoStep> UndoRollbacks = new CircularBuffer<UndoStep>(20, a => a.Dispose());
        private static readonly CircularBuffer<UndoStep> RedoRollbacks = new CircularBuffer<UndoStep>(20, a => a.Dispose());

        /// <summary>
        /// Start suppression, raised by AddSuppressListen and Freeze and read by the start and add
        /// methods; end suppression, raised by Freeze, makes CompleteUndoState return early.
        /// </summary>
        private static readonly SuppressionStateHolder undoStart_suppressListen = new SuppressionStateHolder(false);
        private static readonly SuppressionStateHolder undo_suppressEnd = new SuppressionStateHolder(false);
        #endregion

        #region Variable;Working Members
        /// <summary>
        /// Root of the mirror tree built by GenerateUndoState; GetCachedState indexes into it by
        /// location.
        /// </summary>
        private static UndoState undo_CachedStates;
        public static MainControl mc;
        /// <summary>
        /// Set only during UndoEmergency and cleared by it or by Reset; while set, UpdateUndoStates
        /// does nothing.
        /// </summary>
        private static bool suppressUpdateUndoStates;
        /// <summary>
        /// Level of the running recording, notUndoable when none; read through UndoRecording_Level,
        /// which lets the override win.
        /// </summary>
        private static UndoLevel undoRecording_Level = UndoLevel.notUndoable;
        private static UndoLevel? _undoRecording_Level_Override = null;
        /// <summary>
        /// When true, AddToUndoState records nothing; set for notUndoable recordings, by
        /// StartUndoState_HigherLevel and by Freeze, and cleared by Release, CompleteUndoState and
        /// NotifyAllSafeActionsCompleted after an error.
        /// </summary>
        private static bool undoRecording_suppressListen = false;
        //Cache and state type 2. 
        private static readonly List<Tuple<UndoState, LocationDoc_Doc>> undoRecording_States = new List<Tuple<UndoState, LocationDoc_Doc>>();
        /// <summary>
        /// Set only by StartUndoState_HigherLevel; while set, checks in AddToUndoState log
        /// locations outside the manual list.
        /// </summary>
        private static bool TRACE_ManualOnlyAdding = false;
        #endregion

        #region IsDisposed
        /// <summary>
        /// Set by Dispose and never cleared in this class.
        /// </summary>
        private static bool isDisposed;
        #endregion
    }
}
