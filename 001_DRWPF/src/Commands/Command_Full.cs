/*
 * Base command type for the editor, whose legality combines a global gate (CanExecute_Sub1), a
 * parameter check and the subclass's CanExecute_Inner. RefreshLegality runs that chain against the
 * Item1 of each pair in NoteModifyingPanel.Item2modify, records the result and raises events, and
 * it reruns on every mode change. Execute may trust the recorded value instead of rechecking. The
 * async subclass refuses re-entry while it runs, and UnavailableProCommand is never legal.
 */
using DRWPF.ControlLibrary;
using DRWPF.SydeRio;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ST.Commands;
using ST.HighLevel;

namespace DRWPF.Commands;

public abstract class PritezoCommand : ICommand2, System.Windows.Input.ICommand
{
	private bool _legal_LastRecorded;

	protected readonly IErrorLogger errorLogger;

	protected abstract bool TrustLegal_LastRecorded { get; }

	public abstract string TitleForUser { get; }

	protected abstract bool LegalityBasedOnSelectedTrueParamFalse { get; }

	/// <summary>
	/// Setting raises CanExecuteChanged only when the value flips, but raises CanExecuteRefreshed
	/// on every set, so listeners such as CommandWrapper re-read CanExecute even when nothing
	/// changed.
	/// </summary>
	private bool Legal_LastRecorded
	{
		get
		{
			return _legal_LastRecorded;
		}
		set
		{
			if (_legal_LastRecorded != value)
			{
				_legal_LastRecorded = value;
				if (this.CanExecuteChanged != null)
				{
					this.CanExecuteChanged(this, null);
				}
			}
			if (this.CanExecuteRefreshed != null)
			{
				this.CanExecuteRefreshed(this, null);
			}
		}
	}

	public event EventHandler CanExecuteRefreshed;

	public event EventHandler CanExecuteChanged;

	public PritezoCommand(IErrorLogger errorLogger_)
	{
		errorLogger = errorLogger_;
		HighLevel.ModeManager.ModeChanged += ModeManager_ModeChanged;
	}

	private void ModeManager_ModeChanged(object sender, EventArgs_ChangedGeneric<ST.ControlLibrary.ProgMode> e)
	{
		RefreshLegality();
	}

	public void RefreshLegality()
	{
		try
		{
			Legal_LastRecorded = CanExecute_FromSelectedItems();
		}
		catch (Exception ex)
		{
			errorLogger.LogError_NonFatal_Async(ex);
			// If the setter's event handlers throw as well, the backing field is written directly,
			// so the command ends up illegal without raising events.
			try
			{
				Legal_LastRecorded = false;
			}
			catch
			{
				_legal_LastRecorded = false;
			}
		}
	}

	private bool CanExecute_FromSelectedItems()
	{
		if (CanExecute_Sub1())
		{
			// The command is legal when any selected item passes the parameter check and
			// CanExecute_Inner; an empty selection gives false.
			return NoteModifyingPanel.Item2modify.Select((System.Tuple<VR_MusObj, MusObj> a) => a.Item1).Any((VR_MusObj a) => CanExecute_Sub2(a));
		}
		return false;
	}

	protected abstract bool CanExecute_Inner(object parameter);

	public bool CanExecute(object parameter)
	{
		if (CanExecute_Sub1())
		{
			return CanExecute_Sub2(parameter);
		}
		return false;
	}

	protected virtual bool CanExecute_Sub1()
	{
		return HighLevel.ContextMenuManager.ContextMenuCommandsLegal;
	}

	private bool CanExecute_Sub2(object parameter)
	{
		if (CanExecute_IsLegalParameter(parameter))
		{
			return CanExecute_Inner(parameter);
		}
		return false;
	}

	private bool CanExecute_IsLegalParameter(object item)
	{
		try
		{
			// When legality comes from the selection, this check accepts any parameter, even null.
			if (LegalityBasedOnSelectedTrueParamFalse)
			{
				return true;
			}
			if (item == null || (item is IDisposable2 && (item as IDisposable2).IsDisposed))
			{
				return false;
			}
			if (item is VR_MusObj || item is MusObj)
			{
				return true;
			}
			if (item is ControlMusObjBase)
			{
				ControlMusObjBase controlMusObjBase = item as ControlMusObjBase;
				// A control that wraps a music object is judged by the object in its M.
				return CanExecute_IsLegalParameter(controlMusObjBase.M);
			}
			return false;
		}
		catch (Exception ex)
		{
			errorLogger.LogError_NonFatal_Async(ex);
			return false;
		}
	}

	protected abstract void Execute_Inner(object parameter);

	public void Execute(object parameter)
	{
		// With TrustLegal_LastRecorded and a true recorded value, the parameter is not rechecked;
		// otherwise CanExecute decides, and an illegal call does nothing.
		if ((TrustLegal_LastRecorded && Legal_LastRecorded) || CanExecute(parameter))
		{
			Execute_Inner(parameter);
		}
	}
}
public abstract class PritezoCommandAsync<TArgs> : PritezoCommand
{
	private bool executing;

	protected sealed override bool LegalityBasedOnSelectedTrueParamFalse => true;

	protected abstract System.Threading.Tasks.Task Execute_InnerAsync(params TArgs[] arguments);

	protected override bool CanExecute_Inner(object parameter)
	{
		// This returns false while a run is in progress, so a second execution is refused until
		// the first ends.
		return !executing;
	}

	protected PritezoCommandAsync(IErrorLogger errorLogger_)
		: base(errorLogger_)
	{
	}

	public async System.Threading.Tasks.Task ExecuteAsync(params TArgs[] arguments)
	{
		// This overload defaults to not resuming on the captured context.
		await ExecuteAsync(continueOnCapturedContext: false, arguments).ConfigureAwait(continueOnCapturedContext: false);
	}

	public async System.Threading.Tasks.Task ExecuteAsync(bool continueOnCapturedContext, params TArgs[] arguments)
	{
		if (CanExecute(null))
		{
			// Refreshing after each flag change disables bound controls for the run and enables
			// them after, even when the body throws.
			executing = true;
			RefreshLegality();
			try
			{
				await Execute_InnerAsync(arguments).ConfigureAwait(continueOnCapturedContext);
			}
			finally
			{
				executing = false;
				RefreshLegality();
			}
		}
	}

	protected sealed override void Execute_Inner(object parameter)
	{
		executing = true;
		RefreshLegality();
		try
		{
			// The synchronous ICommand path passes no arguments and blocks until the task
			// finishes; Wait wraps any thrown exception in an AggregateException.
			Execute_InnerAsync().Wait();
		}
		finally
		{
			executing = false;
			RefreshLegality();
		}
	}
}
public class UnavailableProCommand : PritezoCommand
{
	private readonly string _titleForUser;

	public override string TitleForUser => _titleForUser;

	protected override bool TrustLegal_LastRecorded => true;

	protected override bool LegalityBasedOnSelectedTrueParamFalse => true;

	protected override bool CanExecute_Inner(object parameter)
	{
		// Never legal, so CanExecute is false for any parameter and Execute does nothing; only the
		// title is used.
		return false;
	}

	protected override void Execute_Inner(object parameter)
	{
	}

	public UnavailableProCommand(string titleForUser, IErrorLogger el)
		: base(el)
	{
		_titleForUser = titleForUser;
	}
}
