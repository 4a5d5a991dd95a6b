/*
 * Undo interface whose members do nothing: every availability and recording flag reads false,
 * StartUndoState_IfLegal always returns true, and each other method returns at once without using
 * its arguments. Callers can therefore make the full sequence of undo calls (start, add, complete,
 * undo, redo) with no state recorded and no effect.
 */
using System.Collections.Generic;

namespace DRWPF.SydeRio
{
    public static class UndoHelper
    {
        public static bool UndoOperationsAvailable { get { return false; } }
        public static bool RedoOperationsAvailable { get { return false; } }
        public static bool Undo_RecordingATM { get { return false; } }

        public static void UpdateUndoStates(UndoLevel level, LocationDoc_Doc loc) { }

        public static void StartUndoState_HigherLevel_Document() { }
        public static void StartUndoState_HigherLevel_Muso(Musician_Silverlight muso) { }
        public static void StartUndoState_HigherLevel_Voice(Voice V) { }
        public static void StartUndoState_HigherLevel_AllVoices() { }
        public static void StartUndoState_HigherLevel(UndoLevel ul, IEnumerable<LocationDoc_Doc> Items2AddToUndo) { }

        /// <summary>
        /// Returning true lets callers proceed as if starting an undo state were always permitted.
        /// </summary>
        public static bool StartUndoState_IfLegal(UndoLevel ul, IEnumerable<LocationDoc_Doc> Items2AddToUndo) { return true; }
        public static void StartUndoState(UndoLevel ul) { }
        public static void AddToUndoState(LocationDoc_Doc loc) { }
        public static void CompleteUndoState() { }

        public static void NotifyAllSafeActionsCompleted() { }

        public static void AddSuppressListen() { }

        public static void RollBackSuppressListen() { }

        public static void Freeze() { }
        public static void Release() { }


        /// <summary>
        /// Undo and Redo change nothing, which matches the availability flags reading false.
        /// </summary>
        public static void Undo() { }

        public static void Redo() { }

        internal static void NotifyDocUnloaded() { }

        internal static void NotifyDocLoaded() { }

        public static void DisposeItems() { }
    }

}
