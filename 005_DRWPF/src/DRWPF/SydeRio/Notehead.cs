/*
 * Models a stave notehead that owns an ordered, lazily created list of grace notes. It answers tie
 * and slur questions by scanning its dependent marks (AOIDeps_Marks). Any change of line
 * recomputes ledger lines and reports the old line to the parent bar. Pitch is cached against the
 * session's safe-action number, so it is recomputed only when that number moves.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;
using DRWPF.ControlLibrary;

namespace DRWPF.SydeRio
{
    /// <summary>
    /// Represents a notehead on a stave.
    /// </summary>
    [ProtoContract]
    public class Notehead : MusObj_NoteType, INoteheadOrGracenote, IMusObjPlaceHolder
    {
        /// <summary>
        /// Stays null until the first AddGraceNote. AssocGraceNotes and NoAssocGns treat null as
        /// empty.
        /// </summary>
        private List<Notehead_Grace> _assocGraceNotes;
        /// <summary>
        /// Is compared with the session's SafeActionNumber in GetPitch_Cached to decide whether
        /// _pitch_Cached is stale.
        /// </summary>
        private int pitch_Cached_Version = 0;
        private Pitch _pitch_Cached;

        /// <summary>
        /// This null-checks _assosGraceNotes on Get and creates a list on Add only.
        /// </summary>
        public IEnumerable<Notehead_Grace> AssocGraceNotes => _assocGraceNotes == null ? Enumerable.Empty<Notehead_Grace>() : _assocGraceNotes.AsEnumerable();
        public int NoAssocGns => _assocGraceNotes == null ? 0 : _assocGraceNotes.Count;

        public override bool IsLegalToHide_User => false;
        public Notehead() { }

        /// <summary>
        /// MusObj_Initial runs first so the session is set before anything else. The symbol and
        /// stem are set before MusObj_common, and the line is set last.
        /// </summary>
        public Notehead(Symbol mySymbol, sbyte lineNoteIsOn, float timing, StemDirection stemDir, Session sess)
        {
            MusObj_Initial(sess);//called by all constructors. This is our opportunity to add required params. //This can be used to store initialisation that doesn't need any new params
            
            _symbolType = mySymbol;
            SetStemDir(stemDir);
            MusObj_common(timing);//common finalisation for all constructopr - which is why mysymbol has to be passed.
            SetLine(lineNoteIsOn, false, false);
            // Grace notes get -300, so a notehead's -500 is lower.
            AutoArrangePriority = -500;
        }

        /// <summary>
        /// Returns null when there are no grace notes. Otherwise it ties the grace note with the
        /// highest AutoArrangePriority to this notehead. The tie sits on this notehead's line and
        /// starts and ends at the grace note's beat. It is only added to the bar when the flag is
        /// set, so otherwise the caller must add it.
        /// </summary>
        internal Mark TieGraceNotes(bool addTieToParentBar)
        {
            Mark m = null;

            if (AssocGraceNotes.Any())
            {
                Notehead_Grace g = GenMethods.Max(a => true, AssocGraceNotes, a => a.AutoArrangePriority);

                m = new Mark(MarkType.Tie, this.line, g.beat, g.beat, new MusObj[] { g, this }, null, this.ParentBar.GetSession());
                if (addTieToParentBar)
                {
                    this.ParentBar.AddMark(m, false);
                }
            }

            return m;
        }

        internal override void SetLine(sbyte addThisManyLines, UpdateType u, bool updateAOI, bool updateDependentsAOIs)
        {
            sbyte newLine = (sbyte)(line + addThisManyLines);
            SetLine(newLine, updateAOI, updateDependentsAOIs, u);
        }

        internal override void SetLine(sbyte newLine, bool updateThisAOI, bool updateDependentsAOIs, UpdateType u = UpdateType.Full)
        {
            // Captured before base changes the line, so the bar is told where the notehead was.
            sbyte origVal = this.line;
            base.SetLine(newLine, updateThisAOI, updateDependentsAOIs, u);

            SetLedgerLinesObj();

            if (this.ParentBar != null)
            {
                ParentBar.NotifyNoteheadOrGNMoved(this, origVal);
            }
        }

        internal override void OnAddToParentBarCompleted()
        {
            base.OnAddToParentBarCompleted();

            // GetPitch_Cached recomputes whenever the stored version differs from
            // SafeActionNumber.
            this.pitch_Cached_Version = GetSession().SafeActionHelper_Global.NotCurrentSafeActionNumber;

            SetLedgerLinesObj();
        }
        internal override void OnSymbolChanged(Symbol oldSymb)
        {
            //always invalidate this one because _forceDefStemDir_P overrides _userSpecifiedStemDirection in the StemDirection_Unsafe
            //getter.

            if (GetParentDoc().S.forceWholeNoteStemsUp && this.SymbolType.IsWholeNote() && StemDirection != StemDirection.Down)
            {
                // Runs before base.OnSymbolChanged, and only when the document forces whole-note
                // stems up, the new symbol is a whole note, and the stem is not already Down.
                ParentBar.VR.InvalidateStemDirection_Unsafe(this, true);
            }


            base.OnSymbolChanged(oldSymb);
        }
        /// <summary>
        /// Picks the first tie mark naming testAgainst as a parent that passes IsATechnicalTie at
        /// the given strictness. Returns null if there is none.
        /// </summary>
        public Mark GetTieBetween(Notehead testAgainst, Strictness technicalTieRule)
        {
            return AOIDeps_Marks.Where(a => a.Marktype == MarkType.Tie && a.GetParents().Any(par => par == testAgainst)).FirstOrDefault(a => a.IsATechnicalTie(technicalTieRule));
        }
        public Mark GetSlurBetween(Notehead testAgainst)
        {
            return AOIDeps_Marks.Where(a => a.Marktype == MarkType.Phrase && a.GetParents().Any(par => par == testAgainst)).FirstOrDefault();
        }
        public bool IsSlurredTo(Notehead testAgainst)
        {
            return testAgainst != this && GetSlurBetween(testAgainst) != null;
        }
        public bool IsTiedTo(Notehead testAgainst, Strictness mustTechnicallyBeATie)
        {
            return testAgainst != this && GetTieBetween(testAgainst, mustTechnicallyBeATie) != null;
        }
        /// <summary>
        /// Rejects this notehead itself and any note in the same bar on an equal beat, then defers
        /// to Mark's technical-tie test.
        /// </summary>
        public bool IsLegalToTieTo(Notehead testAgainst, Strictness mustTechnicallyBeATie)
        {
            if (testAgainst == this)
            {
                return false;
            }

            if (testAgainst.ParentBar == ParentBar && beat.BeatEquals(testAgainst.beat))
            {
                return false;
            }

            return Mark.TechnicallyTied_AssumesTieMarkExists(this, testAgainst, mustTechnicallyBeATie);
        }
        /// <summary>
        /// Notes in different bars pass even when their beat values are equal.
        /// </summary>
        public bool IsLegalToSlurTo(MusObj_NoteType testAgainst)
        {
            if (testAgainst == this)
            {
                return false;
            }

            if (testAgainst.ParentBar == ParentBar && beat.BeatEquals(testAgainst.beat))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Walks the tie graph breadth first while the list grows. Except keeps each note once, so
        /// cycles end. Example: A is tied to B, and B to C, which gives [A,B,C]; removing A returns
        /// [B,C].
        /// </summary>
        public List<INoteheadOrGracenote> GetTiedTo_Chain(Strictness mustTechnicallyBeATie)
        {
            List<INoteheadOrGracenote> retVal = new List<INoteheadOrGracenote>() { this };

            for (int i = 0; i < retVal.Count; i++)
            {
                IEnumerable<INoteheadOrGracenote> tiedToI = retVal[i].GetTiedTo(mustTechnicallyBeATie).Select(a => a as INoteheadOrGracenote);

                retVal.AddRange(tiedToI.Except(retVal));
            }

            retVal.Remove(this);

            return retVal;
        }
        public IEnumerable<MusObj> GetTiedTo(Strictness mustTechnicallyBeATie)
        {
            // Distinct lists a note once even when two tie marks join it to this notehead.
            return AOIDeps_Marks.Where(a => a.Marktype == MarkType.Tie && a.IsATechnicalTie(mustTechnicallyBeATie)).SelectMany(a => a.parents).Where(par => par != this).Distinct(); //unique = N.B.
        }
    

        public bool IsTiedToPreviousNotehead(Strictness mustTechnicallyBeATie)
        {
            // Compares beat values only; the bar is not checked.
            return GetTiedTo(mustTechnicallyBeATie).Any(a => a.beat.BeatSmallerThan(this.beat));
        }

        public Tail GetAssocRoll()
        {
            return GetAssociatedStem().AOIDeps_Tails.FirstOrDefault(a => Tail.TailTypeIsRoll(a.TType));
        }

        
        public override void DeepDispose()
        {
            if (_assocGraceNotes != null)
            {
                // Loops over a snapshot so that removals from _assocGraceNotes during disposal
                // cannot break the enumeration.
                foreach (Notehead_Grace g in _assocGraceNotes.ToArray())
                {
                    g.DeepDispose();
                }
            }

            base.DeepDispose();
        }

        internal override void OnRemoveFromParentBarCompleted(Bar oldParent)
        {
            // Before the base call, every note in the old bar at this beat has its view registered
            // as needing layout again.
            GenMethods.ForEach(oldParent.MyNotes.Notes.Where(a => a.beat.BeatEquals(beat)).Select(a => a.VR), a => oldParent.VR.RegisterAOIInvalid(a));
            base.OnRemoveFromParentBarCompleted(oldParent);
        }

        public bool LegalToAddGraceNotes()
        {
            // Grace notes are allowed when no other married note owns grace notes at this bar and
            // beat, and fewer than 8 already exist.
            Notehead nhOwner = this.ParentBar.parentVoice.GetGraceNoteOwner_AllMarried(this.ParentBar.BarNumber, beat);
            return (nhOwner == null || nhOwner == this) && AssocGraceNotes.Count() < 8;
        }

        public void AddGraceNote(Notehead_Grace grace, bool deserialising)
        {
            if (_assocGraceNotes == null)
            {
                _assocGraceNotes = new List<Notehead_Grace>();
            }

            if (!deserialising)
            {
                //during deserialisation, _assocGraceNotes will be null, but the GN_Order will have been set and should therefore not be changed

                byte maxGraceOrder = (byte)_assocGraceNotes.Count;
                // The new order equals the count before the add, so the first grace note gets 0
                // and the second gets 1.
                grace.SetGraceNoteOrder(maxGraceOrder, true);
            }

            _assocGraceNotes.Add(grace);
            // Sets the back-reference after the list add, so the grace note's AssocNh is this
            // notehead.
            grace.SetAssocNotehead(this);
        }
        public void RemoveGraceNote(Notehead_Grace ng, bool deepDispose)
        {
            _assocGraceNotes.Remove(ng);
            // Clears the back-reference. Disposal is optional so the caller can keep the grace
            // note.
            ng.SetAssocNotehead(null);

            if (deepDispose)
            {
                ng.DeepDispose();
            }
        }

        protected override CopyRule GetCopyRule_Override()
        {
            return CopyRule.StandardExcDoc; //doesn't copy grace notes because copy validation ensure that every single grace note has an associated nh, for gn order and serialisation reasons
        }

        internal Pitch GetPitch_Cached()
        {
            int i = this.GetSession().SafeActionHelper_Global.SafeActionNumber;

            // Example: a stored version of 7 with a current number of 7 returns the cached pitch,
            // and 8 triggers GetPitch.
            if (this.pitch_Cached_Version != i)
            {
                _pitch_Cached = this.GetPitch();
                this.pitch_Cached_Version = i;
            }

            return _pitch_Cached;
        }
    }
}
