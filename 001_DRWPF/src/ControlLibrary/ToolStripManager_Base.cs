/*
 * Base class for toolstrip managers that enable or disable their controls when the program mode
 * changes. Each instance subscribes to ModeManager.ModeChanged when it is constructed and forwards
 * the old and new mode to an overridable handler. Attach must run before any mode change, because
 * toggling the controls calls back into the attached window.
 */
using System.Collections.Generic;
using DRWPF.SydeRio;
using DRWPF.HighLevel;
using ST.ControlLibrary;
using System.Windows.Controls;

namespace DRWPF.ControlLibrary
{
    internal abstract class ToolStripManager_Base
    {
		protected ToolStripManager_Base()
        {
			ModeManager.ModeChanged += ModeManager_ModeChanged;
        }
		void ModeManager_ModeChanged(object sender, EventArgs_ChangedGeneric<ProgMode> e)
        {
			ModeManagerModeChanged(e.oldValue, e.newValue);
        }

		internal abstract IEnumerable<Control> GetAllControls();

		internal virtual void Attach(FloatableMiniWindow fmw, Toolstrip_Floatable par)
		{
			win = fmw;
		}

        /// <summary>
        /// Used by GUI mode manager when mode changes, to disable or reenable all those controls that GUI mode manager would otherwise act on.
        /// </summary>
        protected virtual void ModeManagerModeChanged(ProgMode oldMode, ProgMode newMode)
		{
			// Acts only when leaving or entering a disabling mode. For example, going from a
			// disabling mode to a normal one enables the controls; moving between two normal modes
			// changes nothing.
			if((oldMode).DisablesControls() || (newMode).DisablesControls())
                EnableOrDisableAllControls( ! newMode.DisablesControls() );
        }

		protected FloatableMiniWindow win;

        protected void EnableOrDisableAllControls(bool enableTrueDisableFalse)
        {
			foreach(var c in GetAllControls())
                c.IsEnabled = enableTrueDisableFalse;
			win.NotifyVisibilityOfControlChanged();
        }
    }

	internal class ToolStripManager_General : ToolStripManager_Base
	{
		internal override IEnumerable<Control> GetAllControls()
		{
			// The attached window is the only control toggled here, so it depends on win having
			// been set by Attach.
			return new Control[] { win };
		}
	}
}
