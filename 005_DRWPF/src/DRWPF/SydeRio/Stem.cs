/*
 * Models the stem of a note or rest as a serialisable music object whose height, direction and
 * area of influence decide where tails attach. A stem is set up either by the note constructor
 * followed by Stem_Common, or by deserialisation. For deserialisation, height is stored as a ratio
 * to the session's default stem height and turned back into an integer height in the first
 * post-deserialisation pass. The tails that depend on the stem's area are queried to find the
 * shortest tail, to update roll tail types and to drop roll strikes beside a flam. Visibility
 * follows the parent note's symbol and the voice's hide-stems setting.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;

namespace DRWPF.SydeRio
{
    [ProtoContract]
    public class Stem : MusObj_NoteType, IMusObjPlaceHolder_StemExtension
    {
        #region Variables

        /// <summary>
        /// Marks this stem as the start of a new tuplet group and is set by Stem_Common.
        /// </summary>
        [ProtoMember(1)]
        public bool isNewTupletGroup_stem;

        /// <summary>
        /// Serialised through Ser_IsRest, which writes this field directly so that deserialising
        /// does not go through the isRest setter's never-draw call.
        /// </summary>
        private bool _isRest;
        /// <summary>
        /// Writing this field directly skips SetAOI and HeightChanged, as the post-deserialisation
        /// pass does.
        /// </summary>
        public int _height = 0;

        /// <summary>
        /// We don't want our tails to attach to the end of the stem. We want them to connect to the edge of the notehead or flag or whatever...
        /// and with Bops giving us VARYING HEIGHT due to the fact that redrawing stalks etc.
        /// For these reasons, let's save the connection point as an offset variable of this stem.
        /// </summary>
        [ProtoMember(2)]
        public float TailAttachmentPos_YOffset;

        private MusObj_NoteType _parentNote;
        /// <summary>
        /// Holds the height ratio read from the stream until pass 1 of post-deserialisation
        /// converts it.
        /// </summary>
        private float _ser_Height = 0;

        #endregion

        #region Properties

        /// <summary>
        /// Setting true marks the stem as never drawn, but setting false does not clear that flag.
        /// </summary>
        public bool isRest
        {
            get { return _isRest; }
            set
            {
                if (value) { this.SetDontDraw_NeverDraw(true); }
                ; _isRest = value;
            }
        }

        public event EventHandler<EventArgs_ChangedGeneric<int>> HeightChanged;
        public int Height
        {
            get { return _height; }
            set
            {
                // Only a real change recomputes the area of influence. SetAOI runs before
                // HeightChanged is raised, so handlers see the updated area, and the event args
                // carry the previous and new heights.
                if (_height != value)
                {
                    var prev = _height;
                    _height = value;
                    this.SetAOI();

                    if (HeightChanged != null)
                    {
                        HeightChanged(this, new EventArgs_ChangedGeneric<int>(prev, this.Height));
                    }
                }
            }
        }

        /// <summary>
        /// We take the head of the stem to be the end which is farthest away from the parent note.
        /// </summary>
        internal float Height_ToTailAttachmentPos
        {
            // The offset's sign is dropped, so it is always subtracted: for example, height 30
            // with an offset of -8 gives 22.
            get { return this.Height - Math.Abs(TailAttachmentPos_YOffset); }
        }
        public float X_centre
        {
            get
            {
                // Horizontal midpoint of the area, so Left 10 with Width 4 gives 12.
                return AreaOfInfluence.Left + ((AreaOfInfluence.Width) / 2f);
            }
        }
        public PointF TailAttachmentPos
        {
            get
            {
                // For Up the point is at the top edge plus the offset, and for Down at the bottom
                // edge plus the offset, both on the right edge. Any other direction throws.
                switch (this.StemDirection)
                {
                    case StemDirection.Up:
                        return new PointF(this.AreaOfInfluence.Right, this.AreaOfInfluence.Top + TailAttachmentPos_YOffset);
                    case StemDirection.Down:
                        return new PointF(this.AreaOfInfluence.Right, this.AreaOfInfluence.Bottom + TailAttachmentPos_YOffset);
                    default:
                        throw new NotSupportedException("StemDirection type is not supported in this version");
                }
            }
        }
        public float TailEnd_Y
        {
            get
            {
                switch (this.StemDirection)
                {
                    case StemDirection.Up:
                        return this.AreaOfInfluence.Top;
                    case StemDirection.Down:
                        return this.AreaOfInfluence.Bottom;
                    default:
                        throw new NotSupportedException("StemDirection type is not supported in this version");
                }
            }
        }

        public MusObj_NoteType ParentNote
        {
            get { return this._parentNote; }
        }

        public override bool IsLegalToHide_User
        {
            get { return false; }
        }

        #endregion

        #region i/o
        [ProtoMember(3)]
        public bool Ser_IsRest
        {
            get { return this._isRest; }
            set { this._isRest = value; }
        }
        [ProtoMember(4)]
        public float Ser_Height
        {
            // The getter stores height relative to the session default, so a height of 30 with a
            // default of 20 is written as 1.5. The setter only keeps the raw value until pass 1
            // applies it.
            get { return (float)this._height / (float)this.GetSession().P.GetStemHeight_def(false); }
            set { this._ser_Height = value; }
        }

        protected override void Ser_AddParent(MusObj par)
        {
            // The direct cast throws InvalidCastException if the parent is not a MusObj_NoteType.
            _parentNote = (MusObj_NoteType)par;
            base.Ser_AddParent(par);
        }
        protected override void PostDeserialisation_TopDown_Override(int pass)
        {
            if (pass == 1)
            {
                // Rebuilds the integer height from the ratio, so 1.5 with a default of 20 gives
                // 30. It sets the field, so no event fires.
                this._height = (int)Math.Round(_ser_Height * this.GetSession().P.GetStemHeight_def(false));
            }
            base.PostDeserialisation_TopDown_Override(pass);
        }
        #endregion

        #region Constructors

        public Stem() : base() { }
        /// <summary>
        /// Session setup must come first. After that come the visibility copy, the stem direction,
        /// the rest flag, the shared MusObj setup and finally Stem_Common. Note types other than
        /// Rest, Notehead and Notehead_Grace throw.
        /// </summary>
        public Stem(MusObj_NoteType AssocNoteOrRest, bool IsNewTupletGroup, int stemHeight)
        {
            this.MusObj_Initial(AssocNoteOrRest.ParentBar.GetSession());
            this.SetDontDraw_NeverDraw(AssocNoteOrRest.DontDraw_Flags.HasFlag(DontDraw_Reasons.Visibility));
            SetStemDir(AssocNoteOrRest.StemDirection);

            if (AssocNoteOrRest is Rest)
            {
                this.isRest = true;
            }
            else if (AssocNoteOrRest is Notehead || AssocNoteOrRest is Notehead_Grace)
            {
                this.isRest = false;
            }
            else { throw new NotSupportedException("MusObj_NoteType type not supported in this version"); }

            this.MusObj_common(AssocNoteOrRest.beat, AssocNoteOrRest);
            this.Stem_Common(AssocNoteOrRest.line, IsNewTupletGroup, AssocNoteOrRest, stemHeight);
        }

        public void Stem_Common(sbyte myLine, bool newTupletGroup, MusObj_NoteType associatedNote, int stemHeight)
        {
            this.isNewTupletGroup_stem = newTupletGroup;
            this._parentNote = associatedNote;
            // Goes through the Height property, so SetAOI runs and HeightChanged fires whenever
            // stemHeight differs from the current height.
            this.Height = stemHeight;
            SetLine(myLine);
            this.AutoArrangePriority = -290; //? no strict reason other than they seem to be the highest ones on the stave
        }
        /// <summary>
        /// Single flam without straight on the stave.
        /// </summary>
        public void RemoveUneededFlamStrike()
        {
            List<Tail> rolls, nonRolls;
            // Only tails whose type is exactly Roll are treated as rolls here. When any of the
            // remaining tails is a flam, every roll tail is deep-disposed.
            GenMethods.Split(this.AOIDeps_Tails, a => a.TType == TailType.Roll, out rolls, out nonRolls);
            if (rolls.Any())
            {
                if (nonRolls.Any(a => a.TType == TailType.Flam))
                {
                    rolls.ForEach(a => a.DeepDispose());
                }
            }
        }

        public void UpdateAOIDependantRollTailType()
        {
            List<Tail> rolls, nonRolls;
            // Rolls are chosen here by Tail.TailTypeIsRoll rather than an exact type match. Each
            // roll is then updated against the shortest non-roll tail, which is null when there
            // are no non-roll tails.
            GenMethods.Split(this.AOIDeps_Tails, a => Tail.TailTypeIsRoll(a), out rolls, out nonRolls);
            if (rolls.Any())
            {
                Tail nonRollTail = this.GetSmallestDurTail_NonRoll(nonRolls);
                rolls.ForEach(rt => rt.UpdateRollTailType(nonRollTail, this));
            }
        }

        /// <summary>
        /// Returns TailType.Nothing when no tail of a standard type is attached.
        /// </summary>
        public TailType GetShortestTail_Safe()
        {
            Tail shortestTail = this.GetShortestTail();
            if (shortestTail != null)
            {
                return shortestTail.TType;
            }
            return TailType.Nothing;
        }
        public Tail GetShortestTail()
        {
            return this.GetSmallestDurTail_NonRoll(AOIDeps_Tails.Where(a => Tail.TailTypeIsStandardType(a.TType)));
        }

        private Tail GetSmallestDurTail_NonRoll(IEnumerable<Tail> nonRollTails)
        {
            // The first tail that is not a flam wins, in enumeration order.
            var shortestTail = nonRollTails.FirstOrDefault(a => a.TType != TailType.Flam);
            if (shortestTail == null)
            {
                // Reached only when every candidate is a flam or there are none. The flam with the
                // highest count from Tail.NoConnTailsTouchingParentStem at this beat is chosen,
                // and ties keep the earlier one, so counts 1, 3, 3 pick the first tail with 3. An
                // empty input returns null.
                int shortestBeamcount = -1;
                foreach (var tail in nonRollTails)
                {
                    var bc = Tail.NoConnTailsTouchingParentStem(tail, this.beat);
                    if (bc > shortestBeamcount)
                    {
                        shortestTail = tail;
                        shortestBeamcount = bc;
                    }
                }
            }
            return shortestTail;
        }

        public override void AddParentNotes(MusObj[] parentNotes, bool copyParentsStemDir)
        {
            // Only the first parent is used, so the array must hold at least one element.
            this.SetParent(parentNotes[0], copyParentsStemDir, true);
        }
        protected override void SetParent_Override(MusObj newParent, bool copyParentsStemDir, bool add2ParentsList = true)
        {
            base.SetParent_Override(newParent, copyParentsStemDir, add2ParentsList);
            // The base runs first, then the typed reference and the line are taken from the new
            // parent. A null parent clears the reference but leaves the line unchanged.
            _parentNote = (MusObj_NoteType)newParent;
            if (newParent != null)
            {
                this.SetLine(newParent.line);
            }
        }

        protected override void OnAddToParentsComplete_Override()
        {
            base.OnAddToParentsComplete_Override();
            this.RefreshVisibility();
        }
        public override void RemoveParent()
        {
            // After the base removal, the stem detaches itself from the parent note's dependents
            // and drops the reference.
            base.RemoveParent();
            if (this.ParentNote != null)
            {
                this.ParentNote.RemoveAOIDependent(this, false);
                _parentNote = null;
            }
        }
        #endregion

        #region Disposal
        public override void Dispose()
        {
            // The disposed flag is set before the parent is removed.
            this._isDisposed = true;
            this.RemoveParent();
            base.Dispose();
        }
        #endregion

        #region Other Methods

        internal override void OnAddToParentBarCompleted()
        {
            this.RefreshVisibility();
            base.OnAddToParentBarCompleted();
        }
        internal float GetLengthLostByNotehead()
        {
            // Gives the length of stem overlapped by the notehead. For Up it is the stem bottom
            // minus the note top, so 50 and 44 give 6. Any other direction throws.
            switch (this.StemDirection)
            {
                case StemDirection.Up:
                    return AreaOfInfluence.Bottom - ParentNote.AreaOfInfluence.Top;
                case StemDirection.Down:
                    return this.ParentNote.AreaOfInfluence.Bottom - AreaOfInfluence.Top;
                default:
                    throw new NotSupportedException("Stem direction type not supported in this version");
            }
        }

        public T[] GetAllTails<T>() where T : class, IMusObjPlaceHolder_NoteType, IMusObjPlaceHolder_TailExtension
        {
            // The as cast yields null entries for tails that are not of type T, so the array
            // length always matches the tail count.
            return this.GetAllTails().Select(a => a as T).ToArray();
        }
        public IMusObjPlaceHolder_TailExtension[] GetAllTails()
        {
            return this.AOIDeps_Tails.ToArray();
        }

        internal void NotifyParentSymbolChanged()
        {
            this.RefreshVisibility();
        }
        public void RefreshVisibility()
        {
            if (this.ParentBar != null)
            {
                // The user-hide flag follows the voice setting only while the stem belongs to a
                // bar.
                this.SetDontDraw_SingleFlag(DontDraw_Reasons.User_HideStem, this.ParentBar.parentVoice.settings.HideStemsAndStandardTails, false);
            }
            //neverdraw
            if (this.ParentNote != null && this.ParentNote.SymbolType.StalkShouldBeInvisible())
            {
                this.SetDontDraw_NeverDraw(true);
            }
            else this.SetDontDraw_NeverDraw(false);
        }
        protected override CopyRule GetCopyRule_Override()
        {
            return CopyRule.StandardSingle;
        }
        #endregion
    }
}
