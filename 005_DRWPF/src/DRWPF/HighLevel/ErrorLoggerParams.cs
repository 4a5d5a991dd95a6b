/*
 * Carries the options and data for one error report; the three include flags start true, and
 * Prepped, set once the logger fills in defaults, stops a second preparation before a queued
 * report runs.
 */
using DRWPF.SydeRio;
using System;
using ST.ControlLibrary;

namespace DRWPF.HighLevel {
    public class ErrorLoggerParams {
        internal bool Prepped;
        public bool notifyUser;
        public bool includExceptionDetailStackTraceEtc = true;
        public bool includeComputerPhysicalInfo = true;
        public bool includeActionLogsAndDoc = true;
        public string messageOverride;
        /// <summary>
        /// When true the report is sent and saved only if sending fails; when false it is only
        /// saved.
        /// </summary>
        public bool sendTrueSaveFalse;
        public string extraInfo;
        public ProgMode modeOnCrash;
        public SafeActionType[] actions;
        public Exception e;

        
        internal bool errorIsFatal;
        internal string docOutline;
        internal ActionType[] actionLog_Template;
    }
}
