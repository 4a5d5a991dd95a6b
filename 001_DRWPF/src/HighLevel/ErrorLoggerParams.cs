/*
 * Carries the settings for a single error report, from the exception and message text to which
 * extra details, such as action logs and machine info, to attach.
 */
using System;
using ST;
using ST.ControlLibrary;
using DRWPF.SydeRio;

namespace DRWPF.HighLevel
{
    public class ErrorLoggerParams
    {
        internal bool Prepped = false;

        /// <summary>
        /// Read from ModeManager.Mode when the instance is constructed, not when the error is later
        /// logged.
        /// </summary>
        public ProgMode modeOnCrash = ModeManager.Mode;
        public bool notifyUser = false;
        public string messageOverride = null;
        public bool includExceptionDetailStackTraceEtc = true;
        public bool sendTrueSaveFalse;
        public string extraInfo = null;
        public bool includeComputerPhysicalInfo = true;
        public bool includeActionLogsAndDoc = true;
        public SafeActionType[] actions = null;
        public Exception e = null;
        internal bool errorIsFatal = false;

        internal string docOutline = null;
        internal ActionType[] actionLog_Template = null;
    }
}
