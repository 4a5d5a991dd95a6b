/*
 * Defines a license-update command on the async command base, keeping the settings and
 * authorisation managers handed to its constructor.
 */
using DRWPF.ControlLibrary;
using DRWPF.SydeRio;
using System.ComponentModel;
using System.Threading.Tasks;
using ST.HighLevel;
using ST.Commands;

namespace DRWPF.Commands;

public class CheckAndUpdateLicense : PritezoCommandAsync<object>
{
	public bool _allowExecuteInAllStates;

	private ST.Settings.IIDSettingsManager idSettingsManager;

	private ST.Web.IAuthorisationManager authorisationManager;

	public override string TitleForUser => "Update License";

	protected override bool TrustLegal_LastRecorded => true;

	public bool AllowExecuteInAllStates
	{
		get
		{
			return _allowExecuteInAllStates;
		}
		set
		{
			_allowExecuteInAllStates = value;
			// Re-evaluates legality at once, so bound controls receive the refresh events after
			// the flag changes.
			RefreshLegality();
		}
	}

	public CheckAndUpdateLicense(IErrorLogger errorLogger_, ST.Settings.IIDSettingsManager idSettingsManager_, ST.Web.IAuthorisationManager authorisationManager_)
		: base(errorLogger_)
	{
		idSettingsManager = idSettingsManager_;
		authorisationManager = authorisationManager_;
	}

	protected override bool CanExecute_Sub1()
	{
		// Returning false makes CanExecute, ExecuteAsync and the recorded legality all report
		// illegal, whatever the selection or AllowExecuteInAllStates holds.
		return false;
	}

	protected override async System.Threading.Tasks.Task Execute_InnerAsync(params object[] arguments)
	{
	}
}
