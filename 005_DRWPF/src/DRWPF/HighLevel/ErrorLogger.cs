using DRWPF.SydeRio;
using ST;
using ST.ControlLibrary;
using ST.HighLevel;
using ST.Web;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using static DRWPF.SydeRio.GenMethods;
using static DRWPF.HighLevel.GeneralMethods;

namespace DRWPF.HighLevel {

    /// <summary>
    /// Builds a plain-text error report, then either sends it through apiProvider or appends it to
    /// a local log file. Public entry points catch their own exceptions, so logging never throws
    /// back into the caller.
    /// </summary>
    public class ErrorLogger : IErrorLogger {


        /// <summary>
        /// Sized for a keyboard layout identifier of eight hex characters plus the terminating
        /// null.
        /// </summary>
        private const int KL_NAMELENGTH = 9; // length of the keyboard buffer
        private readonly IAPIProvider apiProvider;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetKeyboardLayoutName(StringBuilder pwszKLID);

        public ErrorLogger( IAPIProvider apiProvider_ ){

            apiProvider = apiProvider_;

        }

        /// <summary> Will not show error message to user, meant for nonfatal errors.
        public static void LogError_NonFatal_Async_OBSELETE(Exception e, bool sendTrueSaveFalse = true, string extraInfo = null, string msgOverrideOrNull = null){


            // This does nothing when no logger is registered.
            RegisteredManagers.GetErrorLogger()?.LogError_NonFatal_Async(e,sendTrueSaveFalse,extraInfo,msgOverrideOrNull);

        }

        public void LogError_NonFatal_Async(Exception e, bool sendTrueSaveFalse = true, string extraInfo = null, string msgOverrideOrNull = null ){

            try{
                
                // The outline and action arrays are captured on the calling thread before
                // queueing, so the worker only gets ready-made values.
                string docOutline = GetDocOutline();
                ProgMode modeOnCrash = ProgMode.Write;
                SafeActionType[] actions = null;
                actions = EnsureActionLogNotNull(actions);
                ActionType[] actionLog_Template = EnsureActionLogNotNull((ActionType[])null);

                // The report is built and sent on a pool thread, so the caller is never blocked by
                // the network call or the file write.
                ThreadPool.QueueUserWorkItem(o => {
                    LogError_NonFatal(e, false, sendTrueSaveFalse, extraInfo, msgOverrideOrNull, modeOnCrash, actions, docOutline, null);
                });
            }catch{}

        }

        public static void LogError_NonFatal_Async_Short_OBSELETE(string shortMessage, Exception ex, bool sendTru_savefalse){

            RegisteredManagers.GetErrorLogger()?.LogError_NonFatal_Async_Short(shortMessage,ex,sendTru_savefalse);

        }

        public void LogError_NonFatal_Async_Short(string shortMessage, Exception ex, bool sendTru_savefalse){

            try{

                shortMessage = NullToEmptyString(shortMessage);
                // The short form carries only the message and the exception type, with no stack
                // trace, machine details, action log or outline.
                var elp = new ErrorLoggerParams{
                    errorIsFatal                = false,
                    sendTrueSaveFalse           = sendTru_savefalse,
                    extraInfo                   = shortMessage + "\r\nEx type: " + (ex == null ? "(null)" : ex.GetType().ToString()),
                    includeActionLogsAndDoc     = false,
                    includExceptionDetailStackTraceEtc  = false,
                    includeComputerPhysicalInfo         = false,
                    e                                   = ex,
                    notifyUser                          = false                     
                };

                LogError_NonFatal_Async(elp);

            }catch{}

        }

        public void LogError_NonFatal_Async(ErrorLoggerParams elp){

            try{

                // prep is needed for async, need doc outline and all, so if it wasn't being generated
                // it must be generated now so the data is current
                Prep(elp);

                // Prep has already run above and set Prepped, so the worker reuses the values
                // captured on the caller's thread.
                ThreadPool.QueueUserWorkItem(o => {
                    LogError_NonFatal(elp); 
                });
            }catch{}
        }

