/*
 * Builds WPF context menus for controls and decides when they may open. CreateContextMenu must run
 * first, because HookUpCommand adds items to the control's existing ContextMenu; if that menu is
 * missing, it logs the error and returns null. A restricted menu opens only for a
 * ControlMusObjBase whose M appears in NoteModifyingPanel.Item2modify, and only while
 * ContextMenuCommandsLegal holds.
 */
using System;

using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using DRWPF.SydeRio;
using System.Windows;
using DRWPF.Commands;
using Microsoft.VisualBasic.FileIO;
using ST.ControlLibrary;
using DRWPF.ControlLibrary;
using CustomArgs = DRWPF.ControlLibrary.RoutedEventArgsCustom<DRWPF.ControlLibrary.MainControl, DRWPF.ControlLibrary.ActionRequest>;
using ST;
using MenuItem = System.Windows.Controls.MenuItem;

namespace DRWPF.HighLevel
{
    class ContextMenuManager
    {
        /// <summary>
        /// True only in a normal mode with no safe action running. Any exception while checking
        /// counts as not allowed.
        /// </summary>
        public static bool ContextMenuCommandsLegal
        {
            get
            {
                try
                {
                    return SymbolAndEnumMethods2.IsNormalMode(ModeManager.Mode) && !Session.SessionCurrent.SafeActionHelper_Global.SafeActionInProgress;
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogError_NonFatal_Async_OBSELETE(ex, false);
                    return false;
                }
            }
        }

        public static readonly ContextMenuManager CMM = new ContextMenuManager();


        internal void CreateContextMenu(Control s, bool allowedUnderAllConditions)
        {
            s.ContextMenu = new ContextMenu();
            if(!allowedUnderAllConditions)
            {
                // The handler is attached only for restricted menus. RemoveContextMenu detaches
                // it, which does nothing when it was never added.
                s.ContextMenuOpening += RestrictedContextMenuOpening;
            }
        }
        internal void RemoveContextMenu(Control c)
        {
            c.ContextMenuOpening -= RestrictedContextMenuOpening;
            c.ContextMenu = null;
        }

        private void RestrictedContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            if (!(sender is ControlMusObjBase cmo) || !NoteModifyingPanel.Item2modify.Any(a => a.Item1 == cmo.M))
            {
                // Setting Handled in ContextMenuOpening stops WPF from showing the menu.
                e.Handled = true;
                return;
            }
            e.Handled = !ContextMenuCommandsLegal;
        }

        internal void HookUpCommand(Control s, RoutedCommand rc)
        {
            string text = rc == null ? "" : rc.Name.InsertSpacesBeforeCapitalsAndNumbers();
            ICommand ic = rc;
            var menuItem = HookUpCommand_Sub(s, ic);
            if (menuItem != null)
            {
                menuItem.Header = text;
                // The click runs the command only if CanExecute agrees, passing the control as
                // both parameter and target.
                menuItem.Click += (sender, e) => Click_RoutedCommand(s, rc);
            }
        }
        internal void HookUpCommand(Control c, SafeActionType sat)
        {
            var cmd = All.FromSAT(sat);
            PathButton.SetMCommand(HookUpCommand_Sub(c, cmd), sat);
        }

        private static MenuItem HookUpCommand_Sub(Control s, ICommand ic)
        {
            try
            {
                var x = new MenuItem();
                s.ContextMenu.Items.Add(x);
                return x;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError_NonFatal_Async_OBSELETE(ex, true);
                return null;
            }
        }

        private void Click_RoutedCommand(Control c, RoutedCommand mc)
        {
            if (mc.CanExecute(c, c))
            {
                mc.Execute(c, c);
            }
        }
    }
}
