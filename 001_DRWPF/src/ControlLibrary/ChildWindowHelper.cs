/*
 * Shows child windows and keeps each open one in a shared registry with its close callback and the
 * caller's identifier, so one caller cannot stack duplicate windows. Callback overloads, awaitable
 * overloads and the ChildWindowManager wrapper all pass through ShowSub, which decides to open,
 * ignore, or settle the window at once from stored settings. Opening sets
 * KeyPressedManager.suppress and clears BarVisualRep's mouse-over. WindowClosed rolls that back,
 * drops the registry entry, runs the callback and refocuses mainPage once nothing is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;

using System.Windows;
using ST.ControlLibrary;
using DRWPF.HighLevel;
using ST.HighLevel;
using RegisteredManagers = DRWPF.HighLevel.RegisteredManagers;

namespace DRWPF.ControlLibrary
{
	public static class ChildWindowHelper
	{
		/// <summary>
		/// Each entry holds the close callback (null for awaited windows), the window, and the
		/// caller identifier used for duplicate checks. Entries are added when a window opens and
		/// removed in WindowClosed.
		/// </summary>
		private static readonly List<Tuple<Action, ChildWindow, object>> Registered = new List<Tuple<Action, ChildWindow, object>>();

		/// <summary>
		/// Gets focus back when the last registered window closes; null skips that step.
		/// </summary>
		public static Control mainPage;

		public static void ShowMessageWindow(string title, string content)
		{
            // All calls through this overload share this one empty lambda, so under the rule in
            // Show they share one derived identifier.
            ShowMessageWindow(title, content, () => { });
		}

		public static void ShowMessageWindow(string title, string content, Action onClose)
		{
            Show(new MessageWindow(title, content, null, null), onClose);
        }

        public static async Task ShowMessageWindowAsync(string title, string content, string uniqueIdentifierOfCaller)
        {
            await (ShowAsync(new MessageWindow(title, content, null, null), uniqueIdentifierOfCaller));
        }

        public static async Task ShowMessageWindowAsync(string title, string content, string url, string hyperlinkText, string uniqueIdentifierOfCaller)
        {
            await (ShowAsync(new MessageWindow(title, content, url, hyperlinkText), uniqueIdentifierOfCaller));
        }

        public static async Task<YesNoWindowResponse> ShowYesNoWindowAsync(ushort messageID, string uniqueIdentifierOfCaller)
        {
            YesNoWindow ynw = new YesNoWindow(messageID);
            await ShowAsync(ynw, uniqueIdentifierOfCaller);
            // Holds the user's answer after close, or the stored answer ShowSub copied in; if the
            // request was ignored, it is the new window's own untouched value.
            return ynw.Response;
        }

        public static void Show(ChildWindow mw, string uniqueIdentifierOfCaller)
        {
            Show(mw, DoNothing, uniqueIdentifierOfCaller);
		}

		public static void DoNothing()
		{
		}
		public static void Show(ChildWindow wind, Action onClose, string uniqueIdentifierOfCaller = null)
		{
            // Without an identifier, the callback method's text stands in, so calls passing the
            // same callback method count as the same caller.
            if (uniqueIdentifierOfCaller == null) uniqueIdentifierOfCaller = onClose.Method.ToString();
            WindowLaunch launch = ShowSub(wind, uniqueIdentifierOfCaller);
            switch (launch)
            {
                case WindowLaunch.Open:
                    Registered.Add(new Tuple<Action, ChildWindow, object>(onClose, wind, uniqueIdentifierOfCaller));
                    wind.Closed += WindowClosed;
                    wind.Show();
                break;

                // The callback runs before Show returns and the window is never displayed.
                case WindowLaunch.ImmediatelyClosed:
                    onClose();
                    break;

                // A duplicate request runs no callback.
                case WindowLaunch.IgnoreRequest:
                    break;

                default:
                    throw new NotSupportedException(launch.ToString());
            }
        }


        public static async Task<(bool ChildWindowLaunched, bool? DialogResult)> ShowAsync(ChildWindow wind, string uniqueIdentifierOfCaller)
        {
            WindowLaunch launch = ShowSub(wind, uniqueIdentifierOfCaller);
            switch (launch)
            {
                case WindowLaunch.Open:
                    TaskCompletionSource<bool?> task = new TaskCompletionSource<bool?>();

                    // This local handler is used so the task can complete. It unsubscribes itself
                    // and then reuses WindowClosed to roll back suppression and unregister; the
                    // registered callback is null, so nothing else runs.
                    void WindowClosed2(object sender, EventArgs e)
                    {
                        wind.Closed -= WindowClosed2;
                        ChildWindowHelper.WindowClosed(wind, null);
                        task.SetResult(wind.DialogResult);
                    }

                    Registered.Add(new Tuple<Action, ChildWindow, object>(null, wind, uniqueIdentifierOfCaller));

                    wind.Closed += WindowClosed2;
                    wind.Show();

                    // With ConfigureAwait(false), the code after the window closes may resume off
                    // the UI thread.
                    bool? dialogResult = await task.Task.ConfigureAwait(false);

                    return (true, dialogResult);


                case WindowLaunch.ImmediatelyClosed:
                    // ConfirmationWindow gets DialogResult true here; an auto-closed YesNoWindow
                    // leaves DialogResult as it was and carries its answer in Response.
                    return (true, wind.DialogResult);

                case WindowLaunch.IgnoreRequest:
                    return (false, null);

                default:
                    throw new NotSupportedException(launch.ToString());
            }
        }



        private enum WindowLaunch { Open, ImmediatelyClosed, IgnoreRequest }

        private static WindowLaunch ShowSub(ChildWindow wind, object requestIdentifier)
        {
            // A duplicate is an open window with an equal identifier and the same runtime type.
            // For example, caller "X" has message "A" open: asking for "B" opens a new window,
            // while asking for "A" again is ignored.
            if (Registered.Any(a => a.Item3.Equals(requestIdentifier) && a.Item2.GetType().Equals(wind.GetType())))
            {
                if (wind is MessageWindow mw)
                {
                    // Once a same-caller match exists, any registered MessageWindow with identical
                    // text counts, whoever showed it.
                    if (Registered.Any(a => a.Item2 is MessageWindow b && b.textblock_message?.Text == mw.textblock_message?.Text))
                        return WindowLaunch.IgnoreRequest;
                }
                else
                    return WindowLaunch.IgnoreRequest;
            }

            if ((wind is ConfirmationWindow) && WillBeAutoClosed(wind as ConfirmationWindow))
            {
                wind.DialogResult = true;
                return WindowLaunch.ImmediatelyClosed;
            }

            // msgID.Value is non-null here because WillBeAutoClosed required it.
            if ((wind is YesNoWindow) && WillBeAutoClosed(wind as YesNoWindow))
            {
                (wind as YesNoWindow).Response = ControlSettings.S.DoWithoutAsking_YesNo[(wind as YesNoWindow).msgID.Value];
                return WindowLaunch.ImmediatelyClosed;
            }

            // Only windows that really open reach this point, so each Suppress pairs with one
            // RollBack in WindowClosed.
            KeyPressedManager.suppress.Suppress = true;
            BarVisualRep.SetMouseOver(null, 0f);
            return WindowLaunch.Open;
        }

        public static bool WillBeAutoClosed(ConfirmationWindow wind)
        {
            return !wind.launchMe;
        }

        public static bool WillBeAutoClosed(YesNoWindow wind)
        {
            // A stored answer applies only if the message has an id and its entry is not
            // Undefined, and then only if that answer's button is enabled and visible. For
            // example, a stored NoClicked with NoButton hidden still shows the window.
            bool autoClosed = wind.msgID != null && ControlSettings.S.DoWithoutAsking_YesNo.ContainsKey(wind.msgID.Value) && ControlSettings.S.DoWithoutAsking_YesNo[wind.msgID.Value] != YesNoWindowResponse.Undefined;
            if (autoClosed)
            {
                switch (ControlSettings.S.DoWithoutAsking_YesNo[wind.msgID.Value])
                {
                    case YesNoWindowResponse.YesClicked: autoClosed = wind.YesButton.IsEnabled && wind.YesButton.Visibility == Visibility.Visible; break;
                    case YesNoWindowResponse.NoClicked: autoClosed = wind.NoButton.IsEnabled && wind.NoButton.Visibility == Visibility.Visible; break;
                    case YesNoWindowResponse.CancelClicked: autoClosed = wind.CancelButton.IsEnabled && wind.CancelButton.Visibility == Visibility.Visible; break;
                    // Any other stored value leaves the window to be shown.
                    default: return false;
                }
            }

            return autoClosed;
        }

        private static void WindowClosed(object sender, EventArgs e)
        {
			KeyPressedManager.suppress.RollBack();
            (sender as ChildWindow).Closed -= WindowClosed;
            // First throws if the sender was never registered.
            Tuple<Action, ChildWindow, object> t = Registered.First(a => a.Item2 == sender);
            Registered.Remove(t);
            // The callback runs after removal, so a callback that reopens a window for the same
            // caller is not treated as a duplicate.
            t.Item1?.Invoke();
            
            if (Registered.Count == 0 && mainPage != null)
				mainPage.Focus();
        }
    }

    /// <summary>
    /// Instance wrapper that forwards each call to the static helper, for code that works against
    /// IChildWindowManager.
    /// </summary>
    public class ChildWindowManager : IChildWindowManager
    {
        public Task ShowMessageFromServerAsync(AppAndSiteShared.Messaging.ApplicationMessage msg, string uniqueIdentifierOfCaller)
        {
            // The scheduler is looked up on every call and handed to the window.
            ISafeActionAwareScheduler mgr = RegisteredManagers.instance.GetManager<ISafeActionAwareScheduler>();
            return ChildWindowHelper.ShowAsync(new Window_MessageFromServer(msg, mgr), uniqueIdentifierOfCaller);
        }

        public void ShowMessageWindow(string title, string content)
        {
            ChildWindowHelper.ShowMessageWindow(title, content);
        }

        public void ShowMessageWindow(string title, string content, Action onClose)
        {
            ChildWindowHelper.ShowMessageWindow(title, content, onClose);
        }

        public async Task ShowMessageWindowAsync(string title, string content, string uniqueIdentifierOfCaller)
        {
            // ConfigureAwait(true) brings the caller back to its captured context, even if the
            // inner await resumed elsewhere.
            await ChildWindowHelper.ShowMessageWindowAsync(title, content, uniqueIdentifierOfCaller).ConfigureAwait(true);
        }

        public async Task ShowMessageWindowAsync(string title, string content, string url, string hyperlinkText, string uniqueIdentifierOfCaller)
        {
            await ChildWindowHelper.ShowMessageWindowAsync(title, content, url, hyperlinkText, uniqueIdentifierOfCaller).ConfigureAwait(true);
        }

        public async Task<YesNoWindowResponse> ShowYesNoWindowAsync(ushort messageID, string uniqueIdentifierOfCaller)
        {
            return await ChildWindowHelper.ShowYesNoWindowAsync(messageID, uniqueIdentifierOfCaller).ConfigureAwait(true);
        }
    }
}
