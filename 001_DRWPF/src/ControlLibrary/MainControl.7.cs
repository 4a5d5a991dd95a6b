/*
 * Holds the per-instance state behind the bar picker and beat picker modes, plus an error logger.
 * Callers such as ClearBars and Paste store callbacks, undo levels and safe action types here
 * before starting a mode, and the mode reads them back when the user picks.
 */
using DRWPF.SydeRio;
using DRWPF.HighLevel;
using ST;
using ST.Libraries._4._0;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DRWPF.ControlLibrary
{
	public partial class MainControl : Panel, ICustomRoutedEventBubbler<RoutedEventArgsCustom<IBubbleGetParent, ActionRequest>>, IBubbleGetParent, IDocumentComponentSurrogate, ISafeActionObject
	{
		#region auxiliary
		#region f,d,v
		UndoLevel? beatPickerModeToDo_onbeatPicked_UndoLevel;
		SafeActionType beatPickerModeToDo_onbeatPicked_SAT;
		Action<Tuple<BarVisualRep, float>> beatPickerModeToDo_onbeatPicked;
		/// <summary>
		/// Called with the previous and the new bar under the pointer; the Paste version recomputes
		/// the allowed beats only when the bar changes and otherwise returns its cached array.
		/// </summary>
		Func<BarVisualRep, BarVisualRep, IEnumerable<float>> beatPickerMode_GetBeatsToRestrictTo;


		Action<List<BarVisualRep>> barPickerModeToDo_onBarPicked;
		SafeActionType barPickerModeToDo_onModeEnded_SAT;
		Action<List<BarVisualRep>> barPickerModeToDo_onModeEnded;
		
		readonly ST.HighLevel.IErrorLogger errorLogger;
		#endregion
		#region v
		/// <summary>
		/// ClearBars sets this to false before it starts the bar picker mode.
		/// </summary>
		bool barPickerModeToDo_onBarPicked_StartSafeAction;
		#endregion
		#endregion
	}
}
