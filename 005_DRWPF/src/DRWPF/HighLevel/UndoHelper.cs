using DRWPF.SydeRio;
using ST;
using System.Collections.Generic;

namespace DRWPF.HighLevel {
    /// <summary>A Singleton Class. <br/>A 'helper' that deals with piece-specific high-level threading, disposing, and tasks related to all classes.</summary> 
    public static class UndoHelper {

        /// <summary>
        /// Undo and redo are never reported as available, and recording is never reported as
        /// active.
        /// </summary>
        public static bool UndoOperationsAvailable { get { return false; } }
        public static bool RedoOperationsAvailable { get { return false; } }
        public static bool Undo_RecordingATM { get { return false; } }

        /// <summary>
        /// Only done from UI, in safe action queue
        /// </summary>
        public static void UpdateUndoStates(UndoLevel level, LocationDoc_Doc loc) {
        }

        #region Starters
        
        /// <summary> Starts an undo state that contains all document-specific elements (not a specific type) Can fail if already in an undo state. <br/>
        /// Use this carefully - don't use it at all if undo is off. It has extra preconditions.<br/>
        /// Should use a default safeactiontype instead.
        public static void StartUndoState_HigherLevel_Document(SafeActionType? sat_SpecifyToForceLog) {
        }
        /// <summary> Starts an undo state that contains all document-specific elements (not a specific type) Can fail if already in an undo state. <br/>
        /// Should use a default safeactiontype instead.
        public static void StartUndoState_HigherLevel_Muso( Musician_Silverlight muso, SafeActionType? sat_SpecifyToForceLog) {
        }
        /// <summary> Starts an undo state that contains all document-specific elements (not a specific type) Can fail if already in an undo state. <br/>
        /// Should use a default safeactiontype instead.
        public static void StartUndoState_HigherLevel_Voice(Voice V, SafeActionType? sat_SpecifyToForceLog) {
        }
        /// <summary> Starts an undo state that contains all document-specific elements (not a specific type) Can fail if already in an undo state. <br/>
        /// Should use a default safeactiontype instead.
        public static void StartUndoState_HigherLevel_AllVoices(SafeActionType? sat_SpecifyToForceLog) {
        }
        /// <summary> Starts an undo state that contains all document-specific elements (not a specific type) Can fail if already in an undo state. <br/>
        public static void StartUndoState_HigherLevel(UndoLevel ul, IEnumerable<LocationDoc_Doc> Items2AddToUndo, SafeActionType? sat_SpecifyToForceLog) {
        }
        /// <summary>
        /// Not Used
        /// </summary>
        public static bool StartUndoState_IfLegal(UndoLevel ul, IEnumerable<LocationDoc_Doc> Items2AddToUndo, SafeActionType? sat_SpecifyToForceLog) {
            // This always reports success without checking anything.
            return true;
        }
        /// <summary>Should use a default safeactiontype instead.</summary>
        public static void StartUndoState(UndoLevel ul, SafeActionType? sat_SpecifyToForceLog) {
        }

        #endregion

        /// <summary>Can only be done from RealTime Thread. </summary>
        public static void AddToUndoState(LocationDoc_Doc loc) {
        }

        /// <summary> Ends the undo state, and uses a given description which is shown in Visual Studio. <br/>This should be used like pattern:<br/><code>>
        /// int amt = 0; //start at 0. <br/> do{ int val = thing(); if(val != -1){ amt+=val; } } while( val != -1); <br/><br/>string return_doc_for_undo = amt == 0 ? "None" : ("" + amt + " X");
        /// <br/> UndoHelper.CompleteUndoState(); </code> <br/>The code above will get compiled to strings and other operations removed by the compiler in .net for release resulting in no last-minute concatenation at the end. </summary>
        public static void CompleteUndoState() {
        }
        /// <summary> Like Complete, but it says not to display the undo state. This is used for wrapping multiple things into a single undo state, so you don't 
        /// have to describe each operation separately, but can provide a unified message.
        /// <br/> Because it can be nested, it is a good idea to have each undoable method wrapped separately, so they are undoable solos (although nested 
        /// undoable methods will all show up as a single undo per user action, which is why the user can't use ctrl z for each one.)
        /// </summary>
        public static void NotifyAllSafeActionsCompleted() {
        }
        /// <summary>Temporaliy disables listening for the undo state from things like musik</summary>
        public static void AddSuppressListen() {
        }
        /// <summary>Removes a musik listen suppression, used if the call fails</summary>
        public static void RollBackSuppressListen() {
        }
        /// <summary>Freezes the undo states. This can be used when memory is low, such as when max is reached and no auto saving is available. OR during some network apis</summary>
        public static void Freeze() {

        }

        
        /// <summary>Releases the freeze after undo is downn</summary>
        public static void Release() {
        }
        /// <summary>Undoes</summary>
        public static void Undo() {
        }
        /// <summary>Redoes</summary>
        public static void Redo() {
        }
        

        /// <summary>
        /// This does nothing, like the other start methods.
        /// </summary>
        public static void StartUndoState_HigherLevel_Section(Section sect, SafeActionType sat_SpecifyToForceLog) {
            
        }

        internal static void NotifyDocUnloaded() {
            
        }

        internal static void NotifyDocLoaded() {
            
        }

        /// <summary>
        /// This does nothing. It and DisposeItems can be called any number of times.
        /// </summary>
        public static void Dispose() { }

        public static void DisposeItems() {
        }
    }
}
