/*
 * Narrows the generic base to note-type placeholders and music objects, makes every subclass
 * supply the state names relevant to its AOI and bounds, and makes these representations fully
 * selectable unless a subclass overrides that.
 */
using DRWPF.SydeRio;



namespace DRWPF.ControlLibrary
{
	public abstract class VR_MusObj_NoteType<TPlaceholder, TMusObj, TCommonInterface, TControl> : VR_MusObj<TPlaceholder, TMusObj, TCommonInterface, TControl>
		where TPlaceholder : MusObjPlaceHolder_NoteType, TCommonInterface
		where TMusObj : MusObj_NoteType, TCommonInterface
		where TControl : ControlMusObjBase
	{
		public VR_MusObj_NoteType() { }
		public VR_MusObj_NoteType(BarVisualRep barOrOther, TMusObj musobjOrNull, TPlaceholder placeholderOrNull, XPosCalculator2 px) : base(barOrOther, musobjOrNull, placeholderOrNull, px)
		{
		}

		protected abstract string[] GetAllStatesRelevantToAOIAndBounds();
		#region Selectability
		protected override Selectability IsSelectable_Override()
		{
			return Selectability.All;
		}
		#endregion
	}
}
