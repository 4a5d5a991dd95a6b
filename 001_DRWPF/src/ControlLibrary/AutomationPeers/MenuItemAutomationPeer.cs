using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;

namespace DRWPF.ControlLibrary.AutomationPeers
{
	class MenuItemAutomationPeer : FrameworkElementAutomationPeer, IInvokeProvider, IExpandCollapseProvider, IToggleProvider
	{
		MenuItem mi;
		public MenuItemAutomationPeer(MenuItem menui) : base(menui) { mi = menui; }
		protected override string GetClassNameCore() { return "MenuItem"; }
		protected override AutomationControlType GetAutomationControlTypeCore() { return AutomationControlType.MenuItem; }
		protected override List<AutomationPeer> GetChildrenCore()
		{
			MenuItem t = this.Owner as MenuItem;
			// Child peers are exposed only while the item is expanded. A collapsed item reports no
			// children.
			if (t.IsExpanded)
			{
				var hold =
					t.items.Select(a => UIElementAutomationPeer.CreatePeerForElement(a)).ToList()
					;
				return hold;
			}
			else return null;
		}
		protected override string GetNameCore() { if (mi.MenuText != null && mi.MenuText is string) return mi.MenuText as string; else return base.GetNameCore(); }
		public override object GetPattern(PatternInterface patternInterface)
		{
			Object result = null;
			// Items with children offer expand/collapse but not invoke, and leaf items offer
			// invoke. Toggle is offered only when the item uses its checked state. When more than
			// one pattern applies, this same peer is returned.
			if (patternInterface == PatternInterface.ExpandCollapse)
				if (mi.items.Any()) result = this;
			if(patternInterface == PatternInterface.Toggle)
				if (mi.CheckedIsInUse) result = this;
			if (patternInterface == PatternInterface.Invoke)
				if (!mi.items.Any()) result = this;

			//"When you implement a peer for a control, you must return the result of base.GetPattern on those patterns that the custom control does not support."
			if (result != null) return result;  //we've already determined that we support the requested pattern
			
			return base.GetPattern(patternInterface);
		}
		#region IInvokeProvider members
		void IInvokeProvider.Invoke()
		{
			// Invoking a disabled item raises the standard automation error instead of clicking
			// it.
			if (!IsEnabled()) throw new ElementNotEnabledException();
			mi.Automation_Click();
		}
		#endregion
		#region IExpandCollapseProvider members
		// Expanding and collapsing go the ways a click and a focus loss do.
		void IExpandCollapseProvider.Expand() { MenuItem.RequestExpand(mi); }
		void IExpandCollapseProvider.Collapse() { MenuItem.RequestCollapse(mi); }
		ExpandCollapseState IExpandCollapseProvider.ExpandCollapseState { get { return mi.IsExpanded ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed; } }
		#endregion
		#region IToggleProvider members
		// Toggling clicks the item, as a user does.
		void IToggleProvider.Toggle()
		{
			if (!IsEnabled()) throw new ElementNotEnabledException();
			mi.Automation_Click();
		}
		ToggleState IToggleProvider.ToggleState { get { return mi.Checked == true ? ToggleState.On : mi.Checked == false ? ToggleState.Off : ToggleState.Indeterminate; } }
		#endregion
	}
}