        private static string GetDocOutline(){

            return "";

        }

        /// <summary> Log a nonfatal Error <br/> Should be called from the UI thread if possible, in case it is able to report the error 
        /// and it can obtain the document outline. There is an option to generate the document outline on another thread, though
        /// this might not work as the documen to be accessed might or might not be locked by a write lock for long operations<br/>
        /// This method will automatically add chat form error report part 1 and action log part 2 if they have not already been added<br/><br/>
        /// This method is overengineered and should NOT NEED TO BE CALLED THIS WAY AGAIN. LEAVING FOR SAFELY.
        /// </summary>
        /// <param name="docOutlineIfAsync">When null if on the UI thread, it will be obtained. <br/>
        /// If on another thread, it will be null unless this is specified. <br/> Document outline only for Document
        /// writing mode. The RealTime outline will pull in and crash, due to currently not being handled on
        /// any RT threads.</param>
        public static void LogError_NonFatal_OBSELETE(Exception e,bool notifyUser, bool sendTrueSaveFalse = true,
             string extraInfo= null, string msgOverrideOrNull= null, ProgMode? modeOnCrash = null, SafeActionType[] actionLog = null, 
             string docOutlineIfAsync = null, ActionType[] actionLog_TemplateIfAsync = null
             ){

            RegisteredManagers.GetErrorLogger()?.LogError_NonFatal(e,notifyUser,sendTrueSaveFalse,extraInfo,msgOverrideOrNull,modeOnCrash,actionLog,docOutlineIfAsync,actionLog_TemplateIfAsync);

        }

         /// <summary> Log a nonfatal Error <br/> Should be called from the UI thread if possible, in case it is able to report the error 
        /// and it can obtain the document outline. There is an option to generate the document outline on another thread, though
        /// this might not work as the documen to be accessed might or might not be locked by a write lock for long operations<br/>
        /// This method will automatically add chat form error report part 1 and action log part 2 if they have not already been added
        /// </summary>
        /// <param name="docOutlineIfAsync">When null if on the UI thread, it will be obtained. <br/>
        /// If on another thread, it will be null unless this is specified. <br/> Document outline only for Document
        /// writing mode. The RealTime outline will pull in and crash, due to currently not being handled on
        /// any RT threads.</param>
        public void LogError_NonFatal(Exception e,bool notifyUser, bool sendTrueSaveFalse = true,
             string extraInfo= null, string msgOverrideOrNull= null, ProgMode? modeOnCrash = null, SafeActionType[] actionLog = null, 
             string docOutlineIfAsync = null, ActionType[] actionLog_TemplateIfAsync = null
             ){
                   
            try{
                 

                // A missing mode is reported as Write.
                modeOnCrash = modeOnCrash ?? ProgMode.Write;
                
                var prep = CreateParams(e, notifyUser, sendTrueSaveFalse, extraInfo, msgOverrideOrNull, docOutlineIfAsync, modeOnCrash.Value, actionLog, actionLog_TemplateIfAsync);
                LogError_NonFatal(prep);
                 
            }catch{}

        }

        private void LogError_NonFatal_Inner(Exception e, bool notifyUser, bool sendTrueSaveFalse,
            string extraInfo, string alternateMessageForUserOrNull, string docOutline, ProgMode modeWhenErrorOccurred,
            SafeActionType[] actions, ActionType[] sactions_template){

            var prep = CreateParams(e, notifyUser, sendTrueSaveFalse, extraInfo, alternateMessageForUserOrNull, docOutline, modeWhenErrorOccurred, actions, sactions_template);
            LogError_NonFatal_Inner(prep);
        }

        /// <summary>
        /// If the first attempt throws, one retry is made with notifyUser cleared. A failure on the
        /// retry is swallowed.
        /// </summary>
        public void LogError_NonFatal(ErrorLoggerParams elp){

            try{
                
                LogError_NonFatal_Inner(elp);
                
            }
            catch(Exception){ // if it crashed trying to send the log or something, try to save it
                try{
                
                    elp.notifyUser = false;
                    LogError_NonFatal_Inner(elp);
                
                }catch{}
            }

        }

