/*
 * Shows a busy overlay over its content and runs queued work once that overlay is on screen. Every
 * busy request pushes the previous look (content, busy flag, progress bar) onto a stack and sets a
 * new one, and each completion pops it back, so nested requests unwind in order. Asynchronous work
 * from DoWork is stored, then polled on the dispatcher until the overlay is visible and any given
 * child window has closed. After that, DoAndCompleteWork runs it. Each push and pop is mirrored on
 * KeyPressedManager.suppress, so key handling stays suppressed while any state is pushed.
 */
using DRWPF.HighLevel;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Timers;
using System.Windows.Threading;
using Xceed.Wpf.Toolkit;
using System;
using System.Linq;
using Xceed.Wpf.Toolkit.Primitives;
using DRWPF.SydeRio;


namespace DRWPF.ControlLibrary
{
    public class BusyIndicator2 : BusyIndicator
    {
        /// <summary>
        /// Work that waits for the overlay to appear; a nested DoWork call replaces it.
        /// </summary>
        Action doWhenVisible;
        /// <summary>
        /// Set once DoAndCompleteWork has been queued, so polling stops and the same work is not
        /// queued twice.
        /// </summary>
        bool started = false;
        ChildWindow waitForChildToClose;
        bool performingAction = false;
        /// <summary>
        /// True when DoWork was called from inside a running action, so that action's completion
        /// hands its stack entry to the new task.
        /// </summary>
        bool doWhenVisibleSpawnedNewTask;
        private bool _performActionsASync = true;
        public bool PerformActionsASync
        {
            set { _performActionsASync = value; }
            get { return _performActionsASync; }
        }

        /// <summary>
        /// Holds the states to restore, newest on top; each entry comes from one PushState call.
        /// </summary>
        readonly Stack<BusyIndicatorState> rollBackStates = new Stack<BusyIndicatorState>();

        FrameworkElement overlay;
        static BusyIndicator2()
        {
            // Makes WPF look up a style keyed by this type rather than the base class style.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BusyIndicator2), new FrameworkPropertyMetadata(typeof(BusyIndicator2)));
        }
        public BusyIndicator2()
        {

        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // If the template has no element named overlay, this stays null and
            // CheckWhetherOkayToStart keeps polling.
            overlay = GetTemplateChild("overlay") as FrameworkElement;
            UpdateContentEnabled();
        }

        void CheckWhetherOkayToStart()
        {
            if (CheckLegalToRun())
            {
                // Work starts only once the overlay is visible and any window being waited on is
                // closed.
                if (overlay != null && overlay.IsVisible)
                {
                    if (waitForChildToClose == null || !waitForChildToClose.IsOpen)
                    {
                        if (waitForChildToClose != null)
                            waitForChildToClose.Visibility = System.Windows.Visibility.Hidden;

                        Dispatcher.BeginInvoke(new Action(DoAndCompleteWork), DispatcherPriority.Input);
                        this.started = true;
                        return;
                    }
                }

                // Otherwise it retries in 100 ms; the timer fires off the UI thread, so the check
                // is sent back through the dispatcher. Polling ends once CheckLegalToRun is false.
                var timer = new Timer(100);
                timer.AutoReset = false;
                timer.Elapsed += (send, args) =>
                {
                    timer.Dispose();
                    Dispatcher.BeginInvoke(new Action(CheckWhetherOkayToStart));
                };
                timer.Start();
            }
        }



        private bool CheckLegalToRun()
        {
            return this.IsBusy && (doWhenVisible != null) && !this.started;
        }


        void DoAndCompleteWork()
        {
            if (Session.SessionCurrent == null)
                return;

            performingAction = true;
            doWhenVisible();
            performingAction = false;

            // A nested DoWork pushed a state for the new task. Example: stack [S0], shown A, then
            // nested push gives [S0, A] and shows B. Two rollbacks bring it back to S0 with an
            // empty stack, and pushing B again leaves [S0]. One later rollback then restores S0.
            if (this.doWhenVisibleSpawnedNewTask)
            {
                var state = GetState();
                this.RollBackState();
                this.RollBackState();
                PushState(state);
            }
            else
            {
                doWhenVisible = null;
                waitForChildToClose = null;
                NotifyCompletedBusyAction("DoAndCompleteWork");
            }

            // Cleared last, because a nested DoWork already queued its own
            // CheckWhetherOkayToStart, which runs after this returns and needs started to be
            // false.
            started = false;
            doWhenVisibleSpawnedNewTask = false; 
        }


