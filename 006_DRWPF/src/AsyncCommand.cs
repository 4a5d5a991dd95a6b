/*
 * Runs an asynchronous command at most one at a time, guarded by a single-slot semaphore, and
 * reports its availability through ICommand. CanExecute is true only while the settable flag is on
 * and no run holds the semaphore. CanExecuteChanged fires as a run starts and ends. Subclasses
 * supply the work and, through ErrorCallback, decide whether an exception is swallowed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Runtime.CompilerServices;

public abstract class AsyncCommand : ICommand
{
	private bool canExecuteSettable = true;
	private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1);

	protected abstract Task ExecuteInnerMethod();
	protected abstract bool ErrorCallback(Exception e);

	public event EventHandler CanExecuteChanged;


	public async Task Execute()
	{
		// A quick exit; the check is repeated after waiting because another run or SetCanExecute
		// may have changed things meanwhile.
		if (!CalculateCanExecute(false)) return;

		// ConfigureAwait(true) resumes on the captured context, so CanExecuteChanged is raised
		// there.
		await semaphore.WaitAsync().ConfigureAwait(true);
		try
		{
			// Passing true ignores the semaphore count, which this call itself has just taken to
			// zero.
			if (CalculateCanExecute(true))
			{
				CanExecuteChanged?.Invoke(this, EventArgs.Empty);
				await ExecuteInnerMethod().ConfigureAwait(true);
			}
		}
		catch (Exception e)
		{
			// ErrorCallback returning true swallows the exception; false rethrows it to the
			// caller.
			if (!ErrorCallback(e)) throw;
		}
		finally
		{
			semaphore.Release();
			if (CalculateCanExecute(false))
			{
				CanExecuteChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	public async Task WaitUntilNotBusy()
	{
		try
		{
			// Acquiring and then releasing the semaphore completes only after any running
			// execution has finished.
			await semaphore.WaitAsync().ConfigureAwait(false);
		}
		finally
		{
			semaphore.Release();
		}
	}

	/// <param name="val">To make a whole operation uninterruptible, call on "true", then "WaitUntilNotBusy()" to see when it is safe to make settable and "false"</param>
	public void SetCanExecute(bool val)
	{
		bool before = CanExecute();
		bool oldBefore = canExecuteSettable;
		canExecuteSettable = val;
		// Raises the event only when the flag changed and that change altered the overall result.
		if (oldBefore != canExecuteSettable && before != CanExecute())
		{
			CanExecuteChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public bool CanExecute() => CalculateCanExecute(false);
	bool ICommand.CanExecute(object parameter) => CalculateCanExecute(false);

	private bool CalculateCanExecute(bool holdsSemaphore) => canExecuteSettable && ((semaphore.CurrentCount > 0) | holdsSemaphore);

	[Obsolete("Prefer Async method where possible, but this is safe to use if attached to an event or similar, even if CanExecute is false. Note this can return before completing")]
	public async void Execute(object parameter) => await Execute().ConfigureAwait(false);
}
