using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DRWPF;
using ProtoBuf;


namespace DRWPF.SydeRio
{
    /// <summary>
    /// Base for noteheads, rests, stems, tails and grace noteheads. It holds the symbol, which sets
    /// the duration and constrains the line.
    /// </summary>
    [ProtoContractAttribute]
    [ProtoIncludeAttribute(1, typeof(Notehead)), ProtoIncludeAttribute(2, typeof(Rest)), ProtoIncludeAttribute(3, typeof(Stem)), ProtoIncludeAttribute(4, typeof(Tail)), ProtoIncludeAttribute(5, typeof(Notehead_Grace))]
    public abstract class MusObj_NoteType : MusObj, IMusObjPlaceHolder_NoteType
    {
        public event EventHandler<EventArgs_Generic<Symbol>> SymbolChanged;
        [ProtoMember(6)]
        public Symbol Ser_SymbolType { get => _symbolType; set => _symbolType = value; }

        public Symbol SymbolType => _symbolType;      


        protected Symbol _symbolType;

        /// <summary>
        /// The tuplet this note or rest is in (GetTupType).
        /// </summary>
        public TupletType TupType => GetTupType();

        /// <summary>
        /// The sounding pitch, from the line, the clef and key signature in force and any accidental.
        /// </summary>
        public Pitch GetPitch()
        {
            return PitchMethods.GetPitch(this);
        }


        #region Represents and Event Handler

        public override string ToString()
        {
            return base.ToString() + "Symbol: " + SymbolType.ToString();
        }

        #endregion





        /// <summary>
        /// Whether other starts while this object sounds.
        /// </summary>
        public bool RegionOverlaps(MusObj_NoteType other)
        {
            return TraversesOverBeat(other.beat, true);
        }

        /// <summary>
        /// Returns whether this object sounds over the given beat
        /// </summary>
        public bool TraversesOverBeat(float theBeat, bool firstBeatInclusive)
        {
            var tup = GetTupType();
            // The end beat is the start plus the real duration adjusted for the tuplet. For
            // symbols not allowed to cross timing breaks, the end is clipped at the last break.
            float endBeat = beat + TupletType.TupletDuration2RealDuration(SymbolAndEnumMethods2.NoteSymbol2Duration(this, 0f), tup, false);

            if (!SymbolAndEnumMethods.IsAllowedToTraverseOverTimingBreaks(SymbolType))
            {
                float lastBreak = tup.GetTimingBreaks_Real().Last();
                if (GenMethods.Beat1LargerThan(endBeat, lastBreak))
                    endBeat = lastBreak;
            }

            // The end beat is always exclusive. The start beat counts only when firstBeatInclusive
            // is true.
            if ((firstBeatInclusive && GenMethods.Beat1LargerThanOrEqual(theBeat, beat) && GenMethods.Beat1SmallerThan(theBeat, endBeat))
                || (!firstBeatInclusive && GenMethods.Beat1LargerThan(theBeat, beat) && GenMethods.Beat1SmallerThan(theBeat, endBeat)))
                return true;

            return false;
        }

        /// <summary>
        /// A shallow copy shares reference fields with the source. Dependants and the parent bar
        /// are cleared and new UIDs are assigned so the copy is not linked into the score. The
        /// source needs a parent bar.
        /// </summary>
        internal T Clone<T>() where T : MusObj_NoteType
        {
            var rtn = (T) this.MemberwiseClone();
            rtn.RemoveAllAOIDependent(false);
            rtn.RemoveParentBar();
            rtn.SetUIDs(false, ParentBar.GetSession());
            return rtn;
        }

        public IEnumerable<Mark> GetAllMarkDepsAndAssociatedMarks()
        {
            var rtn = AOIDeps_Marks;

            if(this is Notehead)//whether or not the note is a grace note should have been determined by now
            {
                // Gathers marks from all full-size notes on the same beat, skipping mark types
                // that must stay with their own object. The result is distinct so shared marks are
                // not duplicated.
                var asManyGraceNotesAsYouCan = ParentBar.MyNotes.Where(a => true && a.beat.BeatEquals(beat) && !a.IsGraceNoteSize)
                    .SelectMany(a => a.AOIDeps_Marks.Where(m => !SymbolAndEnumMethods.MarkTypeMustBelongToSelectedMusObj(m.Marktype)));

                rtn = rtn.Concat(asManyGraceNotesAsYouCan).Distinct();
            }       

            return rtn;
        }

        public Stem GetAssociatedStem()
        {
            // Throws if no stem in the bar matches both this beat and this grace-note order.
            return ParentBar.MyNotes.Stems.First(a => a.beat.BeatEquals(beat) && a.GnOrder == GnOrder);
        }