        private static ErrorLoggerParams CreateParams(Exception e, bool notifyUser, bool sendTrueSaveFalse,
            string extraInfo, string alternateMessageForUserOrNull, string docOutline,
            ProgMode modeWhenErrorOccurred, SafeActionType[] actions, ActionType[] sactions_template){

            return new ErrorLoggerParams {
                errorIsFatal            = false,
                notifyUser              = notifyUser,
                sendTrueSaveFalse       = sendTrueSaveFalse,
                actionLog_Template      = sactions_template,
                actions                 = actions,
                docOutline              = docOutline,
                e                       = e,
                modeOnCrash             = modeWhenErrorOccurred,
                messageOverride         = alternateMessageForUserOrNull,
                extraInfo               = extraInfo
            };
        }

        public void LogError_NonFatal_Inner(ErrorLoggerParams elp){

            // This forces the report to non-fatal, whatever the caller set.
            elp.errorIsFatal = false;
            LogError(elp);

        }

        /// <summary> Will show a dialog to the user asking if they want to close the app lots of the time <br/>
        /// If it is fatal, there is no undo, actions are added, etc (simplest can still be the best!)
        /// The params are not the same because of documentOutline needing to be accessed from UI thread to be safe.
        /// Extra nonessential info is therefore forbidden. It should only be to log the current error and a doc save
        /// is probablyt not going to happen if it crashes like this 
        /// </summary>
        public bool LogError_Syncronous(bool errorIsFatal, Exception e, bool sendTrueSaveFalse, string extraInfo){

            return LogError(errorIsFatal,e,sendTrueSaveFalse,extraInfo,null,ProgMode.Write, null, null);

        }

        public bool LogError(bool errorIsFatal,Exception e,bool sendTrueSaveFalse, string extraInfo, string docOutlineIfAsync,
            ProgMode modeWhenErrorOccurred, SafeActionType[] actions, ActionType[] actionLog_TemplateIfAsync){

            var elp = new ErrorLoggerParams{actionLog_Template = actionLog_TemplateIfAsync, actions = actions, docOutline = docOutlineIfAsync,e=e,errorIsFatal=errorIsFatal,extraInfo=extraInfo,modeOnCrash=modeWhenErrorOccurred,sendTrueSaveFalse=sendTrueSaveFalse};

            return LogError(elp);
        }

        /// <summary>
        /// This never throws. Any exception while building or sending the report returns false.
        /// </summary>
        public bool LogError(ErrorLoggerParams elp){
            
            try{
                
                return LogError_Inner(elp);

            }catch{}
                return false;

        }

        // Should be UI Thread if calling this if outline null
        private static string EnsureDocOutlineNotNull(string docOutlineIfAsync) {
            // A null outline is generated only on the dispatcher thread; elsewhere it becomes an
            // empty string so the report never holds null.
            if(docOutlineIfAsync == null) {
                if(Thread.CurrentThread == Dispatcher.CurrentDispatcher.Thread) {
                    docOutlineIfAsync = GetDocOutline();
                }
                else {
                    docOutlineIfAsync = "";
                }
            }

            return docOutlineIfAsync;
        }

        // Should be UI Thread if calling this if log^ null
        private static SafeActionType[] EnsureActionLogNotNull(SafeActionType[] actions) {
            // Every path yields an empty array, so callers can rely on a non-null result.
            if(actions == null) {
                try {
                    if(Thread.CurrentThread == Dispatcher.CurrentDispatcher.Thread) {
                        actions = new SafeActionType[0];
                    }
                    else {
                        actions = new SafeActionType[0];
                    }
                }catch {
                    actions = new SafeActionType[0];
                }
            }

            return actions;
        }
        
