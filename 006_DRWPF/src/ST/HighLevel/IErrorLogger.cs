/*
 * Declares error-logging calls for an exception or a short message. Only the synchronous call
 * takes whether the error is fatal and returns a Boolean; every other call returns nothing.
 */
using DRWPF.SydeRio;
using ST.ControlLibrary;
using System;
using System.Windows;

namespace ST.HighLevel
{
    public interface IErrorLogger
    {
        void LogError_NonFatal_Async(Exception e, Boolean sendTrueSaveFalse = true, String extraInfo = null, string msgOverrideOrNull = null);

        void LogError_NonFatal_Async_Short(string shortMessage, Exception ex, Boolean sendTru_savefalse);



        
        /// <summary>
        /// The optional mode, action logs and document outline let a caller attach program state to
        /// the logged error.
        /// </summary>
        void LogError_NonFatal(Exception e, Boolean notifyUser, Boolean sendTrueSaveFalse = true, String extraInfo = null, string msgOverrideOrNull = null, ProgMode? modeOnCrash = null, SafeActionType[] actionLog=null, 
            string docOutlineIfAsync=null, ActionType[] actionLog_TemplateIfAsync=null);

        Boolean LogError_Syncronous(Boolean errorIsFatal, Exception e, Boolean sendTrueSaveFalse, String extraInfo);

    }
}
