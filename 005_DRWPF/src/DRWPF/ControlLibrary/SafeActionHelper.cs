/*
 * Tracks nested safe actions and, once the last one ends, runs deferred end-of-action work in a
 * fixed order. Each registration is reference-counted per object in StillCarryingOutSafeActions
 * and also queued once in the dynamic list; when a deregistration empties the counts,
 * EndSafeAction_ToDo arranges affected bars, calls the other performers' end work, notifies static
 * notifees and undo, then flushes deferred layout invalidations. Registrations that arrive while
 * that end pass runs are diverted to a last-minute list and processed by further rounds of the
 * same pass. Every mutation of these lists in register, deregister and end happens under
 * lock(this), so callbacks on the same thread can re-enter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ST.HighLevel;
using DRWPF.SydeRio;
using DRWPF.HighLevel;

namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// This class is used to manage safe actions carried out by typical classes
    /// </summary>
    public class SafeActionHelper : IDisposable, ST.HighLevel.ISafeActionNotifier
    {
        #region props/events

        /// <summary>
        /// Raised when the FIRST safe action is registered
        /// </summary>
        public event EventHandler SafeActionsStarted;

        /// <summary>
        /// Raised when all safe actions have completed
        /// </summary>
        public event EventHandler SafeActionsCompleted;

        /// <summary>
        /// Members of this list will be notified in EndSafeActionToDos
        /// </summary>
        private readonly LinkedList<TupleMutable<ISafeActionObject, int>> StillCarryingOutSafeActions = new LinkedList<TupleMutable<ISafeActionObject, int>>();

        /// <summary>
        /// Objects whose end-of-action work runs in the next end pass; each is added once, guarded
        /// by its HeldInList flag.
        /// </summary>
        private LinkedList<ISafeActionObject> RegisteredForEndedNotification_Dynamic = new LinkedList<ISafeActionObject>();
        /// <summary>
        /// Objects registered while an end pass is running; they are moved into the dynamic list
        /// for another round instead of being counted.
        /// </summary>
        private LinkedList<ISafeActionObject> RegisteredForEndedNotification_LastMinuteEntries = new LinkedList<ISafeActionObject>();
        /// <summary>
        /// Listeners told when a safe action starts from idle and when all have completed; unlike
        /// the other lists these survive the end pass.
        /// </summary>
        private LinkedList<ISafeActionNotifee_Static> RegisteredForNotification_Static = new LinkedList<ISafeActionNotifee_Static>();

        /// <summary>
        /// Set for the whole end pass so that registrations divert to the last-minute list and
        /// deregistrations and nested end calls do nothing.
        /// </summary>
        private bool endingSafeActions = false;

        /// <summary>
        /// Holds the action type of the safe action that started from idle; written directly there
        /// so that the setter's event does not fire.
        /// </summary>
        private SafeActionType _currAction = SafeActionType.NotSet;
        /// <summary>
        /// The current action carried out by the safe-action pipeline.
        /// </summary>
        public SafeActionType CurrAction
        {
            get { return _currAction; }
            // SafeActionsCompleted fires only when the value changes to UserAction;
            // EndSafeAction_ToDo resets to NotSet first so that the final assignment always counts
            // as a change.
            private set
            {
                SafeActionType prev = _currAction;
                _currAction = value;
                if (prev != _currAction && _currAction == SafeActionType.UserAction)
                    { if (this.SafeActionsCompleted != null) this.SafeActionsCompleted(this, EventArgs.Empty); }
            }
        }
        /// <summary>
        /// Keeps the last 100 logged action types, filtered and collapsed by DoLogActionType.
        /// </summary>
        public readonly CircularBuffer<SafeActionType> ActivityLog_ForErrorTracking = new CircularBuffer<SafeActionType>(100);

        /// <summary>
        /// Incremented once each time a safe action starts from idle; the first increment wraps
        /// from int.MaxValue to int.MinValue in an unchecked context.
        /// </summary>
        private int _safeActionNumber = int.MaxValue;   // start out at a value where overflow itself is not relevant and doesn't happen as much.
        /// <summary>
        /// One less than the current number, so it never equals SafeActionNumber and can mark
        /// something as not belonging to the current action.
        /// </summary>
        internal int NotCurrentSafeActionNumber { get { return _safeActionNumber - 1; } }
        public int SafeActionNumber { get { return _safeActionNumber; } }
        /// <summary>
        /// Passed to Arranger_Control when bars are auto-arranged in DoBarToDos.
        /// </summary>
        public bool AlignVoltas = true;

        /// <summary>
        /// Elements whose layout was refused during a safe action; invalidated once each, then
        /// cleared, at the end of the pass.
        /// </summary>
        private readonly LinkedList<FrameworkElement> registeredForInvalidateMeasure = new LinkedList<FrameworkElement>();
        private readonly LinkedList<FrameworkElement> registeredForInvalidateArrange = new LinkedList<FrameworkElement>();

        #endregion

        /// <summary>
        /// The session decides whether undo states are touched: only the helper of
        /// Session.SessionCurrent starts, adds to or notifies undo.
        /// </summary>
        public SafeActionHelper(Session session)
        {
            this.sess = session;
        }

        /// <summary>
        /// Counts the object like any registration, but NoUndoStateCreateOrAdd means no component
        /// location is added to the undo state.
        /// </summary>
        public void RegisterSafeAction_InternalOnly(ISafeActionObject carryingOutSafeActions)
        {
            RegisterSafeAction(carryingOutSafeActions, UndoLevel.NoUndoStateCreateOrAdd);
        }

        public void RegisterSafeAction(ISafeActionObject carryingOutSafeActions, UndoLevel? ul = null, SafeActionType sat = SafeActionType.NotSet)
        {
            // Undo records the editor's session only; another session (the publisher's) has no level.
            if (sess != Session.SessionCurrent) ul = null;
            // Within the lock, the order matters: the safety net sees only nested registrations,
            // numbering and logging happen only when starting from idle, and the counts are
            // updated before SafeActionsStarted fires so handlers see an action in progress.
            lock (this)
            {
                if (!endingSafeActions)
                {
                    bool callSafeActionsStarted = false;
                    if (SafeActionInProgress)
                    {
                        // Only reached for nested registrations, since SafeActionInProgress is
                        // true here.
                        this.sess.SafeActionHelper_SafetyNet.OfferExecuteBump(sat);
                    }
                    if (!SafeActionInProgress)
                    {
                        // there was no safe action in progress until this point
                        callSafeActionsStarted = true;
                        this._safeActionNumber++;
                        this._currAction = sat;
                        ForceLogAction(sat);
                    }
                    // The undo state is opened only by the registration that starts from idle;
                    // nested ones just add components to it.
                    if (!SafeActionInProgress && ul.HasValue)
                    {
                        // if none have already started
                        UndoHelper.StartUndoState(ul.Value);
                    }
                    {
                        // Resolves the document component either from the object itself or from a
                        // surrogate's MusicRepresentation; other objects yield null and add
                        // nothing to undo.
                        IDocumentComponent comp =
                            carryingOutSafeActions is IDocumentComponent ?
                                (carryingOutSafeActions as IDocumentComponent) : carryingOutSafeActions is IDocumentComponentSurrogate ?
                                    (carryingOutSafeActions as IDocumentComponentSurrogate).MusicRepresentation : null;
                        if (ul.HasValue && ul != UndoLevel.NoUndoStateCreateOrAdd && comp != null)
                            UndoHelper.AddToUndoState(comp.GetLocationDoc_Doc());
                    }

                    // The same condition as starting from idle, since SafeActionInProgress reads
                    // this list.
                    if (!StillCarryingOutSafeActions.Any())
                    {
                        foreach (var notifee in RegisteredForNotification_Static)
                            notifee.NotifySafeActionStarted(carryingOutSafeActions);
                    }

                    // increment
                    TupleMutable<ISafeActionObject, int> t = StillCarryingOutSafeActions.FirstOrDefault(a => a.Item1.Equals(carryingOutSafeActions));
                    // Matching uses Equals, so registering an equal object again only raises its
                    // count, e.g. two registrations give a count of 2 that needs two
                    // deregistrations.
                    if (t == null)
                        StillCarryingOutSafeActions.AddLast(new TupleMutable<ISafeActionObject, int>(carryingOutSafeActions, 1));
                    else t.Item2++;

                    AddToList(carryingOutSafeActions, RegisteredForEndedNotification_Dynamic);

                    if(callSafeActionsStarted)
                        if (SafeActionsStarted != null) SafeActionsStarted(this, EventArgs.Empty);
                }
                else
                {
                    // Not counted, so it needs no deregistration; it is picked up by the running
                    // end pass.
                    AddToList(carryingOutSafeActions, RegisteredForEndedNotification_LastMinuteEntries);
                }
            }
        }

        /// <summary>
        /// Returns the action type actually logged, which may be rewritten to
        /// GenNonDataEventContinuing.
        /// </summary>
        internal SafeActionType ForceLogAction(SafeActionType sat)
        {
            if (DoLogActionType(ref sat))
                lock (this)
                    ActivityLog_ForErrorTracking.Enqueue(sat);

            return sat;
        }

        /// <summary>
        /// Static updates, UserAction and MoveUpDown are never logged. Repeated
        /// GenNonDataEvent_Start entries collapse against the entry Peek returns: Start, Start,
        /// Start leaves one GenNonDataEventContinuing in place of the first Start, and the third
        /// adds nothing.
        /// </summary>
        private bool DoLogActionType(ref SafeActionType sat)
        {
            bool shouldLog = false;
            if (sat != SafeActionType.FinalStaticUpdate && sat != SafeActionType.InitialStaticUpdate &&
                sat != SafeActionType.VeryInitialStaticUpdate && sat != SafeActionType.UserAction && 
                sat != SafeActionType.MoveUpDown)
                lock (this)
                    if (sat == SafeActionType.GenNonDataEvent_Start && ActivityLog_ForErrorTracking.Length > 0)
                    {
                        SafeActionType lastAct = ActivityLog_ForErrorTracking.Peek();
                        if (lastAct == SafeActionType.GenNonDataEvent_Start)
                        {
                            ActivityLog_ForErrorTracking.Pop();
                            sat = SafeActionType.GenNonDataEventContinuing;
                            shouldLog = true;     // so that we don't lose that start event
                        }
                        else if(lastAct == SafeActionType.GenNonDataEventContinuing)
                        {
                            // 2nd, or nth start, so don't add
                            shouldLog = false;
                        }
                        else
                        {
                            // start, and last wasn't a non-data start, so do add
                            shouldLog = true;
                        }
                    }
                    else
                        shouldLog = true;
            return shouldLog;
        }

        /// <summary>
        /// HeldInList carries one flag per list, so membership is checked without scanning and each
        /// object appears at most once per list.
        /// </summary>
        private void AddToList<T>(T carryingOutSafeActions, LinkedList<T> list) where T : ISafeActionObject
        {
            SafeActionList id = ListToId(list);
            if (!carryingOutSafeActions.HeldInList.HasFlag(id))
            {
                list.AddLast(carryingOutSafeActions);
                carryingOutSafeActions.HeldInList |= id;
            }
        }

        /// <summary>
        /// LinkedList does not override Equals, so this compares references; any list other than
        /// the two end-notification lists maps to the static flag.
        /// </summary>
        private SafeActionList ListToId(object list)
        {
            if (list.Equals(RegisteredForEndedNotification_Dynamic))
                return SafeActionList.RegisteredForEndedNotification_Dynamic;
            else if (list.Equals(RegisteredForEndedNotification_LastMinuteEntries))
                return SafeActionList.RegisteredForEndedNotification_LastMinuteEntries;
            else
                return SafeActionList.RegisteredForNotification_Static;
        }

        public void RegisterForStaticNotification(ISafeActionNotifee_Static item2Notify)
        {
            lock (this)
            {
                AddToList(item2Notify, RegisteredForNotification_Static);
            }
        }

        public void DeRegisterForStaticNotification(ISafeActionNotifee_Static item2Notify)
        {
            lock (this)
            {
                RemoveFromList(item2Notify, RegisteredForNotification_Static);
            }
        }

        /// <summary>
        /// Removes every count one step at a time without running end work, so an entry with count
        /// 3 takes three iterations; the dynamic list keeps its entries.
        /// </summary>
        public void DeRegisterAllSafeActions_Emergency()
        {
            while (StillCarryingOutSafeActions.Any()) // just in case there's some problem where multiple things think they're carrying out a safe action and stop at the wrong time
            {
                TupleMutable<ISafeActionObject, int> t = StillCarryingOutSafeActions.First();
                DeRegisterSafeAction(t.Item1, false);
            }
        }

        public void DeRegisterSafeAction(ISafeActionObject finishedCarryingOutSafeActions)
        {
            DeRegisterSafeAction(finishedCarryingOutSafeActions, true);
        }

        /// <summary>
        /// Enumerable.First throws InvalidOperationException if the object was never registered.
        /// Calls made while an end pass runs are ignored.
        /// </summary>
        private void DeRegisterSafeAction(ISafeActionObject finishedCarryingOutSafeActions, bool performToDosIfRelevant)
        {
            lock (this)
            {
                if (!endingSafeActions)
                {
                    TupleMutable<ISafeActionObject, int> t = StillCarryingOutSafeActions.First(a => a.Item1.Equals(finishedCarryingOutSafeActions));
                    t.Item2--;
                    if (t.Item2 == 0)
                        StillCarryingOutSafeActions.Remove(t);
                    // End work runs only when this call empties the counts; the emergency path
                    // passes false to skip it.
                    if (performToDosIfRelevant && (!StillCarryingOutSafeActions.Any()))
                        EndSafeAction_ToDo();
                }
            }
        }

        public void EndSafeAction_ToDo()
        {
            lock (this)
            {
                if (!endingSafeActions)
                {
                    // Set before any callback so that registrations made inside callbacks go to
                    // the last-minute list.
                    endingSafeActions = true;
                    EndSafeAction_ToDo_Sub();

                    // Iterates over a copy because notifees may deregister themselves during the
                    // callback.
                    foreach (var notifee in RegisteredForNotification_Static.ToArray())
                        notifee.NotifySafeActionsAllCompleted(this);

                    if (sess == Session.SessionCurrent) UndoHelper.NotifyAllSafeActionsCompleted();

                    // Distinct is needed because RequestMeasurePermission queues an element again
                    // on each refused request.
                    foreach (FrameworkElement uie in registeredForInvalidateMeasure.Distinct())
                        uie.InvalidateMeasure();
                    registeredForInvalidateMeasure.Clear();

                    foreach (FrameworkElement uie in registeredForInvalidateArrange.Distinct())
                        uie.InvalidateArrange();
                    registeredForInvalidateArrange.Clear();

                    // _currAction is set to NotSet first so the CurrAction setter sees a change
                    // and raises SafeActionsCompleted after endingSafeActions is cleared.
                    endingSafeActions = false;  this._currAction = SafeActionType.NotSet; this.CurrAction = SafeActionType.UserAction;
                }
            }
        }

        /// <summary>
        /// Bars go first through DoBarToDos, which may replace bvrs with the arranged bars of whole
        /// voices; other performers then run their own end work. Anything handled here is removed
        /// from the last-minute list so it does not run twice; what remains becomes the next round,
        /// and the method recurses until a round leaves no new entries.
        /// </summary>
        private void EndSafeAction_ToDo_Sub()
        {
            BarVisualRep[] bvrs = this.RegisteredForEndedNotification_Dynamic.Where(a => a is BarVisualRep)
                .Select(a => a as BarVisualRep).ToArray();
            DoBarToDos(ref bvrs);
            
            // remove disposed bars.
            this.RemoveAllFromList(a => a is BarVisualRep && (a as BarVisualRep).IsDisposed, this.RegisteredForEndedNotification_Dynamic);
            
            // call safe action tasks for items which are ISafeActionObject's but not barviz's
            foreach (var obj in RegisteredForEndedNotification_Dynamic.Except(bvrs))
                if (obj is ISafeActionPerformer)
                    ((ISafeActionPerformer)obj).EndSafeAction_ToDo();

            // remove the objects registered last minute which are also in RegisteredForEndedNotification_Dynamic
            foreach (ISafeActionObject cur in RegisteredForEndedNotification_Dynamic.Concat(bvrs).Distinct())
                RemoveAllFromList(a => a == cur, this.RegisteredForEndedNotification_LastMinuteEntries);

            this.ClearList(RegisteredForEndedNotification_Dynamic);

            RegisteredForEndedNotification_LastMinuteEntries.ForEach(a => this.RegisteredForEndedNotification_Dynamic.AddLast(a));
            RegisteredForEndedNotification_LastMinuteEntries.ForEach(a => a.HeldInList |= SafeActionList.RegisteredForEndedNotification_Dynamic);

            this.ClearList(this.RegisteredForEndedNotification_LastMinuteEntries);

            if (RegisteredForEndedNotification_Dynamic.Any())
                EndSafeAction_ToDo_Sub();
        }

        /// <summary>
        /// This is a bit of a hack, since a bar which is not in the doc is still present in these lists at the moment.
        /// </summary>
        public void NotifyDocUnloaded()
        {
            // Drops all counts without running end work or raising events, and clears both
            // end-notification lists along with their HeldInList flags.
            StillCarryingOutSafeActions.Clear();
            endingSafeActions = false;
            this.ClearList(RegisteredForEndedNotification_Dynamic);
            this.ClearList(RegisteredForEndedNotification_LastMinuteEntries);

            // Static notifees stay only when NotifyPersistsAfterDocumentCleared is true.
            foreach (var notifee in this.RegisteredForNotification_Static.Where(a => !a.NotifyPersistsAfterDocumentCleared).ToArray())
                RemoveFromList(notifee, RegisteredForNotification_Static);
        }

        /// <summary>
        /// To be called when disposing an object which has done a SafeBeginProp or been registered without being deregistered.
        /// </summary>
        public void NotifyDisposed(ISafeActionPerformer itemDisposed)
        {
            // Removal happens before the check, so the item has already left the dynamic list when
            // the exception is thrown.
            RemoveFromList(itemDisposed, RegisteredForEndedNotification_Dynamic);
            if (StillCarryingOutSafeActions.Any(a => a.Item1.Equals(itemDisposed)))
                throw new Exception("Cannot dispose item while that item is carrying out a safe action");
        }

        /// <summary>
        /// Matches are copied to an array first so the list is not changed while it is being
        /// enumerated.
        /// </summary>
        private void RemoveAllFromList<T>(Func<T, bool> predicate, LinkedList<T> removeFrom) where T : ISafeActionObject
        {
            removeFrom.Where(predicate).ToArray().ForEach(a => RemoveFromList(a, removeFrom));
        }

        private void RemoveFromList<T>(T removeMe, LinkedList<T> removeFrom) where T : ISafeActionObject
        {
            SafeActionList id = ListToId(removeFrom);

            // Clearing the flag first keeps HeldInList in step even when the item was not in the
            // list, since LinkedList.Remove simply returns false then.
            removeMe.HeldInList &= ~id;
            removeFrom.Remove(removeMe);
        }

        private void ClearList<T>(LinkedList<T> removeFrom) where T : ISafeActionObject
        {
            SafeActionList id = ListToId(removeFrom);
            foreach (T x in removeFrom)
                x.HeldInList &= ~id;
            removeFrom.Clear();
        }

        /// <summary>
        /// True when one or more safe actions are carried out.
        /// </summary>
        public bool SafeActionInProgress { get { return StillCarryingOutSafeActions.Any(); } }

        private Session sess;

        /// <summary>
        /// During a safe action the element is queued for invalidation at the end of the pass and
        /// false tells the caller to skip layout now; otherwise it returns true.
        /// </summary>
        public bool RequestMeasurePermission(FrameworkElement c, bool measureTrueArrangeFalse)
        {
            if (SafeActionInProgress)
            {
                if (measureTrueArrangeFalse)
                    registeredForInvalidateMeasure.AddLast(c);
                else
                    registeredForInvalidateArrange.AddLast(c);
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// RequestMeasurePermission on the current session's helper.
        /// </summary>
        public static bool RequestMeasurePermission_Static(FrameworkElement c, bool measureTrueArrangeFalse)
        {
            // Uses the current session's global helper, which need not be this instance.
            return Session.SessionCurrent.SafeActionHelper_Global.RequestMeasurePermission(c, measureTrueArrangeFalse);
        }

        /// <summary>
        /// Widens the affected bars to the same bar numbers in every voice of each touched section,
        /// e.g. editing bars 3 and 5 in a two-voice section yields bars 3 and 5 from both voices,
        /// grouped per voice in bar order. Each group runs Step1, then rounds of Step2 tasks until
        /// no new task appears, then Step3; after text spacers are refreshed and all groups are
        /// auto-arranged, bs is replaced with the arranged bars, which then run the post-arrange
        /// steps and Step4.
        /// </summary>
        private void DoBarToDos(ref BarVisualRep[] bs)
        {
            // get a set of all bars, so we can check muso dependent marks
            var bsBs = bs.Where(a => !a.IsDisposed).Select(a => a.b);

            // for each voice, all bars, ordered, min - max

            var barNumbers = bs.Select(a => a.b.BarNumber).Distinct().ToArray();

            // Bar numbers include disposed bars, but voices come only from live bars' sections.
            var voices = bsBs.SelectMany(a => a.parentVoice.ParentMuso.ParentSection.Music).Distinct()
                .SelectMany(a => a.Music);

            // BarNumber is used as an index into each voice's Bars, and voices too short for it
            // contribute nothing.
            var vBars = barNumbers.SelectMany(a => voices.Where(v => v.Bars.Count > a).Select(v => v.Bars[a]));

            // split voices into items
            var voiceBars = vBars.GroupBy(a => a.parentVoice).Select(a => a.OrderBy(c => c.BarNumber).ToList())
                .ToArray();

            // With no groups the method returns early and bs keeps the caller's original bars.
            if (!voiceBars.Any()) return;

            for (int i = 0; i < voiceBars.Length; i++)
            {
                var voiceBars_I = voiceBars[i];
                // include any relevant additional bars in the group, such as a partner bar
                GetConnectedBar_MutualsWithParents(ref voiceBars_I);

                var voiceVRs = voiceBars_I.OrderBy(a => a.BarNumber).Select(a => a.VR)
                    .ToArray();
                // reorder voiceVRes to go by order of bar from first to last.

                LinkedList<SafeActionTasks> actions = new LinkedList<SafeActionTasks>();
                for (int x = 0; x < voiceVRs.Length; x++)
                    actions.AddRange(voiceVRs[x].EndSafeAction_ToDo_Step1(true));
                while (actions.Any())
                {
                    // Each round removes duplicate tasks, sorts them, and applies each task to
                    // every bar in order; follow-up tasks, less those SubArray_Ienum(k) yields
                    // from this batch, form the next round.
                    SafeActionTasks[] acts = actions.Distinct().OrderBy(a => a).ToArray();
                    actions.Clear();
                    for (int k = 0; k < acts.Length; k++) for (int y = 0; y < voiceVRs.Length; y++)
                        {
                            var tmp = voiceVRs[y].EndSafeAction_ToDo_Step2(acts[k]);
                            actions.AddRange(tmp.Except(acts.SubArray_Ienum(k)));
                        }
                }
            }

            for (int i = 0; i < voiceBars.Length; i++)
            {
                var voiceBars_I = voiceBars[i];
                // The helper extends the same list object in place, so this group already holds
                // the parent bars added in the first loop.
                GetConnectedBar_MutualsWithParents(ref voiceBars_I);
                foreach (var voiceVR in voiceBars_I.Select(a => a.VR).ToArray())
                    voiceVR.EndSafeAction_ToDo_Step3();
            }
            for (int i = 0; i < voiceBars.Length; i++)
            {
                var voiceBars_I = voiceBars[i];
                for (int y = 0; y < voiceBars_I.Count; y++) Arranger_Control.RefreshTextMarkSpacers(voiceBars_I[y], ref voiceBars_I);
                // Stored back because RefreshTextMarkSpacers takes the list by ref and may replace
                // it.
                voiceBars[i] = voiceBars_I;
            }

            Arranger_Control ac = new Arranger_Control(AlignVoltas);
            ac.AutoArrange4(ref voiceBars);

            // The arranged groups may contain more bars than were passed in, and the caller sees
            // this new array.
            bs = (from a in voiceBars.SelectMany(a => a) select a.VR).ToArray();

            // The first post-arrange step runs on all bars before the second runs on any.
            foreach (var v in bs)
                v.EndSafeAction_ToDo_PostArrange_Step1();
            foreach (var v in bs)
                v.EndSafeAction_ToDo_PostArrange_Step2();

            for (int x = 0; x < bs.Length; x++) bs[x].EndSafeAction_ToDo_Step4();
        }

        // str4 - allow for editing of dependent marks while not editing the marks on which there are dependencies.
        private void GetConnectedBar_MutualsWithParents(ref List<Bar> items)
        {
            // items.Count is read on each pass, so parents appended here are scanned as well and
            // parent chains are followed transitively; e.g. bar 4 with a child mark whose parent
            // lies in bar 2 turns [4] into [4, 2], sorted to [2, 4].
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                var aoiParents = item.MyMarks.Marks.Where(a => a.IsAutoAlignDep && a.IsAOIChild).SelectMany(a => a.parents).Select(a => a.ParentBar).Where(a => a != item);
                var newItems = aoiParents.Except(items);
                items.AddRange(newItems);
            }
            items.Sort((a, b) => a.BarNumber.CompareTo(b.BarNumber));
        }

        public void Dispose()
        {
            // Only the three notification lists and the session are dropped; the counts list is
            // readonly and left as it is.
            RegisteredForEndedNotification_Dynamic = null;
            RegisteredForEndedNotification_LastMinuteEntries = null;
            RegisteredForNotification_Static = null;
            sess = null;
            this.registeredForInvalidateMeasure.Clear();
            this.registeredForInvalidateArrange.Clear();
        }
    }
}