        private static ActionType[] EnsureActionLogNotNull(ActionType[] templateActions) {
            if(templateActions == null) {
                try {
                    if(Thread.CurrentThread == Dispatcher.CurrentDispatcher.Thread) {
                        templateActions = new ActionType[0];
                    }
                    else {
                        templateActions = new ActionType[0];
                    }
                }catch {
                    templateActions = new ActionType[0];
                }
            }

            return templateActions;
        }

        /// <summary> Nonfatal: Don't show a dialog to the user asking if they want to close the app lots of the time <br/>
        /// If it is fatal, only should be called from this dispatcher thread because the doc outline needs to be generated.
        /// </summary>
        private bool LogError_Inner(ErrorLoggerParams elp){

            // Prep must come first: the steps below read docOutline, extraInfo and the action
            // arrays and expect them to be non-null.
            Prep(elp);

            var b = new StringBuilder();

            // A fatal report starts with an empty line instead of the "NON FATAL ERROR" header.
            b.AppendLine(elp.errorIsFatal ? "" : "NON FATAL ERROR");
            b.AppendLine("Sent from Publisher");

            bool succeeded;

            try{

                b.AppendLine();
                b.AppendLine("OS:" + Environment.OSVersion.Platform.ToString());
                b.AppendLine("OS version " + Environment.OSVersion.VersionString);
                b.AppendLine("OS service pack: " + Environment.OSVersion.ServicePack);
                b.AppendLine("OS 64 Bit? " + Environment.Is64BitOperatingSystem.ToString());
                b.AppendLine("Process 64 Bit? " + Environment.Is64BitProcess.ToString());
                b.AppendLine("CLR version: " + Environment.Version?.ToString());
            
            }
            catch(Exception x){
                b.AppendLine("Failed to add details on op system (1). Ex: " + x.GetType().ToString());
            }

            if(elp.includeComputerPhysicalInfo) {

                try {
                    b.AppendLine("Shut down started: " + Environment.HasShutdownStarted.ToString());

                    var compInfo = new Microsoft.VisualBasic.Devices.Computer();
                    var myAssemblyInfo = new Microsoft.VisualBasic.Devices.ComputerInfo();
                    
                    b.AppendLine("Total Mem (physical): " + myAssemblyInfo.TotalPhysicalMemory.ToString());
                    b.AppendLine("Total Mem (virt): " + myAssemblyInfo.TotalVirtualMemory.ToString());
                    b.AppendLine("Free Mem (physical): " + myAssemblyInfo.AvailablePhysicalMemory.ToString());
                    b.AppendLine("Free Mem (virt): " + myAssemblyInfo.AvailableVirtualMemory.ToString());
                }
                catch(Exception x) {
                    b.AppendLine("Failed to add details on op system (2). Ex: " + x.GetType().ToString());
                }

                b.AppendLine("Keyboard info: " + GetKeyboardName());

            }

            b.AppendLine("Extra Info Supplied: " + elp.extraInfo);
            try{
                // GetEntryAssembly can be null, for example under a host process, so this line
                // gets its own catch.
                b.AppendLine("VERSION: " + FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion);
                }catch{b.AppendLine("GET VERSION FAILED");}


            #region Add Exception Info 

            if(elp.e == null){
                b.AppendLine("No Exception passed to error logger");
            }
            else{

                
                b.AppendLine("Current Mode :" + elp.modeOnCrash.ToString());

                Exception inner = elp.e;

                // This walks the InnerException chain, writing one block per exception with a
                // separator between them. The first block is written even if its fields are null.
                if(elp.includExceptionDetailStackTraceEtc) { // send nonfatal exceptions? 
                    do {

                        b.AppendLine("Exception Message: " + NullToEmptyString(inner?.Message));
                        b.AppendLine("Method From Exception: " + NullToEmptyString(inner?.Source));
                        b.AppendLine("Target Site From Exception: " + NullToEmptyString(inner?.TargetSite?.ToString()));
                        b.AppendLine("Stacktrace From Exception:" + NullToEmptyString(inner?.StackTrace));
                        inner = inner.InnerException;
                        if(inner != null)
                            b.AppendLine("***Inner Exception:***");

                    } while(inner!=null); // list message if inner, if not 
                }
            }

            #endregion

            if(elp.includeActionLogsAndDoc) {

                #region Add doc outline (generating code always sent from this thread)
                b.AppendLine("DocOutline:\r\n" + NullToEmptyString(elp.docOutline));
                #endregion

                #region Action Log (all sent from this thread)

                try {
                    b.AppendLine("Action Log: (Sent from publisher)");
                }
                catch{
                    b.AppendLine("Action Log:\r\nCrash writing. Action list is " + (elp.actions == null ? "null" : " not null though"));
                }

                #endregion
            }
            
            // Sending happens only when it is requested and a provider exists. Otherwise succeeded
            // is false, and the report falls through to the local file.
            int reportLength = b.Length; // what follows (the saved log) is sent, never saved again
            if(elp.sendTrueSaveFalse && apiProvider != null) {

                // The lock covers read, send and delete together, so a report appended by another
                // thread between the read and the delete cannot be lost.
                lock(fileAccessLockObj) {

                    string filePath = GetErrorFileLocation(false);

                    bool exists = false;
                    try {
                        if(File.Exists(filePath)) {
                            // Reports saved earlier ride along with this one. The file is deleted
                            // only after a successful send that included it.
                            var l = File.ReadAllText(filePath);
                            b.AppendLine(); b.AppendLine();
                            b.AppendLine("LOG FILE:");
                            b.AppendLine(l);
                            exists = true;
                        }
                    }
                    catch(Exception ex) {
                        b.AppendLine("Failed to attach log file! Reason: " + ex.GetType().ToString());
                    }

                    try {
                        string str = b.ToString() + "\r\neot";
                        var t = System.Threading.Tasks.Task.Run(() => apiProvider.ReportError(str));
                        // This blocks until the server answers. Called on the UI thread, it stalls
                        // the UI for that long.
                        t.Wait();
                        succeeded = t.Result;
                    }
                    catch {
                        succeeded = false;
                    }

                    try {
                        if(succeeded && exists) {
                            File.Delete(filePath);
                        }
                    }
                    catch {
                        // Ignoring
                    }

                }
            }
            else{
                succeeded = false;
            }
            // succeeded just aevents saving it if succeeded
            // send true save false implies succeeded would always fail
            if ( !succeeded)
            {
                try
                {
                    // GetErrorFileLocation(true) takes this same lock again. Monitor locks are
                    // reentrant, so the same thread does not deadlock.
                    lock (fileAccessLockObj)
                    {
                        using StreamWriter sw = File.AppendText(GetErrorFileLocation(true));
                        sw.WriteLine("");
                        sw.WriteLine(DateTime.UtcNow.ToString());
                        sw.Write(b.ToString(0, reportLength));
                    }
                }catch{
                    return false; // tried to log, failed
                }
        
            }

            // True only when the requested outcome happened. A send-request that ends up saved to
            // file returns false. A save-request returns true once the file write has worked.
            return succeeded == elp.sendTrueSaveFalse; // opposite means it was done but opposite desired

        }

