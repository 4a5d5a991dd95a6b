/*
 * Runs an update check at startup only when enough time has passed since the last recorded check.
 * The time test runs off the calling thread. Subclasses decide how the check is then placed onto
 * the UI thread.
 */
using DRWPF.SydeRio;
using System;
using System.Threading.Tasks;

namespace ST.HighLevel;

public abstract class StartupUpdateCheck
{
	protected readonly IAppSettingsManager appSettingsManager;
	protected readonly Web.IUpdateManager updateManager;
	
	public StartupUpdateCheck(
		Web.IUpdateManager updateManager,
		IAppSettingsManager appSettingsManager
		)
	{
		this.updateManager = updateManager;
		this.appSettingsManager = appSettingsManager;
	}

	//Purposely async for a split between the bgrd and UI thread code, & example of how to use this in Note
	public async Task Run()
	{
		if(await CheckDue().ConfigureAwait(false))
			await ScheduleCheckOnUIThread().ConfigureAwait(false);
	}

	/// <summary>
	/// Due when the gap is at least the frequency, so a gap exactly equal to it counts. The gap is
	/// taken from DateTime.Now, local time, against the stored value.
	/// </summary>
	async Task<bool> CheckDue()
	{
		var now = DateTime.Now;
		var lastChecked = await appSettingsManager.GetUpdateLastChecked().ConfigureAwait(false);
		bool due = now - lastChecked >= Constants.ContactServerFrequency;
		return due;
	}

	protected abstract Task ScheduleCheckOnUIThread();

	/// <summary>
	/// Both arguments are fixed false for every startup check.
	/// </summary>
	protected Task CheckForUpdates() => updateManager.CheckForUpdatesAsync(false, false);
}

public class StartupUpdateCheck_Lite : StartupUpdateCheck
{
	private readonly ISafeActionAwareScheduler scheduler;
	
	public StartupUpdateCheck_Lite(
		Web.IUpdateManager updateManager,
		IAppSettingsManager appSettingsManager,
		ISafeActionAwareScheduler scheduler) : base(updateManager, appSettingsManager)
	{
		this.scheduler = scheduler;
	}

	protected override async Task ScheduleCheckOnUIThread()
	{
		// Passes the method group as a Func<Task>, so the scheduler starts it and this await lasts
		// until that check completes or fails.
		await scheduler.ScheduleForIdle_UIThread(CheckForUpdates);
	}
}