        public void DoWork(Action toDo, string messageOrNullForDef, bool showProgressBar, ChildWindow waitForWindowToClose, bool forceSync = false)
        {
            this.doWhenVisibleSpawnedNewTask = this.performingAction && this.PerformActionsASync && !forceSync;

            // The forced path runs the action at ApplicationIdle priority and blocks until it
            // returns, then pops its state right away.
            if (forceSync)
            {
                this.PushState(new BusyIndicatorState { isBusy = true, Content = messageOrNullForDef == null ? "Please wait..." : messageOrNullForDef });  // global busy...
                started = true;
                Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, toDo);
                RollBackState();            // we don't need to explicitly tell this busy indicator to undo this; this state saying busy was a local thing
                started = false;
            }
            else
            {
                this.PushState(new BusyIndicatorState { isBusy = true, Content = messageOrNullForDef == null ? "Please wait..." : messageOrNullForDef, progressBarVisible = showProgressBar });

                if (this.PerformActionsASync)
                {
                    this.waitForChildToClose = waitForWindowToClose;
                    this.doWhenVisible = toDo;

                    Dispatcher.BeginInvoke(new Action(CheckWhetherOkayToStart), DispatcherPriority.Input);
                }
                else
                {
                    // With async turned off, the action runs immediately, before the pushed busy
                    // state is drawn.
                    toDo();
                    this.RollBackState();
                }
            }
        }

        public void Show(bool progrssBarVisible, object messageOrNullForDef)
        {
            // Starts from the current look, so fields that are not given here stay as they were.
            BusyIndicatorState to = this.GetState();
            to.progressBarVisible = progrssBarVisible;
            to.Content = messageOrNullForDef == null ? "Please wait..." : messageOrNullForDef;
            to.isBusy = true;

            this.PushState(to);
        }

        public void NotifyCompletedBusyAction()
        {
            NotifyCompletedBusyAction(null);
        }

        public void NotifyCompletedBusyAction(string debugInfo)
        {
            this.RollBackState();
        }

        void PushState(BusyIndicatorState to)
        {
            // Every push adds to the key suppression stack; RollBackState removes one entry per
            // pop.
            KeyPressedManager.suppress.Push(true);
            rollBackStates.Push(GetState());
            SetState(to);
        }

        private BusyIndicatorState RollBackState()
        {
            BusyIndicatorState ret;
            if (rollBackStates.Any())
                ret = rollBackStates.Pop();
            else
                ret = new BusyIndicatorState { Content = "Please wait...", isBusy = false, progressBarValue = 1, progressBarVisible = false };
            SetState(ret);
            KeyPressedManager.suppress.RollBack_Safe(true);
            return ret;
        }


        BusyIndicatorState GetState()
        {
            return new BusyIndicatorState { Content = this.BusyContent, isBusy = this.IsBusy, progressBarVisible = GetProgressBarVisibility(), progressBarValue = (double)this.GetValue(ProgressBar.ValueProperty) };
        }

        void SetState(BusyIndicatorState s)
        {
            this.BusyContent = s.Content;
            ShowOrHideProgressBarVisibility(s.progressBarVisible);
            SetProgress(s.progressBarValue);
            // IsBusy is set last, so when it changes, the content and progress bar already match
            // the new state.
            this.IsBusy = s.isBusy;
        }

        public void ShowOrHideProgressBarVisibility(bool showProgressBar)
        {
            // The progress bar's visibility is stored in the attached ExtraVisibility property of
            // PathButton on this control: Visible or Collapsed.
            PathButton.SetExtraVisibility(this, showProgressBar ? Visibility.Visible : Visibility.Collapsed);
        }

        public bool GetProgressBarVisibility()
        {
            return PathButton.GetExtraVisibility(this) == Visibility.Visible;
        }

        protected override void OnIsBusyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnIsBusyChanged(e);

            UpdateContentEnabled();
        }

        public void SetProgressAndForceLayoutPass(double percent, bool SAFETY_CrashOnLayoutPassIfSafeActionInProgress)
        {
            this.SetProgress(percent);
            // Sets the value, then calls GeneralMethods.ForceLayoutPass with the given flag.
            HighLevel.GeneralMethods.ForceLayoutPass(SAFETY_CrashOnLayoutPassIfSafeActionInProgress);
        }

        public void SetProgress(double percent)
        {
            // Values outside 0 to 100 switch to an indeterminate bar. For example, -1 is
            // indeterminate, while 50 shows half.
            this.SetValue(ProgressBar.IsIndeterminateProperty, percent < 0 || percent > 100);
            this.SetValue(ProgressBar.ValueProperty, percent);
        }



        private void UpdateContentEnabled()
        {
            // Only content that is a UIElement is disabled while busy; other content is left
            // alone.
            var contentElement = Content as UIElement;
            if (contentElement != null)
            {
                contentElement.IsEnabled = this.IsBusy == false;
            }
        }
    }
}