        private static void Prep(ErrorLoggerParams elp){
            
            // Prep runs at most once per params object, so values captured on the UI thread are
            // not overwritten from a worker thread.
            if(elp.Prepped)
                return; // was already prepped async beforehand
            
            // The outline is generated only when it will be included; otherwise the field is set
            // to a marker string.
            elp.docOutline              = elp.includeActionLogsAndDoc ? EnsureDocOutlineNotNull(elp.docOutline) : "Not Used";
            elp.actions                 = EnsureActionLogNotNull(elp.actions);
            elp.actionLog_Template      = EnsureActionLogNotNull(elp.actionLog_Template);
            elp.extraInfo               = NullToEmptyString(elp.extraInfo);
            elp.Prepped                 = true;
        }
        /// <summary>
        /// This is static, so every ErrorLogger instance shares one lock on the log file.
        /// </summary>
        private static readonly object fileAccessLockObj = new object();

        private static string GetKeyboardName(){

            try {
                //defining buffer
                var KLID = new StringBuilder(KL_NAMELENGTH);

                //function call failed?
                if(!GetKeyboardLayoutName(KLID)){
                    return "Failed to Get Keyboard info (no crash)";
                }

                //return current keyboard code
                return KeyboardCodeToKeyboardName(KLID.ToString());
            }catch(Exception ex) {
                return "Crash getting Keyboard info: " + ex.ToString();
            }

        }

