using System.Collections.Concurrent;
using System;
using System.Threading.Tasks;

namespace ST.HighLevel;

public class SafeActionAwareScheduler : ISafeActionAwareScheduler
{
	private readonly System.Windows.Threading.Dispatcher dispatcher;
	readonly ConcurrentQueue<Action> cq = new();
	/// <summary>
	/// True while a ContextIdle callback is pending; this keeps at most one queued with the
	/// dispatcher at a time.
	/// </summary>
	private bool queuedWithDispatcher;
	private readonly ISafeActionNotifier safeActionNotifier;

	public SafeActionAwareScheduler(
		System.Windows.Threading.Dispatcher d,
		ISafeActionNotifier safeActionNotifier_
		)
	{
		safeActionNotifier = safeActionNotifier_;
		// When a safe action ends, anything deferred during it gets a fresh chance to run.
		safeActionNotifier_.SafeActionsCompleted += OnSafeActionsCompleted;
		dispatcher = d;
	}

	void OnSafeActionsCompleted(object? sender, EventArgs e)
	{
		lock (lockObj)
		{
			//May be attempt to start below, but it won't go past SafeActionInProgress check where it should
			QueueForIdleIfRelevant();
		}
	}

	private readonly object lockObj = new object();
	
	public void ScheduleShutdown()
	{
		// must be immediate - SafeActionInProgress passed true through full SafeActionEnforcer chain
		ScheduleForIdle_UIThread(System.Windows.Application.Current.Shutdown, false);
	}
	
	public void ScheduleForIdle_UIThread(Action t, bool taskStartsSafeActionOrCouldCallRecursively)
	{
		if(taskStartsSafeActionOrCouldCallRecursively)
		{
			// defer execution to just after context is idle
			Action task = () => dispatcher.BeginInvoke(t, System.Windows.Threading.DispatcherPriority.ContextIdle);
			ScheduleForIdle_UIThread(task, false);
		}
		else
		{
			lock(lockObj)
			{
				cq.Enqueue(t);
				QueueForIdleIfRelevant();
			}
		}
	}

	public Task ScheduleForIdle_UIThread(Func<Task> t) => ScheduleForIdle_UIThread<object?>(async () =>
	{
		await t().ConfigureAwait(false);
		return null;
	});

	public async Task<T?> ScheduleForIdle_UIThread<T>(Func<Task<T>> t)
	{
		var blocker = new TaskCompletionSource<T?>();
		ScheduleForIdle_UIThread(() => dispatcher.Invoke(async () =>
		{
			try
			{
				var done = await t().ConfigureAwait(false); //Note: task runs on UI thread
				// Completes with the result, or with the exception if t throws.
				blocker.SetResult(done);
			}
			catch (Exception ex)
			{
				blocker.SetException(ex);
			}
		}), true);
		return await blocker.Task.ConfigureAwait(false);
	}

	private void QueueForIdleIfRelevant()
	{
		lock(lockObj)
		{
			// we introduced 10/2005? to process the uiqueue before WM_PAINT which is normally after all other messages 
			// have been processed (we dont want to use Render priority, since that is literally during rendering and that's just too 
			// close to the paint event, could conceivably cause some kind of recursion thing, and doesn't seem to make any difference anyway

			if(!queuedWithDispatcher && !cq.IsEmpty) //CHANGED TO ST logic
			{
				queuedWithDispatcher = true;
				// ContextIdle runs after input and rendering work, so queued actions see an idle
				// UI.
				dispatcher.BeginInvoke(OnContextIdleAndItemsQueued, System.Windows.Threading.DispatcherPriority.ContextIdle);
			}
		}
	}

	private void OnContextIdleAndItemsQueued()
	{
		lock(lockObj)
		{
			try
			{
				// While a safe action is running nothing is dequeued; the items wait for
				// SafeActionsCompleted to requeue the drain.
				if(safeActionNotifier.SafeActionInProgress == false)
				{
					// Actions run under the lock; one that enqueues more is picked up in this same
					// loop, and one that throws ends this drain but the flag is still cleared.
					while(cq.TryDequeue(out var action))
						action();
				}
			}
			finally
			{
				// and now reopen for buiziness
				queuedWithDispatcher = false;
			}
		}
	}
}
