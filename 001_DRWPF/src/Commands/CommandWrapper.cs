/*
 * Binds a WPF control to the command chosen for a SafeActionType. While the control is loaded, its
 * enabled state follows the command's CanExecute, and a menu item runs the command on click with
 * the control as parameter. Hooking follows Loaded and Unloaded and also registers the wrapper
 * with the note-modifying panel.
 */
using DRWPF.SydeRio;
using System.Windows.Controls;

namespace DRWPF.Commands;

internal class CommandWrapper
{
	private Control c;

	private SafeActionType actionType;

	private PritezoCommand command;

	public Control Contr => c;

	public SafeActionType ActionType => actionType;

	public CommandWrapper(Control con, SafeActionType sat, out bool createdOK)
	{
		try
		{
			c = con;
			actionType = sat;
			command = All.FromSAT(actionType);
			// No command exists for this action, so report failure and attach no handlers.
			if (command == null)
			{
				createdOK = false;
				return;
			}
			c.Unloaded += delegate
			{
				DeHookUp();
			};
			c.Loaded += delegate
			{
				HookUp();
			};
			// A control already on screen has fired Loaded before this point, so hook now.
			if (c.IsLoaded)
			{
				HookUp();
			}
			if (c is MenuItem menuItem)
			{
				menuItem.Click += CommandWrapper_Click;
				string header = (command == null) ? "" : command.TitleForUser;
				menuItem.Header = header;
				ControlLibrary.AttachedProperties.SetSafeActionType(menuItem, actionType);
			}
			createdOK = true;
		}
		catch (System.Exception ex)
		{
			ST.HighLevel.IErrorLogger errorLogger = HighLevel.RegisteredManagers.GetErrorLogger();
			errorLogger?.LogError_NonFatal_Async(ex, true, sat.ToString());
			createdOK = false;
		}
	}

	private void HookUp()
	{
		// Unhooking first keeps a second Loaded from adding a second CanExecuteRefreshed
		// subscription.
		DeHookUp();
		command.CanExecuteRefreshed += CanExecuteRefreshed;
		CanExecuteRefreshed(command, null);
		ControlLibrary.NoteModifyingPanel.NMP.RegisterCommand(this);
	}

	private void DeHookUp()
	{
		command.CanExecuteRefreshed -= CanExecuteRefreshed;
		ControlLibrary.NoteModifyingPanel.NMP.DeregisterCommand(this);
	}

	private void CanExecuteRefreshed(object sender, System.EventArgs e)
	{
		c.IsEnabled = command.CanExecute(c);
	}

	private void CommandWrapper_Click(object sender, System.Windows.RoutedEventArgs e)
	{
		command.Execute(c);
	}
}
