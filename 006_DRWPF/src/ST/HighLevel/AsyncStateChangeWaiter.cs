/*
 * Waits for a subclass-defined state to be reached, returning a task that becomes true when it is
 * or false once the wait aborts. A subclass supplies the event to listen to, the state test and an
 * optional abort test. The check runs before subscribing, from each event and once more after
 * subscribing, all funnelling into a single completion. operationsComplete and the shared lock
 * make sure only the first ending sets the result and unsubscribes.
 */
using System;
using System.Threading.Tasks;
namespace ST.HighLevel;

public abstract class AsyncStateChangeWaiter
{
	private readonly TaskCompletionSource<bool> allDone;
	/// <summary>
	/// Once true, every later check or event ends at once and the task's result never changes.
	/// </summary>
	private bool operationsComplete;

	protected AsyncStateChangeWaiter()
	{
		allDone = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
	}

	/// <summary>
	/// The factory lets a subclass build its waiter with its own fields set before any check or
	/// subscription runs.
	/// </summary>
	protected static Task<bool> AwaitState(Func<AsyncStateChangeWaiter> makeWaiter)
	{
		var waiter = makeWaiter();
		waiter.AwaitStateInstance();
		return waiter.allDone.Task;
	}

	/// <summary>
	/// Checking before subscribing avoids a subscription when the state already holds.
	/// </summary>
	private void AwaitStateInstance()
	{
		// pre-check
		if (!AbortIfNeeded())
		{
			CheckStateOrAbort();
			if (!operationsComplete)
			{
				SubscribeToEvent(CheckStateOrAbort);
				
				//Check again in case any state changed while we were subscribing
				CheckStateOrAbort();
			}
		}
	}

	private readonly object lockObj = new object();
	/// <summary>
	/// Event callbacks may arrive on several threads; the lock keeps the abort test, the state test
	/// and completion from interleaving.
	/// </summary>
	private void CheckStateOrAbort()
	{
		lock (lockObj)
		{
			if (AbortIfNeeded())
				return;
			if (StatusMatchesDesired())
				EndOperations(true);
		}
	}

	private void EndOperations(bool result)
	{
		if (!operationsComplete)
		{
			operationsComplete = true;
			UnsubscribeFromEvent(CheckStateOrAbort);
			//Do NOT allow awaiting callbacks to delay other subscribers from being notified
			allDone.SetResult(result);
		}
		//else, abort is being called twice
	}

	/// <summary>
	/// Returning true when already complete makes calls after the end into no-ops, since
	/// EndOperations ignores a second ending.
	/// </summary>
	private bool AbortIfNeeded()
	{
		if (operationsComplete || ShouldAbort())
		{
			EndOperations(false);
			return true;
		}
		return false;
	}

	protected abstract void SubscribeToEvent(Action callOnEvent);
	protected abstract void UnsubscribeFromEvent(Action callOnEvent);
	protected abstract bool StatusMatchesDesired();
	protected virtual bool ShouldAbort() => false;
}
