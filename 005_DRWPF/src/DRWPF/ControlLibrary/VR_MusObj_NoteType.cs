/*
 * Abstract base for note-related visuals that narrows the music types to the note-type placeholder
 * and MusObj and passes both constructors straight through. Subclasses must list the state names
 * that affect their area of influence and bounds, and the default selectability here is All.
 */
using DRWPF.ControlLibrary.SupportClasses;
using DRWPF.SydeRio;
using System.Windows;

namespace DRWPF.ControlLibrary
{
    public abstract class VR_MusObj_NoteType<TPlaceholder, TMusObj, TCommonInterface, TControl> : VR_MusObj<TPlaceholder, TMusObj, TCommonInterface, TControl>
        where TPlaceholder : MusObjPlaceHolder_NoteType, TCommonInterface
        where TMusObj : MusObj_NoteType, TCommonInterface
        where TControl : ControlMusObjBase
    {
        protected abstract string[] GetAllStatesRelevantToAOIAndBounds();

        protected override Selectability IsSelectable_Override() { return Selectability.All; }

        public VR_MusObj_NoteType() : base()
        {
        }

        public VR_MusObj_NoteType(BarVisualRep barOrOther, TMusObj musobjOrNull, TPlaceholder placeholderOrNull, XPosCalculator2 px) :
            base(barOrOther, musobjOrNull, placeholderOrNull, px)
        {

        }
    }
}