        /// <summary>
        /// Tells the attached voice that the ledger lines need repositioning in a safe environment
        /// </summary>
        protected void SetLedgerLinesObj()
        {
            if (ParentBar != null) ParentBar.VR.InvalidateLedgerLines(this);          
        }


        internal override void SetAOI()
        {
            SetAOI(UpdateType.All);
        }

        internal override void SetAOI(UpdateType updateAOIsOfWhichDependants)
        {
            // Nothing is calculated while the object is detached, has AOI calculations suppressed,
            // or has no visual.
            if (ParentBar != null && !suppressAOICalculations && VR != null)
            {
                CalcAOI();            
                SetAOIDependentsAOIs(updateAOIsOfWhichDependants);
            }               
        }

        protected virtual RectangleInt CalcAOI()
        {
            VR.CalcAOI();
            return VR.GetAOI();
        }



        public void SetSymbolType(Symbol value)
        {
            if (_symbolType != value)
            {
                var symOld = _symbolType;
                _symbolType = value;
                OnSymbolChanged(symOld);       
            }
        }
        
        internal virtual void OnSymbolChanged(Symbol oldSymb)
        {
            // Brevis and semibreve are always kept on line 4.
            if (line != 4 && (SymbolType == Symbol.Brevis || SymbolType == Symbol.Semibreve))
                SetLine((sbyte)4);

            GenMethods.ForEach(AOIDeps_Stems, a => a.NotifyParentSymbolChanged());
            
            if (!SymbolAndEnumMethods.Symbol2Duration_NoteOrRestOnly(SymbolType, 1f, false).BeatEquals(SymbolAndEnumMethods.Symbol2Duration_NoteOrRestOnly(oldSymb, 1f, false)))
            {
                // A change in duration removes every following dot. Each DeepDispose is expected
                // to clear isDotted once the last dot is gone. If no dot mark exists while
                // isDotted is true, First throws.
                while (isDotted)
                    AOIDeps_Marks.First(a => a.Marktype == MarkType.DotFollowing).DeepDispose();
            }

            //important that this method is called after setting the other attatched bojects
            if (ParentBar != null)
                ParentBar.NotifySymbolChanged(this, oldSymb);

            //happen after because need to call ForEach on bar.Stems, need to make sure it doesn't contain the stem in question
            if (SymbolChanged != null) SymbolChanged(this, new EventArgs_Generic<Symbol>(SymbolType));


        }

        internal override void SetLine(sbyte newLine, bool updateThisAOI, bool updateDependentsAOIs, UpdateType u)
        {
            var oldLine = line;
            // Brevis and semibreve ignore the requested line and stay on line 4.
            switch (SymbolType)
            {
                case Symbol.Brevis:
                    if (line != 4) base.SetLine((sbyte)4, updateThisAOI, updateDependentsAOIs, u);                    
                    break;
                case Symbol.Semibreve:
                    if (line != 4) base.SetLine((sbyte)4, updateThisAOI, updateDependentsAOIs, u);                    
                    break;

                default:
                    base.SetLine(newLine, updateThisAOI, updateDependentsAOIs, u);
                    break;
            }

            // A change of line on a note or rest can change the stem direction, so the bar
            // recomputes it.
            if (oldLine != line)
            {
                if (this is Rest || this is INoteheadOrGracenote)
                {
                    if (ParentBar != null)
                        ParentBar.VR.InvalidateStemDirection_Unsafe(this, false);
                }
            }
        }

        internal override void SetLine(sbyte addThisManyLines, UpdateType u, bool updateAOI, bool updateDependentsAOIs)
        {
            var oldLine = line;
            switch (SymbolType)
            {
                case Symbol.Brevis:
                    // For brevis and semibreve the requested offset is ignored, and the absolute
                    // line 4 is set instead.
                    base.SetLine(4, updateAOI, updateDependentsAOIs, u);
                    break;
                case Symbol.Semibreve:
                    base.SetLine(4, updateAOI, updateDependentsAOIs, u);  
                    break;
                default:
                    base.SetLine(addThisManyLines, u, updateAOI, updateDependentsAOIs);
                    break;
            }

            if (oldLine != line)
            {
                if (this is Rest || this is INoteheadOrGracenote)
                {
                    if (ParentBar != null)
                        ParentBar.VR.InvalidateStemDirection_Unsafe(this, false);
                }
            }
        }

        internal override void OnRemoveFromParentBarCompleted(Bar oldParent)
        {

            //this if used to be inside Notehead class but I wan't to unregister this work from the Bar so it's
            //won't redraw the same amount of times when may voices are being deleted, especiallly since
            //OnRemoveFromParentBarCompleted is called twice for Noteheads to make sure the have been removed

            if (this is Notehead || this is Notehead_Grace) oldParent.VR.InvalidateLedgerLines(this);
           
            base.OnRemoveFromParentBarCompleted(oldParent);
        }
    }
}
