/*
 * Exposes AutoDefocusBlocker to UI Automation as a button. GetPattern hands back this peer for the
 * Invoke pattern, and Invoke forwards to the blocker's Automation_Click.
 */
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;

namespace DRWPF.ControlLibrary.AutomationPeers;

internal class AutoDefocusBlockerAutomationPeer : System.Windows.Automation.Peers.FrameworkElementAutomationPeer, System.Windows.Automation.Provider.IInvokeProvider
{
	private AutoDefocusBlocker mi;

	public AutoDefocusBlockerAutomationPeer(AutoDefocusBlocker bl)
		: base(bl)
	{
		mi = bl;
	}

	protected override string GetClassNameCore()
	{
		// This is the class name reported to automation clients.
		return "AutoDefocusBlocker";
	}

	protected override System.Windows.Automation.Peers.AutomationControlType GetAutomationControlTypeCore()
	{
		return System.Windows.Automation.Peers.AutomationControlType.Button;
	}

	public override object GetPattern(System.Windows.Automation.Peers.PatternInterface patternInterface)
	{
		if (patternInterface == System.Windows.Automation.Peers.PatternInterface.Invoke)
		{
			return this;
		}
		// Other patterns fall back to the framework element peer's defaults.
		return base.GetPattern(patternInterface);
	}

	void System.Windows.Automation.Provider.IInvokeProvider.Invoke()
	{
		mi.Automation_Click();
	}
}