        /// <summary>Translate current KeyboardLayout-code to a name.<br/>
        /// Adjusted from from http://www.java2s.com/Code/CSharp/Windows-Form/GetCurrentInputLanguage.htm </summary>
        private static string KeyboardCodeToKeyboardName(string code){
            // Known layout identifiers map to readable names. Any other identifier is returned
            // as-is with " (Unknown)" appended.
            switch(code){
                case "00000813": return "BelgianDutch";
                case "0000080C": return "BelgianFrench";
                case "00000416": return "Brazilian(ABNT)";
                case "00000402": return "Bulgarian";
                case "00001009": return "CanadianEnglish(Multilingual)";
                case "00000C0C": return "CanadianFrench";
                case "00010C0C": return "CanadianFrench(Multilingual)";
                case "0000041A": return "Croatian";
                case "00000405": return "Czech";
                case "00000406": return "Danish";
                case "00000413": return "Dutch";
                case "0000040B": return "Finnish";
                case "0000040C": return "French";
                case "00000407": return "German";
                case "00000408": return "Greek";
                case "00010408": return "Greek(220)";
                case "00020408": return "Greek(319)";
                case "00030408": return "Greek(220)Latin";
                case "00040408": return "Greek(319)Latin";
                case "0000040E": return "Hungarian";
                case "0001040E": return "Hungarian101-key";
                case "0000040F": return "Icelandic";
                case "00000410": return "Italian";
                case "00010410": return "Italian(142)";
                case "0000080A": return "LatinAmerican";
                case "00000414": return "Norwegian";
                case "00010415": return "Polish(214)";
                case "00000415": return "Polish(Programmers)";
                case "00000816": return "Portuguese";
                case "00000418": return "Romanian";
                case "00000419": return "Russian";
                case "0000041B": return "Slovak";
                case "00000424": return "Slovenian";
                case "0000040A": return "Spanish";
                case "0001040A": return "Spanishvariation";
                case "0000041D": return "Swedish";
                case "0000100C": return "SwissFrench";
                case "00000807": return "SwissGerman";
                case "0001041F": return "TurkishF";
                case "0000041F": return "TurkishQ";
                case "00000809": return "UnitedKingdom";
                case "00000409": return "US";
                case "00010409": return "US-Dvorak";
                case "00030409": return "US-Dvorakforlefthand";
                case "00040409": return "US-Dvorakforrighthand";
                case "00020409": return "US-International";
                case "A0000409": return "Colemak Reversed Caps Backspace";
                default:return code + " (Unknown)";
            }
        }

        private static string GetErrorFileLocation(bool createIfDoesntExist)
        {

            // The folder sits under the user's roaming application data.
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Pritezo\";
            string location = folder + SydeRio.Constants.ErrorLogFileName;

            if (createIfDoesntExist)
            {
                lock (fileAccessLockObj)
                {
                    // create directory if needed
                    if (!Directory.Exists(folder))
                    {
                        try{
                            Directory.CreateDirectory(folder);
                        }catch{
                            // will try to access it again later, at worst.
                        }
                    }

                    if (!File.Exists(location))
                    {
                        // This creates the empty file and closes the handle at once, so the later
                        // AppendText can open it.
                        File.Create(location).Dispose();
                    }
                }
            }

            return location;
        }
        
        public static byte[] CompressErrorReport(string s)
        {

            byte[] compressed = GenMethods.CompressString(s);

            // Five fixed bytes are placed in front of the compressed data. Any reader must strip
            // them before decompressing.
            return new byte[] { 1, 2, 3, 4, 5 }.Concat(compressed).ToArray();
        }


    }
}
