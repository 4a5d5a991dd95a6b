namespace DRWPF.ControlLibrary
{
    using DRWPF.SydeRio;

    public static partial class PathButton
    {
        /// <summary>
        /// Binds the control (a context menu item) to the command of the safe action type: its
        /// header, click and enabled state come from the command from then on.
        /// </summary>
        public static void SetMCommand(System.Windows.Controls.Control c, SafeActionType sat)
        {
            new Commands.CommandWrapper(c, sat, out bool createdOK);
        }
    }
}
