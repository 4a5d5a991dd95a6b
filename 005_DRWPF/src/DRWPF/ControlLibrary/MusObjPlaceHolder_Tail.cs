/*
 * Models the tail of a stem: a single flag, or a beam joining two stems. The tail takes its beat,
 * tuplet, stem direction, symbol type and position from its left stem. It adds itself to the
 * aoiDeps list of every stem it hangs from, and it keeps that membership in step whenever its
 * parents change. Calls to SetTType or SetTTypeConn raise TailTypeChanged so that listeners can
 * redraw the tail.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using DRWPF.SydeRio;
using ProtoBuf;

namespace DRWPF.ControlLibrary
{
	public class MusObjPlaceHolder_Tail : MusObjPlaceHolder_NoteType, IMusObjPlaceHolder_TailExtension
	{
        /// <summary>
        /// Stays null for a tail built from one stem; only the beam constructor and SetParents set
        /// it.
        /// </summary>
        private MusObjPlaceHolder_Stem ParentRight;
        public override short AutoArrangePriority { get { return -1; } }

        /// <summary>
        /// Every base argument comes from the parent stem, so the tail starts at the same beat,
        /// vertical location and x offset as that stem.
        /// </summary>
        public MusObjPlaceHolder_Tail(TailType tt, MusObjPlaceHolder_Stem parent)
            :
            base(parent.beat, parent.TupType, parent.stemDir, parent.SymbolType, parent.locY, parent.xOffset, parent.IsGraceNoteSize)
        { /// so that height is same as its parent nHV
            _tType = tt;
            Parent = parent;
            parent.aoiDeps.Add(this); //Must have this so that we can add a horizontal deps to DrawingParamsHolder_Control.SpacingMax  - which should only appear when all of the Stems within a InBeam nHV have dropped below the 'bottom' line
            IsAOIChild = true;
        }
        /// <summary>
        /// A joined tail (a beam) from the left stem to the right one.
        /// </summary>
        public MusObjPlaceHolder_Tail(TailConnectedLineState a8th, TailConnectedLineState a16th, TailConnectedLineState a32nd, MusObjPlaceHolder_Stem parentLeft, MusObjPlaceHolder_Stem parentRight)
            : this(TailType.T_connected, parentLeft)
        {
            // The chained constructor has already added this tail to the left stem's aoiDeps, so
            // after this step a beam sits in the dependency lists of both stems.
            ParentRight = parentRight;
            TailConnectedLineState8th = a8th;
            TailConnectedLineState16th = a16th;
            TailConnectedLineState32nd = a32nd;
            parentRight.aoiDeps.Add(this);
        }
        #region IMT_TailExtension Members

        private TailType _tType;
        public TailType TType
        {
            get { return _tType; }
            set { _tType = value; }
        }
		public TailConnectedLineState TailConnectedLineState8th { get; private set; }
		public TailConnectedLineState TailConnectedLineState16th { get; private set; }
		public TailConnectedLineState TailConnectedLineState32nd { get; private set; }
		public event EventHandler<EventArgs_ChangedGeneric<TailType>> TailTypeChanged;
        /// <summary>
        /// Raises the event only when the type really changes, passing the old value first and the
        /// new one second.
        /// </summary>
        public void SetTType(TailType newTtype)
        {
            if(TType != newTtype)
            {
                var tmp = TType;
                TType = newTtype;
                if (TailTypeChanged != null)
                    TailTypeChanged(this, new EventArgs_ChangedGeneric<TailType>(tmp, TType));
            }
        }
		/// <summary>
		/// When any beam level changes, the event fires with the same TType as both old and new
		/// value, so listeners get a redraw signal even though the type itself did not change.
		/// </summary>
		public void SetTTypeConn(TailConnectedLineState a8th, TailConnectedLineState a16th, TailConnectedLineState a32nd)
		{
			if(TailConnectedLineState8th != a8th
			   || TailConnectedLineState16th != a16th
			   || TailConnectedLineState32nd != a32nd)
			{
				TailConnectedLineState8th = a8th;
				TailConnectedLineState16th = a16th;
				TailConnectedLineState32nd = a32nd;
				if (TailTypeChanged != null)
					TailTypeChanged(this, new EventArgs_ChangedGeneric<TailType>(TType, TType));
			}
		}
        public void SetParents(MusObj[] newParent, bool copyParentsStemDir) { if (newParent == null) { Parent = null; ParentRight = null; } else throw new Exception("MEthod should not be used - MusObj types not supported"); }
        /// <summary>
        /// A null array clears both parents without touching any aoiDeps list.
        /// </summary>
        public void SetParents(IMusObjPlaceHolder_StemExtension[] newParent)
        {
            if (newParent == null)
            {
                Parent = null;
                ParentRight = null;
            }
            else
            {
                // The right parent is the stem with the largest beat, but it becomes null if any
                // entry is null. The left parent is the non-null stem with the smallest beat. For
                // example, stems at beats 1 and 2 give Parent = beat 1 and ParentRight = beat 2,
                // while [stemAt1, null] gives Parent = beat 1 and ParentRight = null.
                MusObjPlaceHolder_Stem newPHR = newParent.Any(a=>a == null) ? null : GenMethods.Max(newParent, a => (a as MusObjPlaceHolder_Stem).beat) as MusObjPlaceHolder_Stem;
                MusObjPlaceHolder_Stem newP = newParent.All(a=>a == null) ? null : GenMethods.Min(a => a != null, newParent, a => (a as MusObjPlaceHolder_Stem).beat) as MusObjPlaceHolder_Stem;
                // A parent is swapped only when it differs, and the tail is removed from the old
                // stem's aoiDeps before being added to the new one, so no stem keeps a stale
                // dependency.
                if (newP != Parent)
                {
                    if (Parent != null)
                        ((MusObjPlaceHolder_NoteType)Parent).aoiDeps.Remove(this);
                    Parent = newP;
                    if (newP != null)
                        newP.aoiDeps.Add(this);
                }
                if (newPHR != ParentRight)
                {
                    if (ParentRight != null)
                        ParentRight.aoiDeps.Remove(this);
                    ParentRight = newPHR;
                    if (newPHR != null)
                        newPHR.aoiDeps.Add(this);
                }
                // CalcAOI runs once, after both parent links and their aoiDeps lists have been
                // updated.
                VR.CalcAOI();
            }
        }
        public void RemoveParents()
        {
            ParentRight.aoiDeps.Remove(this);
            throw new Exception("Method should not be called - unneeded and can't remove properly from parent left.");
        }
        public IMusObjPlaceHolder_StemExtension GetParentLeft() { return Parent as IMusObjPlaceHolder_StemExtension; }
        public IMusObjPlaceHolder_StemExtension GetParentRight() { return ParentRight; }
        /// <summary>
        /// Always returns two entries, left then right, and the right one is null for a single-stem
        /// tail.
        /// </summary>
        public IMusObjPlaceHolder[] GetParents() { return new IMusObjPlaceHolder[] { Parent, ParentRight }; }
        public void Dispose() {; }
        #endregion

        protected override string ToString_GetSubType()
        {
            return "Tail";
        }
    }
}
